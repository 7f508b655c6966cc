/*
 * Implements the AutoCAD controller by turning each operation into one bridge action. Each method
 * builds a snake_case action name and a parameter dictionary, hands them to
 * AutoCADBridgeClient.Call, and returns Call's string unchanged. Null strings are sent as empty
 * strings, null points as (0, 0) through PointParameters, and point lists as arrays of {x, y}
 * dictionaries, so every key an action defines is always present. Numbers and flags are passed
 * through with no range checks.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AutoCADBridgeController : IAutoCADController
    {
        /// <summary>
        /// One shared client. Each Call creates its own request id, so these methods keep no state
        /// between calls.
        /// </summary>
        private readonly AutoCADBridgeClient client;

        public AutoCADBridgeController(AutoCADBridgeClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Sends ensure_autocad_session with no parameters. The text comes either from the bridge
        /// reply or from the client's failure message.
        /// </summary>
        public string EnsureAutoCADSession()
        {
            return client.Call("ensure_autocad_session", EmptyParameters());
        }

        /// <summary>
        /// Sends scan_current_drawing with an empty parameter object, never null.
        /// </summary>
        public string ScanCurrentDrawing()
        {
            return client.Call("scan_current_drawing", EmptyParameters());
        }

        /// <summary>
        /// A null template path is sent as an empty string. This class does not interpret an empty
        /// path.
        /// </summary>
        public string NewDrawing(string templatePath)
        {
            return client.Call("new_drawing", new Dictionary<string, object>
            {
                { "templatePath", templatePath ?? string.Empty }
            });
        }

        /// <summary>
        /// Sends filePath and the readOnly flag. A null path becomes an empty string.
        /// </summary>
        public string OpenDrawing(string filePath, bool readOnly)
        {
            return client.Call("open_drawing", new Dictionary<string, object>
            {
                { "filePath", filePath ?? string.Empty },
                { "readOnly", readOnly }
            });
        }

        /// <summary>
        /// The units text is passed through without validation, with null mapped to empty.
        /// </summary>
        public string SetDrawingUnits(string units)
        {
            return client.Call("set_drawing_units", new Dictionary<string, object>
            {
                { "units", units ?? string.Empty }
            });
        }

        /// <summary>
        /// Sends save_current_drawing_as with the target path. A null path becomes empty.
        /// </summary>
        public string SaveCurrentDrawingAs(string filePath)
        {
            return client.Call("save_current_drawing_as", new Dictionary<string, object>
            {
                { "filePath", filePath ?? string.Empty }
            });
        }

        /// <summary>
        /// The three listing actions send no parameters and return the bridge text as it is.
        /// </summary>
        public string ListLayers()
        {
            return client.Call("list_layers", EmptyParameters());
        }

        public string ListBlocks()
        {
            return client.Call("list_blocks", EmptyParameters());
        }

        public string ListLayouts()
        {
            return client.Call("list_layouts", EmptyParameters());
        }

        /// <summary>
        /// Switches layout by name. A null name is sent as empty.
        /// </summary>
        public string SetCurrentLayout(string layoutName)
        {
            return client.Call("set_current_layout", new Dictionary<string, object>
            {
                { "layoutName", layoutName ?? string.Empty }
            });
        }

        /// <summary>
        /// Sends create_layout with the name. Uniqueness is not checked here.
        /// </summary>
        public string CreateLayout(string layoutName)
        {
            return client.Call("create_layout", new Dictionary<string, object>
            {
                { "layoutName", layoutName ?? string.Empty }
            });
        }

        /// <summary>
        /// Paper and model centers are sent as nested {x, y} objects, and sizes and the lock flag
        /// pass through unchanged. For example, paperCenter (5, 4) becomes {"x":5,"y":4}.
        /// </summary>
        public string CreateViewport(
            AutoCADPoint paperCenter,
            double paperWidth,
            double paperHeight,
            AutoCADPoint modelCenter,
            double modelHeight,
            bool lockViewport)
        {
            return client.Call("create_viewport", new Dictionary<string, object>
            {
                { "paperCenter", PointParameters(paperCenter) },
                { "paperWidth", paperWidth },
                { "paperHeight", paperHeight },
                { "modelCenter", PointParameters(modelCenter) },
                { "modelHeight", modelHeight },
                { "lockViewport", lockViewport }
            });
        }

        /// <summary>
        /// A null device name is sent as empty.
        /// </summary>
        public string ListPlotSettings(string deviceName)
        {
            return client.Call("list_plot_settings", new Dictionary<string, object>
            {
                { "deviceName", deviceName ?? string.Empty }
            });
        }

        /// <summary>
        /// Each of the four text settings maps null to empty. scaleToFit and centerPlot are sent as
        /// booleans.
        /// </summary>
        public string SetPlotSettings(
            string deviceName,
            string mediaName,
            string plotStyleSheet,
            string plotType,
            bool scaleToFit,
            bool centerPlot)
        {
            return client.Call("set_plot_settings", new Dictionary<string, object>
            {
                { "deviceName", deviceName ?? string.Empty },
                { "mediaName", mediaName ?? string.Empty },
                { "plotStyleSheet", plotStyleSheet ?? string.Empty },
                { "plotType", plotType ?? string.Empty },
                { "scaleToFit", scaleToFit },
                { "centerPlot", centerPlot }
            });
        }

        /// <summary>
        /// Sends the output path and the overwrite flag for plot_current_layout_to_pdf.
        /// </summary>
        public string PlotCurrentLayoutToPdf(string filePath, bool overwrite)
        {
            return client.Call("plot_current_layout_to_pdf", new Dictionary<string, object>
            {
                { "filePath", filePath ?? string.Empty },
                { "overwrite", overwrite }
            });
        }

        /// <summary>
        /// Sends the block name, the base point as {x, y}, and the eraseOriginals flag. A null base
        /// point becomes (0, 0).
        /// </summary>
        public string CreateBlockFromSelection(string blockName, AutoCADPoint basePoint, bool eraseOriginals)
        {
            return client.Call("create_block_from_selection", new Dictionary<string, object>
            {
                { "blockName", blockName ?? string.Empty },
                { "basePoint", PointParameters(basePoint) },
                { "eraseOriginals", eraseOriginals }
            });
        }

        /// <summary>
        /// The color index is sent as given. No 1-255 range check happens in this class.
        /// </summary>
        public string CreateLayer(string layerName, int colorIndex)
        {
            return client.Call("create_layer", new Dictionary<string, object>
            {
                { "layerName", layerName ?? string.Empty },
                { "colorIndex", colorIndex }
            });
        }

        /// <summary>
        /// createIfMissing is forwarded as a boolean alongside the layer name, which becomes empty
        /// when null.
        /// </summary>
        public string SetCurrentLayer(string layerName, bool createIfMissing)
        {
            return client.Call("set_current_layer", new Dictionary<string, object>
            {
                { "layerName", layerName ?? string.Empty },
                { "createIfMissing", createIfMissing }
            });
        }

        /// <summary>
        /// All five include flags are sent every time, so an unchecked kind arrives as false rather
        /// than as a missing key.
        /// </summary>
        public string PurgeUnusedSymbols(
            bool includeLayers,
            bool includeBlocks,
            bool includeLinetypes,
            bool includeTextStyles,
            bool includeDimensionStyles)
        {
            return client.Call("purge_unused_symbols", new Dictionary<string, object>
            {
                { "includeLayers", includeLayers },
                { "includeBlocks", includeBlocks },
                { "includeLinetypes", includeLinetypes },
                { "includeTextStyles", includeTextStyles },
                { "includeDimensionStyles", includeDimensionStyles }
            });
        }

        /// <summary>
        /// Sends get_autocad_selection with no parameters.
        /// </summary>
        public string GetAutoCADSelection()
        {
            return client.Call("get_autocad_selection", EmptyParameters());
        }

        /// <summary>
        /// maxItems is forwarded as an int. Zero or negative values are not adjusted here.
        /// </summary>
        public string InspectSelection(int maxItems)
        {
            return client.Call("inspect_selection", new Dictionary<string, object>
            {
                { "maxItems", maxItems }
            });
        }

        /// <summary>
        /// All three filters are always present, and a null filter is sent as an empty string.
        /// </summary>
        public string SelectEntities(string layerName, string entityType, string blockName)
        {
            return client.Call("select_entities", new Dictionary<string, object>
            {
                { "layerName", layerName ?? string.Empty },
                { "entityType", entityType ?? string.Empty },
                { "blockName", blockName ?? string.Empty }
            });
        }

        /// <summary>
        /// Only the layer name is sent. The selection it applies to is whatever selection the
        /// bridge holds.
        /// </summary>
        public string SetSelectionLayer(string layerName)
        {
            return client.Call("set_selection_layer", new Dictionary<string, object>
            {
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// The color index is forwarded without a range check.
        /// </summary>
        public string SetSelectionColor(int colorIndex)
        {
            return client.Call("set_selection_color", new Dictionary<string, object>
            {
                { "colorIndex", colorIndex }
            });
        }

        /// <summary>
        /// The line weight is forwarded as an int without validation.
        /// </summary>
        public string SetSelectionLineWeight(int lineWeight)
        {
            return client.Call("set_selection_lineweight", new Dictionary<string, object>
            {
                { "lineWeight", lineWeight }
            });
        }

        /// <summary>
        /// A null linetype name becomes an empty string.
        /// </summary>
        public string SetSelectionLinetype(string linetypeName)
        {
            return client.Call("set_selection_linetype", new Dictionary<string, object>
            {
                { "linetypeName", linetypeName ?? string.Empty }
            });
        }

        /// <summary>
        /// delta is sent as an {x, y} object, so (10, 0) becomes {"x":10,"y":0}.
        /// </summary>
        public string MoveSelection(AutoCADPoint delta)
        {
            return client.Call("move_selection", new Dictionary<string, object>
            {
                { "delta", PointParameters(delta) }
            });
        }

        /// <summary>
        /// Same payload shape as MoveSelection, sent under the copy_selection action.
        /// </summary>
        public string CopySelection(AutoCADPoint delta)
        {
            return client.Call("copy_selection", new Dictionary<string, object>
            {
                { "delta", PointParameters(delta) }
            });
        }

        /// <summary>
        /// The two mirror points are sent as separate {x, y} objects. A null point becomes (0, 0).
        /// </summary>
        public string MirrorSelection(AutoCADPoint firstPoint, AutoCADPoint secondPoint, bool eraseOriginals)
        {
            return client.Call("mirror_selection", new Dictionary<string, object>
            {
                { "firstPoint", PointParameters(firstPoint) },
                { "secondPoint", PointParameters(secondPoint) },
                { "eraseOriginals", eraseOriginals }
            });
        }

        /// <summary>
        /// Only the eraseOriginals flag is sent.
        /// </summary>
        public string ExplodeSelection(bool eraseOriginals)
        {
            return client.Call("explode_selection", new Dictionary<string, object>
            {
                { "eraseOriginals", eraseOriginals }
            });
        }

        /// <summary>
        /// Only the eraseJoined flag is sent with join_curves.
        /// </summary>
        public string JoinCurves(bool eraseJoined)
        {
            return client.Call("join_curves", new Dictionary<string, object>
            {
                { "eraseJoined", eraseJoined }
            });
        }

        /// <summary>
        /// Rotation is sent in degrees as given, with the base point as {x, y}.
        /// </summary>
        public string RotateSelection(AutoCADPoint basePoint, double rotationDegrees)
        {
            return client.Call("rotate_selection", new Dictionary<string, object>
            {
                { "basePoint", PointParameters(basePoint) },
                { "rotationDegrees", rotationDegrees }
            });
        }

        /// <summary>
        /// The scale factor is forwarded without any check for zero or negative values.
        /// </summary>
        public string ScaleSelection(AutoCADPoint basePoint, double scale)
        {
            return client.Call("scale_selection", new Dictionary<string, object>
            {
                { "basePoint", PointParameters(basePoint) },
                { "scale", scale }
            });
        }

        /// <summary>
        /// Distance is forwarded unchanged, sign included. A null layer name becomes empty.
        /// </summary>
        public string OffsetCurve(double distance, string layerName)
        {
            return client.Call("offset_curve", new Dictionary<string, object>
            {
                { "distance", distance },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Sends delete_selection with an empty parameter object.
        /// </summary>
        public string DeleteSelection()
        {
            return client.Call("delete_selection", EmptyParameters());
        }

        /// <summary>
        /// Both endpoints become {x, y} objects. A null layer name is sent as empty.
        /// </summary>
        public string DrawLine(AutoCADPoint start, AutoCADPoint end, string layerName)
        {
            return client.Call("draw_line", new Dictionary<string, object>
            {
                { "start", PointParameters(start) },
                { "end", PointParameters(end) },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Radius is forwarded without validation.
        /// </summary>
        public string DrawCircle(AutoCADPoint center, double radius, string layerName)
        {
            return client.Call("draw_circle", new Dictionary<string, object>
            {
                { "center", PointParameters(center) },
                { "radius", radius },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Defines the arc by three points: start, pointOnArc and end each become an {x, y} object.
        /// </summary>
        public string DrawArc(AutoCADPoint start, AutoCADPoint pointOnArc, AutoCADPoint end, string layerName)
        {
            return client.Call("draw_arc", new Dictionary<string, object>
            {
                { "start", PointParameters(start) },
                { "pointOnArc", PointParameters(pointOnArc) },
                { "end", PointParameters(end) },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Sends the three points plus dimensionText and layerName, which are empty when null.
        /// </summary>
        public string AddAlignedDimension(
            AutoCADPoint firstPoint,
            AutoCADPoint secondPoint,
            AutoCADPoint dimensionLinePoint,
            string dimensionText,
            string layerName)
        {
            return client.Call("add_aligned_dimension", new Dictionary<string, object>
            {
                { "firstPoint", PointParameters(firstPoint) },
                { "secondPoint", PointParameters(secondPoint) },
                { "dimensionLinePoint", PointParameters(dimensionLinePoint) },
                { "dimensionText", dimensionText ?? string.Empty },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Scale and rotation go through unchanged. Null strings become empty.
        /// </summary>
        public string InsertBlock(
            string blockName,
            AutoCADPoint insertionPoint,
            double scale,
            double rotationDegrees,
            string layerName)
        {
            return client.Call("insert_block", new Dictionary<string, object>
            {
                { "blockName", blockName ?? string.Empty },
                { "insertionPoint", PointParameters(insertionPoint) },
                { "scale", scale },
                { "rotationDegrees", rotationDegrees },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Points are converted in order into an object array, and a null list sends an empty
        /// array. For example, [(0,0),(5,0)] becomes [{x:0,y:0},{x:5,y:0}].
        /// </summary>
        public string DrawPolyline(List<AutoCADPoint> points, bool closed, string layerName)
        {
            var pointParameters = new List<object>();
            List<AutoCADPoint> sourcePoints = points ?? new List<AutoCADPoint>();
            for (int i = 0; i < sourcePoints.Count; i++)
            {
                pointParameters.Add(PointParameters(sourcePoints[i]));
            }

            return client.Call("draw_polyline", new Dictionary<string, object>
            {
                { "points", pointParameters.ToArray() },
                { "closed", closed },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// The two opposite corners are sent as {x, y} objects.
        /// </summary>
        public string DrawRectangle(AutoCADPoint firstCorner, AutoCADPoint oppositeCorner, string layerName)
        {
            return client.Call("draw_rectangle", new Dictionary<string, object>
            {
                { "firstCorner", PointParameters(firstCorner) },
                { "oppositeCorner", PointParameters(oppositeCorner) },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Boundary points are converted the same way as in DrawPolyline, and a null list sends an
        /// empty array.
        /// </summary>
        public string AddHatch(
            List<AutoCADPoint> boundaryPoints,
            string patternName,
            string patternType,
            double patternScale,
            double angleDegrees,
            string layerName)
        {
            var pointParameters = new List<object>();
            List<AutoCADPoint> sourcePoints = boundaryPoints ?? new List<AutoCADPoint>();
            for (int i = 0; i < sourcePoints.Count; i++)
            {
                pointParameters.Add(PointParameters(sourcePoints[i]));
            }

            return client.Call("add_hatch", new Dictionary<string, object>
            {
                { "boundaryPoints", pointParameters.ToArray() },
                { "patternName", patternName ?? string.Empty },
                { "patternType", patternType ?? string.Empty },
                { "patternScale", patternScale },
                { "angleDegrees", angleDegrees },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Height and rotation are forwarded unchanged. Null text becomes empty.
        /// </summary>
        public string DrawText(
            AutoCADPoint insertionPoint,
            string text,
            double height,
            double rotationDegrees,
            string layerName)
        {
            return client.Call("draw_text", new Dictionary<string, object>
            {
                { "insertionPoint", PointParameters(insertionPoint) },
                { "text", text ?? string.Empty },
                { "height", height },
                { "rotationDegrees", rotationDegrees },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Attachment is forwarded as a string, with null sent as empty.
        /// </summary>
        public string AddMText(
            AutoCADPoint insertionPoint,
            string text,
            double height,
            double width,
            double rotationDegrees,
            string attachment,
            string layerName)
        {
            return client.Call("add_mtext", new Dictionary<string, object>
            {
                { "insertionPoint", PointParameters(insertionPoint) },
                { "text", text ?? string.Empty },
                { "height", height },
                { "width", width },
                { "rotationDegrees", rotationDegrees },
                { "attachment", attachment ?? string.Empty },
                { "layerName", layerName ?? string.Empty }
            });
        }

        /// <summary>
        /// Creates a fresh dictionary on each call, so parameter objects are never shared between
        /// requests.
        /// </summary>
        private static Dictionary<string, object> EmptyParameters()
        {
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// A null point is replaced by a new AutoCADPoint, so it is sent as {"x":0,"y":0}. Only X
        /// and Y are copied.
        /// </summary>
        private static Dictionary<string, object> PointParameters(AutoCADPoint point)
        {
            AutoCADPoint value = point ?? new AutoCADPoint();
            return new Dictionary<string, object>
            {
                { "x", value.X },
                { "y", value.Y }
            };
        }
    }
}
