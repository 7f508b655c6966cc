/*
 * Turns file paths or pasted base64 data into pending attachment dictionaries, accepting only
 * DWG/DXF drawings and JPG, PNG or BMP images. A path batch is counted against MaxAttachmentCount,
 * and then each path is checked and turned into a payload. A pasted batch first decodes each
 * payload into its own temp folder, then hands the written paths to the same path batch and merges
 * the errors from both stages. Payloads carry pending set to true, which IsPendingAttachment reads
 * back, while ShouldTreatAsImageAttachment judges payloads that already have an objectKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Calmelia.Velbelix.Agent
{
    internal static class ComposerAttachmentSupport
    {
        /// <summary>
        /// Upper bound on one batch. It is checked against the non-blank paths or non-null pasted
        /// payloads before any of them is opened; exceeding it returns a failed result with no
        /// attachments.
        /// </summary>
        public const int MaxAttachmentCount = 3;

        public static ComposerPendingAttachmentBatchResult CreatePendingAttachmentBatch(IEnumerable<string> filePaths)
        {
            var normalizedPaths = new List<string>();
            if (filePaths != null)
            {
                foreach (var filePath in filePaths)
                {
                    // Blank paths are dropped without an error and do not count toward the limit,
                    // so [a.png, "", b.dwg] counts as 2.
                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        normalizedPaths.Add(filePath);
                    }
                }
            }

            var batchResult = new ComposerPendingAttachmentBatchResult();
            if (normalizedPaths.Count > MaxAttachmentCount)
            {
                batchResult.Ok = false;
                batchResult.ErrorMessage = "Only up to " + MaxAttachmentCount + " DWG/DXF or image attachments can be added at once.";
                return batchResult;
            }

            for (var index = 0; index < normalizedPaths.Count; index++)
            {
                Dictionary<string, object> payload;
                string error;
                // Each path is tried on its own, so one bad file does not stop the rest; every
                // failing path reports a non-empty error here.
                if (TryCreatePendingAttachment(normalizedPaths[index], out payload, out error))
                {
                    batchResult.Attachments.Add(payload);
                }
                else if (!string.IsNullOrWhiteSpace(error))
                {
                    batchResult.Errors.Add(error);
                }
            }

            // Ok needs at least one attachment and no errors. A partial batch returns its good
            // attachments with Ok false, and an empty input gives Ok false with an empty
            // ErrorMessage.
            batchResult.Ok = batchResult.Attachments.Count > 0 && batchResult.Errors.Count == 0;
            if (batchResult.Errors.Count > 0)
            {
                batchResult.ErrorMessage = string.Join("\n", batchResult.Errors.ToArray());
            }

            return batchResult;
        }

        public static ComposerPendingAttachmentBatchResult CreatePendingAttachmentBatchFromPastedPayloads(IEnumerable<ComposerPastedAttachmentPayload> pastedPayloads, string tempDirectory)
        {
            var normalizedPayloads = new List<ComposerPastedAttachmentPayload>();
            if (pastedPayloads != null)
            {
                foreach (var pastedPayload in pastedPayloads)
                {
                    // Null payloads are skipped silently, like blank paths in the path batch.
                    if (pastedPayload != null)
                    {
                        normalizedPayloads.Add(pastedPayload);
                    }
                }
            }

            var batchResult = new ComposerPendingAttachmentBatchResult();
            if (normalizedPayloads.Count > MaxAttachmentCount)
            {
                batchResult.Ok = false;
                batchResult.ErrorMessage = "Only up to " + MaxAttachmentCount + " DWG/DXF or image attachments can be added at once.";
                return batchResult;
            }

            var filePaths = new List<string>();
            for (var index = 0; index < normalizedPayloads.Count; index++)
            {
                string error;
                // A decode or empty-data failure is recorded and the payload left out; IO failures
                // while writing are not caught and leave this method.
                var filePath = MaterializePastedPayload(normalizedPayloads[index], tempDirectory, out error);
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    filePaths.Add(filePath);
                }
                else if (!string.IsNullOrWhiteSpace(error))
                {
                    batchResult.Errors.Add(error);
                }
            }

            // At most MaxAttachmentCount files reach here, so the nested limit check cannot fire.
            // Paste errors come first, then errors from checking the written files.
            var fileBatchResult = CreatePendingAttachmentBatch(filePaths);
            for (var index = 0; index < fileBatchResult.Attachments.Count; index++)
            {
                batchResult.Attachments.Add(fileBatchResult.Attachments[index]);
            }

            for (var index = 0; index < fileBatchResult.Errors.Count; index++)
            {
                batchResult.Errors.Add(fileBatchResult.Errors[index]);
            }

            // Recomputed over both stages, so any paste failure makes the whole batch not Ok.
            batchResult.Ok = batchResult.Attachments.Count > 0 && batchResult.Errors.Count == 0;
            if (batchResult.Errors.Count > 0)
            {
                batchResult.ErrorMessage = string.Join("\n", batchResult.Errors.ToArray());
            }

            return batchResult;
        }

        /// <summary>
        /// Checks run in order: blank path, file existence, then the lower-cased extension. On
        /// failure payload stays null and error explains why; on success error is empty.
        /// </summary>
        public static bool TryCreatePendingAttachment(string filePath, out Dictionary<string, object> payload, out string error)
        {
            payload = null;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(filePath))
            {
                error = "Attachment path is required.";
                return false;
            }

            if (!File.Exists(filePath))
            {
                error = "Attachment file was not found: " + filePath;
                return false;
            }

            var extension = GetExtension(filePath);
            if (IsEngineeringExtension(extension))
            {
                payload = CreateEngineeringPayload(filePath, extension);
                return true;
            }

            if (IsImageExtension(extension))
            {
                payload = CreateImagePayload(filePath, extension);
                return true;
            }

            error = "Unsupported attachment file. Please add DWG/DXF or image files only: " + Path.GetFileName(filePath);
            return false;
        }

        public static bool IsPendingAttachment(Dictionary<string, object> source)
        {
            if (source == null || !source.ContainsKey("pending") || source["pending"] == null)
            {
                return false;
            }

            try
            {
                // Accepts a stored bool, a "true" or "false" string in any case, or a number
                // (non-zero is true). Other strings or non-convertible objects count as not
                // pending instead of throwing.
                return Convert.ToBoolean(source["pending"], CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (InvalidCastException)
            {
                return false;
            }
        }

        public static bool ShouldTreatAsImageAttachment(Dictionary<string, object> source)
        {
            // Only payloads with an objectKey are judged, and an explicit kind decides. Without a
            // kind, a missing mimeType or one starting with image/ counts as an image, so no kind
            // with mimeType application/pdf gives false.
            if (source == null || string.IsNullOrWhiteSpace(GetPayloadString(source, "objectKey")))
            {
                return false;
            }

            var kind = GetPayloadString(source, "kind");
            if (!string.IsNullOrWhiteSpace(kind))
            {
                return string.Equals(kind, "image", StringComparison.OrdinalIgnoreCase);
            }

            var mimeType = GetPayloadString(source, "mimeType");
            return string.IsNullOrWhiteSpace(mimeType) || mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSupportedImagePath(string filePath)
        {
            return IsImageExtension(GetExtension(filePath));
        }

        public static bool IsSupportedEngineeringPath(string filePath)
        {
            return IsEngineeringExtension(GetExtension(filePath));
        }

        private static string MaterializePastedPayload(ComposerPastedAttachmentPayload payload, string tempDirectory, out string error)
        {
            error = string.Empty;
            // Empty base64 text and text that decodes to zero bytes give the same empty-data
            // error.
            if (payload == null || string.IsNullOrWhiteSpace(payload.Base64Data))
            {
                error = "Pasted attachment data is empty.";
                return string.Empty;
            }

            byte[] fileBytes;
            try
            {
                fileBytes = Convert.FromBase64String(payload.Base64Data);
            }
            catch (FormatException)
            {
                error = "Pasted attachment data is invalid.";
                return string.Empty;
            }

            if (fileBytes.Length == 0)
            {
                error = "Pasted attachment data is empty.";
                return string.Empty;
            }

            var fileName = NormalizePastedFileName(payload.FileName, payload.MimeType);
            // Without a caller directory, the file goes under the system temp path in
            // velbelix/pasted-attachments.
            var normalizedTempDirectory = string.IsNullOrWhiteSpace(tempDirectory)
                ? Path.Combine(Path.GetTempPath(), "velbelix", "pasted-attachments")
                : tempDirectory;
            // Each paste gets a fresh folder named by a 32-hex-digit GUID, so two pastes with the
            // same file name never overwrite each other.
            var sessionDirectory = Path.Combine(normalizedTempDirectory, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sessionDirectory);

            var outputPath = Path.Combine(sessionDirectory, fileName);
            File.WriteAllBytes(outputPath, fileBytes);
            return outputPath;
        }

        /// <summary>
        /// Keeps only the final name component, sanitizes it and falls back to pasted-attachment.
        /// It adds an extension from the MIME type only when the name has none: a null name with
        /// image/png gives pasted-attachment.png, while shot with image/gif stays extensionless and
        /// is later rejected as unsupported.
        /// </summary>
        private static string NormalizePastedFileName(string fileName, string mimeType)
        {
            var normalizedFileName = SanitizeFileName(Path.GetFileName(fileName ?? string.Empty));
            if (string.IsNullOrWhiteSpace(normalizedFileName))
            {
                normalizedFileName = "pasted-attachment";
            }

            if (!string.IsNullOrWhiteSpace(Path.GetExtension(normalizedFileName)))
            {
                return normalizedFileName;
            }

            var extension = GetExtensionFromMimeType(mimeType);
            return string.IsNullOrWhiteSpace(extension)
                ? normalizedFileName
                : normalizedFileName + "." + extension;
        }

        private static string SanitizeFileName(string value)
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(normalized.Length);
            for (var index = 0; index < normalized.Length; index++)
            {
                // Each character listed by Path.GetInvalidFileNameChars becomes an underscore,
                // keeping the name's length.
                builder.Append(Array.IndexOf(invalidChars, normalized[index]) >= 0 ? '_' : normalized[index]);
            }

            var sanitized = builder.ToString().Trim();
            return string.IsNullOrWhiteSpace(sanitized) ? string.Empty : sanitized;
        }

        private static string GetExtensionFromMimeType(string mimeType)
        {
            if (string.Equals(mimeType, "image/png", StringComparison.OrdinalIgnoreCase))
            {
                return "png";
            }

            if (string.Equals(mimeType, "image/bmp", StringComparison.OrdinalIgnoreCase))
            {
                return "bmp";
            }

            // image/jpg is accepted as an alias of image/jpeg; any other type, gif included, adds
            // no extension.
            if (string.Equals(mimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase) || string.Equals(mimeType, "image/jpg", StringComparison.OrdinalIgnoreCase))
            {
                return "jpg";
            }

            return string.Empty;
        }

        private static Dictionary<string, object> CreateEngineeringPayload(string filePath, string extension)
        {
            return CreateBasePayload(filePath, "engineering_file", extension, string.Empty);
        }

        private static Dictionary<string, object> CreateImagePayload(string filePath, string extension)
        {
            return CreateBasePayload(filePath, "image", string.Empty, GetImageMimeType(extension));
        }

        private static Dictionary<string, object> CreateBasePayload(string filePath, string kind, string format, string mimeType)
        {
            // FileInfo.Length is read below, so a file removed after the existence check throws
            // rather than yielding a payload.
            var fileInfo = new FileInfo(filePath);
            // sizeBytes is clamped to int.MaxValue for files above about 2 GB so the cast cannot
            // overflow; pending true is what IsPendingAttachment reads.
            var payload = new Dictionary<string, object>
            {
                { "kind", kind },
                { "pending", true },
                { "fileName", Path.GetFileName(filePath) },
                { "filePath", filePath },
                { "sizeBytes", fileInfo.Length > int.MaxValue ? int.MaxValue : Math.Max(0, (int)fileInfo.Length) }
            };

            // format is added only for drawings and mimeType only for images, since each factory
            // passes an empty string for the other.
            if (!string.IsNullOrWhiteSpace(format))
            {
                payload["format"] = format;
            }

            if (!string.IsNullOrWhiteSpace(mimeType))
            {
                payload["mimeType"] = mimeType;
            }

            return payload;
        }

        private static bool IsEngineeringExtension(string extension)
        {
            return string.Equals(extension, "dwg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, "dxf", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsImageExtension(string extension)
        {
            return string.Equals(extension, "jpg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, "jpeg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, "png", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, "bmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Called only after IsImageExtension, so the fallback covers jpg and jpeg.
        /// </summary>
        private static string GetImageMimeType(string extension)
        {
            if (string.Equals(extension, "png", StringComparison.OrdinalIgnoreCase))
            {
                return "image/png";
            }

            if (string.Equals(extension, "bmp", StringComparison.OrdinalIgnoreCase))
            {
                return "image/bmp";
            }

            return "image/jpeg";
        }

        private static string GetPayloadString(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return string.Empty;
            }

            // Non-string values are converted, so a stored bool yields True or False text; null or
            // missing keys give an empty string.
            return Convert.ToString(source[key]) ?? string.Empty;
        }

        private static string GetExtension(string filePath)
        {
            // Strips the dot and lower-cases invariantly, so Part.DWG gives dwg; a path with no
            // extension, or null, gives an empty string.
            var extension = Path.GetExtension(filePath ?? string.Empty);
            return string.IsNullOrWhiteSpace(extension)
                ? string.Empty
                : extension.TrimStart('.').ToLower(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Raw pasted data as received: base64 file bytes plus an optional name and MIME type used to
    /// name the written file.
    /// </summary>
    internal sealed class ComposerPastedAttachmentPayload
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public string Base64Data { get; set; }
    }

    /// <summary>
    /// Attachments and Errors are created in the constructor and cannot be replaced from outside,
    /// so callers add to the lists and never see null.
    /// </summary>
    internal sealed class ComposerPendingAttachmentBatchResult
    {
        public ComposerPendingAttachmentBatchResult()
        {
            Attachments = new List<Dictionary<string, object>>();
            Errors = new List<string>();
            ErrorMessage = string.Empty;
        }

        public bool Ok { get; set; }
        public List<Dictionary<string, object>> Attachments { get; private set; }
        public List<string> Errors { get; private set; }
        public string ErrorMessage { get; set; }
    }
}
