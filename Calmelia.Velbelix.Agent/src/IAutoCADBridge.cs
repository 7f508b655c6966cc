/*
 * Contracts for readying the AutoCAD bridge and for sending it a JSON request string under a
 * millisecond timeout.
 */
using System.IO.Pipes;

namespace Calmelia.Velbelix.Agent
{
    internal interface IAutoCADBridgeBootstrapper
    {
        string EnsureBridgeReady();
    }

    internal interface IAutoCADBridgeTransport
    {
        string Send(string requestJson, int timeoutMilliseconds);
    }
}
