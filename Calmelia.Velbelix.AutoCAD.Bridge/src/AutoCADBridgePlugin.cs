/*
 * AutoCAD extension entry point that keeps one static pipe server. Loading the plugin starts the
 * server and unloading stops it. The XLSWSTART and XLSWSTOP commands do the same on demand and
 * echo a status line to the active document's command line. Starting and stopping are serialized
 * by one static lock, and each outcome is also logged.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Calmelia.Velbelix.AutoCAD.Bridge
{
    public sealed class AutoCADBridgePlugin : IExtensionApplication
    {
        private static readonly object SyncRoot = new object();
        private static AutoCADBridgePipeServer server;

        public void Initialize()
        {
            AutoCADBridgeDiagnostics.Write("plugin Initialize");
            try
            {
                AutoCADBridgeDiagnostics.Write(StartBridge());
            }
            catch (System.Exception exception)
            {
                AutoCADBridgeDiagnostics.WriteException("plugin Initialize failed", exception);
                // Rethrown after logging so the failure still reaches AutoCAD's loader rather than
                // being hidden.
                throw;
            }
        }

        public void Terminate()
        {
            AutoCADBridgeDiagnostics.Write("plugin Terminate");
            StopBridge();
        }

        [CommandMethod("XLSWSTART")]
        public void StartBridgeCommand()
        {
            AutoCADBridgeDiagnostics.Write("command XLSWSTART");
            string message = StartBridge();
            AutoCADBridgeDiagnostics.Write(message);
            WriteMessage(message);
        }

        [CommandMethod("XLSWSTOP")]
        public void StopBridgeCommand()
        {
            AutoCADBridgeDiagnostics.Write("command XLSWSTOP");
            string message = StopBridge();
            AutoCADBridgeDiagnostics.Write(message);
            WriteMessage(message);
        }

        private static string StartBridge()
        {
            lock (SyncRoot)
            {
                // A server that exists but has stopped is replaced with a new instance. The pipe
                // name in these messages matches DefaultPipeName, which the one-argument
                // constructor uses.
                if (server != null && server.IsRunning)
                {
                    return "eldenix AutoCAD Bridge is already running on pipe velbelix-autocad-bridge.";
                }

                server = new AutoCADBridgePipeServer(new AutoCADBridgeProtocol(new AutoCADDocumentActionHandler()));
                server.Start();
                return "eldenix AutoCAD Bridge started on pipe velbelix-autocad-bridge.";
            }
        }

        private static string StopBridge()
        {
            lock (SyncRoot)
            {
                if (server == null)
                {
                    return "eldenix AutoCAD Bridge is not running.";
                }

                server.Stop();
                // Cleared after Stop so that a later start builds a fresh server, protocol and
                // handler.
                server = null;
                return "eldenix AutoCAD Bridge stopped.";
            }
        }

        private static void WriteMessage(string message)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            // With no active drawing, the status text from the commands appears only in the log.
            if (document != null)
            {
                document.Editor.WriteMessage("\n" + message);
            }
        }
    }
}
