// Stand-in for AutoCAD's .NET API, namespaces Autodesk.AutoCAD.ApplicationServices and EditorInput:
// the document manager with its open drawings, the active document, document locks and the
// editor (pre-selected set, command-line messages). AutoCAD runs one main thread: here it is the
// loop the host runs (DocumentCollection.RunApplicationLoop), which performs the callbacks handed
// to ExecuteInApplicationContext in order. Documents are locked from that thread only.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void ExecuteInApplicationContextCallback(object userData);

    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>
        /// AutoCAD's Quit closes the application; here it only queues a null action, which ends
        /// RunApplicationLoop once the actions queued before it have run.
        /// </summary>
        public static void Quit() { DocumentManager.Post(null); }
    }

    public sealed class DocumentCollection
    {
        private readonly List<Document> documents = new List<Document>();
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private Document active;
        private Thread applicationThread;

        public int Count => documents.Count;

        public Document MdiActiveDocument
        {
            get { return active; }
            set { active = value; HostApplicationServices.WorkingDatabase = value?.Database; }
        }

        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object userData)
        {
            Post(() => callback(userData));
        }

        /// <summary>Stand-in only: AutoCAD's main loop, run by the host until Application.Quit.</summary>
        public void RunApplicationLoop()
        {
            applicationThread = Thread.CurrentThread;
            try
            {
                for (Action action = queue.Take(); action != null; action = queue.Take())
                {
                    action();
                }
            }
            finally
            {
                applicationThread = null;
            }
        }

        internal void Post(Action action) { queue.Add(action); }

        internal void CheckApplicationThread()
        {
            if (applicationThread != null && applicationThread != Thread.CurrentThread)
            {
                throw new InvalidOperationException("AutoCAD documents are used on AutoCAD's main thread only (ExecuteInApplicationContext).");
            }
        }

        internal Document Create(string name, Database database, bool readOnly)
        {
            CheckApplicationThread();
            Document document = new Document(name, database, readOnly);
            documents.Add(document);
            return document;
        }
    }

    public static class DocumentCollectionExtension
    {
        /// <summary>A new drawing from a template name (acad.dwt and the like) or an existing template file.</summary>
        public static Document Add(this DocumentCollection docCol, string templateFileName)
        {
            if (Path.IsPathRooted(templateFileName ?? string.Empty) && !File.Exists(templateFileName))
            {
                throw new Runtime.Exception(ErrorStatus.FileNotFound, templateFileName);
            }
            // The template is never read: apart from the existence check on a rooted path, each
            // call builds the same default database, whereas AutoCAD copies the template's
            // contents.
            return docCol.Create("Drawing" + (docCol.Count + 1) + ".dwg", new Database(true, false), false);
        }

        /// <summary>Opens a drawing saved as DXF text (see Database.SaveAs).</summary>
        public static Document Open(this DocumentCollection docCol, string fileName, bool forReadOnly, string password)
        {
            if (!File.Exists(fileName))
            {
                throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            }
            // AutoCAD opens DWG drawings; this stub reads only the DXF text its own SaveAs writes,
            // and the password is ignored.
            Database database = new Database(true, false) { Filename = fileName };
            database.ReadDxf(fileName);
            return docCol.Create(fileName, database, forReadOnly);
        }
    }

    public sealed class Document
    {
        internal Document(string name, Database database, bool readOnly)
        {
            Name = name;
            Database = database;
            IsReadOnly = readOnly;
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public bool IsReadOnly { get; }
        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;

        public DocumentLock LockDocument()
        {
            Application.DocumentManager.CheckApplicationThread();
            return new DocumentLock(Database);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        private Database database;

        internal DocumentLock(Database database)
        {
            this.database = database;
            database.LockCount++;
        }

        public void Dispose()
        {
            if (database != null) database.LockCount--;
            database = null;
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, OK = 5100, Error = -5001, Cancel = -5002 }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() { return (ObjectId[])ids.Clone(); }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class Editor
    {
        private ObjectId[] implied = new ObjectId[0];

        internal Editor(ApplicationServices.Document document) { Document = document; }

        public ApplicationServices.Document Document { get; }

        /// <summary>Stand-in only: what was written to this document's command line.</summary>
        internal List<string> Messages { get; } = new List<string>();

        public void WriteMessage(string message, params object[] parameter)
        {
            string text = parameter.Length == 0 ? message : string.Format(message, parameter);
            Messages.Add(text);
            // Unlike AutoCAD, each message is also echoed to the console, prefixed with the
            // document name.
            Console.WriteLine("[" + Document.Name + "] " + text.Trim());
        }

        public PromptSelectionResult SelectImplied()
        {
            ObjectId[] live = Array.FindAll(implied, id => id.IsValid);
            return live.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(live));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) { implied = (ObjectId[])selectedObjects.Clone(); }
    }
}
