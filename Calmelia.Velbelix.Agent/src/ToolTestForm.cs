/*
 * A WinForms window hosts a WebView2 page, ui/tools.html, that lists the available tools and runs
 * them one at a time. The constructor sets up the window and starts initialization without waiting
 * for it. Once the browser core exists, the message handler is attached and the page is loaded.
 * Each page message is a JSON object with id, action and args. It is parsed, dispatched through
 * HandleHostAction to LlmCommandService, and answered with a hostResponse that carries the same
 * id. Failures are logged and returned to the page with ok set to false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class ToolTestForm : Form
    {
        private readonly LlmCommandService llm;
        private readonly WebView2 page;
        private readonly System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();

        public ToolTestForm(LlmCommandService llm)
        {
            this.llm = llm;
            // Raises the serializer's default length cap, so large tool definition lists or
            // results can be serialized without hitting that limit.
            serializer.MaxJsonLength = int.MaxValue;
            Text = "Orbitex CAD 智能体 Tool Test";
            Size = new Size(1120, 760);
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = ChatForm.GetTrayIcon();

            page = new WebView2
            {
                Dock = DockStyle.Fill,
                AllowExternalDrop = false
            };
            page.CoreWebView2InitializationCompleted += PageInitializationCompleted;
            Controls.Add(page);

            // This call is async void, so the constructor returns before the page exists. Errors
            // are handled inside the method rather than thrown here.
            InitializePageAsync(GetToolsHtmlPath());
        }

        private async void InitializePageAsync(string toolsHtmlPath)
        {
            try
            {
                string userDataFolder = AppPaths.WebView2UserData;
                // The user data folder is created before the environment that uses it is built.
                Directory.CreateDirectory(userDataFolder);
                CoreWebView2Environment environment = await WebView2EnvironmentFactory.CreateAsync(userDataFolder);
                await page.EnsureCoreWebView2Async(environment);
                if (page.CoreWebView2 == null)
                {
                    throw new InvalidOperationException("WebView2 core was not created.");
                }

                // The message handler is attached before Source is set, so messages the page posts
                // while loading reach it.
                page.CoreWebView2.WebMessageReceived += PageWebMessageReceived;
                page.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                page.CoreWebView2.Settings.AreDevToolsEnabled = true;
                page.Source = new Uri(toolsHtmlPath);
            }
            catch (Exception ex)
            {
                // The form stays open with no page; the error is both logged and shown to the
                // user.
                AppLogger.Log("Failed to initialize tool WebView2: " + ex);
                MessageBox.Show(this, "Orbitex CAD 智能体 无法初始化 Tool 测试页面。程序已尝试自动安装 Microsoft Edge WebView2 Runtime；请确认网络可用，或手动安装后重试。\r\n\r\n" + ex.Message, "Orbitex CAD 智能体 Tool Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void PageInitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // This handler only logs. The user-facing message box comes from the catch in
            // InitializePageAsync.
            if (!e.IsSuccess)
            {
                AppLogger.Log("Tool WebView2 initialization failed: " + (e.InitializationException == null ? null : e.InitializationException.ToString()));
            }
        }

        private void PageWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Declared outside the try so the catch can still answer the request. If parsing fails
            // before the id is read, it stays null and no reply is sent.
            object messageId = null;
            try
            {
                // If the page posted a plain string or an array, the cast yields null, and the
                // message is rejected.
                Dictionary<string, object> message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
                if (message == null)
                {
                    throw new InvalidOperationException("Invalid WebView2 message.");
                }

                messageId = GetMessageValue(message, "id");
                // A missing action becomes an empty string, which falls through to the
                // unknown-action error.
                string action = Convert.ToString(GetMessageValue(message, "action"));
                object[] args = GetMessageArguments(message);
                object result = HandleHostAction(action, args);
                SendHostResponse(messageId, true, result, null);
            }
            catch (Exception ex)
            {
                AppLogger.Log("Failed to handle tool WebView2 message: " + ex);
                SendHostResponse(messageId, false, null, ex.Message);
            }
        }

        private object HandleHostAction(string action, object[] arguments)
        {
            switch (action)
            {
                case "getToolDefinitions":
                    return llm.GetToolDefinitions();
                case "executeTool":
                    // The first two arguments are passed as strings; a missing one becomes an
                    // empty string rather than failing here.
                    return llm.ExecuteToolForTest(GetArgumentString(arguments, 0), GetArgumentString(arguments, 1));
                default:
                    throw new InvalidOperationException("Unknown Tool WebView2 host action: " + action);
            }
        }

        private void SendHostResponse(object messageId, bool ok, object result, string error)
        {
            // Nothing is posted without a core or without an id, because the page could not match
            // the reply to a request.
            if (page.CoreWebView2 != null && messageId != null)
            {
                Dictionary<string, object> response = new Dictionary<string, object>
                {
                    { "type", "hostResponse" },
                    { "id", messageId },
                    { "ok", ok },
                    { "result", result },
                    { "error", error ?? string.Empty }
                };
                page.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(response));
            }
        }

        internal static object GetMessageValue(Dictionary<string, object> message, string key)
        {
            object value;
            // Returns null both for a missing key and for a key whose value is null.
            return message.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Normalizes args: missing gives an empty array, an object[] is returned as is, an
        /// ArrayList is copied, and any other single value is wrapped. For example, "args": "box"
        /// gives ["box"].
        /// </summary>
        internal static object[] GetMessageArguments(Dictionary<string, object> message)
        {
            object value = GetMessageValue(message, "args");
            if (value == null)
            {
                return new object[0];
            }

            object[] objectArray = value as object[];
            if (objectArray != null)
            {
                return objectArray;
            }

            ArrayList arrayList = value as ArrayList;
            if (arrayList != null)
            {
                return arrayList.ToArray();
            }

            return new[] { value };
        }

        internal static string GetArgumentString(object[] arguments, int index)
        {
            // Any out-of-range index or null entry yields an empty string; for example, index 1
            // with one argument returns "".
            if (arguments == null || index < 0 || index >= arguments.Length || arguments[index] == null)
            {
                return string.Empty;
            }

            return Convert.ToString(arguments[index]);
        }

        /// <summary>
        /// Prefers ui/tools.html beside the executable, then under the current directory. If
        /// neither exists, the base-directory path is returned anyway.
        /// </summary>
        private static string GetToolsHtmlPath()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "tools.html");
            if (File.Exists(path))
            {
                return path;
            }

            string fallback = Path.Combine(Environment.CurrentDirectory, "ui", "tools.html");
            return File.Exists(fallback) ? fallback : path;
        }
    }
}
