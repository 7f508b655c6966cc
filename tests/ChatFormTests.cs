/*
 * Drives the chat window and the tool window end to end, as the page inside them would. Each test
 * starts an in-process BackendServer on a free loopback port, writes its address into a config
 * file, and opens a ChatForm that PageDriver controls. PageDriver serializes each request to JSON
 * and raises it on the form's UI thread. It then collects everything the page posts back in a
 * blocking queue, matching answers by id and events by name, and holds any message that arrives
 * before its wait. Tests change the backend's account and release state between calls and assert
 * on the replies and events that follow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Calmelia.Velbelix.Agent;
using Calmelia.Velbelix.Backend;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Calmelia.Velbelix.Tests
{
    /// <summary>
    /// Shows a form on the test run's UI thread and talks to its page through the WebView2 stand-in's
    /// hooks, as the page would.
    /// </summary>
    internal sealed class PageDriver : IDisposable
    {
        /// <summary>
        /// MaxJsonLength is set to int.MaxValue so long payloads, such as whole session histories,
        /// still serialize and parse without hitting the serializer's default size limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Filled on the UI thread by the WebMessagePosted handler and drained on the test thread
        /// by Next, which waits on it with a timeout.
        /// </summary>
        private readonly BlockingCollection<Dictionary<string, object>> posted = new BlockingCollection<Dictionary<string, object>>();
        // Mono's WinForms posts every await continuation to the first UI thread of the process, so all
        // windows of the test run share one UI thread.
        private static readonly Control Ui = StartUiThread();
        /// <summary>
        /// Both fields are assigned inside the constructor's Invoke, so they are set before any
        /// other member runs.
        /// </summary>
        private Form form;
        private CoreWebView2 core;
        /// <summary>
        /// Request ids count up per driver, giving "t1", "t2" and so on.
        /// </summary>
        private int nextId;

        /// <summary>
        /// The form is built and shown synchronously on the shared UI thread, so when the
        /// constructor returns, the posted-message hook is already attached. Single() throws unless
        /// the form holds exactly one WebView2 among its direct controls.
        /// </summary>
        public PageDriver(Func<Form> createForm)
        {
            // Set before createForm runs, so the value is in place when the form builds its
            // WebView2.
            WebView2.UseStandardStreams = false;
            Ui.Invoke((Action)delegate
            {
                form = createForm();
                core = form.Controls.OfType<WebView2>().Single().CoreWebView2;
                // Attached before Show, so messages the page posts while first displaying are
                // queued rather than missed. Each posted message is cast to a dictionary, so
                // anything that is not a JSON object throws inside the handler.
                core.WebMessagePosted += message => posted.Add((Dictionary<string, object>)Json.DeserializeObject(message));
                form.Show();
            });
        }

        /// <summary>
        /// Runs once per process through the static initializer. It starts a background STA thread
        /// that creates a Control and then runs a message loop with no main form. That loop lasts
        /// until the process ends, because the thread is a background thread. ready.Wait holds the
        /// caller until the control's handle exists, so the first Invoke cannot reach a control
        /// that has no handle yet.
        /// </summary>
        private static Control StartUiThread()
        {
            Control control = null;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            Thread thread = new Thread(() =>
            {
                control = new Control();
                // CreateControl forces the handle to be made on this thread; Invoke marshals calls
                // to whichever thread created the handle.
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }

        /// <summary>
        /// Holds messages taken from the queue that did not match the wait in progress. Later waits
        /// check this list first, so an event that arrives before anyone waits for it is not lost,
        /// and neither is a response that comes in behind an event.
        /// </summary>
        private readonly List<Dictionary<string, object>> unclaimed = new List<Dictionary<string, object>>();

        /// <summary>
        /// Returns the whole response rather than just the result, so tests can check a refusal's
        /// ok and error fields. For example, the third Call on a driver sends id "t3" and returns
        /// only the hostResponse whose id is "t3".
        /// </summary>
        public Dictionary<string, object> Call(string action, params object[] args)
        {
            string id = "t" + (++nextId);
            Raise(new Dictionary<string, object> { { "id", id }, { "action", action }, { "args", args } });
            return Next(message => "hostResponse".Equals(message["type"]) && id.Equals(message["id"]));
        }

        /// <summary>
        /// Fails the test with the page's own error text whenever ok is false; otherwise returns
        /// the result field alone.
        /// </summary>
        public object Result(string action, params object[] args)
        {
            Dictionary<string, object> response = Call(action, args);
            Assert.True((bool)response["ok"], action + ": " + response["error"]);
            return response["result"];
        }

        /// <summary>Sends a message without an id, which gets no answer; safe from any thread.</summary>
        public void Post(string action)
        {
            Raise(new Dictionary<string, object> { { "action", action } });
        }

        /// <summary>
        /// The JSON is built on the calling thread. form.Invoke then blocks until RaiseWebMessage
        /// has returned on the UI thread.
        /// </summary>
        private void Raise(Dictionary<string, object> message)
        {
            string json = Json.Serialize(message);
            form.Invoke((Action)(() => core.RaiseWebMessage(json)));
        }

        /// <summary>
        /// With several names, the first matching event to arrive is returned, along with its data
        /// payload only.
        /// </summary>
        public object WaitEvent(params string[] names)
        {
            return Next(message => "event".Equals(message["type"]) && names.Contains((string)message["name"]))["data"];
        }

        /// <summary>
        /// Parked messages are searched first, in arrival order. After that, each take from the
        /// queue waits up to 60 seconds and fails the test if nothing arrives. Because the timeout
        /// applies per message, a steady stream of unrelated messages can stretch the total wait.
        /// Messages that do not match are parked for later waits.
        /// </summary>
        private Dictionary<string, object> Next(Func<Dictionary<string, object>, bool> match)
        {
            Dictionary<string, object> message = unclaimed.FirstOrDefault(match);
            while (message == null)
            {
                Assert.True(posted.TryTake(out message, 60000), "No answer from the window.");
                if (!match(message))
                {
                    unclaimed.Add(message);
                    message = null;
                }
            }
            // Removing the match means each message is claimed by one wait only.
            unclaimed.Remove(message);
            return message;
        }

        /// <summary>
        /// Only the form is closed; the shared UI thread keeps running for later drivers.
        /// </summary>
        public void Dispose()
        {
            form.Invoke((Action)form.Close);
        }
    }

    /// <summary>
    /// The backend stand-in in-process, the agent pointed at it through llm.config.local.json beside
    /// the test assembly, and a chat window on a fresh history; every test starts signed out, unpaid.
    /// </summary>
    public sealed class ChatFormTests : IDisposable
    {
        private readonly BackendServer backend;
        private readonly string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "llm.config.local.json");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder. It holds
        /// the history, attachments, project folders and the health result, and Dispose removes it
        /// recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "velbelix-chat-" + Guid.NewGuid().ToString("N"));
        private readonly LlmCommandService service;
        private readonly PageDriver page;

        /// <summary>
        /// Order matters here. The config file is written before DesktopAuthService and ChatForm
        /// are created, so they pick up this test's backend address. LogoutJson then clears any
        /// sign-in left from an earlier test.
        /// </summary>
        public ChatFormTests()
        {
            // Binding port 0 lets the OS pick a free port; the probe is stopped so BackendServer
            // can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            backend = new BackendServer(port);
            backend.Start();
            File.WriteAllText(configPath, "{\"AuthBaseUrl\":\"" + backend.BaseUrl + "\"}");
            new DesktopAuthService().LogoutJson();
            Directory.CreateDirectory(folder);
            // The same agent goes to both the service and the form. SolidWorksSelectionIsShown
            // runs tools through the service and then reads the selection back through the form.
            SolidWorksAgent agent = new SolidWorksAgent(new SolidWorksController());
            service = new LlmCommandService(agent, new AutoCADAgent(new AutoCADBridgeController(new AutoCADBridgeClient(new NamedPipeAutoCADBridgeTransport()))));
            page = new PageDriver(() => new ChatForm(agent, service, new JsonlChatHistoryStore(Path.Combine(folder, "history"))));
        }

        /// <summary>
        /// The form closes first, and logout runs while the backend is still up. Only after that
        /// are the backend, the config file and the folder removed.
        /// </summary>
        public void Dispose()
        {
            page.Dispose();
            new DesktopAuthService().LogoutJson();
            backend.Dispose();
            File.Delete(configPath);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The paid flag is set before login, so the account state the window loads at sign-in
        /// already reflects it.
        /// </summary>
        private void SignIn(bool paid)
        {
            backend.AccountPaid = paid;
            page.Result("login", "user@example.com", "secret");
        }

        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and JSON
        /// arrays into object[], which is why tests cast every nested value.
        /// </summary>
        private static Dictionary<string, object> Object(object value)
        {
            return (Dictionary<string, object>)value;
        }

        [Fact]
        public void StartupStateShowsProductModelsAndSessions()
        {
            // A fresh history should show the product version, the default text model both listed
            // and selected, no sessions and a signed-out user.
            Dictionary<string, object> state = Object(page.Result("getInitialState"));
            Assert.Equal(ProductInfo.ProductVersion, state["version"]);
            Assert.Contains(((object[])state["models"]).Select(Object), model => ProductInfo.DefaultTextModel.Equals(model["id"]));
            Assert.Equal(ProductInfo.DefaultTextModel, state["currentModel"]);
            Assert.Empty((object[])state["sessions"]);
            Assert.False((bool)Object(state["auth"])["isLoggedIn"]);
        }

        [Fact]
        public void SendIsRefusedWhileUnpaidAndAnsweredOncePaid()
        {
            SignIn(false);
            // Call is used instead of Result because a refusal with ok false is expected here;
            // only a fixed fragment of the error text is checked.
            Dictionary<string, object> refused = page.Call("sendMessage", "hello");
            Assert.False((bool)refused["ok"]);
            Assert.Contains("到期", (string)refused["error"]);

            // The backend flag changes first, and getAccountInfo is then asked with true before
            // the next send; the send that follows is expected to go through.
            backend.AccountPaid = true;
            page.Result("getAccountInfo", true);
            Dictionary<string, object> turn = Object(page.Result("sendMessage", "hello there"));
            // A turn id is 32 lowercase hex characters, the same shape as Guid.ToString("N"). A
            // conversation id may hold only printable ASCII.
            Assert.Matches("^[0-9a-f]{32}$", (string)turn["turnId"]);
            Assert.Matches("^[\\x20-\\x7e]+$", (string)turn["conversationId"]);
            // The backend's reply to "hello there" is expected to be that text prefixed with "You
            // said: ".
            Assert.Equal("You said: hello there", Object(page.WaitEvent("turnCompleted"))["Content"]);
            // The saved history for the conversation holds exactly one user entry followed by one
            // assistant entry.
            object[] events = (object[])Object(page.Result("switchSession", turn["conversationId"]))["events"];
            Assert.Equal(new[] { "user", "assistant" }, events.Select(e => (string)Object(e)["Role"]).ToArray());
        }

        [Fact]
        public void CancelStopsTheTurn()
        {
            SignIn(true);
            // The handler posts cancel the moment a model request starts, from whatever thread
            // raises the event, so the cancel lands mid-turn. Either completion event is accepted,
            // but it must carry cancelled set to true.
            service.ModelRequestStarted += () => page.Post("cancel");
            page.Result("sendMessage", "first");
            Assert.True((bool)Object(page.WaitEvent("turnCompleted", "turnFailed"))["cancelled"]);
        }

        [Fact]
        public void EditAndResendReplacesTheTurn()
        {
            SignIn(true);
            string turnId = (string)Object(page.Result("sendMessage", "first"))["turnId"];
            page.WaitEvent("turnCompleted");
            // After the edit, the history holds only the new pair, which shows the first turn was
            // replaced rather than followed by a second one.
            page.Result("editAndResend", turnId, "second");
            Assert.Equal("You said: second", Object(page.WaitEvent("turnCompleted"))["Content"]);
            object[] events = (object[])Object(page.Result("getInitialState"))["events"];
            Assert.Equal(new[] { "second", "You said: second" }, events.Select(e => (string)Object(e)["Content"]).ToArray());
        }

        [Fact]
        public void SessionsAndProjectsAreCreatedSwitchedAndManaged()
        {
            string project = Path.Combine(folder, "Gearbox");
            Directory.CreateDirectory(project);
            // One session is created inside the project folder and one with an empty path, which
            // puts it outside any project.
            string first = (string)Object(page.Result("newSession", project))["activeSessionId"];
            string second = (string)Object(page.Result("newSession", ""))["activeSessionId"];
            Assert.Equal(first, Object(page.Result("switchSession", first))["activeSessionId"]);
            page.Result("renameSession", first, "Housing");
            page.Result("renameProject", project, "Gears");
            page.Result("setProjectPinned", project, true);
            // The first listed session is expected to be the renamed one, showing the new title,
            // the renamed project and the pin.
            Dictionary<string, object> listed = Object(((object[])page.Result("listSessions"))[0]);
            Assert.Equal(new object[] { "Housing", "Gears", true }, new[] { listed["Title"], listed["ProjectName"], listed["ProjectPinned"] });
            // Deleting the project removes its session, leaving only the second one; deleting that
            // leaves the list empty.
            page.Result("deleteProject", project);
            Assert.Equal(second, ((object[])page.Result("listSessions")).Select(s => Object(s)["SessionId"]).Single());
            Assert.Empty((object[])Object(page.Result("deleteSession", second))["sessions"]);
        }

        [Fact]
        public void ModelsAreListedAndSetOnlyWhenOffered()
        {
            // Switching models is expected to work for a signed-in but unpaid user. An unknown id
            // is refused and leaves the current model unchanged.
            SignIn(false);
            Assert.Equal(ProductInfo.DefaultVisionModel, Object(page.Result("setModel", ProductInfo.DefaultVisionModel))["currentModel"]);
            Assert.False((bool)page.Call("setModel", "no-such-model")["ok"]);
            Assert.Equal(ProductInfo.DefaultVisionModel, Object(page.Result("getModels"))["currentModel"]);
        }

        [Fact]
        public void SolidWorksSelectionIsShown()
        {
            SignIn(false);
            // Tools run straight through the service, not through the page.
            service.ExecuteToolForTest("ensure_solidworks_session", "{}");
            service.ExecuteToolForTest("new_part", "{}");
            service.ExecuteToolForTest("select_reference_plane", "{\"plane\":\"front\"}");
            string shown = "";
            // selectionChanged may first arrive with empty text, so events are consumed until one
            // carries a selection. That text must then match what getSelection returns.
            while (shown.Length == 0)
            {
                shown = (string)page.WaitEvent("selectionChanged");
            }
            Assert.StartsWith("当前选择", shown);
            Assert.Equal(shown, page.Result("getSelection"));
        }

        [Fact]
        public void ToolWindowListsAndRunsTools()
        {
            SignIn(false);
            // A second driver shares the same UI thread and closes its form when the using block
            // ends.
            using (PageDriver tools = new PageDriver(() => new ToolTestForm(service)))
            {
                Assert.Equal(41, ((object[])tools.Result("getToolDefinitions")).Length);
                // executeTool takes a tool name and its arguments as a JSON string.
                Dictionary<string, object> run = Object(tools.Result("executeTool", "ensure_solidworks_session", "{}"));
                Assert.Contains("Process ID", (string)run["message"]);
                Assert.False((bool)run["shouldExit"]);
            }
        }

        [Fact]
        public void HealthLaunchWritesItsResultFile()
        {
            // Launches a separate agent process in its post-update health mode. XDG_DATA_HOME
            // points at the test folder, so the result file is expected under
            // folder/Calmelia/velbelix/updates/9.9.9.
            string token = new string('a', 64);
            string result = Path.Combine(folder, "Calmelia", "velbelix", "updates", "9.9.9", "health-result.json");
            // UseShellExecute must be false for the redirects and for the EnvironmentVariables
            // change to take effect.
            ProcessStartInfo start = new ProcessStartInfo("mono", "velbelix.Agent.exe --post-update-token " + token + " --post-update-result \"" + result + "\" --post-update-expected " + ProductInfo.ProductVersion)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
            using (Process agent = Process.Start(start))
            {
                try
                {
                    // Polls every 100 ms, up to 300 times, which is about 30 seconds. If the file
                    // never appears, ReadAllText throws and the test fails.
                    for (int i = 0; i < 300 && !File.Exists(result); i++)
                    {
                        Thread.Sleep(100);
                    }
                    Dictionary<string, object> health = Object(new JavaScriptSerializer().DeserializeObject(File.ReadAllText(result)));
                    // The file must echo the token, report healthy, and count 41 and 46 tools for
                    // the two agents.
                    Assert.Equal(new object[] { token, true, 41, 46 }, new[] { health["token"], health["healthy"], health["solidWorksTools"], health["autoCadTools"] });
                }
                finally
                {
                    // The agent is killed whether or not the assertions pass.
                    agent.Kill();
                    agent.WaitForExit();
                }
            }
        }

        [Fact]
        public void LoginGivesAccountAndUsageAndAWrongPasswordIsRefused()
        {
            SignIn(false);
            Assert.Equal("user@example.com", Object(Object(page.Result("getAuthState"))["user"])["email"]);
            // An unpaid account reports the status "expired".
            Assert.Equal("expired", Object(Object(page.Result("getAccountInfo", true))["account"])["status"]);
            Assert.True(Object(page.Result("getUsage")).ContainsKey("totalTokens"));
            page.Result("logout");
            // A wrong password is refused and leaves the window signed out after the earlier
            // logout.
            Assert.False((bool)page.Call("login", "user@example.com", "wrong")["ok"]);
            Assert.False((bool)Object(page.Result("getAuthState"))["isLoggedIn"]);
        }

        [Fact]
        public void AnImageAndADrawingReachTheModel()
        {
            SignIn(true);
            string image = Path.Combine(folder, "bracket.png");
            // A 40x30 blank bitmap gives the vision step an image file to read.
            using (Bitmap bitmap = new Bitmap(40, 30))
            {
                bitmap.Save(image);
            }
            string drawing = Path.Combine(folder, "plate.dxf");
            // A minimal DXF holding one LINE on layer OUTLINE, running from (0,0) to (100,0).
            File.WriteAllText(drawing, "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\nOUTLINE\n10\n0\n20\n0\n11\n100\n21\n0\n0\nENDSEC\n0\nEOF\n");
            Assert.Equal(2, ((object[])Object(page.Result("addAttachmentPaths", image, drawing))["attachments"]).Length);
            page.Result("sendMessage", "check these");
            string vision = (string)page.WaitEvent("visionExtraction");
            string reply = (string)Object(page.WaitEvent("turnCompleted"))["Content"];
            Assert.Contains("bracket.png", vision);
            // The vision extraction must name the image and appear verbatim in the reply. The
            // reply must also carry the drawing analysis, including its single LINE.
            Assert.Contains(vision, reply);
            Assert.Contains("plate.dxf", reply);
            Assert.Contains("entityTypes=LINE=1", reply);
        }

        [Fact]
        public void MoreThanThreeAttachmentsAreRefused()
        {
            string[] paths = Enumerable.Range(0, 4).Select(i => Path.Combine(folder, i + ".dxf")).ToArray();
            // Each file holds only an EOF marker, which is enough to count as an attachment.
            paths.ToList().ForEach(path => File.WriteAllText(path, "0\nEOF\n"));
            Assert.Equal(3, ((object[])Object(page.Result("addAttachmentPaths", paths.Take(3).ToArray()))["attachments"]).Length);
            // The outer response is ok, so Result passes; the refusal shows in the result's own ok
            // field, and the list stays at three.
            Dictionary<string, object> refused = Object(page.Result("addAttachmentPaths", paths[3]));
            Assert.False((bool)refused["ok"]);
            Assert.Equal(3, ((object[])refused["attachments"]).Length);
        }

        [Fact]
        public void UpdateCheckFindsNothingNewAndAnUnverifiedPackageIsNotStarted()
        {
            // An updateState event in idle or failed is awaited before any request, so whatever
            // state the window reports on its own settles first.
            WaitUpdateState("idle", "failed");
            List<Dictionary<string, object>> releases = backend.Releases.ToList();
            // With no releases on the backend, the check ends idle with the decision no_update;
            // the list is restored afterwards.
            backend.Releases.Clear();
            page.Result("checkForUpdates");
            Dictionary<string, object> idle = WaitUpdateState("idle", "failed");
            Assert.Equal(new object[] { "idle", "no_update" }, new[] { idle["state"], idle["decision"] });

            backend.Releases.AddRange(releases);
            page.Result("checkForUpdates");
            // Once the releases are back, the check ends in failed or downloaded and must carry a
            // non-empty errorCode. startUpdate then refuses with update_not_ready.
            Assert.NotEqual("", WaitUpdateState("failed", "downloaded")["errorCode"]);
            Assert.Equal("update_not_ready", Object(page.Result("startUpdate"))["errorCode"]);
        }

        /// <summary>
        /// updateState events in any other state are consumed and dropped rather than parked. Each
        /// wait is bounded by Next's 60-second timeout per message.
        /// </summary>
        private Dictionary<string, object> WaitUpdateState(params string[] states)
        {
            while (true)
            {
                Dictionary<string, object> state = Object(page.WaitEvent("updateState"));
                if (states.Contains((string)state["state"]))
                {
                    return state;
                }
            }
        }
    }
}
