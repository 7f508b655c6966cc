using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// A mutable result bag: its scalar properties start at their defaults (false, null, 0) until a
    /// caller sets them.
    /// </summary>
    internal sealed class CadDrawingAnalysis
    {
        /// <summary>
        /// Ok and Message carry the outcome, so a failed analysis can still be returned as an
        /// object instead of an exception.
        /// </summary>
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string FilePath { get; set; }
        public string Format { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// EntityCount is a separate settable total and is not computed from EntityCounts, so the
        /// two stay in agreement only if the caller fills both.
        /// </summary>
        public int EntityCount { get; set; }
        /// <summary>
        /// The collection properties have private setters and are created in the constructor, so
        /// they are never null on a new instance; callers add to them rather than replacing them.
        /// </summary>
        public List<string> Layers { get; private set; }
        public List<CadDrawingText> Texts { get; private set; }
        /// <summary>
        /// Keys compare ordinally without case, so "LINE" and "line" share one counter.
        /// </summary>
        public Dictionary<string, int> EntityCounts { get; private set; }

        public CadDrawingAnalysis()
        {
            Layers = new List<string>();
            Texts = new List<CadDrawingText>();
            EntityCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Pairs one text value from a drawing with the name of the layer it was found on.
    /// </summary>
    internal sealed class CadDrawingText
    {
        public string Value { get; set; }
        public string LayerName { get; set; }
    }

    /// <summary>
    /// Every method ignores its arguments, including null points or lists, and returns the fixed
    /// Message. Nothing throws and no drawing is touched.
    /// </summary>
    internal sealed class UnavailableAutoCADController : IAutoCADController
    {
        /// <summary>
        /// This text becomes the tool result when a tool's controller is this class, because each
        /// tool hands the controller's return string to AgentResult.Continue.
        /// </summary>
        private const string Message = "AutoCAD plugin bridge is not connected. Install and load the velbelixAutoCAD.bundle bridge in AutoCAD, then retry.";

        /// <summary>
        /// The session check returns the same message as every drawing operation, so callers cannot
        /// tell it apart from a real session response by type alone, only by its content.
        /// </summary>
        public string EnsureAutoCADSession() { return Message; }
        public string ScanCurrentDrawing() { return Message; }
        public string NewDrawing(string templatePath) { return Message; }
        public string OpenDrawing(string filePath, bool readOnly) { return Message; }
        public string SetDrawingUnits(string units) { return Message; }
        public string SaveCurrentDrawingAs(string filePath) { return Message; }
        public string ListLayers() { return Message; }
        public string ListBlocks() { return Message; }
        public string ListLayouts() { return Message; }
        public string SetCurrentLayout(string layoutName) { return Message; }
        public string CreateLayout(string layoutName) { return Message; }
        public string CreateViewport(AutoCADPoint paperCenter, double paperWidth, double paperHeight, AutoCADPoint modelCenter, double modelHeight, bool lockViewport) { return Message; }
        public string ListPlotSettings(string deviceName) { return Message; }
        public string SetPlotSettings(string deviceName, string mediaName, string plotStyleSheet, string plotType, bool scaleToFit, bool centerPlot) { return Message; }
        public string PlotCurrentLayoutToPdf(string filePath, bool overwrite) { return Message; }
        public string CreateBlockFromSelection(string blockName, AutoCADPoint basePoint, bool eraseOriginals) { return Message; }
        public string CreateLayer(string layerName, int colorIndex) { return Message; }
        public string SetCurrentLayer(string layerName, bool createIfMissing) { return Message; }
        public string PurgeUnusedSymbols(bool includeLayers, bool includeBlocks, bool includeLinetypes, bool includeTextStyles, bool includeDimensionStyles) { return Message; }
        public string GetAutoCADSelection() { return Message; }
        public string InspectSelection(int maxItems) { return Message; }
        public string SelectEntities(string layerName, string entityType, string blockName) { return Message; }
        public string SetSelectionLayer(string layerName) { return Message; }
        public string SetSelectionColor(int colorIndex) { return Message; }
        public string SetSelectionLineWeight(int lineWeight) { return Message; }
        public string SetSelectionLinetype(string linetypeName) { return Message; }
        public string MoveSelection(AutoCADPoint delta) { return Message; }
        public string CopySelection(AutoCADPoint delta) { return Message; }
        public string MirrorSelection(AutoCADPoint firstPoint, AutoCADPoint secondPoint, bool eraseOriginals) { return Message; }
        public string ExplodeSelection(bool eraseOriginals) { return Message; }
        public string JoinCurves(bool eraseJoined) { return Message; }
        public string RotateSelection(AutoCADPoint basePoint, double rotationDegrees) { return Message; }
        public string ScaleSelection(AutoCADPoint basePoint, double scale) { return Message; }
        public string OffsetCurve(double distance, string layerName) { return Message; }
        public string DeleteSelection() { return Message; }
        public string DrawLine(AutoCADPoint start, AutoCADPoint end, string layerName) { return Message; }
        public string DrawCircle(AutoCADPoint center, double radius, string layerName) { return Message; }
        public string DrawArc(AutoCADPoint start, AutoCADPoint pointOnArc, AutoCADPoint end, string layerName) { return Message; }
        public string AddAlignedDimension(AutoCADPoint firstPoint, AutoCADPoint secondPoint, AutoCADPoint dimensionLinePoint, string dimensionText, string layerName) { return Message; }
        public string InsertBlock(string blockName, AutoCADPoint insertionPoint, double scale, double rotationDegrees, string layerName) { return Message; }
        public string DrawPolyline(List<AutoCADPoint> points, bool closed, string layerName) { return Message; }
        public string DrawRectangle(AutoCADPoint firstCorner, AutoCADPoint oppositeCorner, string layerName) { return Message; }
        public string AddHatch(List<AutoCADPoint> boundaryPoints, string patternName, string patternType, double patternScale, double angleDegrees, string layerName) { return Message; }
        public string DrawText(AutoCADPoint insertionPoint, string text, double height, double rotationDegrees, string layerName) { return Message; }
        public string AddMText(AutoCADPoint insertionPoint, string text, double height, double width, double rotationDegrees, string attachment, string layerName) { return Message; }
    }
}
