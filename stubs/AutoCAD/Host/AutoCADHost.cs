// Stand-in for AutoCAD the program (the host's part): opens a drawing (or a new one), loads a plug-in
// assembly the way AutoCAD loads a bundle's module, creates its IExtensionApplication and calls
// Initialize, then runs AutoCAD's main thread (callbacks handed over with ExecuteInApplicationContext,
// commands typed on standard input) until stopped, and calls Terminate.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.StandIn.Host
{
    public sealed class AutoCADHost
    {
        private const string BundleName = "Calmelia.Velbelix.AutoCAD.Bridge.bundle";
        private Thread mainThread;
        private Assembly plugin;
        private IExtensionApplication application;

        public static int Main(string[] args)
        {
            string pluginPath = args.Length > 0 ? args[0] : DefaultPluginPath();
            AutoCADHost host = Start(pluginPath, args.Length > 1 ? args[1] : null);
            Console.CancelKeyPress += (sender, e) => { host.Stop(); Environment.Exit(0); };
            Console.WriteLine("AutoCAD stand-in: " + Application.DocumentManager.MdiActiveDocument.Name + " is open and " + pluginPath +
                " is loaded. Type a command (XLSWSTOP, XLSWSTART, AI_SELALL); an empty line or end of input quits.");
            for (string line = Console.ReadLine(); !string.IsNullOrWhiteSpace(line); line = Console.ReadLine())
            {
                host.RunCommand(line.Trim());
            }

            host.Stop();
            Console.WriteLine("AutoCAD stand-in stopped.");
            return 0;
        }

        /// <summary>The bridge bundle's module: the bundle under a "dist" folder above this program, else beside it.</summary>
        public static string DefaultPluginPath()
        {
            string module = Path.Combine(BundleName, "Contents", "Calmelia.Velbelix.AutoCAD.Bridge.dll");
            for (DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, "dist", module)))
                {
                    return Path.Combine(directory.FullName, "dist", module);
                }
            }

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, module);
        }

        /// <summary>Starts AutoCAD's main thread with the drawing open and the plug-in initialised.</summary>
        public static AutoCADHost Start(string pluginPath, string drawingPath)
        {
            AutoCADHost host = new AutoCADHost();
            System.Exception failure = null;
            ManualResetEventSlim ready = new ManualResetEventSlim(false);
            host.mainThread = new Thread(() =>
            {
                DocumentCollection documents = Application.DocumentManager;
                try
                {
                    documents.MdiActiveDocument = string.IsNullOrEmpty(drawingPath) ? documents.Add("acad.dwt") : documents.Open(Path.GetFullPath(drawingPath), false, null);
                    host.plugin = Assembly.LoadFrom(pluginPath);
                    Type type = host.plugin.GetTypes().First(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
                    host.application = (IExtensionApplication)Activator.CreateInstance(type);
                    host.application.Initialize();
                }
                catch (System.Exception exception)
                {
                    failure = exception;
                    return;
                }
                finally
                {
                    ready.Set();
                }

                documents.RunApplicationLoop();
                host.application.Terminate();
            });
            host.mainThread.Name = "AutoCAD main thread";
            host.mainThread.Start();
            ready.Wait();
            if (failure != null)
            {
                throw new InvalidOperationException("Loading " + pluginPath + " failed: " + failure.Message, failure);
            }

            return host;
        }

        /// <summary>Runs a command on the main thread with the active document locked, as typed at AutoCAD's command line.</summary>
        public void RunCommand(string name)
        {
            ManualResetEventSlim done = new ManualResetEventSlim(false);
            Application.DocumentManager.ExecuteInApplicationContext(delegate
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                try
                {
                    using (document.LockDocument())
                    {
                        Invoke(name.TrimStart('_', '.'), document);
                    }
                }
                catch (System.Exception exception)
                {
                    document.Editor.WriteMessage("\n" + name + " failed: " + (exception.InnerException ?? exception).Message);
                }
                finally
                {
                    done.Set();
                }
            }, null);
            done.Wait();
        }

        /// <summary>Ends the main loop; the plug-in's Terminate runs on the way out.</summary>
        public void Stop()
        {
            Application.Quit();
            mainThread.Join();
        }

        private void Invoke(string command, Document document)
        {
            if (string.Equals(command, "AI_SELALL", StringComparison.OrdinalIgnoreCase))
            {
                // Selects every entity in model space, whatever the current layout and layer
                // states; AutoCAD's AI_SELALL works on the current space.
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTable blocks = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    document.Editor.SetImpliedSelection(modelSpace.Cast<ObjectId>().ToArray());
                }

                return;
            }

            MethodInfo method = plugin.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                .FirstOrDefault(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(a => string.Equals(a.GlobalName, command, StringComparison.OrdinalIgnoreCase)));
            if (method == null)
            {
                document.Editor.WriteMessage("\nUnknown command \"" + command + "\".");
                return;
            }

            // An instance command on a class other than the extension application gets a new
            // object on each call, whereas AutoCAD keeps one instance of such a class per
            // document, so instance fields do not survive between calls here.
            object target = method.IsStatic ? null : method.DeclaringType.IsInstanceOfType(application) ? application : Activator.CreateInstance(method.DeclaringType);
            method.Invoke(target, null);
        }
    }
}
