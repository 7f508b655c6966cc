/*
 * Contract for driving an AutoCAD drawing session: documents, units, layers, blocks, layouts,
 * viewports, plot settings and PDF output, selection queries and edits, and drawing geometry,
 * dimensions, hatches and text. Every operation returns a string, so a caller learns each outcome
 * only as text. Points travel as AutoCADPoint values and point sequences as List<AutoCADPoint>.
 */
namespace Calmelia.Velbelix.Agent
{
    internal interface IAutoCADController
    {
        /// <summary>
        /// The interface itself imposes no call order, so each implementation decides what happens
        /// when an operation runs before a session exists.
        /// </summary>
        string EnsureAutoCADSession();
        string ScanCurrentDrawing();
        string NewDrawing(string templatePath);
        string OpenDrawing(string filePath, bool readOnly);
        string SetDrawingUnits(string units);
        string SaveCurrentDrawingAs(string filePath);
        string ListLayers();
        string ListBlocks();
        string ListLayouts();
        string SetCurrentLayout(string layoutName);
        string CreateLayout(string layoutName);
        /// <summary>
        /// Paper placement is given as a center plus width and height, but the model view only as a
        /// center plus height, with no model width parameter.
        /// </summary>
        string CreateViewport(
            AutoCADPoint paperCenter,
            double paperWidth,
            double paperHeight,
            AutoCADPoint modelCenter,
            double modelHeight,
            bool lockViewport);
        string ListPlotSettings(string deviceName);
        /// <summary>
        /// Plot type is a free string rather than an enum, so the accepted values are fixed by the
        /// implementation.
        /// </summary>
        string SetPlotSettings(
            string deviceName,
            string mediaName,
            string plotStyleSheet,
            string plotType,
            bool scaleToFit,
            bool centerPlot);
        string PlotCurrentLayoutToPdf(
            string filePath,
            bool overwrite);
        string CreateBlockFromSelection(string blockName, AutoCADPoint basePoint, bool eraseOriginals);
        string CreateLayer(string layerName, int colorIndex);
        string SetCurrentLayer(string layerName, bool createIfMissing);
        /// <summary>
        /// Each symbol-table kind is opted in by its own flag; with all five false the call names
        /// no table to purge.
        /// </summary>
        string PurgeUnusedSymbols(
            bool includeLayers,
            bool includeBlocks,
            bool includeLinetypes,
            bool includeTextStyles,
            bool includeDimensionStyles);
        /// <summary>
        /// The selection edits below take no entity argument, so which entities MoveSelection,
        /// DeleteSelection and the like affect depends on state held by the implementation, not on
        /// their arguments.
        /// </summary>
        string GetAutoCADSelection();
        string InspectSelection(int maxItems);
        string SelectEntities(string layerName, string entityType, string blockName);
        string SetSelectionLayer(string layerName);
        string SetSelectionColor(int colorIndex);
        string SetSelectionLineWeight(int lineWeight);
        string SetSelectionLinetype(string linetypeName);
        string MoveSelection(AutoCADPoint delta);
        string CopySelection(AutoCADPoint delta);
        string MirrorSelection(
            AutoCADPoint firstPoint,
            AutoCADPoint secondPoint,
            bool eraseOriginals);
        string ExplodeSelection(bool eraseOriginals);
        string JoinCurves(bool eraseJoined);
        string RotateSelection(AutoCADPoint basePoint, double rotationDegrees);
        string ScaleSelection(AutoCADPoint basePoint, double scale);
        string OffsetCurve(double distance, string layerName);
        string DeleteSelection();
        string DrawLine(AutoCADPoint start, AutoCADPoint end, string layerName);
        string DrawCircle(AutoCADPoint center, double radius, string layerName);
        string DrawArc(
            AutoCADPoint start,
            AutoCADPoint pointOnArc,
            AutoCADPoint end,
            string layerName);
        string AddAlignedDimension(
            AutoCADPoint firstPoint,
            AutoCADPoint secondPoint,
            AutoCADPoint dimensionLinePoint,
            string dimensionText,
            string layerName);
        string InsertBlock(
            string blockName,
            AutoCADPoint insertionPoint,
            double scale,
            double rotationDegrees,
            string layerName);
        /// <summary>
        /// Polyline and hatch boundary points come as an ordered list, and polyline closure is an
        /// explicit flag.
        /// </summary>
        string DrawPolyline(
            System.Collections.Generic.List<AutoCADPoint> points,
            bool closed,
            string layerName);
        string DrawRectangle(AutoCADPoint firstCorner, AutoCADPoint oppositeCorner, string layerName);
        string AddHatch(
            System.Collections.Generic.List<AutoCADPoint> boundaryPoints,
            string patternName,
            string patternType,
            double patternScale,
            double angleDegrees,
            string layerName);
        string DrawText(
            AutoCADPoint insertionPoint,
            string text,
            double height,
            double rotationDegrees,
            string layerName);
        /// <summary>
        /// Attachment is a string, so its accepted values, like those of plotType, are fixed by the
        /// implementation.
        /// </summary>
        string AddMText(
            AutoCADPoint insertionPoint,
            string text,
            double height,
            double width,
            double rotationDegrees,
            string attachment,
            string layerName);
    }
}
