/*
 * Turns a local engineering drawing into an attachment descriptor without sending its bytes
 * anywhere from this class. After a session check, it hashes the whole file with SHA-256 and
 * returns JSON with an objectKey built from the hex digest, a MIME type chosen by extension, and
 * the size; failures use DesktopOssUploadService's error format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class DesktopEngineeringFileUploadService
    {
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly DesktopOssUploadService ossUploads;

        public DesktopEngineeringFileUploadService() : this(new DesktopOssUploadService()) { }

        internal DesktopEngineeringFileUploadService(DesktopOssUploadService ossUploads)
        {
            this.ossUploads = ossUploads ?? new DesktopOssUploadService();
            serializer.MaxJsonLength = int.MaxValue;
        }

        public string UploadPathJson(string filePath, string conversationId)
        {
            // This check may refresh the token over the network; an empty result means logged out.
            if (string.IsNullOrWhiteSpace(DesktopAuthService.TryReadLocalSessionToken()))
                return ossUploads.FailureJson("login_required", "请先使用企业账号登录后再上传附件");

            try
            {
                var file = new FileInfo(filePath);
                var contentType = GetContentType(filePath);
                // Clamps the size to the int range, so a file over 2 GiB reports int.MaxValue.
                var size = (int)Math.Min((long)int.MaxValue, Math.Max(0, file.Length));
                string digest;
                using (var sha256 = SHA256.Create())
                {
                    // The whole file is read into memory, and dashes are removed from the
                    // BitConverter output to give 64 lowercase hex characters.
                    digest = BitConverter.ToString(
                            sha256.ComputeHash(File.ReadAllBytes(filePath)))
                        .Replace("-", string.Empty)
                        .ToLowerInvariant();
                }
                return serializer.Serialize(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "attachment", new Dictionary<string, object>
                        {
                            { "objectKey", "local-sha256:" + digest },
                            { "mimeType", contentType },
                            { "sizeBytes", size }
                        }
                    }
                });
            }
            catch (Exception exception)
            {
                AppLogger.Log("Engineering file upload failed: " + exception);
                // The exception message goes back to the caller as the error text.
                return ossUploads.FailureJson("engineering_file_upload_failed", exception.Message);
            }
        }

        private static string GetContentType(string filePath)
        {
            // ".DXF" maps to image/vnd.dxf; any other extension, or none, maps to
            // application/acad.
            var extension = Path.GetExtension(filePath ?? string.Empty).TrimStart('.').ToLowerInvariant();
            return "dxf".Equals(extension, StringComparison.OrdinalIgnoreCase)
                ? "image/vnd.dxf"
                : "application/acad";
        }
    }
}
