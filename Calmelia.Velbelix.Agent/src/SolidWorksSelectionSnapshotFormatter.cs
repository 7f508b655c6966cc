/*
 * Builds three texts from a snapshot: a short display line with at most three chips and an
 * overflow count, the stable key that SolidWorksSelectionMonitor compares to detect changes, and a
 * multi-line context block. The block lists each item's fields and ends with an English note on
 * when to apply the selection. Kinds are trimmed and lowercased before they are mapped or keyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calmelia.Velbelix.Agent
{
    internal static class SolidWorksSelectionSnapshotFormatter
    {
        private const int MaxDisplayItems = 3;

        public static string ToDisplayText(SolidWorksSelectionSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.HasSelection)
            {
                return string.Empty;
            }

            var chips = new List<string>();
            // For example, five items give three chips followed by "+2".
            var count = Math.Min(snapshot.Items.Count, MaxDisplayItems);
            for (var index = 0; index < count; index++)
            {
                chips.Add(ToDisplayChip(snapshot.Items[index]));
            }

            if (snapshot.Items.Count > count)
            {
                chips.Add(
                    "+" +
                    (snapshot.Items.Count - count)
                        .ToString(CultureInfo.InvariantCulture));
            }

            return "当前选择  " + string.Join("  ", chips.ToArray());
        }

        /// <summary>
        /// The key uses the error text and each item's kind, source, selector, display name and
        /// numeric type. Capture time, title, feature and body names and planarity are left out, so
        /// polling the same selection again gives the same key. For example, kind "Face", source
        /// "graphics_area", no selector, name "F1" and type 2 give "face:graphics_area::F1:2".
        /// </summary>
        public static string GetStableKey(SolidWorksSelectionSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(snapshot.ErrorMessage))
            {
                // A snapshot with only an error still gets a non-empty key, so a new error message
                // counts as a change.
                parts.Add("error:" + snapshot.ErrorMessage.Trim());
            }

            for (var index = 0; index < snapshot.Items.Count; index++)
            {
                var item = snapshot.Items[index];
                if (item == null)
                {
                    continue;
                }

                parts.Add(string.Join(
                    ":",
                    new[]
                    {
                        Normalize(item.Kind),
                        Normalize(item.Source),
                        item.Selector ?? string.Empty,
                        item.DisplayName ?? string.Empty,
                        item.SelectionType.ToString(CultureInfo.InvariantCulture),
                    }));
            }

            // Items are joined in order, so the same items in a different order give a different
            // key.
            return string.Join(";", parts.ToArray());
        }

        public static string ToHiddenContext(SolidWorksSelectionSnapshot snapshot)
        {
            // An error-only snapshot has no items and so produces no context text.
            if (snapshot == null || !snapshot.HasSelection)
            {
                return string.Empty;
            }

            var lines = new List<string>
            {
                "SolidWorks current selection:",
            };

            for (var index = 0; index < snapshot.Items.Count; index++)
            {
                var item = snapshot.Items[index];
                if (item == null)
                {
                    continue;
                }

                lines.Add("- kind: " + EmptyToDash(item.Kind));
                AddContextLine(lines, "source", item.Source);
                AddContextLine(lines, "selector", item.Selector);
                AddContextLine(lines, "displayName", item.DisplayName);
                AddContextLine(lines, "typeName", item.TypeName);
                AddContextLine(lines, "featureName", item.FeatureName);
                AddContextLine(lines, "bodyName", item.BodyName);
                // The planar line is written only when it was actually determined, so items
                // without that information do not show false.
                if (item.HasPlanarInfo)
                {
                    lines.Add(
                        "  planar: " +
                        item.IsPlanar.ToString().ToLowerInvariant());
                }
                AddContextLine(lines, "selectionType", item.SelectionTypeName);
            }

            // Added once, after all items.
            lines.Add(
                "Use this selection only when it is relevant to the user request. " +
                "If the user says this, here, selected face, selected edge, selected line, " +
                "or selected feature, treat it as referring to the current SolidWorks selection above.");

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        private static string ToDisplayChip(SolidWorksSelectionItem item)
        {
            if (item == null)
            {
                return "[未知] -";
            }

            return "[" + ToChineseKind(item.Kind) + "] " + BestItemName(item);
        }

        /// <summary>
        /// Preference order is selector, then display name, then type name, then "-".
        /// </summary>
        private static string BestItemName(SolidWorksSelectionItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.Selector))
            {
                return item.Selector;
            }

            if (!string.IsNullOrWhiteSpace(item.DisplayName))
            {
                return item.DisplayName;
            }

            if (!string.IsNullOrWhiteSpace(item.TypeName))
            {
                return item.TypeName;
            }

            return "-";
        }

        private static string ToChineseKind(string kind)
        {
            switch (Normalize(kind))
            {
                case "face":
                    return "面";
                case "edge":
                    return "边";
                case "vertex":
                    return "点";
                case "sketch_segment":
                    return "线";
                case "feature":
                    return "特征";
                case "sketch":
                    return "草图";
                case "body":
                    return "实体";
                case "reference_plane":
                    return "基准面";
                case "dimension":
                    return "尺寸";
                // Any unlisted or blank kind gets a generic label.
                default:
                    return "选择";
            }
        }

        private static void AddContextLine(IList<string> lines, string name, string value)
        {
            // Blank values produce no line. Others are trimmed and indented by two spaces under
            // their "- kind:" line.
            if (!string.IsNullOrWhiteSpace(value))
            {
                lines.Add("  " + name + ": " + value.Trim());
            }
        }

        private static string EmptyToDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();
        }
    }
}
