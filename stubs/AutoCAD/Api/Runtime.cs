// Stand-in for AutoCAD's .NET API, namespace Autodesk.AutoCAD.Runtime: the plug-in entry interface,
// the command attribute, AutoCAD's exception with its error status, and RXClass names.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>
    /// Only a few of AutoCAD's many error statuses exist in this stub.
    /// </summary>
    public enum ErrorStatus { OK = 0, InvalidInput = 3, NotApplicable = 41, LockViolation = 88, DuplicateRecordName = 124, FileNotFound = 183, KeyNotFound = 34 }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base("e" + errorStatus) { ErrorStatus = errorStatus; }
        public Exception(ErrorStatus errorStatus, string message) : base("e" + errorStatus + ": " + message) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }

    public sealed class RXClass
    {
        internal RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
        public string Name { get; }
        public string DxfName { get; }
    }
}
