/*
 * Reads a DWG or DXF file from disk through CadSharpDrawingAnalyzer and renders its summary as
 * plain key=value lines, without going through the AutoCAD controller. Execute hands the raw
 * filePath to the analyzer. FormatAnalysis then shapes the result, capping layers at 20 names and
 * text samples at 10, and flattening each sample onto a single line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AnalyzeDrawingFileTool : AutoCADTool
    {
        public override string Name => "analyze_drawing_file";
        public override string Description => "Read a local DWG or DXF file through ACadSharp without requiring AutoCAD, returning version, layers, entity counts, and text samples.";

        public override Dictionary<string, object> Parameters => ToolSchema.Object(
            new Dictionary<string, object>
            {
                { "filePath", ToolSchema.String("Absolute or working-directory-relative .dwg or .dxf file path to read without opening AutoCAD.") }
            },
            "filePath");

        public AnalyzeDrawingFileTool(IAutoCADController controller) : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            var analysis = CadSharpDrawingAnalyzer.Analyze(ToolParameterReader.GetString(parameters, "filePath"));
            return AgentResult.Continue(FormatAnalysis(analysis));
        }

        /// <summary>
        /// A null analysis yields one failure line. Otherwise the message, file, format, version
        /// and entity lines are always written, with null strings printed as empty. The layers,
        /// entity types and text sections appear only when their collections are non-empty. The
        /// final trailing newline is trimmed off.
        /// </summary>
        private static string FormatAnalysis(CadDrawingAnalysis analysis)
        {
            if (analysis == null)
            {
                return "CAD file analysis failed: ACadSharp returned no result.";
            }

            var builder = new StringBuilder();
            builder.AppendLine(analysis.Message ?? string.Empty);
            builder.AppendLine("file=" + (analysis.FilePath ?? string.Empty));
            builder.AppendLine("format=" + (analysis.Format ?? string.Empty));
            builder.AppendLine("version=" + (analysis.Version ?? string.Empty));
            // The invariant culture keeps counts free of locale-specific formatting, so 12000
            // prints as 12000.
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
                // Only the first ten samples are listed, in the analyzer's order. Unlike the layer
                // line, no "..." marks the ones left out.
                var count = Math.Min(analysis.Texts.Count, 10);
                for (var index = 0; index < count; index++)
                {
                    var text = analysis.Texts[index];
                    builder.AppendLine("- " + SanitizeSingleLine(text.Value));
                }
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Sorts type names without regard to case before joining them. For example, {"Line":3,
        /// "arc":1} becomes "arc=1, Line=3".
        /// </summary>
        private static string FormatEntityCounts(Dictionary<string, int> counts)
        {
            var names = new List<string>(counts.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);

            var parts = new List<string>();
            for (var index = 0; index < names.Count; index++)
            {
                parts.Add(names[index] + "=" + counts[names[index]].ToString(CultureInfo.InvariantCulture));
            }

            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Takes the first maxCount values in their existing order and appends "..." when more
        /// exist. With 25 layers and maxCount 20, the output is 20 names followed by "...".
        /// </summary>
        private static string JoinPreview(List<string> values, int maxCount)
        {
            var preview = new List<string>();
            var count = Math.Min(values.Count, maxCount);
            for (var index = 0; index < count; index++)
            {
                preview.Add(values[index]);
            }

            if (values.Count > maxCount)
            {
                preview.Add("...");
            }

            return string.Join(", ", preview.ToArray());
        }

        /// <summary>
        /// Replaces CR and LF with spaces so each sample stays on its own "- " line. Null becomes
        /// an empty string.
        /// </summary>
        private static string SanitizeSingleLine(string value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
