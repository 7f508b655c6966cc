/*
 * Holds an image attachment's object key, file name and path, MIME type and size in bytes.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class LlmImageAttachment
    {
        public string ObjectKey { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string MimeType { get; set; }
        public int SizeBytes { get; set; }
    }
}
