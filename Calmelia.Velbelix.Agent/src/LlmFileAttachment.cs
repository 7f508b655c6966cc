/*
 * Carries one file attachment: its location and key, format, MIME type and size, text for display
 * and for the model, plus a success flag and error message.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class LlmFileAttachment
    {
        public bool Ok { get; set; }
        public string Kind { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string ObjectKey { get; set; }
        public string Format { get; set; }
        public string MimeType { get; set; }
        public int SizeBytes { get; set; }
        public string DisplayText { get; set; }
        public string ModelContext { get; set; }
        public string ErrorMessage { get; set; }
    }
}
