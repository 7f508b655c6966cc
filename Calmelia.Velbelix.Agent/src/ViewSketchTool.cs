/*
 * A read-only SolidWorks tool that formats sketch information from one architecture snapshot into
 * plain text. Execute clamps the segment limit, reads the snapshot through the controller and
 * passes it to FormatSketches. FormatSketches filters sketches by name with FindMatchingSketches
 * and writes either a summary of all sketches or detail lines for each match. Numbers are
 * formatted with the invariant culture, so they read the same under any machine locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class ViewSketchTool : SolidWorksTool
    {
        /// <summary>
        /// Used when maxSegments is omitted, zero or negative; MaximumMaxSegments caps larger
        /// requests.
        /// </summary>
        private const int DefaultMaxSegments = 40;
        private const int MaximumMaxSegments = 200;

        public override string Name
        {
            get { return "view_sketch"; }
        }

        public override string Description
        {
            get
            {
                return
                    "View sketch details from the active SolidWorks document without modifying it. "
                    + "Omit sketchName to list all sketches, or provide a sketch feature name such as Sketch1 to inspect one sketch.";
            }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(
                    new Dictionary<string, object>
                    {
                        {
                            "sketchName",
                            ToolSchema.String(
                                "Optional sketch feature name to inspect, for example Sketch1. Leave empty to list all sketches.")
                        },
                        {
                            "maxSegments",
                            ToolSchema.Number(
                                "Optional maximum segment details to list per matching sketch. Defaults to 40 and is capped at 200.",
                                0)
                        }
                    });
            }
        }

        public ViewSketchTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            string sketchName = ToolParameterReader.GetString(parameters, "sketchName", null);
            int maxSegments = ToolParameterReader.GetInteger(parameters, "maxSegments", DefaultMaxSegments);
            // Clamping trace: omitted, 0 or -3 give 40; 150 stays 150; 500 becomes 200.
            if (maxSegments <= 0)
            {
                maxSegments = DefaultMaxSegments;
            }

            maxSegments = Math.Min(maxSegments, MaximumMaxSegments);
            // The whole architecture is read even when only one sketch is requested; filtering
            // happens afterwards in FormatSketches.
            SolidWorksArchitectureSnapshot snapshot = Controller.ReadCurrentArchitecture();
            return AgentResult.Continue(FormatSketches(snapshot, sketchName, maxSegments));
        }

        /// <summary>
        /// Output order is fixed: header lines, then an optional filter line, then exactly one of
        /// three endings. The ending is either a no-sketches message, a no-match message with a
        /// summary of all sketches, or a detail block for each match.
        /// </summary>
        private static string FormatSketches(
            SolidWorksArchitectureSnapshot snapshot,
            string sketchName,
            int maxSegments)
        {
            if (snapshot == null)
            {
                return "No SolidWorks architecture was returned.";
            }

            List<string> lines =
                new List<string>
                {
                    "Sketch view:",
                    "Document: " + EmptyToDash(snapshot.Title),
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Sketch count: {0}",
                        snapshot.SketchCount)
                };

            List<SolidWorksSketchInfo> matchingSketches = FindMatchingSketches(snapshot.Sketches, sketchName);

            if (!string.IsNullOrWhiteSpace(sketchName))
            {
                lines.Add("Filter: " + sketchName.Trim());
            }

            // An empty document returns here even when a filter was given, so the no-match branch
            // runs only when sketches exist.
            if (snapshot.Sketches.Count == 0)
            {
                lines.Add("No sketches found in the active document.");
                return string.Join(Environment.NewLine, lines.ToArray());
            }

            // A name with no match falls back to listing every sketch, which gives the caller the
            // valid names to retry with.
            if (matchingSketches.Count == 0)
            {
                lines.Add("No sketch matched the requested name.");
                lines.Add("Available sketches:");
                AddSketchSummaryLines(lines, snapshot.Sketches);
                return string.Join(Environment.NewLine, lines.ToArray());
            }

            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "Matched sketches: {0}",
                matchingSketches.Count));

            for (int index = 0; index < matchingSketches.Count; index++)
            {
                AddSketchDetailLines(lines, matchingSketches[index], maxSegments);
            }

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// A blank name copies every sketch into a new list. Otherwise the name is trimmed and
        /// compared to FeatureName ordinally, ignoring case, so " sketch1 " matches Sketch1. Every
        /// sketch sharing that name is returned, not just the first.
        /// </summary>
        private static List<SolidWorksSketchInfo> FindMatchingSketches(
            IList<SolidWorksSketchInfo> sketches,
            string sketchName)
        {
            List<SolidWorksSketchInfo> result = new List<SolidWorksSketchInfo>();
            if (string.IsNullOrWhiteSpace(sketchName))
            {
                for (int index = 0; index < sketches.Count; index++)
                {
                    result.Add(sketches[index]);
                }

                return result;
            }

            string normalized = sketchName.Trim();
            for (int index = 0; index < sketches.Count; index++)
            {
                if (string.Equals(sketches[index].FeatureName, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(sketches[index]);
                }
            }

            return result;
        }

        /// <summary>
        /// Writes one line per sketch with its counts only, no segment details.
        /// </summary>
        private static void AddSketchSummaryLines(IList<string> lines, IList<SolidWorksSketchInfo> sketches)
        {
            for (int index = 0; index < sketches.Count; index++)
            {
                SolidWorksSketchInfo sketch = sketches[index];
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "  - {0} [{1}] | segments={2} | points={3}",
                    EmptyToDash(sketch.FeatureName),
                    EmptyToDash(sketch.FeatureTypeName),
                    sketch.SegmentCount,
                    sketch.PointCount));
            }
        }

        /// <summary>
        /// The header counts come from SegmentCount and PointCount, while the listing walks the
        /// Segments list, so the two can differ. The number of segments listed is
        /// min(Segments.Count, maxSegments).
        /// </summary>
        private static void AddSketchDetailLines(IList<string> lines, SolidWorksSketchInfo sketch, int maxSegments)
        {
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "Sketch: {0} [{1}] | segments={2} | points={3}",
                EmptyToDash(sketch.FeatureName),
                EmptyToDash(sketch.FeatureTypeName),
                sketch.SegmentCount,
                sketch.PointCount));

            int limit = Math.Min(sketch.Segments.Count, maxSegments);
            // With 55 segments and maxSegments 40 this prints 40 (truncated); with 12 segments it
            // prints 12 with no suffix.
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "  Segment details listed: {0}{1}",
                limit,
                sketch.Segments.Count > limit ? " (truncated)" : string.Empty));

            // Execute clamps maxSegments to at least 1, so limit reaches 0 only when the Segments
            // list is empty.
            if (limit == 0)
            {
                lines.Add("  Segments: (none returned)");
                return;
            }

            lines.Add("  Segments:");
            for (int index = 0; index < limit; index++)
            {
                SolidWorksSketchSegmentInfo segment = sketch.Segments[index];
                // The 0.### format shows at most three decimals, so 12.34567 prints as 12.346 and
                // 5 as 5. Construction geometry gets an extra marker.
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "    - {0} | type={1} | length mm={2:0.###}{3}",
                    EmptyToDash(segment.Name),
                    segment.Type,
                    segment.LengthMillimeters,
                    segment.ConstructionGeometry ? " | construction" : string.Empty));
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only strings all print as a dash, so no field in a line is
        /// left blank.
        /// </summary>
        private static string EmptyToDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }
    }
}
