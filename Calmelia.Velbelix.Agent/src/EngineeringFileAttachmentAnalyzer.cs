/*
 * Builds an LLM attachment record for a DWG, DXF, STEP or STP file. A base record with the file
 * name, lower-case extension, size and display label is built first, even for a bad path. The file
 * is then routed by extension: CAD files go to the ACadSharp-based analyzer, whose result is
 * turned into key=value text, and STEP files go to the SolidWorks verifier. Failures found here
 * pass through Fail, which clears Ok and fills ModelContext with the error when it is blank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Calmelia.Velbelix.Agent
{
    internal static class EngineeringFileAttachmentAnalyzer
    {
        private const string AttachmentKind = "engineering_file";

        /// <summary>
        /// The base record is built before validation, so failed results still carry the file name
        /// and format. "Part.STP" gives "stp" and takes the STEP branch.
        /// </summary>
        public static LlmFileAttachment Analyze(string filePath)
        {
            string format = GetFormat(filePath);
            LlmFileAttachment attachment = CreateBaseAttachment(filePath, format);
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return Fail(attachment, "Engineering file path is required.");
            }

            if (!File.Exists(filePath))
            {
                return Fail(attachment, "Engineering file was not found: " + filePath + ".");
            }

            if (string.Equals(format, "dwg", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(format, "dxf", StringComparison.OrdinalIgnoreCase))
            {
                return AnalyzeCadFile(attachment, filePath);
            }

            if (string.Equals(format, "step", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(format, "stp", StringComparison.OrdinalIgnoreCase))
            {
                return AnalyzeStepFile(attachment, filePath);
            }

            return Fail(attachment, "Unsupported engineering file extension. Expected .dwg, .dxf, .step, or .stp.");
        }

        private static LlmFileAttachment AnalyzeCadFile(LlmFileAttachment attachment, string filePath)
        {
            CadDrawingAnalysis analysis = CadSharpDrawingAnalyzer.Analyze(filePath);
            // ModelContext is set before the Ok check, so the analyzer's text stays on a failed
            // result; Fail keeps a non-empty ModelContext.
            attachment.ModelContext = FormatCadAnalysis(analysis);
            if (analysis == null || !analysis.Ok)
            {
                return Fail(attachment, analysis == null ? "CAD file analysis failed." : analysis.Message);
            }

            attachment.Ok = true;
            return attachment;
        }

        private static LlmFileAttachment AnalyzeStepFile(LlmFileAttachment attachment, string filePath)
        {
            SolidWorksStepVerificationResult verification = SolidWorksStepVerifier.Verify(
                new SolidWorksStepVerificationParameters(),
                filePath);
            // A null verification leaves ModelContext empty, and Fail then fills it with the error
            // message.
            attachment.ModelContext = verification == null ? string.Empty : verification.ToDisplayText();
            if (verification == null || !verification.Passed)
            {
                return Fail(attachment, verification == null
                    ? "STEP verification returned no result."
                    : "STEP verification failed.");
            }

            attachment.Ok = true;
            return attachment;
        }

        private static LlmFileAttachment CreateBaseAttachment(string filePath, string format)
        {
            string fileName = string.IsNullOrWhiteSpace(filePath) ? string.Empty : Path.GetFileName(filePath);
            int sizeBytes = 0;
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                long length = new FileInfo(filePath).Length;
                // Lengths above int.MaxValue are clamped to int.MaxValue. Missing files leave the
                // size at 0.
                sizeBytes = length > int.MaxValue ? int.MaxValue : Math.Max(0, (int)length);
            }

            return new LlmFileAttachment
            {
                Kind = AttachmentKind,
                FileName = fileName,
                FilePath = filePath ?? string.Empty,
                Format = format,
                SizeBytes = sizeBytes,
                DisplayText = FormatDisplayText(fileName, format, sizeBytes)
            };
        }

        /// <summary>
        /// A null attachment is replaced by a bare record of the engineering_file kind.
        /// </summary>
        private static LlmFileAttachment Fail(LlmFileAttachment attachment, string message)
        {
            if (attachment == null)
            {
                attachment = new LlmFileAttachment { Kind = AttachmentKind };
            }

            attachment.Ok = false;
            attachment.ErrorMessage = string.IsNullOrWhiteSpace(message)
                ? "Engineering file analysis failed."
                : message;
            if (string.IsNullOrWhiteSpace(attachment.ModelContext))
            {
                attachment.ModelContext = attachment.ErrorMessage;
            }

            return attachment;
        }

        /// <summary>
        /// "bracket.dxf", "dxf" and 1500 bytes give "bracket.dxf · DXF · 2KB", because 1500/1024 =
        /// 1.46 is rounded up. A size of 0 omits the size part.
        /// </summary>
        private static string FormatDisplayText(string fileName, string format, int sizeBytes)
        {
            string label = string.IsNullOrWhiteSpace(fileName) ? "engineering file" : fileName;
            string display = string.IsNullOrWhiteSpace(format) ? label : label + " · " + format.ToUpperInvariant();
            if (sizeBytes > 0)
            {
                display += " · " + Math.Ceiling(sizeBytes / 1024.0).ToString(CultureInfo.InvariantCulture) + "KB";
            }

            return display;
        }

        /// <summary>
        /// Each line is a key=value pair. Layers are capped at 20 and text samples at 10, and each
        /// sample is flattened to one line. The final newline is trimmed away.
        /// </summary>
        private static string FormatCadAnalysis(CadDrawingAnalysis analysis)
        {
            if (analysis == null)
            {
                return "CAD file analysis failed: ACadSharp returned no result.";
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(analysis.Message ?? string.Empty);
            builder.AppendLine("file=" + (analysis.FilePath ?? string.Empty));
            builder.AppendLine("format=" + (analysis.Format ?? string.Empty));
            builder.AppendLine("version=" + (analysis.Version ?? string.Empty));
            builder.AppendLine("entities=" + analysis.EntityCount.ToString(CultureInfo.InvariantCulture));
            if (analysis.Layers.Count > 0)
            {
                builder.AppendLine("layers=" + JoinPreview(analysis.Layers, 20));
            }

            if (analysis.EntityCounts.Count > 0)
            {
                builder.AppendLine("entityTypes=" + FormatEntityCounts(analysis.EntityCounts));
            }

            if (analysis.Texts.Count > 0)
            {
                builder.AppendLine("textSamples=");
                int textLimit = Math.Min(analysis.Texts.Count, 10);
                for (int index = 0; index < textLimit; index++)
                {
                    builder.AppendLine("- " + SanitizeSingleLine(analysis.Texts[index].Value));
                }
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Keys are sorted without regard to case, so the order is stable, for example "ARC=3,
        /// LINE=12".
        /// </summary>
        private static string FormatEntityCounts(Dictionary<string, int> counts)
        {
            List<string> keys = new List<string>(counts.Keys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            List<string> parts = new List<string>();
            for (int index = 0; index < keys.Count; index++)
            {
                parts.Add(keys[index] + "=" + counts[keys[index]].ToString(CultureInfo.InvariantCulture));
            }

            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// With 25 values and a maximum of 20, the first 20 are followed by "...". Exactly 20
        /// values get no ellipsis.
        /// </summary>
        private static string JoinPreview(List<string> values, int maxCount)
        {
            List<string> parts = new List<string>();
            int limit = Math.Min(values.Count, maxCount);
            for (int index = 0; index < limit; index++)
            {
                parts.Add(values[index]);
            }

            if (values.Count > maxCount)
            {
                parts.Add("...");
            }

            return string.Join(", ", parts.ToArray());
        }

        private static string SanitizeSingleLine(string value)
        {
            // CR and LF are each replaced by a space, so "a\r\nb" becomes "a  b".
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// "C:\x\Part.STEP" gives "step". A path with no extension gives an empty format, which
        /// Analyze reports as unsupported.
        /// </summary>
        private static string GetFormat(string filePath)
        {
            string extension = Path.GetExtension(filePath ?? string.Empty);
            return string.IsNullOrWhiteSpace(extension)
                ? string.Empty
                : extension.TrimStart('.').ToLower(CultureInfo.InvariantCulture);
        }
    }
}
