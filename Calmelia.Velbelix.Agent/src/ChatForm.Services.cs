/*
 * Answers the chat page's account, usage, model profile, attachment, payment and update requests.
 * HandleServiceAction is the fallback of ChatForm's host action switch and sends each remaining
 * action name to the service for that area. Files the user picks, passes by path or pastes wait in
 * pendingAttachments until a message is sent, when TakePendingAttachments uploads them and clears
 * the list. The update manager is built in InitializeServices, started on load unless the
 * post-update health check is pending, and disposed when the form closes. Its state changes reach
 * the page as updateState events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// The chat page's account, usage, model profile, attachment, payment and update actions; each
    /// service answers with JSON text, which the page receives as objects.
    /// </summary>
    internal sealed partial class ChatForm
    {
        /// <summary>
        /// One instance per service area, created with the form and shared by every request from
        /// the page.
        /// </summary>
        private readonly DesktopUsageService usage = new DesktopUsageService();
        private readonly DesktopModelProfileService modelProfiles = new DesktopModelProfileService();
        private readonly DesktopPaymentService payments = new DesktopPaymentService();
        private readonly DesktopImageUploadService imageUploads = new DesktopImageUploadService();
        private readonly DesktopEngineeringFileUploadService engineeringUploads = new DesktopEngineeringFileUploadService();
        /// <summary>
        /// Each entry is a dictionary with a filePath key. The list is replaced whole when a batch
        /// is accepted or a message takes it, and only removeAttachment edits it in place. Answers
        /// hand the page this same list object, not a copy.
        /// </summary>
        private List<Dictionary<string, object>> pendingAttachments = new List<Dictionary<string, object>>();
        /// <summary>
        /// Built in InitializeServices, which the constructor calls, so it exists before any page
        /// request or load event uses it.
        /// </summary>
        private UpdateManager updates;
        /// <summary>
        /// Read by StartServices at load; while true, the update manager is not started there.
        /// </summary>
        private bool postUpdateHealthMode;

        /// <summary>
        /// While the updater waits for the relaunched version's health result, no update is
        /// checked or started; once the check has passed, the update manager starts.
        /// </summary>
        public void SetPostUpdateHealthMode(bool enabled)
        {
            // The manager starts only on a change from true to false, so a repeated false call
            // does not start it twice. Without a handle the form has not loaded yet, and
            // StartServices starts it then because the flag is already false.
            bool wasEnabled = postUpdateHealthMode;
            postUpdateHealthMode = enabled;
            if (wasEnabled && !enabled && IsHandleCreated)
            {
                updates.Start();
            }
        }

        private void InitializeServices()
        {
            // The first delegate tells the manager whether a turn is running by reading
            // activeTurnId. The second closes the form through BeginInvoke, so the close runs on
            // the UI thread whichever thread asks for it.
            updates = new UpdateManager(() => !string.IsNullOrEmpty(activeTurnId), () => BeginInvoke((Action)Close));
            // Each change re-reads the full state JSON; PushEvent moves the push to the UI thread.
            updates.StateChanged += () => PushEvent("updateState", Parse(updates.GetStateJson()));
        }

        private void StartServices()
        {
            if (!postUpdateHealthMode)
            {
                updates.Start();
            }
        }

        private void StopServices()
        {
            updates.Dispose();
        }

        /// <summary>
        /// Adds the auth, attachment and update blocks to the getInitialState answer; attachments
        /// go in as the live list.
        /// </summary>
        private void AddServiceState(Dictionary<string, object> state)
        {
            state["auth"] = Parse(auth.GetStateJson());
            state["attachments"] = pendingAttachments;
            state["update"] = Parse(updates.GetStateJson());
        }

        private object HandleServiceAction(string action, object[] arguments)
        {
            switch (action)
            {
                case "getAuthState":
                    return Parse(auth.GetStateJson());
                case "login":
                    // The login answer is kept and returned whatever happens with the profiles
                    // below. The user's model profiles are fetched after login and handed to the
                    // command service only when the fetch reports them loaded.
                    object loginState = Parse(auth.LoginJson(Argument(arguments, 0), Argument(arguments, 1), Argument(arguments, 2)));
                    bool loaded;
                    object[] userModels = modelProfiles.GetUserModelOptions(out loaded);
                    if (loaded)
                    {
                        llm.SyncUserModelProfiles(userModels);
                    }
                    return loginState;
                case "logout":
                    return Parse(auth.LogoutJson());
                case "changePassword":
                    return Parse(auth.ChangePasswordJson(Argument(arguments, 0), Argument(arguments, 1), Argument(arguments, 2)));
                case "getAccountInfo":
                    // Only the text true, in any letter case, turns the option on; any other text
                    // is false.
                    return Parse(auth.GetAccountInfoJson(string.Equals(Argument(arguments, 0), "true", StringComparison.OrdinalIgnoreCase)));
                case "getUsage":
                    return Parse(usage.GetUsageQuotaJson());
                case "createModelProfile":
                    // A draft spans eight arguments. Update takes the profile id first, so its
                    // draft starts at index 1.
                    return Parse(modelProfiles.CreateProfileJson(ProfileDraft(arguments, 0)));
                case "updateModelProfile":
                    return Parse(modelProfiles.UpdateProfileJson(Argument(arguments, 0), ProfileDraft(arguments, 1)));
                case "deleteModelProfile":
                    return Parse(modelProfiles.DeleteProfileJson(Argument(arguments, 0)));
                case "pickAttachments":
                    using (OpenFileDialog dialog = new OpenFileDialog())
                    {
                        // Offers DWG, DXF and common image extensions, plus an all-files choice.
                        dialog.Filter = "DWG/DXF/图片|*.dwg;*.dxf;*.jpg;*.jpeg;*.png;*.bmp|所有文件|*.*";
                        dialog.Multiselect = true;
                        // A cancelled dialog passes no new paths, so the answer reports the
                        // current list again.
                        return AddPendingAttachments(dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileNames : new string[0]);
                    }
                case "addAttachmentPaths":
                    // Each argument is converted to a string and taken as a file path, going
                    // through the same batch rule as picked files.
                    return AddPendingAttachments(arguments.Select(argument => Convert.ToString(argument)));
                case "pasteAttachments":
                    // Arguments that are not dictionaries are skipped by OfType. Each payload's
                    // file name, MIME type and base64 data are read by key, and the resulting
                    // attachments' filePath values then go through the normal batch rule.
                    ComposerPendingAttachmentBatchResult pasted = ComposerAttachmentSupport.CreatePendingAttachmentBatchFromPastedPayloads(
                        arguments.OfType<Dictionary<string, object>>().Select(payload => new ComposerPastedAttachmentPayload
                        {
                            FileName = Convert.ToString(ToolTestForm.GetMessageValue(payload, "fileName")),
                            MimeType = Convert.ToString(ToolTestForm.GetMessageValue(payload, "mimeType")),
                            Base64Data = Convert.ToString(ToolTestForm.GetMessageValue(payload, "base64Data"))
                        }),
                        null);
                    // A refused paste answers with its own error and leaves the pending list
                    // untouched.
                    return pasted.Ok ? AddPendingAttachments(pasted.Attachments.Select(a => Convert.ToString(a["filePath"]))) : AttachmentState(pasted);
                case "removeAttachment":
                    // The index is the position in pendingAttachments as the page last received
                    // it. Text that is not a number, or an index out of range, throws, and the
                    // page gets a failed hostResponse.
                    pendingAttachments.RemoveAt(int.Parse(Argument(arguments, 0)));
                    return AttachmentState(null);
                case "getPaymentPlans":
                    return Parse(payments.GetPaymentPlansJson());
                case "startPayment":
                    return Parse(payments.StartPaymentJson(Argument(arguments, 0)));
                case "getPaymentStatus":
                    return Parse(payments.GetPaymentStatusJson(Argument(arguments, 0)));
                case "getPaymentOrders":
                    return Parse(payments.GetPaymentOrdersJson());
                case "getUpdateState":
                    return Parse(updates.GetStateJson());
                case "checkForUpdates":
                    return Parse(updates.CheckForUpdatesJson());
                case "deferUpdate":
                    return Parse(updates.DeferUpdateJson());
                case "startUpdate":
                    return Parse(updates.StartUpdateJson());
                case "getReleaseHistory":
                    // It blocks on an await that needs this thread's context, so it runs on the pool.
                    return Parse(Task.Run(() => updates.GetReleaseHistoryJson(AppDomain.CurrentDomain.BaseDirectory)).Result);
                default:
                    // Names that neither ChatForm's switch nor this one knows end here; the
                    // exception becomes a failed hostResponse.
                    throw new InvalidOperationException("Unknown chat WebView2 host action: " + action);
            }
        }

        /// <summary>
        /// The pending files and the new ones go through ComposerAttachmentSupport together, so its
        /// limit of three applies to everything a message will carry. A refused batch leaves the
        /// pending list as it was.
        /// </summary>
        private object AddPendingAttachments(IEnumerable<string> filePaths)
        {
            ComposerPendingAttachmentBatchResult batch = ComposerAttachmentSupport.CreatePendingAttachmentBatch(
                pendingAttachments.Select(a => Convert.ToString(a["filePath"])).Concat(filePaths));
            // The list changes only when the batch holds at least one attachment, whatever its Ok
            // flag says.
            if (batch.Attachments.Count > 0)
            {
                pendingAttachments = batch.Attachments;
            }
            return AttachmentState(batch);
        }

        /// <summary>
        /// batch is null after a removal, which reports ok with an empty error.
        /// </summary>
        private object AttachmentState(ComposerPendingAttachmentBatchResult batch)
        {
            return new Dictionary<string, object>
            {
                { "ok", batch == null || batch.Ok },
                { "error", batch == null ? string.Empty : batch.ErrorMessage },
                { "attachments", pendingAttachments }
            };
        }

        /// <summary>
        /// Images are compressed and attached for the vision step; DWG/DXF files are analysed and
        /// sent as engineering files. Returns the attachments for the history, and empties the
        /// pending list.
        /// </summary>
        private string TakePendingAttachments(string conversationId, List<LlmImageAttachment> images, List<LlmFileAttachment> files)
        {
            // Uploads run one after another on the calling thread. A failed upload throws from
            // UploadedAttachment before the list is cleared, so the pending files stay, while
            // images and files may already hold earlier entries.
            foreach (Dictionary<string, object> pending in pendingAttachments)
            {
                string filePath = Convert.ToString(pending["filePath"]);
                // The type is decided by path alone; anything that is not a supported image path
                // goes down the engineering branch.
                if (ComposerAttachmentSupport.IsSupportedImagePath(filePath))
                {
                    Dictionary<string, object> image = UploadedAttachment(imageUploads.CompressAndUploadPathJson(filePath, conversationId));
                    images.Add(new LlmImageAttachment
                    {
                        ObjectKey = Convert.ToString(image["objectKey"]),
                        FileName = Convert.ToString(image["fileName"]),
                        FilePath = Convert.ToString(image["filePath"]),
                        MimeType = Convert.ToString(image["mimeType"]),
                        SizeBytes = Convert.ToInt32(image["sizeBytes"])
                    });
                    continue;
                }

                // The analyser builds the attachment from the local file; only the object key and
                // MIME type come from the upload response.
                LlmFileAttachment file = EngineeringFileAttachmentAnalyzer.Analyze(filePath);
                Dictionary<string, object> uploaded = UploadedAttachment(engineeringUploads.UploadPathJson(filePath, conversationId));
                file.ObjectKey = Convert.ToString(uploaded["objectKey"]);
                file.MimeType = Convert.ToString(uploaded["mimeType"]);
                files.Add(file);
            }

            // Serialized before the list is replaced. A message without attachments stores null
            // rather than an empty array.
            string attachmentJson = pendingAttachments.Count == 0 ? null : serializer.Serialize(pendingAttachments);
            pendingAttachments = new List<Dictionary<string, object>>();
            return attachmentJson;
        }

        /// <summary>
        /// Unwraps an upload response: ok true yields its attachment dictionary, ok false throws
        /// with error.message, or with a generic text when no error object is present.
        /// </summary>
        private Dictionary<string, object> UploadedAttachment(string json)
        {
            Dictionary<string, object> response = (Dictionary<string, object>)Parse(json);
            if (!Convert.ToBoolean(response["ok"]))
            {
                Dictionary<string, object> error = ToolTestForm.GetMessageValue(response, "error") as Dictionary<string, object>;
                throw new InvalidOperationException(error == null ? "Attachment upload failed." : Convert.ToString(ToolTestForm.GetMessageValue(error, "message")));
            }
            return (Dictionary<string, object>)response["attachment"];
        }

        /// <summary>
        /// Passes eight consecutive page arguments, starting at first, to FromPage in order; with
        /// first 1 it reads indexes 1 to 8.
        /// </summary>
        private static DesktopModelProfileDraft ProfileDraft(object[] arguments, int first)
        {
            return DesktopModelProfileDraft.FromPage(
                Argument(arguments, first),
                Argument(arguments, first + 1),
                Argument(arguments, first + 2),
                Argument(arguments, first + 3),
                Argument(arguments, first + 4),
                Argument(arguments, first + 5),
                Argument(arguments, first + 6),
                Argument(arguments, first + 7));
        }

        /// <summary>
        /// JavaScriptSerializer returns dictionaries for JSON objects and object arrays for JSON
        /// arrays; the form's serializer has its length limit lifted in the constructor.
        /// </summary>
        private object Parse(string json)
        {
            return serializer.DeserializeObject(json);
        }
    }
}
