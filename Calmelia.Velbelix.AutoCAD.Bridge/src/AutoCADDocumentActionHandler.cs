/*
 * Runs named drawing actions against the active AutoCAD document for requests that arrive on
 * another thread. Execute finds the handler in a case-insensitive table and queues the work on
 * AutoCAD's application context. It then waits up to thirty seconds for a result or an error.
 * RunInDocument sets the shared document, database and transaction fields that most handlers read,
 * so those handlers only work during that call. The static helpers turn the loosely typed
 * parameter dictionary into strings, numbers, flags and points. The remembered selection lives
 * across requests and is cleared whenever another drawing becomes active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace Calmelia.Velbelix.AutoCAD.Bridge
{
    /// <summary>
    /// Performs the bridge actions in AutoCAD's active drawing. Requests arrive on the pipe thread, so
    /// each one is handed to AutoCAD's main thread (ExecuteInApplicationContext) and runs there with
    /// the document locked, inside one transaction. The current selection is kept between requests.
    /// </summary>
    internal sealed partial class AutoCADDocumentActionHandler : IAutoCADBridgeActionHandler
    {
        /// <summary>
        /// Thirty seconds is how long Execute waits. The queued work is not cancelled when the wait
        /// expires, so it may still run later.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 30000;
        /// <summary>
        /// Numbers are parsed and printed with the invariant culture, so "2.5" means two and a half
        /// on any machine locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Maps an action name to its handler. The handler's returned string becomes the success
        /// message, and any exception it throws becomes the failure message.
        /// </summary>
        private readonly Dictionary<string, Func<Dictionary<string, object>, string>> actions;
        /// <summary>
        /// Holds object ids from the active database between requests. NewDrawing and OpenDrawing
        /// reset it to empty because those ids belong to the drawing that was active before.
        /// </summary>
        private ObjectId[] selection = new ObjectId[0];
        /// <summary>
        /// These three fields are written by RunInDocument just before a handler runs. The handlers
        /// use them instead of taking arguments, so they are only meaningful while a request is in
        /// progress.
        /// </summary>
        private Document document;
        private Database database;
        private Transaction transaction;

        public AutoCADDocumentActionHandler()
        {
            // Ordinal ignore-case matching lets "Draw_Line" and "draw_line" reach the same
            // handler.
            actions = new Dictionary<string, Func<Dictionary<string, object>, string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "ensure_autocad_session", EnsureSession }, { "scan_current_drawing", ScanDrawing },
                { "new_drawing", NewDrawing }, { "open_drawing", OpenDrawing },
                { "set_drawing_units", SetDrawingUnits }, { "save_current_drawing_as", SaveDrawingAs },
                { "list_layers", ListLayers }, { "list_blocks", ListBlocks }, { "list_layouts", ListLayouts },
                { "set_current_layout", SetCurrentLayout }, { "create_layout", CreateLayout }, { "create_viewport", CreateViewport },
                { "list_plot_settings", ListPlotSettings }, { "set_plot_settings", SetPlotSettings }, { "plot_current_layout_to_pdf", PlotToPdf },
                { "create_block_from_selection", CreateBlockFromSelection }, { "create_layer", CreateLayer },
                { "set_current_layer", SetCurrentLayer }, { "purge_unused_symbols", PurgeUnusedSymbols },
                { "get_autocad_selection", GetSelection }, { "select_entities", SelectEntities }, { "inspect_selection", InspectSelection },
                { "set_selection_layer", SetSelectionLayer }, { "set_selection_color", SetSelectionColor },
                { "set_selection_lineweight", SetSelectionLineWeight }, { "set_selection_linetype", SetSelectionLinetype },
                { "move_selection", MoveSelection }, { "copy_selection", CopySelection }, { "mirror_selection", MirrorSelection },
                { "rotate_selection", RotateSelection }, { "scale_selection", ScaleSelection }, { "explode_selection", ExplodeSelection },
                { "join_curves", JoinCurves }, { "offset_curve", OffsetCurve }, { "delete_selection", DeleteSelection },
                { "draw_line", DrawLine }, { "draw_circle", DrawCircle }, { "draw_arc", DrawArc }, { "draw_polyline", DrawPolyline },
                { "draw_rectangle", DrawRectangle }, { "add_aligned_dimension", AddAlignedDimension }, { "insert_block", InsertBlock },
                { "add_hatch", AddHatch }, { "draw_text", DrawText }, { "add_mtext", AddMText }
            };
        }

        public AutoCADBridgeActionResult Execute(string action, Dictionary<string, object> parameters)
        {
            Func<Dictionary<string, object>, string> run;
            // A null action becomes the empty string because TryGetValue throws on a null key. No
            // empty name is registered, so the request ends as an unknown action.
            if (!actions.TryGetValue(action ?? string.Empty, out run))
            {
                return AutoCADBridgeActionResult.Failure("Unknown AutoCAD bridge action '" + action + "'.");
            }

            // Both locals are captured by the delegate, written on AutoCAD's thread and read here
            // only after the event has been signalled or the wait has timed out.
            string message = null;
            Exception error = null;
            // Not disposed: a callback that runs after the timeout still sets it.
            ManualResetEventSlim done = new ManualResetEventSlim(false);
            // Queues the delegate on AutoCAD's application context. This thread stays blocked on
            // the event until the delegate finishes or the timeout passes.
            Application.DocumentManager.ExecuteInApplicationContext(delegate
            {
                try
                {
                    message = RunInDocument(action, run, parameters);
                }
                catch (Exception exception)
                {
                    // The exception is stored instead of rethrown so it does not escape on
                    // AutoCAD's thread. Its Message is returned to the caller as the failure text.
                    error = exception;
                }
                finally
                {
                    // Signalling in finally releases the waiting thread whether the handler
                    // succeeded or threw.
                    done.Set();
                }
            }, null);

            // After a timeout any message or error that arrives later is ignored, and this request
            // reports a failure.
            if (!done.Wait(RequestTimeoutMilliseconds))
            {
                return AutoCADBridgeActionResult.Failure("AutoCAD did not run '" + action + "' in time; it may be busy with a command.");
            }

            return error == null ? AutoCADBridgeActionResult.Success(message) : AutoCADBridgeActionResult.Failure(error.Message);
        }

        /// <summary>
        /// Runs on AutoCAD's main thread. new_drawing and open_drawing switch documents, so they run
        /// unlocked; every other action locks the active document and commits one transaction.
        /// </summary>
        private string RunInDocument(string action, Func<Dictionary<string, object>, string> run, Dictionary<string, object> parameters)
        {
            // These two handlers make another document active and use none of the document,
            // database or transaction fields. They run here without a lock or a transaction.
            if (action == "new_drawing" || action == "open_drawing")
            {
                return run(parameters);
            }

            // The fields are refreshed on every request, so a handler always acts on the drawing
            // that is active at this moment.
            document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("No AutoCAD drawing is open.");
            }

            database = document.Database;
            // If the handler throws, Commit is skipped, and disposing the uncommitted transaction
            // aborts it. This rolls back every change the handler made.
            using (document.LockDocument())
            using (transaction = database.TransactionManager.StartTransaction())
            {
                string message = run(parameters);
                transaction.Commit();
                return message;
            }
        }

        private string EnsureSession(Dictionary<string, object> parameters)
        {
            // Database.Filename is empty for a drawing that has never been saved, which is why the
            // message checks for it.
            return "AutoCAD session ready. Active drawing: " + document.Name + " (" + (database.Filename.Length == 0 ? "not saved yet" : database.Filename) +
                "). Open drawings: " + Application.DocumentManager.Count + ".";
        }

        private string ScanDrawing(Dictionary<string, object> parameters)
        {
            // The entities are collected into a list while the transaction is open, so the count
            // and the three typed samples below all read the same snapshot.
            List<Entity> entities = Entities(ModelSpace(OpenMode.ForRead)).ToList();
            List<string> lines = new List<string>
            {
                "Drawing: " + document.Name + " | File: " + (database.Filename.Length == 0 ? "not saved yet" : database.Filename),
                "Units: " + database.Insunits + " | Current layer: " + Open<LayerTableRecord>(database.Clayer).Name + " | Current layout: " + LayoutManager.Current.CurrentLayout,
                "Model space: " + entities.Count + " entities" + (entities.Count == 0 ? string.Empty : " (" + CountByType(entities.Select(e => e.ObjectId)) + ")"),
                "Layouts: " + string.Join(", ", Layouts().Select(l => l.LayoutName)),
                "Layers: " + string.Join(", ", Records<LayerTableRecord>(database.LayerTableId).Select(l => l.Name)),
                "Blocks: " + (NamedBlocks().Any() ? string.Join(", ", NamedBlocks().Select(b => b.Name)) : "none")
            };
            // Each kind of annotation is capped at ten entries to keep the report short. A
            // dimension's text is quoted only when DimensionText is non-empty.
            lines.AddRange(entities.OfType<Dimension>().Take(10).Select(d => "Dimension " + d.Handle + ": " + Number(d.Measurement) + (d.DimensionText.Length == 0 ? string.Empty : " text \"" + d.DimensionText + "\"")));
            lines.AddRange(entities.OfType<DBText>().Take(10).Select(t => "Text " + t.Handle + ": \"" + t.TextString + "\""));
            lines.AddRange(entities.OfType<MText>().Take(10).Select(t => "MText " + t.Handle + ": \"" + t.Contents + "\""));
            ObjectId[] live = LiveSelection();
            lines.Add("Current selection: " + live.Length + " entities" + (live.Length == 0 ? string.Empty : " (" + CountByType(live) + ")"));
            return string.Join(Environment.NewLine, lines);
        }

        private string NewDrawing(Dictionary<string, object> parameters)
        {
            // A missing or blank templatePath gives the empty string, which selects acad.dwt both
            // here and in the message.
            string template = Text(parameters, "templatePath");
            Document created = Application.DocumentManager.Add(template.Length == 0 ? "acad.dwt" : template);
            Application.DocumentManager.MdiActiveDocument = created;
            // Ids from the previous drawing are meaningless in the new one, so the selection is
            // dropped.
            selection = new ObjectId[0];
            return "Created new drawing " + created.Name + " from template " + (template.Length == 0 ? "acad.dwt" : template) + "; it is now active.";
        }

        private string OpenDrawing(Dictionary<string, object> parameters)
        {
            // GetFullPath resolves a relative path against the process's current directory.
            // Required throws if the parameter is missing or blank.
            string path = Path.GetFullPath(Required(parameters, "filePath"));
            // The existence check comes before Open so the caller gets a plain not-found message
            // with the resolved path.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Drawing file not found: " + path);
            }

            // Without a readOnly parameter the drawing opens for writing.
            bool readOnly = Flag(parameters, "readOnly", false);
            Document opened = Application.DocumentManager.Open(path, readOnly, null);
            Application.DocumentManager.MdiActiveDocument = opened;
            selection = new ObjectId[0];
            return "Opened drawing " + path + (readOnly ? " read-only" : string.Empty) + "; it is now active.";
        }

        private string SetDrawingUnits(Dictionary<string, object> parameters)
        {
            // The table is built per call and matched case-insensitively. "unitless" maps to
            // UnitsValue.Undefined.
            Dictionary<string, UnitsValue> units = new Dictionary<string, UnitsValue>(StringComparer.OrdinalIgnoreCase)
            {
                { "millimeters", UnitsValue.Millimeters }, { "centimeters", UnitsValue.Centimeters }, { "meters", UnitsValue.Meters },
                { "inches", UnitsValue.Inches }, { "feet", UnitsValue.Feet }, { "yards", UnitsValue.Yards }, { "unitless", UnitsValue.Undefined }
            };
            string name = Text(parameters, "units");
            UnitsValue value;
            // An empty or unknown name fails here before the database is touched.
            if (!units.TryGetValue(name, out value))
            {
                throw new ArgumentException("Unsupported units '" + name + "'. Use millimeters, centimeters, meters, inches, feet, yards or unitless.");
            }

            database.Insunits = value;
            // The cast shows the numeric INSUNITS code beside the lowercased name the caller gave.
            return "Drawing units set to " + name.ToLowerInvariant() + " (INSUNITS=" + (int)value + ").";
        }

        private string SaveDrawingAs(Dictionary<string, object> parameters)
        {
            string path = Path.GetFullPath(Required(parameters, "filePath"));
            // An extension is added only when the path has none. For example, "plan" becomes
            // "plan.dwg", while "plan.old" is left as given.
            if (Path.GetExtension(path).Length == 0)
            {
                path += ".dwg";
            }

            database.SaveAs(path, DwgVersion.Current);
            return "Saved drawing as " + path + ".";
        }

        private string ListLayers(Dictionary<string, object> parameters)
        {
            // One line per layer: name, ACI colour number, on/off, frozen/thawed, locked/unlocked,
            // and a "current" mark when the record's id equals Clayer.
            return string.Join(Environment.NewLine, Records<LayerTableRecord>(database.LayerTableId).Select(layer =>
                layer.Name + " | colour " + layer.Color.ColorIndex + " | " + (layer.IsOff ? "off" : "on") + " | " + (layer.IsFrozen ? "frozen" : "thawed") +
                " | " + (layer.IsLocked ? "locked" : "unlocked") + (layer.ObjectId == database.Clayer ? " | current" : string.Empty)));
        }

        private string ListBlocks(Dictionary<string, object> parameters)
        {
            List<BlockTableRecord> blocks = NamedBlocks().ToList();
            // Passing true as the first argument of GetBlockReferenceIds asks for direct
            // references only.
            return blocks.Count == 0 ? "No named block definitions in this drawing." : string.Join(Environment.NewLine, blocks.Select(block =>
                block.Name + " | " + Entities(block).Count() + " entities | " + block.GetBlockReferenceIds(true, false).Count + " references"));
        }

        private string ListLayouts(Dictionary<string, object> parameters)
        {
            // The current layout name is read once and compared by exact string to mark one row.
            string current = LayoutManager.Current.CurrentLayout;
            // The rows follow TabOrder because Layouts sorts by it, and the Model tab's order is
            // listed too.
            return string.Join(Environment.NewLine, Layouts().Select(layout =>
                layout.TabOrder + ". " + layout.LayoutName + (layout.LayoutName == current ? " (current)" : string.Empty)));
        }

        private string SetCurrentLayout(Dictionary<string, object> parameters)
        {
            string name = Required(parameters, "layoutName");
            // Checking first turns an unknown name into a clear ArgumentException.
            if (!LayoutManager.Current.LayoutExists(name))
            {
                throw new ArgumentException("Layout '" + name + "' does not exist.");
            }

            LayoutManager.Current.SetCurrentLayout(name);
            return "Current layout is now " + name + ".";
        }

        private string CreateLayout(Dictionary<string, object> parameters)
        {
            string name = Required(parameters, "layoutName");
            if (LayoutManager.Current.LayoutExists(name))
            {
                throw new ArgumentException("Layout '" + name + "' already exists.");
            }

            // The new layout is created and then switched to, so later viewport or plot actions
            // apply to it.
            LayoutManager.Current.CreateLayout(name);
            LayoutManager.Current.SetCurrentLayout(name);
            return "Created layout " + name + " and made it current.";
        }

        private string CreateViewport(Dictionary<string, object> parameters)
        {
            Layout layout = CurrentLayout(OpenMode.ForRead);
            // ModelType is true only for the Model layout, where a paper viewport has no meaning.
            if (layout.ModelType)
            {
                throw new InvalidOperationException("Viewports go on a paper layout; make a layout other than Model current first.");
            }

            // None of the three numbers has a fallback, so each must be present. Number throws on
            // a missing one before the sign check runs.
            double width = Number(parameters, "paperWidth"), height = Number(parameters, "paperHeight"), modelHeight = Number(parameters, "modelHeight");
            if (width <= 0 || height <= 0 || modelHeight <= 0)
            {
                throw new ArgumentException("paperWidth, paperHeight and modelHeight must be greater than zero.");
            }

            // modelCenter is in model units, while paperCenter, paperWidth and paperHeight are in
            // the layout's paper units.
            Point3d modelCenter = Point(parameters, "modelCenter");
            Viewport viewport = new Viewport { CenterPoint = Point(parameters, "paperCenter"), Width = width, Height = height };
            // The viewport is appended to the layout's block and registered with the transaction
            // before its view properties are set and it is switched on.
            Open<BlockTableRecord>(layout.BlockTableRecordId, OpenMode.ForWrite).AppendEntity(viewport);
            transaction.AddNewlyCreatedDBObject(viewport, true);
            // Only X and Y are used, because the view centre is a 2D point.
            viewport.ViewCenter = new Point2d(modelCenter.X, modelCenter.Y);
            viewport.ViewHeight = modelHeight;
            viewport.On = true;
            viewport.Locked = Flag(parameters, "lockViewport", true);
            // CustomScale is paper height over model height. For example, a viewport 100 high
            // showing 1000 model units gives 0.1, which is printed as 1:10.
            return "Created viewport " + viewport.Handle + " on layout " + layout.LayoutName + " showing model " + Format(modelCenter) +
                " at scale " + Number(viewport.CustomScale) + " (1:" + Number(1 / viewport.CustomScale) + ")" + (viewport.Locked ? ", locked." : ".");
        }

        private string ListPlotSettings(Dictionary<string, object> parameters)
        {
            Layout layout = CurrentLayout(OpenMode.ForRead);
            PlotSettingsValidator validator = PlotSettingsValidator.Current;
            // RefreshLists loads the device, media and style lists for this layout before they are
            // read.
            validator.RefreshLists(layout);
            List<string> lines = new List<string> { PageSetup(layout), "Devices: " + string.Join(", ", validator.GetPlotDeviceList().Cast<string>()) };
            string device = Text(parameters, "deviceName");
            if (device.Length > 0)
            {
                // The media listing uses a copy of the layout's settings, so choosing a device
                // here does not change the layout.
                PlotSettings settings = new PlotSettings(layout.ModelType);
                settings.CopyFrom(layout);
                validator.SetPlotConfigurationName(settings, device, null);
                validator.RefreshLists(settings);
                // Each canonical media name is followed by its localized display name in brackets.
                lines.Add("Media for " + device + ": " + string.Join(", ", validator.GetCanonicalMediaNameList(settings).Cast<string>()
                    .Select(media => media + " (" + validator.GetLocaleMediaName(settings, media) + ")")));
            }

            lines.Add("Plot style sheets: " + string.Join(", ", validator.GetPlotStyleSheetList().Cast<string>()));
            return string.Join(Environment.NewLine, lines);
        }

        private string SetPlotSettings(Dictionary<string, object> parameters)
        {
            Dictionary<string, PlotType> plotTypes = new Dictionary<string, PlotType>(StringComparer.OrdinalIgnoreCase)
            {
                { "extents", PlotType.Extents }, { "layout", PlotType.Layout }, { "display", PlotType.Display }
            };
            string plotTypeName = Text(parameters, "plotType");
            PlotType plotType;
            // A blank plotType defaults to extents. An unknown value is reported using the name
            // the caller gave.
            if (!plotTypes.TryGetValue(plotTypeName.Length == 0 ? "extents" : plotTypeName, out plotType))
            {
                throw new ArgumentException("Unsupported plotType '" + plotTypeName + "'. Use extents, layout or display.");
            }

            // The layout is opened for write because every validator call below modifies it
            // directly.
            Layout layout = CurrentLayout(OpenMode.ForWrite);
            PlotSettingsValidator validator = PlotSettingsValidator.Current;
            string device = Text(parameters, "deviceName"), media = Text(parameters, "mediaName"), styleSheet = Text(parameters, "plotStyleSheet");
            // A blank deviceName keeps the layout's current device. A blank mediaName passes null
            // instead of a media name.
            validator.SetPlotConfigurationName(layout, device.Length == 0 ? layout.PlotConfigurationName : device, media.Length == 0 ? null : media);
            if (styleSheet.Length > 0)
            {
                validator.SetCurrentStyleSheet(layout, styleSheet);
            }

            validator.SetPlotType(layout, plotType);
            validator.SetUseStandardScale(layout, true);
            // Scale-to-fit is the default. Passing scaleToFit=false selects 1:1.
            validator.SetStdScaleType(layout, Flag(parameters, "scaleToFit", true) ? StdScaleType.ScaleToFit : StdScaleType.StdScale1To1);
            validator.SetPlotCentered(layout, Flag(parameters, "centerPlot", true));
            return "Plot settings updated. " + PageSetup(layout);
        }

        private string PlotToPdf(Dictionary<string, object> parameters)
        {
            string path = Path.GetFullPath(Required(parameters, "filePath"));
            if (Path.GetExtension(path).Length == 0)
            {
                // As with saving, ".pdf" is appended only when the path has no extension.
                path += ".pdf";
            }

            if (File.Exists(path))
            {
                if (!Flag(parameters, "overwrite", false))
                {
                    throw new IOException("File " + path + " already exists; pass overwrite=true to replace it.");
                }

                // An existing file is deleted only when overwrite is true. Otherwise the request
                // fails before anything is plotted.
                File.Delete(path);
            }

            // Only one plot can run at a time, so an ongoing plot is refused up front.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            {
                throw new InvalidOperationException("AutoCAD is already plotting.");
            }

            Layout layout = CurrentLayout(OpenMode.ForRead);
            // The plot works on a copy of the layout's settings, passed as OverrideSettings, so
            // the layout's own page setup is not changed.
            PlotSettings settings = new PlotSettings(layout.ModelType);
            settings.CopyFrom(layout);
            // A device whose name contains "PDF" in any case is kept. Any other device is replaced
            // with DWG To PDF.pc3.
            if (settings.PlotConfigurationName.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) < 0)
            {
                PlotSettingsValidator.Current.SetPlotConfigurationName(settings, "DWG To PDF.pc3", null);
            }

            PlotInfo info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = settings };
            // MatchEnabled lets validation substitute the nearest media the device supports when
            // the stored media does not fit it.
            new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
            using (PlotEngine engine = PlotFactory.CreatePublishEngine())
            {
                // The engine calls must run in exactly this nested order: plot, document, page,
                // graphics, then the matching ends in reverse.
                engine.BeginPlot(null, null);
                // The arguments ask for one copy, with true sending the output to the file at path
                // instead of a printer.
                engine.BeginDocument(info, document.Name, null, 1, true, path);
                engine.BeginPage(new PlotPageInfo(), info, true, null);
                engine.BeginGenerateGraphics(null);
                engine.EndGenerateGraphics(null);
                engine.EndPage(null);
                engine.EndDocument(null);
                engine.EndPlot(null);
            }

            // The size is read from disk after the engine is disposed. If no file was written,
            // FileInfo.Length throws and the request fails.
            return "Plotted layout " + layout.LayoutName + " to " + path + " (" + new FileInfo(path).Length + " bytes).";
        }

        private string CreateBlockFromSelection(Dictionary<string, object> parameters)
        {
            string name = Required(parameters, "blockName");
            BlockTable blocks = Open<BlockTable>(database.BlockTableId);
            // An existing block name is refused so that no definition is overwritten.
            if (blocks.Has(name))
            {
                throw new ArgumentException("Block '" + name + "' already exists.");
            }

            bool erase = Flag(parameters, "eraseOriginals", false);
            List<Entity> entities = SelectedEntities();
            // The base point becomes the block's Origin, which is the point that lands on the
            // insertion point when the block is inserted.
            BlockTableRecord block = new BlockTableRecord { Name = name, Origin = Point(parameters, "basePoint") };
            // The block table was opened for read, so it is upgraded before the new record is
            // added.
            blocks.UpgradeOpen();
            blocks.Add(block);
            transaction.AddNewlyCreatedDBObject(block, true);
            foreach (Entity entity in entities)
            {
                // Clone gives a copy outside any database, which is then appended to the new
                // block. The original stays in its space unless eraseOriginals is true.
                Entity copy = (Entity)entity.Clone();
                block.AppendEntity(copy);
                transaction.AddNewlyCreatedDBObject(copy, true);
                if (erase)
                {
                    entity.Erase();
                }
            }

            return "Created block " + name + " from " + entities.Count + " entities with base point " + Format(block.Origin) +
                (erase ? "; the originals were erased." : "; the originals were kept.");
        }

        private string CreateLayer(Dictionary<string, object> parameters)
        {
            string name = Required(parameters, "layerName");
            // Without colorIndex, colour 7 is used. The cast truncates, so 3.9 becomes 3 before
            // the 1 to 255 range check.
            int colorIndex = (int)Number(parameters, "colorIndex", 7);
            if (colorIndex < 1 || colorIndex > 255)
            {
                throw new ArgumentException("colorIndex must be between 1 and 255.");
            }

            // Existence is read before Layer creates the record, so the message can say whether
            // the layer was new.
            bool existed = Open<LayerTable>(database.LayerTableId).Has(name);
            LayerTableRecord layer = Open<LayerTableRecord>(Layer(name, true), OpenMode.ForWrite);
            // The colour is set whether or not the layer existed, so an existing layer is
            // recoloured.
            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
            return (existed ? "Layer " + name + " already existed; its colour is now " : "Created layer " + name + " with colour ") + colorIndex + ".";
        }

        private string SetCurrentLayer(Dictionary<string, object> parameters)
        {
            string name = Required(parameters, "layerName");
            bool existed = Open<LayerTable>(database.LayerTableId).Has(name);
            // createIfMissing defaults to true. When it is false and the layer is missing, Layer
            // throws and Clayer is left unchanged.
            database.Clayer = Layer(name, Flag(parameters, "createIfMissing", true));
            return "Current layer is now " + name + (existed ? "." : " (created).");
        }

        private string PurgeUnusedSymbols(Dictionary<string, object> parameters)
        {
            List<string> parts = new List<string>();
            // Each category is purged unless its flag is false. The message lists them in this
            // fixed order.
            if (Flag(parameters, "includeBlocks", true)) parts.Add("blocks " + Purge(NamedBlocks().Select(b => b.ObjectId)));
            if (Flag(parameters, "includeLayers", true)) parts.Add("layers " + Purge(Open<LayerTable>(database.LayerTableId).Cast<ObjectId>()));
            if (Flag(parameters, "includeLinetypes", true)) parts.Add("linetypes " + Purge(Open<LinetypeTable>(database.LinetypeTableId).Cast<ObjectId>()));
            if (Flag(parameters, "includeTextStyles", true)) parts.Add("text styles " + Purge(Open<TextStyleTable>(database.TextStyleTableId).Cast<ObjectId>()));
            if (Flag(parameters, "includeDimensionStyles", true)) parts.Add("dimension styles " + Purge(Open<DimStyleTable>(database.DimStyleTableId).Cast<ObjectId>()));
            return parts.Count == 0 ? "Nothing was chosen to purge." : "Purged " + string.Join("; ", parts) + ".";
        }

        /// <summary>Erases the ids that Database.Purge leaves (the unreferenced ones); returns "count (names)".</summary>
        private string Purge(IEnumerable<ObjectId> candidates)
        {
            ObjectIdCollection ids = new ObjectIdCollection(candidates.ToArray());
            // Database.Purge removes from the collection every id that is still referenced. What
            // remains can be erased without breaking references.
            database.Purge(ids);
            List<string> names = new List<string>();
            foreach (ObjectId id in ids)
            {
                // Each remaining record is opened for write, because Erase needs write access.
                SymbolTableRecord record = Open<SymbolTableRecord>(id, OpenMode.ForWrite);
                names.Add(record.Name);
                record.Erase();
            }

            // The result is "0" when nothing was purged, otherwise the count and names, as in "2
            // (A, B)".
            return names.Count + (names.Count == 0 ? string.Empty : " (" + string.Join(", ", names) + ")");
        }

        private T Open<T>(ObjectId id, OpenMode mode = OpenMode.ForRead) where T : DBObject
        {
            // The cast throws InvalidCastException when the object at id is not a T.
            return (T)transaction.GetObject(id, mode);
        }

        private IEnumerable<T> Records<T>(ObjectId tableId) where T : SymbolTableRecord
        {
            // ToList opens every record immediately, while the caller's transaction is still
            // active.
            return Open<SymbolTable>(tableId).Cast<ObjectId>().Select(id => Open<T>(id)).ToList();
        }

        private IEnumerable<BlockTableRecord> NamedBlocks()
        {
            // Layout blocks such as model and paper space, anonymous blocks and external
            // references are left out, so only named definitions remain.
            return Records<BlockTableRecord>(database.BlockTableId).Where(b => !b.IsLayout && !b.IsAnonymous && !b.IsFromExternalReference);
        }

        private IEnumerable<Entity> Entities(BlockTableRecord block)
        {
            return block.Cast<ObjectId>().Select(id => Open<Entity>(id)).ToList();
        }

        private BlockTableRecord ModelSpace(OpenMode mode)
        {
            // The model space record is found through the block table's ModelSpace name and opened
            // in the requested mode.
            return Open<BlockTableRecord>(Open<BlockTable>(database.BlockTableId)[BlockTableRecord.ModelSpace], mode);
        }

        private IEnumerable<Layout> Layouts()
        {
            // The layout dictionary is not in tab order, so the layouts are sorted by TabOrder.
            return Open<DBDictionary>(database.LayoutDictionaryId).Cast<DBDictionaryEntry>().Select(entry => Open<Layout>(entry.Value)).OrderBy(l => l.TabOrder).ToList();
        }

        private Layout CurrentLayout(OpenMode mode)
        {
            // LayoutManager knows the current layout only by name, so the name is converted to an
            // id before opening.
            return Open<Layout>(LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout), mode);
        }

        private static string PageSetup(Layout layout)
        {
            // Builds a one-line summary of the page setup. An empty style sheet shows as "none",
            // and scale is shown as "fit to paper" only when the standard scale is scale-to-fit.
            return "Layout " + layout.LayoutName + ": device " + layout.PlotConfigurationName + ", media " + layout.CanonicalMediaName +
                ", style sheet " + (layout.CurrentStyleSheet.Length == 0 ? "none" : layout.CurrentStyleSheet) + ", plot type " + layout.PlotType +
                ", scale " + (layout.UseStandardScale && layout.StdScaleType == StdScaleType.ScaleToFit ? "fit to paper" : layout.StdScaleType.ToString()) +
                ", " + (layout.PlotCentered ? "centred" : "not centred") + ".";
        }

        /// <summary>The layer's id; a missing layer is created when create is true, else refused.</summary>
        private ObjectId Layer(string name, bool create)
        {
            LayerTable layers = Open<LayerTable>(database.LayerTableId);
            if (layers.Has(name))
            {
                // An existing layer is returned unchanged, whatever create is.
                return layers[name];
            }

            if (!create)
            {
                throw new ArgumentException("Layer '" + name + "' does not exist.");
            }

            LayerTableRecord layer = new LayerTableRecord { Name = name };
            // The layer table is opened for read at first, so it is upgraded only when a record
            // must actually be added.
            layers.UpgradeOpen();
            ObjectId id = layers.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
            return id;
        }

        private static string CountByType(IEnumerable<ObjectId> ids)
        {
            // Groups ids by their class's DXF name and prints each group with its size.
            return string.Join(", ", ids.GroupBy(id => id.ObjectClass.DxfName).Select(g => g.Key + " " + g.Count()));
        }

        private static string Text(Dictionary<string, object> parameters, string key)
        {
            object value;
            // A missing key or null value gives the empty string. Other values are converted with
            // the invariant culture and trimmed.
            return parameters.TryGetValue(key, out value) && value != null ? Convert.ToString(value, Invariant).Trim() : string.Empty;
        }

        private static string Required(Dictionary<string, object> parameters, string key)
        {
            string value = Text(parameters, key);
            // A whitespace-only value trims to empty and counts as missing.
            if (value.Length == 0)
            {
                throw new ArgumentException("Parameter '" + key + "' is required.");
            }

            return value;
        }

        private static double Number(Dictionary<string, object> parameters, string key, double? fallback = null)
        {
            object value;
            if (parameters.TryGetValue(key, out value) && value != null)
            {
                // Strings are parsed with the invariant culture, so "2,5" is not read as two and a
                // half. Text that cannot be parsed throws FormatException.
                return Convert.ToDouble(value, Invariant);
            }

            // A null fallback marks the number as required, so a missing value throws instead of
            // using a default.
            if (fallback == null)
            {
                throw new ArgumentException("Parameter '" + key + "' is required.");
            }

            return fallback.Value;
        }

        private static bool Flag(Dictionary<string, object> parameters, string key, bool fallback)
        {
            object value;
            // Convert.ToBoolean accepts bool values and the strings "true" or "false" in any case.
            // Other text throws FormatException.
            return parameters.TryGetValue(key, out value) && value != null ? Convert.ToBoolean(value, Invariant) : fallback;
        }

        private static Point3d Point(Dictionary<string, object> parameters, string key)
        {
            object value;
            // A missing key leaves value null, which ToPoint rejects with the parameter's name.
            parameters.TryGetValue(key, out value);
            return ToPoint(value, key);
        }

        private static Point3d ToPoint(object value, string key)
        {
            // A point must arrive as a nested dictionary with x and y keys. Both are required
            // numbers, and Z is always 0.
            Dictionary<string, object> point = value as Dictionary<string, object>;
            if (point == null)
            {
                throw new ArgumentException("Parameter '" + key + "' must be a point {x, y}.");
            }

            return new Point3d(Number(point, "x"), Number(point, "y"), 0);
        }

        private static string Number(double value)
        {
            // Values are rounded to four decimals for display, so 0.333333 prints as "0.3333" and
            // 1.5 as "1.5".
            return Math.Round(value, 4).ToString(Invariant);
        }

        private static string Format(Point3d point)
        {
            return "(" + Number(point.X) + ", " + Number(point.Y) + ")";
        }
    }
}
