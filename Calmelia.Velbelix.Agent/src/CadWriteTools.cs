/*
 * Defines agent tools that read or change the active AutoCAD drawing, one class per operation.
 * Each tool reports a name, a description and a parameter schema built with ToolSchema. Execute
 * then reads the arguments with ToolParameterReader, fills in defaults for optional ones, passes
 * them to a single IAutoCADController method, and wraps the returned string in
 * AgentResult.Continue. The tools keep no state: the selection, the current layer, the current
 * layout and the plot settings live in the controller's drawing. Selection tools therefore depend
 * on an earlier selection call such as select_entities.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Maps five independent booleans onto a single controller purge call.
    /// </summary>
    internal sealed class PurgeUnusedSymbolsTool : AutoCADTool
    {
        public override string Name { get { return "purge_unused_symbols"; } }

        public override string Description
        {
            get { return "Purge unused AutoCAD DWG symbol records such as layers, blocks, linetypes, text styles, and dimension styles. Uses AutoCAD purge filtering before erasing records."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "includeLayers", ToolSchema.Boolean("Optional. True purges unused layer records. Defaults to true.") },
                    { "includeBlocks", ToolSchema.Boolean("Optional. True purges unused block definitions. Defaults to true.") },
                    { "includeLinetypes", ToolSchema.Boolean("Optional. True purges unused linetype records. Defaults to true.") },
                    { "includeTextStyles", ToolSchema.Boolean("Optional. True purges unused text style records. Defaults to true.") },
                    { "includeDimensionStyles", ToolSchema.Boolean("Optional. True purges unused dimension style records. Defaults to true.") }
                });
            }
        }

        public PurgeUnusedSymbolsTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Each flag defaults to true, so an empty parameter map purges all five symbol kinds,
            // and a caller must send false to keep one kind out.
            bool includeLayers = ToolParameterReader.GetBoolean(parameters, "includeLayers", true);
            bool includeBlocks = ToolParameterReader.GetBoolean(parameters, "includeBlocks", true);
            bool includeLinetypes = ToolParameterReader.GetBoolean(parameters, "includeLinetypes", true);
            bool includeTextStyles = ToolParameterReader.GetBoolean(parameters, "includeTextStyles", true);
            bool includeDimensionStyles = ToolParameterReader.GetBoolean(parameters, "includeDimensionStyles", true);
            return AgentResult.Continue(Controller.PurgeUnusedSymbols(includeLayers, includeBlocks, includeLinetypes, includeTextStyles, includeDimensionStyles));
        }
    }

    /// <summary>
    /// Rotates whatever is currently selected in the controller's drawing. The tool itself holds no
    /// selection.
    /// </summary>
    internal sealed class RotateSelectionTool : AutoCADTool
    {
        public override string Name { get { return "rotate_selection"; } }

        public override string Description
        {
            get { return "Rotate the current selected AutoCAD DWG entities around a 2D drawing-space base point. Positive angles rotate counterclockwise."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // The string array after the property map lists basePoint and rotationDegrees as
                // required keys.
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "basePoint", AutoCADToolSchema.Point("Rotation base point.") },
                    { "rotationDegrees", ToolSchema.Number("Rotation angle in degrees. Positive rotates counterclockwise.") }
                }, new[] { "basePoint", "rotationDegrees" });
            }
        }

        public RotateSelectionTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            AutoCADPoint basePoint = ReadPoint(parameters, "basePoint");
            // Read without a fallback value, and passed through unchanged: 90 turns the selection
            // a quarter turn counterclockwise, and negative values turn it clockwise.
            double rotation = ToolParameterReader.GetDouble(parameters, "rotationDegrees");
            return AgentResult.Continue(Controller.RotateSelection(basePoint, rotation));
        }

        /// <summary>
        /// Reads a nested object with numeric x and y and builds an AutoCADPoint, so {"x": 10, "y":
        /// -2.5} becomes X=10, Y=-2.5. Both coordinates are read without fallbacks, and no Z is
        /// read.
        /// </summary>
        private static AutoCADPoint ReadPoint(Dictionary<string, object> parameters, string key)
        {
            Dictionary<string, object> point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }

    /// <summary>
    /// Saves the active drawing under a new path through the controller.
    /// </summary>
    internal sealed class SaveCurrentDrawingAsTool : AutoCADTool
    {
        public override string Name { get { return "save_current_drawing_as"; } }

        public override string Description
        {
            get { return "Save the active AutoCAD DWG to a specific local .dwg path after drafting or editing."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "filePath", ToolSchema.String("Absolute or working-directory-relative .dwg file path to save the active drawing to.") }
                }, new[] { "filePath" });
            }
        }

        public SaveCurrentDrawingAsTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The path is passed exactly as given: this tool does no expansion, full-path
            // resolution or extension check, so any handling of relative paths or a missing .dwg
            // suffix happens in the controller.
            string filePath = ToolParameterReader.GetString(parameters, "filePath");
            return AgentResult.Continue(Controller.SaveCurrentDrawingAs(filePath));
        }
    }

    /// <summary>
    /// Scales the current selection about a base point by a single uniform factor.
    /// </summary>
    internal sealed class ScaleSelectionTool : AutoCADTool
    {
        public override string Name { get { return "scale_selection"; } }

        public override string Description
        {
            get { return "Uniformly scale the current selected AutoCAD DWG entities around a 2D drawing-space base point. Use values above 1 to enlarge and between 0 and 1 to shrink."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // The 0 passed to ToolSchema.Number sits beside a description that asks for a
                // value above 0. A factor of 2 doubles the selection's size, and 0.5 halves it.
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "basePoint", AutoCADToolSchema.Point("Scaling base point.") },
                    { "scale", ToolSchema.Number("Uniform scale factor. Must be greater than 0.", 0) }
                }, new[] { "basePoint", "scale" });
            }
        }

        public ScaleSelectionTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            AutoCADPoint basePoint = ReadPoint(parameters, "basePoint");
            // The factor goes to the controller as read. This method itself does not check that it
            // is above 0.
            double scale = ToolParameterReader.GetDouble(parameters, "scale");
            return AgentResult.Continue(Controller.ScaleSelection(basePoint, scale));
        }

        /// <summary>
        /// Same point-reading logic as in RotateSelectionTool: a required nested object whose x and
        /// y are read as doubles.
        /// </summary>
        private static AutoCADPoint ReadPoint(Dictionary<string, object> parameters, string key)
        {
            Dictionary<string, object> point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }

    /// <summary>
    /// A read-only tool that returns the controller's scan text for the active drawing.
    /// </summary>
    internal sealed class ScanCurrentDrawingTool : AutoCADTool
    {
        public override string Name { get { return "scan_current_drawing"; } }

        public override string Description
        {
            get { return "Scan the active AutoCAD DWG drawing without modifying it, including drawing metadata, model space counts, layouts, layers, blocks, dimensions, text, and selected entities."; }
        }

        public override Dictionary<string, object> Parameters
        {
            // Declares no parameters, and Execute ignores whatever map it is given.
            get { return ToolSchema.EmptyObject(); }
        }

        public ScanCurrentDrawingTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.ScanCurrentDrawing());
        }
    }

    /// <summary>
    /// Sets up the controller's current selection, which the set_selection_*, rotate, scale and
    /// other selection tools then act on.
    /// </summary>
    internal sealed class SelectEntitiesTool : AutoCADTool
    {
        public override string Name { get { return "select_entities"; } }

        public override string Description
        {
            get { return "Select AutoCAD DWG entities by layer, entity type, or block name so subsequent selection tools can operate on them. At least one filter should be provided."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // No key is marked required, so the "at least one filter" asked for in the
                // description is not enforced by the schema.
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "layerName", ToolSchema.String("Optional AutoCAD layer name filter, such as A-WALL.") },
                    { "entityType", ToolSchema.String("Optional entity type filter. Use line, circle, arc, polyline, text, mtext, block, dimension, hatch, or a raw DXF type like LWPOLYLINE.") },
                    { "blockName", ToolSchema.String("Optional block definition name filter. When provided without entityType, AutoCAD INSERT entities are selected.") }
                });
            }
        }

        public SelectEntitiesTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Omitted filters arrive as empty strings, not null, and all three are always passed.
            // With only blockName given, the controller receives ("", "", name).
            string layerName = ToolParameterReader.GetString(parameters, "layerName", string.Empty);
            string entityType = ToolParameterReader.GetString(parameters, "entityType", string.Empty);
            string blockName = ToolParameterReader.GetString(parameters, "blockName", string.Empty);
            return AgentResult.Continue(Controller.SelectEntities(layerName, entityType, blockName));
        }
    }

    /// <summary>
    /// Changes the drawing's current layer, which is the layer later draw calls fall back to when
    /// they get no layerName.
    /// </summary>
    internal sealed class SetCurrentLayerTool : AutoCADTool
    {
        public override string Name { get { return "set_current_layer"; } }

        public override string Description
        {
            get { return "Set the current AutoCAD DWG layer so later drawing commands land on the intended layer when no layerName is supplied."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "layerName", ToolSchema.String("AutoCAD layer name to make current.") },
                    { "createIfMissing", ToolSchema.Boolean("Optional. True creates the layer when it does not exist. Defaults to true.") }
                }, new[] { "layerName" });
            }
        }

        public SetCurrentLayerTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            string layerName = ToolParameterReader.GetString(parameters, "layerName");
            // Defaults to true, so naming a layer that does not exist creates it unless the caller
            // sends false.
            bool createIfMissing = ToolParameterReader.GetBoolean(parameters, "createIfMissing", true);
            return AgentResult.Continue(Controller.SetCurrentLayer(layerName, createIfMissing));
        }
    }

    /// <summary>
    /// Activates a layout by name. Later viewport, plot-setting and plot calls act on whichever
    /// layout this leaves active.
    /// </summary>
    internal sealed class SetCurrentLayoutTool : AutoCADTool
    {
        public override string Name { get { return "set_current_layout"; } }

        public override string Description
        {
            get { return "Switch the active AutoCAD layout by name before drawing, viewport, plotting, or export operations."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "layoutName", ToolSchema.String("Existing AutoCAD layout name to activate, such as Model or Layout1.") }
                }, new[] { "layoutName" });
            }
        }

        public SetCurrentLayoutTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The name is passed unchanged; whether the layout exists is up to the controller.
            string layoutName = ToolParameterReader.GetString(parameters, "layoutName");
            return AgentResult.Continue(Controller.SetCurrentLayout(layoutName));
        }
    }

    /// <summary>
    /// Sets the drawing's insertion units, so it belongs before any geometry is drawn.
    /// </summary>
    internal sealed class SetDrawingUnitsTool : AutoCADTool
    {
        public override string Name { get { return "set_drawing_units"; } }

        public override string Description
        {
            get { return "Set the current AutoCAD DWG insertion units before drafting so distances, blocks, and dimensions use the intended scale."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "units", ToolSchema.String("Drawing units. Common values: millimeters, centimeters, meters, inches, feet, yards, or unitless.") }
                }, new[] { "units" });
            }
        }

        public SetDrawingUnitsTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Passed as free text. The listed names in the schema are only guidance in its
            // description and are not validated here.
            string units = ToolParameterReader.GetString(parameters, "units");
            return AgentResult.Continue(Controller.SetDrawingUnits(units));
        }
    }

    /// <summary>
    /// Configures the active layout's plot settings. It should follow set_current_layout and come
    /// before a plot or PDF export.
    /// </summary>
    internal sealed class SetPlotSettingsTool : AutoCADTool
    {
        public override string Name { get { return "set_plot_settings"; } }

        public override string Description
        {
            get { return "Set the active AutoCAD layout plot device, paper media, optional plot style sheet, plot type, scale-to-fit, and centering before plotting or exporting."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // Only deviceName and mediaName are required. plotType is limited by the schema to
                // extents, layout or display.
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "deviceName", ToolSchema.String("AutoCAD plot device or PC3 name, for example DWG To PDF.pc3.") },
                    { "mediaName", ToolSchema.String("Canonical AutoCAD media name for the selected device, for example ISO_A3_(420.00_x_297.00_MM).") },
                    { "plotStyleSheet", ToolSchema.String("Optional plot style table, for example monochrome.ctb. Leave empty to keep the current style sheet.") },
                    { "plotType", ToolSchema.StringEnum("Plot area to use. Defaults to extents.", "extents", "layout", "display") },
                    { "scaleToFit", ToolSchema.Boolean("Whether to use standard ScaleToFit. Defaults to true.") },
                    { "centerPlot", ToolSchema.Boolean("Whether to center the plotted area on the paper. Defaults to true.") }
                }, new[] { "deviceName", "mediaName" });
            }
        }

        public SetPlotSettingsTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            string deviceName = ToolParameterReader.GetString(parameters, "deviceName");
            string mediaName = ToolParameterReader.GetString(parameters, "mediaName");
            // An empty style sheet is passed when omitted, which the description says keeps the
            // current table.
            string plotStyleSheet = ToolParameterReader.GetString(parameters, "plotStyleSheet", string.Empty);
            // The defaults extents, scale-to-fit and centered together plot the drawing's extents
            // fitted and centered on the chosen media when only the device and media are given.
            string plotType = ToolParameterReader.GetString(parameters, "plotType", "extents");
            bool scaleToFit = ToolParameterReader.GetBoolean(parameters, "scaleToFit", true);
            bool centerPlot = ToolParameterReader.GetBoolean(parameters, "centerPlot", true);
            return AgentResult.Continue(Controller.SetPlotSettings(deviceName, mediaName, plotStyleSheet, plotType, scaleToFit, centerPlot));
        }
    }

    /// <summary>
    /// Recolors the current selection with one AutoCAD color index.
    /// </summary>
    internal sealed class SetSelectionColorTool : AutoCADTool
    {
        public override string Name { get { return "set_selection_color"; } }

        public override string Description
        {
            get { return "Set the AutoCAD ACI color index for the current selected DWG entities. Use 1-255 color indexes."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // The 1 and 255 given to ToolSchema.Integer match the 1-255 range stated in the
                // description.
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "colorIndex", ToolSchema.Integer("AutoCAD ACI color index, 1-255.", 1, 255) }
                }, new[] { "colorIndex" });
            }
        }

        public SetSelectionColorTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The integer is forwarded as read, with no range check in this method.
            int colorIndex = ToolParameterReader.GetInteger(parameters, "colorIndex");
            return AgentResult.Continue(Controller.SetSelectionColor(colorIndex));
        }
    }

    /// <summary>
    /// Moves the current selection onto a named layer. The description says the layer is created
    /// when missing, which is left to the controller.
    /// </summary>
    internal sealed class SetSelectionLayerTool : AutoCADTool
    {
        public override string Name { get { return "set_selection_layer"; } }

        public override string Description
        {
            get { return "Move the current selected AutoCAD DWG entities to a target layer. Creates the layer first when it is missing."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "layerName", ToolSchema.String("Target AutoCAD layer name for the current selection.") }
                }, new[] { "layerName" });
            }
        }

        public SetSelectionLayerTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            string layerName = ToolParameterReader.GetString(parameters, "layerName");
            return AgentResult.Continue(Controller.SetSelectionLayer(layerName));
        }
    }

    /// <summary>
    /// Sets the lineweight of the current selection.
    /// </summary>
    internal sealed class SetSelectionLineWeightTool : AutoCADTool
    {
        public override string Name { get { return "set_selection_lineweight"; } }

        public override string Description
        {
            get { return "Set the AutoCAD lineweight for the current selected DWG entities. Values are hundredths of a millimeter, so 25 means 0.25mm."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "lineWeight", ToolSchema.Integer("AutoCAD lineweight in hundredths of a millimeter. Common values include 0, 13, 18, 25, 35, 50, 70, 100, and 200.") }
                }, new[] { "lineWeight" });
            }
        }

        public SetSelectionLineWeightTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The value is in hundredths of a millimeter: 25 means 0.25 mm and 200 means 2.00 mm.
            // It goes to the controller without conversion.
            int lineWeight = ToolParameterReader.GetInteger(parameters, "lineWeight");
            return AgentResult.Continue(Controller.SetSelectionLineWeight(lineWeight));
        }
    }

    /// <summary>
    /// Assigns a linetype that must already be loaded in the drawing. Unlike the layer tools, there
    /// is no create-if-missing option.
    /// </summary>
    internal sealed class SetSelectionLinetypeTool : AutoCADTool
    {
        public override string Name { get { return "set_selection_linetype"; } }

        public override string Description
        {
            get { return "Set the AutoCAD linetype for the current selected DWG entities. The linetype must already exist in the current drawing."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "linetypeName", ToolSchema.String("Target AutoCAD linetype name already loaded in the current drawing, such as Continuous, Dashed, or Center.") }
                }, new[] { "linetypeName" });
            }
        }

        public SetSelectionLinetypeTool(IAutoCADController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The name is passed unchanged, so any failure for an unloaded linetype is reported
            // through the controller's returned text.
            string linetypeName = ToolParameterReader.GetString(parameters, "linetypeName");
            return AgentResult.Continue(Controller.SetSelectionLinetype(linetypeName));
        }
    }
}
