/*
 * Copies a chosen image into conversation attachment storage and re-encodes the stored copy as a
 * JPEG no larger than 1 MiB. It returns JSON whose objectKey is a base64 data URI of those bytes,
 * along with the stored path and size. Compression tries up to six sizes at six quality levels
 * each and fails if none fits. The file also holds DesktopModelProfileDraft, an immutable set of
 * model-profile fields built from page strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class DesktopImageUploadService
    {
        /// <summary>
        /// 1048576 bytes, compared against the JPEG byte length; the base64 data URI built from it
        /// is about a third larger.
        /// </summary>
        private const int MaxImageBytes = 1024 * 1024;
        private const int InitialMaxSidePixels = 1600;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly DesktopAttachmentStorageService attachmentStorage;
        private readonly DesktopOssUploadService ossUploads;

        public DesktopImageUploadService() : this(new DesktopAttachmentStorageService(), new DesktopOssUploadService()) { }

        internal DesktopImageUploadService(
            DesktopAttachmentStorageService attachmentStorage,
            DesktopOssUploadService ossUploads)
        {
            this.attachmentStorage = attachmentStorage ?? new DesktopAttachmentStorageService();
            this.ossUploads = ossUploads ?? new DesktopOssUploadService();
            serializer.MaxJsonLength = int.MaxValue;
        }

        /// <summary>
        /// The login check runs before the dialog opens; a cancel returns ok:false with
        /// cancelled:true and no error object.
        /// </summary>
        public string SelectCompressAndUploadJson(IWin32Window owner, string conversationId)
        {
            if (string.IsNullOrWhiteSpace(DesktopAuthService.TryReadLocalSessionToken()))
                return FailureJson("login_required", "请先使用企业账号登录后再上传图片");

            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择图片";
                dialog.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp|所有文件|*.*";
                dialog.Multiselect = false;
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                    return serializer.Serialize(new { ok = false, cancelled = true });
                return CompressAndUploadPathJson(dialog.FileName, conversationId);
            }
        }

        public string CompressAndUploadPathJson(string filePath, string conversationId)
        {
            // Checked again because this method is also called directly with a path.
            if (string.IsNullOrWhiteSpace(DesktopAuthService.TryReadLocalSessionToken()))
                return FailureJson("login_required", "请先使用企业账号登录后再上传图片");

            try
            {
                var fileName = Path.GetFileName(filePath);
                // The image is copied first, and compression reads the stored copy, so filePath in
                // the result is the stored path, not the original.
                var storedPath = attachmentStorage.CopyForConversation(filePath, conversationId);
                var bytes = CompressImage(storedPath);
                var contentUri = "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
                return serializer.Serialize(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "attachment", new Dictionary<string, object>
                        {
                            { "objectKey", contentUri },
                            { "fileName", fileName },
                            { "filePath", storedPath },
                            { "mimeType", "image/jpeg" },
                            { "sizeBytes", bytes.Length }
                        }
                    }
                });
            }
            catch (Exception exception)
            {
                AppLogger.Log("Image upload failed: " + exception);
                // Missing files, unreadable images and the too-large case all end up here, with
                // the exception message as the error text.
                return FailureJson("image_upload_failed", exception.Message);
            }
        }

        /// <summary>
        /// The long side shrinks by 0.78 per pass with a floor of 480: 1600, 1248, 973, 758, 591,
        /// 480, giving at most 36 encodes. Within each size, qualities go from high to low, and the
        /// first result that fits is returned.
        /// </summary>
        private byte[] CompressImage(string path)
        {
            using (var source = Image.FromFile(path))
            {
                var maxSide = InitialMaxSidePixels;
                for (var resizePass = 0; resizePass < 6; resizePass++)
                {
                    using (var resized = ResizeToMaxSide(source, maxSide))
                    {
                        var qualities = new[] { 82L, 72L, 62L, 52L, 42L, 32L };
                        for (var index = 0; index < qualities.Length; index++)
                        {
                            var encoded = EncodeJpeg(resized, qualities[index]);
                            if (encoded.Length <= MaxImageBytes)
                                return encoded;
                        }
                    }
                    maxSide = Math.Max(480, (int)(maxSide * 0.78));
                }
            }
            throw new InvalidOperationException("图片压缩后仍超过 1MB，请换一张更小的图片。");
        }

        private static Bitmap ResizeToMaxSide(Image source, int maxSide)
        {
            // The ratio is capped at 1, so images are never enlarged; for example, 4000x3000 with
            // a 1600 limit gives a ratio of 0.4 and a size of 1600x1200. Each side is at least 1
            // pixel.
            var ratio = Math.Min(1.0, (double)maxSide / Math.Max(source.Width, source.Height));
            var width = Math.Max(1, (int)Math.Round(source.Width * ratio));
            var height = Math.Max(1, (int)Math.Round(source.Height * ratio));
            var bitmap = new Bitmap(width, height);
            bitmap.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // The white fill means transparent areas of a PNG come out white in the JPEG.
                graphics.Clear(Color.White);
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.DrawImage(source, 0, 0, width, height);
            }
            return bitmap;
        }

        private static byte[] EncodeJpeg(Image image, long quality)
        {
            var codec = GetJpegCodec();
            using (var output = new MemoryStream())
            using (var parameters = new EncoderParameters(1))
            {
                // The quality parameter is the JPEG quality level from 0 to 100.
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                image.Save(output, codec, parameters);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Finds the codec whose MIME type is image/jpeg and throws when the system has none.
        /// </summary>
        private static ImageCodecInfo GetJpegCodec()
        {
            var codecs = ImageCodecInfo.GetImageDecoders();
            for (var index = 0; index < codecs.Length; index++)
            {
                if (string.Equals(codecs[index].MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase))
                    return codecs[index];
            }
            throw new InvalidOperationException("当前系统不可用 JPEG 编码器。");
        }

        /// <summary>
        /// Null codes and messages are replaced with the image upload defaults.
        /// </summary>
        private string FailureJson(string code, string message)
        {
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "ok", false },
                { "error", new Dictionary<string, object>
                    {
                        { "code", code ?? "image_upload_failed" },
                        { "message", message ?? "图片上传失败" }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Holds page input as strings, including the token counts, which are not parsed here; the
    /// private setters mean only FromPage fills it.
    /// </summary>
    internal sealed class DesktopModelProfileDraft
    {
        public string ProviderId { get; private set; }
        public string Label { get; private set; }
        public string BaseUrl { get; private set; }
        public string UpstreamModel { get; private set; }
        public string ApiKey { get; private set; }
        public string ContextTokens { get; private set; }
        public string MaxOutputTokens { get; private set; }
        public bool SupportsVision { get; private set; }

        public static DesktopModelProfileDraft FromPage(
            string providerId,
            string label,
            string baseUrl,
            string upstreamModel,
            string apiKey,
            string contextTokens,
            string maxOutputTokens,
            string supportsVision)
        {
            return new DesktopModelProfileDraft
            {
                ProviderId = providerId ?? string.Empty,
                Label = label ?? string.Empty,
                BaseUrl = baseUrl ?? string.Empty,
                UpstreamModel = upstreamModel ?? string.Empty,
                ApiKey = apiKey ?? string.Empty,
                ContextTokens = contextTokens ?? string.Empty,
                MaxOutputTokens = maxOutputTokens ?? string.Empty,
                SupportsVision = string.Equals(supportsVision, "true", StringComparison.OrdinalIgnoreCase)
            };
        }
    }
}
