// Stand-in for AutoCAD's .NET API: layouts and page setups (Autodesk.AutoCAD.DatabaseServices) and the
// plot engine (Autodesk.AutoCAD.PlottingServices). The plotter list is one PDF device plus "None";
// plotting to a file writes a one-page PDF that lists the plotted layout's entities.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }

    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; }
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "ISO_full_bleed_A4_(297.00_x_210.00_MM)";
        public string CurrentStyleSheet { get; internal set; } = string.Empty;
        public PlotType PlotType { get; internal set; } = PlotType.Layout;
        public bool UseStandardScale { get; internal set; } = true;
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.StdScale1To1;
        public bool PlotCentered { get; internal set; }

        public void CopyFrom(DBObject otherObject)
        {
            PlotSettings other = (PlotSettings)otherObject;
            PlotConfigurationName = other.PlotConfigurationName; CanonicalMediaName = other.CanonicalMediaName; CurrentStyleSheet = other.CurrentStyleSheet;
            PlotType = other.PlotType; UseStandardScale = other.UseStandardScale; StdScaleType = other.StdScaleType; PlotCentered = other.PlotCentered;
        }
    }

    public sealed class Layout : PlotSettings
    {
        internal Layout(bool modelType) : base(modelType) { }
        public string LayoutName { get; set; }
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; internal set; }
    }

    /// <summary>Works on the working database (the active document's), like AutoCAD's.</summary>
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        private static Database Db => HostApplicationServices.WorkingDatabase;

        public string CurrentLayout => ((Layout)Db.CurrentLayout.Target).LayoutName;

        public bool LayoutExists(string name) { return ((DBDictionary)Db.LayoutDictionaryId.Target).Contains(name); }

        public ObjectId GetLayoutId(string name)
        {
            if (!LayoutExists(name)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "layout " + name);
            return ((DBDictionary)Db.LayoutDictionaryId.Target).GetAt(name);
        }

        public void SetCurrentLayout(string newCurrentLayoutName)
        {
            Db.CheckWrite();
            Db.CurrentLayout = GetLayoutId(newCurrentLayoutName);
        }

        public ObjectId CreateLayout(string newLayoutName)
        {
            Db.CheckWrite();
            if (LayoutExists(newLayoutName)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "layout " + newLayoutName);
            BlockTable blocks = Db.Table<BlockTable>(Db.BlockTableId);
            int index = 0;
            while (blocks.Has(BlockTableRecord.PaperSpace + index)) index++;
            return Db.AddLayout(newLayoutName, blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace + index }));
        }
    }

    public sealed class PlotSettingsValidator
    {
        private static readonly Dictionary<string, string[]> Devices = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "None", new[] { "ISO_full_bleed_A4_(297.00_x_210.00_MM)" } },
            { "DWG To PDF.pc3", new[] { "ISO_full_bleed_A4_(297.00_x_210.00_MM)", "ISO_full_bleed_A3_(420.00_x_297.00_MM)", "ANSI_A_(11.00_x_8.50_Inches)" } }
        };

        private static readonly string[] StyleSheets = { "acad.ctb", "monochrome.ctb", "Grayscale.ctb" };

        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public StringCollection GetPlotDeviceList() { return Strings(Devices.Keys); }

        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet) { return Strings(Devices[plotSet.PlotConfigurationName]); }

        /// <summary>
        /// Underscores simply become spaces; AutoCAD takes the display name from the plot device's
        /// own media definitions.
        /// </summary>
        public string GetLocaleMediaName(PlotSettings plotSet, string canonicalName) { return canonicalName.Replace('_', ' '); }

        public StringCollection GetPlotStyleSheetList() { return Strings(StyleSheets); }

        /// <summary>
        /// Does nothing in this stub; AutoCAD reloads the device and media lists here.
        /// </summary>
        public void RefreshLists(PlotSettings plotSet) { }

        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
        {
            string device = Devices.Keys.FirstOrDefault(d => string.Equals(d, plotDeviceName, StringComparison.OrdinalIgnoreCase));
            if (device == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "unknown plot device " + plotDeviceName);
            string media = string.IsNullOrEmpty(mediaName) ? Devices[device][0] : Devices[device].FirstOrDefault(m => string.Equals(m, mediaName, StringComparison.OrdinalIgnoreCase));
            if (media == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "unknown media " + mediaName);
            plotSet.PlotConfigurationName = device;
            plotSet.CanonicalMediaName = media;
        }

        public void SetCurrentStyleSheet(PlotSettings plotSet, string styleSheetName)
        {
            if (!StyleSheets.Contains(styleSheetName, StringComparer.OrdinalIgnoreCase)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "unknown plot style table " + styleSheetName);
            plotSet.CurrentStyleSheet = styleSheetName;
        }

        public void SetPlotType(PlotSettings plotSet, PlotType plotType) { plotSet.PlotType = plotType; }
        public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) { plotSet.UseStandardScale = useStandard; }
        public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) { plotSet.StdScaleType = scaleType; }
        public void SetPlotCentered(PlotSettings plotSet, bool isCentered) { plotSet.PlotCentered = isCentered; }

        private static StringCollection Strings(IEnumerable<string> values)
        {
            StringCollection result = new StringCollection();
            result.AddRange(values.ToArray());
            return result;
        }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1, BackgroundPlotting = 2 }

    public enum MatchingPolicy { MatchDisabled = 1, MatchEnabled = 2 }

    public sealed class PlotProgressDialog : IDisposable
    {
        /// <summary>
        /// No progress dialog exists in this stub, so disposing it has no effect.
        /// </summary>
        public void Dispose() { }
    }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; }
        public static PlotEngine CreatePublishEngine() { return new PlotEngine(); }
    }

    public sealed class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
    }

    public sealed class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        public void Validate(PlotInfo info)
        {
            // Only checks that a layout is set; AutoCAD's Validate also resolves device and media
            // against the settings and fills the validated settings that the engine plots with.
            if (info.Layout.IsNull) throw new Runtime.Exception(ErrorStatus.InvalidInput, "no layout to plot");
        }
    }

    public sealed class PlotPageInfo
    {
    }

    public sealed class PlotEngine : IDisposable
    {
        private PlotInfo info;
        private string fileName;

        public void BeginPlot(PlotProgressDialog plotProgress, object parameters) { PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting; }

        /// <summary>
        /// The name, parameters, copies and plotToFile are ignored; the file is written only in
        /// EndDocument, always to fileName.
        /// </summary>
        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            info = plotInfo;
            this.fileName = fileName;
        }

        /// <summary>
        /// Page and graphics calls do nothing here; all output comes from EndDocument.
        /// </summary>
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters) { }
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }

        /// <summary>Writes the PDF: a page that names the layout, the page setup and each entity.</summary>
        public void EndDocument(object parameters)
        {
            Layout layout = (Layout)info.Layout.Target;
            // The override settings, not validated settings, name the device and media in the
            // text, since this stub's validator produces none.
            PlotSettings settings = info.OverrideSettings ?? layout;
            List<string> lines = new List<string> { "Layout " + layout.LayoutName + " on " + settings.PlotConfigurationName + ", " + settings.CanonicalMediaName + ", " + settings.PlotType };
            // Entities are listed as text lines of DXF name, handle and layer rather than drawn.
            foreach (ObjectId id in (BlockTableRecord)layout.BlockTableRecordId.Target)
            {
                lines.Add(id.ObjectClass.DxfName + " " + id.Handle + " layer " + ((Entity)id.Target).Layer);
            }
            StringBuilder content = new StringBuilder("BT /F1 10 Tf 40 560 Td 12 TL\n");
            foreach (string line in lines) content.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*\n");
            content.Append("ET");
            // The page box is always 842 by 595 points, A4 landscape, whatever media the settings
            // name, unlike a real plot whose page follows the chosen media.
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + Encoding.ASCII.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            File.WriteAllText(fileName, pdf.ToString(), Encoding.ASCII);
        }

        public void EndPlot(object parameters) { PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting; }
        public void Dispose() { PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting; }
    }
}
