// Stand-in for the WebView2 control (Microsoft.Web.WebView2.Core / .WinForms), a renderer that cannot
// run off Windows. It renders nothing: once Source is set it writes the address to standard output,
// raises each line read from standard input as a web message on the UI thread, and writes each
// posted message to standard output, so a person can drive a page from a terminal. A test calls
// CoreWebView2.RaiseWebMessage and reads CoreWebView2.PostedMessages / WebMessagePosted instead.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return "stand-in";
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json)
        {
            WebMessageAsJson = json;
        }

        public string WebMessageAsJson { get; private set; }
    }

    public sealed class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception exception)
        {
            InitializationException = exception;
        }

        public bool IsSuccess { get { return InitializationException == null; } }
        public Exception InitializationException { get; private set; }
    }

    public sealed class CoreWebView2
    {
        private readonly List<string> postedMessages = new List<string>();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>Test hook: raised for every posted message, on the posting thread.</summary>
        public event Action<string> WebMessagePosted;

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (postedMessages)
            {
                postedMessages.Add(webMessageAsJson);
            }
            if (Microsoft.Web.WebView2.WinForms.WebView2.UseStandardStreams)
            {
                Console.Out.WriteLine(webMessageAsJson);
                Console.Out.Flush();
            }
            WebMessagePosted?.Invoke(webMessageAsJson);
        }

        /// <summary>Test hook: the messages posted so far.</summary>
        public string[] PostedMessages
        {
            get { lock (postedMessages) return postedMessages.ToArray(); }
        }

        /// <summary>Test hook: the page sends a message (call it on the UI thread).</summary>
        public void RaiseWebMessage(string webMessageAsJson)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        /// <summary>Set false (tests) to keep the control off standard input and output.</summary>
        public static bool UseStandardStreams = true;
        private static WebView2 inputTarget;
        private static Thread inputThread;
        private Uri source;

        public bool AllowExternalDrop { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
            }
            return Task.FromResult(0);
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                if (!UseStandardStreams)
                {
                    return;
                }
                Console.Out.WriteLine("navigate " + value);
                Console.Out.Flush();
                inputTarget = this;
                if (inputThread == null)
                {
                    inputThread = new Thread(ReadStandardInput) { IsBackground = true };
                    inputThread.Start();
                }
            }
        }

        private static void ReadStandardInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                WebView2 target = inputTarget;
                string message = line.Trim();
                if (message.Length == 0 || target == null || target.IsDisposed || !target.IsHandleCreated)
                {
                    continue;
                }
                target.BeginInvoke((Action)delegate
                {
                    target.CoreWebView2?.RaiseWebMessage(message);
                });
            }
        }
    }
}
