/*
 * Maps a tool name to the permission it needs and checks that permission through the auth service.
 * Matching ignores case and depends on order: two exact names first, then the AutoCAD view, export
 * and full tool sets, then the SolidWorks view set. Any other name, null included, requires
 * solidworks.modify.
 */
using System;
using System.Collections.Generic;
namespace Calmelia.Velbelix.Agent
{
    internal static class DesktopToolPermissions
    {
        private static readonly HashSet<string> AutoCadView = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ensure_autocad_session", "get_autocad_selection", "inspect_selection", "list_layers", "list_blocks", "list_layouts", "list_plot_settings", "scan_current_drawing", "analyze_drawing_file" };
        private static readonly HashSet<string> AutoCadExport = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "plot_current_layout_to_pdf", "save_current_drawing_as" };
        private static readonly HashSet<string> AutoCadTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "add_aligned_dimension", "add_hatch", "add_mtext", "analyze_drawing_file", "copy_selection", "create_block_from_selection", "create_layer", "create_layout", "create_viewport", "delete_selection", "draw_arc", "draw_circle", "draw_line", "draw_polyline", "draw_rectangle", "draw_text", "ensure_autocad_session", "explode_selection", "get_autocad_selection", "insert_block", "inspect_selection", "join_curves", "list_blocks", "list_layers", "list_layouts", "list_plot_settings", "mirror_selection", "move_selection", "new_drawing", "offset_curve", "open_drawing", "plot_current_layout_to_pdf", "purge_unused_symbols", "rotate_selection", "save_current_drawing_as", "scale_selection", "scan_current_drawing", "select_entities", "set_current_layer", "set_current_layout", "set_drawing_units", "set_plot_settings", "set_selection_color", "set_selection_layer", "set_selection_linetype", "set_selection_lineweight" };
        private static readonly HashSet<string> SolidWorksView = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ensure_solidworks_session", "scan_current_model", "view_sketch" };
        /// <summary>
        /// Several names appear in more than one set, so the earlier check decides. list_layers is
        /// in both AutoCadView and AutoCadTools and yields autocad.view; plot_current_layout_to_pdf
        /// yields autocad.export; draw_line yields autocad.modify; view_sketch yields
        /// solidworks.view; an unlisted name yields solidworks.modify.
        /// </summary>
        public static string RequiredPermission(string toolName)
        {
            if (string.Equals(toolName, "browse_file_system", StringComparison.OrdinalIgnoreCase)) return "localfiles.browse";
            if (string.Equals(toolName, "verify_current_model", StringComparison.OrdinalIgnoreCase)) return "solidworks.step.verify";
            if (AutoCadView.Contains(toolName)) return "autocad.view";
            if (AutoCadExport.Contains(toolName)) return "autocad.export";
            if (AutoCadTools.Contains(toolName)) return "autocad.modify";
            return SolidWorksView.Contains(toolName) ? "solidworks.view" : "solidworks.modify";
        }
        /// <summary>
        /// A tool missing from every set is allowed only with solidworks.modify, so each new tool
        /// name must be added to the set whose permission it should need.
        /// </summary>
        public static bool IsAllowed(string toolName) { return DesktopAuthService.HasPermission(RequiredPermission(toolName)); }
    }
}
