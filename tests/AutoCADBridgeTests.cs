using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.StandIn.Host;
using Calmelia.Velbelix.Agent;
using Xunit;

namespace Calmelia.Velbelix.Tests
{
    /// <summary>
    /// The agent's AutoCAD tools, joined as Program.cs joins them, against the bridge plug-in loaded
    /// in the AutoCAD stand-in host (started per test, stopped after it).
    /// </summary>
    public class AutoCADBridgeTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance under the system temp path; Dispose deletes it along
        /// with everything saved into it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "velbelix-acad-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Started in a field initializer, so xUnit's new instance per test gives every test its
        /// own host; Dispose stops it.
        /// </summary>
        private readonly AutoCADHost host = AutoCADHost.Start(AutoCADHost.DefaultPluginPath(), null);
        /// <summary>
        /// Every tool call goes through this chain: transport, then client, then controller, then
        /// agent; no pipe name is passed here.
        /// </summary>
        private readonly AutoCADAgent agent = new AutoCADAgent(new AutoCADBridgeController(new AutoCADBridgeClient(new NamedPipeAutoCADBridgeTransport())));

        public AutoCADBridgeTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The host is stopped before the folder goes, and the delete is recursive, so saved
            // drawings and PDFs are removed too.
            host.Stop();
            Directory.Delete(folder, true);
        }

        /// <summary>Runs a tool with JSON arguments written with single quotes.</summary>
        private string Run(string action, string json = "{}")
        {
            // Every apostrophe becomes a double quote, so no value can contain one;
            // {'units':'inches'} becomes {"units":"inches"}. The cast assumes the text is a JSON
            // object.
            var parameters = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json.Replace('\'', '"'));
            return agent.ExecuteAction(action, parameters).Message;
        }

        private string Temp(string name)
        {
            // Backslashes become forward slashes, so the path can be pasted into a JSON string in
            // Run without escaping; messages are expected to echo this same form.
            return Path.Combine(folder, name).Replace("\\", "/");
        }

        [Fact]
        public void SessionDocumentsAndUnits()
        {
            Assert.Contains("Open drawings:", Run("ensure_autocad_session"));
            Assert.Contains("Created new drawing", Run("new_drawing"));
            // INSUNITS 1 is AutoCAD's code for inches; an unknown unit name is answered with a
            // message, not an exception.
            Assert.Contains("INSUNITS=1", Run("set_drawing_units", "{'units':'inches'}"));
            Assert.Contains("Unsupported units 'furlongs'", Run("set_drawing_units", "{'units':'furlongs'}"));
            Run("draw_line", "{'start':{'x':0,'y':0},'end':{'x':5,'y':0}}");
            // The path is given without an extension, and the reply naming plan.dwg shows that
            // .dwg is appended.
            Assert.Contains(Temp("plan.dwg"), Run("save_current_drawing_as", "{'filePath':'" + Temp("plan") + "'}"));
            string saved = File.ReadAllText(Temp("plan.dwg"));
            // The saved file is searched as text for the INSUNITS header variable, group code 70,
            // value 1. Environment.NewLine is first rewritten to CRLF, so the CRLF pattern also
            // matches where NewLine is LF.
            Assert.Contains("$INSUNITS\r\n70\r\n1", saved.Replace(Environment.NewLine, "\r\n"));
            Assert.Contains("LINE", saved);
            Assert.Contains("Opened drawing " + Temp("plan.dwg"), Run("open_drawing", "{'filePath':'" + Temp("plan.dwg") + "'}"));
            string scan = Run("scan_current_drawing");
            Assert.Contains("Drawing: " + Temp("plan.dwg"), scan);
            Assert.Contains("Units: Inches", scan);
            // The single line drawn before saving survives the save and the reopen.
            Assert.Contains("Model space: 1 entities (LINE 1)", scan);
            // Opening a missing file is reported as message text.
            Assert.Contains("Drawing file not found", Run("open_drawing", "{'filePath':'" + Temp("missing.dwg") + "'}"));
        }

        [Fact]
        public void LayersBlocksAndPurge()
        {
            Assert.Contains("Created layer Walls with colour 1", Run("create_layer", "{'layerName':'Walls','colorIndex':1}"));
            // Creating a layer that already exists changes its colour instead of failing.
            Assert.Contains("colour is now 3", Run("create_layer", "{'layerName':'Walls','colorIndex':3}"));
            // Notes does not exist and createIfMissing is not given, so it is created and made
            // current; the next call sets createIfMissing false, and the missing Ghost is refused.
            Assert.Contains("Notes (created)", Run("set_current_layer", "{'layerName':'Notes'}"));
            Assert.Contains("does not exist", Run("set_current_layer", "{'layerName':'Ghost','createIfMissing':false}"));
            // Notes is listed with colour 7 and as current, so the circle below is drawn on it.
            Assert.Contains("Notes | colour 7 | on | thawed | unlocked | current", Run("list_layers"));
            Assert.Contains("Walls | colour 3", Run("list_layers"));

            Run("draw_circle", "{'center':{'x':0,'y':0},'radius':2}");
            Run("select_entities", "{'entityType':'circle'}");
            // Nut keeps the selected circle; Bolt is then made from the same selection with
            // eraseOriginals, still from 1 entity.
            Run("create_block_from_selection", "{'blockName':'Nut','basePoint':{'x':0,'y':0}}");
            Assert.Contains("from 1 entities", Run("create_block_from_selection", "{'blockName':'Bolt','basePoint':{'x':0,'y':0},'eraseOriginals':true}"));
            Run("insert_block", "{'blockName':'Nut','insertionPoint':{'x':9,'y':9}}");
            // The single insert of Nut gives it 1 reference, while Bolt has none.
            Assert.Contains("Bolt | 1 entities | 0 references", Run("list_blocks"));
            Assert.Contains("Nut | 1 entities | 1 references", Run("list_blocks"));
            // The purge is expected to remove Bolt (0 references), Walls and the DASHED and CENTER
            // linetypes, while Notes (current) and Nut (1 reference) stay.
            Assert.Contains("Purged blocks 1 (Bolt); layers 1 (Walls); linetypes 2 (DASHED, CENTER); text styles 0; dimension styles 0.", Run("purge_unused_symbols"));
            Assert.Contains("Blocks: Nut", Run("scan_current_drawing"));
        }

        [Fact]
        public void LayoutsViewportsAndPdfPlot()
        {
            // A viewport is refused while no paper layout is current.
            Assert.Contains("Viewports go on a paper layout", Run("create_viewport", "{'paperCenter':{'x':100,'y':100},'paperWidth':100,'paperHeight':50,'modelCenter':{'x':0,'y':0},'modelHeight':100}"));
            // Creating Sheet also makes it current, which the later viewport call relies on.
            Assert.Contains("Created layout Sheet and made it current", Run("create_layout", "{'layoutName':'Sheet'}"));
            Assert.Contains("already exists", Run("create_layout", "{'layoutName':'Sheet'}"));
            // Sheet is listed second, after the existing Layout1.
            Assert.Contains("2. Sheet (current)", Run("list_layouts"));
            // The scale is paper height over model height: 50 / 100 = 0.5, written 1:2.
            Assert.Contains("at scale 0.5 (1:2), locked.", Run("create_viewport", "{'paperCenter':{'x':100,'y':100},'paperWidth':100,'paperHeight':50,'modelCenter':{'x':0,'y':0},'modelHeight':100}"));
            // Switching back to Layout1 means the plot below is of Layout1, not Sheet.
            Assert.Contains("Current layout is now Layout1", Run("set_current_layout", "{'layoutName':'Layout1'}"));
            Assert.Contains("ISO_full_bleed_A3_(420.00_x_297.00_MM)", Run("list_plot_settings", "{'deviceName':'DWG To PDF.pc3'}"));
            // Only device, media and style sheet are passed; Extents, fit to paper and centred are
            // expected without being asked for.
            Assert.Contains("device DWG To PDF.pc3, media ISO_full_bleed_A3_(420.00_x_297.00_MM), style sheet monochrome.ctb, plot type Extents, scale fit to paper, centred",
                Run("set_plot_settings", "{'deviceName':'DWG To PDF.pc3','mediaName':'ISO_full_bleed_A3_(420.00_x_297.00_MM)','plotStyleSheet':'monochrome.ctb'}"));
            // The .pdf extension is appended to the given path, and the file written begins with
            // the PDF header.
            Assert.Contains("Plotted layout Layout1 to " + Temp("sheet.pdf"), Run("plot_current_layout_to_pdf", "{'filePath':'" + Temp("sheet") + "'}"));
            Assert.StartsWith("%PDF", File.ReadAllText(Temp("sheet.pdf")));
            // A second plot to an existing file is refused.
            Assert.Contains("already exists", Run("plot_current_layout_to_pdf", "{'filePath':'" + Temp("sheet.pdf") + "'}"));
        }

        [Fact]
        public void DrawingAndAnnotationGiveTheAskedEntities()
        {
            Run("set_current_layer", "{'layerName':'Plan'}");
            // An empty layerName falls back to the current layer, Plan.
            Assert.Contains("on layer Plan.", Run("draw_line", "{'start':{'x':0,'y':0},'end':{'x':10,'y':0},'layerName':''}"));
            Assert.Contains("on layer Holes.", Run("draw_circle", "{'center':{'x':5,'y':5},'radius':2,'layerName':'Holes'}"));
            // The three points lie on a circle of radius 10 about the origin; the inspection below
            // expects centre (0, 0) radius 10.
            Assert.Contains("Created arc", Run("draw_arc", "{'start':{'x':10,'y':0},'pointOnArc':{'x':0,'y':10},'end':{'x':-10,'y':0}}"));
            // Three points on y = x define no circle and are refused.
            Assert.Contains("collinear", Run("draw_arc", "{'start':{'x':0,'y':0},'pointOnArc':{'x':1,'y':1},'end':{'x':2,'y':2}}"));
            Run("draw_polyline", "{'points':[{'x':0,'y':0},{'x':3,'y':4}]}");
            // A rectangle is also an LWPOLYLINE, hence LWPOLYLINE 2 in the scan.
            Run("draw_rectangle", "{'firstCorner':{'x':0,'y':0},'oppositeCorner':{'x':4,'y':2}}");
            // Points 10 apart along x give a measurement of 10.
            Assert.Contains("Measurement: 10.", Run("add_aligned_dimension", "{'firstPoint':{'x':0,'y':0},'secondPoint':{'x':10,'y':0},'dimensionLinePoint':{'x':5,'y':-3}}"));
            // Inserting an undefined block fails and adds nothing to the entity count.
            Assert.Contains("is not defined", Run("insert_block", "{'blockName':'Door','insertionPoint':{'x':0,'y':0}}"));
            // The triangle has legs 4 and 3, so its area is 4 * 3 / 2 = 6; patternScale leaves the
            // area unchanged.
            Assert.Contains("area 6.", Run("add_hatch", "{'boundaryPoints':[{'x':0,'y':0},{'x':4,'y':0},{'x':4,'y':3}],'patternName':'ANSI31','patternScale':2}"));
            Run("draw_text", "{'insertionPoint':{'x':1,'y':1},'text':'Room','height':2.5}");
            // The C# literal yields the JSON text A\\PB, which parses to A\P B with no space
            // between, that is A, an MTEXT paragraph code, then B; the inspection expects that
            // string back.
            Run("add_mtext", "{'insertionPoint':{'x':1,'y':8},'text':'A\\\\PB','height':2,'attachment':'middle_center'}");

            string scan = Run("scan_current_drawing");
            // Nine entities: the failed arc and the undefined block add nothing, and the polyline
            // and the rectangle make LWPOLYLINE 2.
            Assert.Contains("Model space: 9 entities (LINE 1, CIRCLE 1, ARC 1, LWPOLYLINE 2, DIMENSION 1, HATCH 1, TEXT 1, MTEXT 1)", scan);
            // Only layer Plan is selected, so the circle on Holes is left out of the inspection.
            Run("select_entities", "{'layerName':'Plan'}");
            string inspected = Run("inspect_selection", "{'maxItems':100}");
            Assert.Contains("from (0, 0) to (10, 0)", inspected);
            Assert.Contains("centre (0, 0) radius 10 from (10, 0) to (-10, 0)", inspected);
            // The rectangle from (0,0) to (4,2) has perimeter 2 * (4 + 2) = 12 and four vertices,
            // and is closed.
            Assert.Contains("LWPOLYLINE | layer Plan | colour BYLAYER | linetype ByLayer | lineweight ByLayer | length 12 | 4 vertices (0, 0) (4, 0) (4, 2) (0, 2) closed", inspected);
            Assert.Contains("text \"Room\" at (1, 1) height 2.5", inspected);
            Assert.Contains("mtext \"A\\PB\" at (1, 8) height 2 MiddleCenter", inspected);
            Assert.Contains("pattern ANSI31 area 6", inspected);
        }

        [Fact]
        public void SelectionPropertiesAndEdits()
        {
            // An edit with nothing selected is refused.
            Assert.Contains("The current selection is empty", Run("move_selection", "{'delta':{'x':1,'y':0}}"));
            Run("draw_line", "{'start':{'x':0,'y':0},'end':{'x':10,'y':0}}");
            Run("draw_line", "{'start':{'x':10,'y':0},'end':{'x':10,'y':5}}");
            // The selection is made by a host command, and get_autocad_selection reads it back
            // from AutoCAD.
            host.RunCommand("AI_SELALL");
            Assert.Contains("2 entities (LINE 2)", Run("get_autocad_selection"));
            Assert.Contains("Moved 2 entities to layer Edge", Run("set_selection_layer", "{'layerName':'Edge'}"));
            Assert.Contains("Set colour 1", Run("set_selection_color", "{'colorIndex':1}"));
            // 17 is not an AutoCAD lineweight, while 50 maps to LineWeight050.
            Assert.Contains("Invalid lineweight 17", Run("set_selection_lineweight", "{'lineWeight':17}"));
            Assert.Contains("LineWeight050", Run("set_selection_lineweight", "{'lineWeight':50}"));
            // ZIGZAG is not loaded; lowercase dashed is accepted and reported as DASHED.
            Assert.Contains("not loaded", Run("set_selection_linetype", "{'linetypeName':'ZIGZAG'}"));
            Run("set_selection_linetype", "{'linetypeName':'dashed'}");
            // This is the first line, still 10 long.
            Assert.Contains("layer Edge | colour 1 | linetype DASHED | lineweight LineWeight050 | length 10", Run("inspect_selection"));

            // Traced: the move by (1,1) gives (1,1)-(11,1) and (11,1)-(11,6); rotating 90 degrees
            // about (1,1) gives (1,1)-(1,11) and (1,11)-(-4,11); scaling by 2 about (1,1) gives
            // (1,1)-(1,21) and (1,21)-(-9,21).
            Run("move_selection", "{'delta':{'x':1,'y':1}}");
            Run("rotate_selection", "{'basePoint':{'x':1,'y':1},'rotationDegrees':90}");
            Run("scale_selection", "{'basePoint':{'x':1,'y':1},'scale':2}");
            // Scale 0 is refused and changes nothing, as the coordinates below confirm.
            Assert.Contains("greater than zero", Run("scale_selection", "{'basePoint':{'x':0,'y':0},'scale':0}"));
            // Mirroring about x = 1 with the originals erased turns (-9,21) into (11,21), giving
            // the two segments inspected next.
            Run("mirror_selection", "{'firstPoint':{'x':1,'y':0},'secondPoint':{'x':1,'y':1},'eraseOriginals':true}");
            Assert.Contains("from (1, 1) to (1, 21)", Run("inspect_selection"));
            Assert.Contains("from (1, 21) to (11, 21)", Run("inspect_selection"));

            // The lines share (1,21), so they join into one open polyline with three vertices.
            Assert.Contains("Joined 2 curves into polyline", Run("join_curves"));
            Assert.Contains("3 vertices (1, 1) (1, 21) (11, 21) open", Run("inspect_selection"));
            Assert.Contains("created 1 curves", Run("offset_curve", "{'distance':1}"));
            // One entity is selected after the offset, and exploding it gives two lines.
            Assert.Contains("Exploded 1 of 1 entities into 2 (LINE 2)", Run("explode_selection"));
            Assert.Contains("Copied 2 entities", Run("copy_selection", "{'delta':{'x':0,'y':50}}"));
            // One polyline remains, plus the 2 exploded lines and their 2 copies: 5 entities.
            Assert.Contains("Model space: 5 entities (LWPOLYLINE 1, LINE 4)", Run("scan_current_drawing"));
            Assert.Contains("Deleted 2 entities", Run("delete_selection"));
            // The lowercase layer name edge still matches Edge, and polyline selects the remaining
            // LWPOLYLINE.
            Assert.Contains("Selected 1 entities (LWPOLYLINE 1)", Run("select_entities", "{'layerName':'edge','entityType':'polyline'}"));
        }

        [Theory]
        [InlineData("{not json", "Invalid AutoCAD bridge request JSON.")]
        [InlineData("{\"requestId\":\"1\",\"parameters\":{}}", "AutoCAD bridge action is required.")]
        [InlineData("{\"requestId\":\"1\",\"action\":\"fly_away\",\"parameters\":{}}", "Unknown AutoCAD bridge action 'fly_away'.")]
        public void ProtocolRefusesBadRequests(string request, string error)
        {
            // Raw request text goes straight to the pipe, bypassing agent and client, so the
            // bridge's own validation answers with a JSON object holding ok and error.
            var reply = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(new NamedPipeAutoCADBridgeTransport().Send(request, 3000));
            Assert.False((bool)reply["ok"]);
            Assert.Equal(error, reply["error"]);
        }

        [Fact]
        public void StopAndStartCommandsServeThePipe()
        {
            host.RunCommand("XLSWSTOP");
            // With the bridge stopped, a send fails; any exception type passes.
            Assert.ThrowsAny<Exception>(() => new NamedPipeAutoCADBridgeTransport().Send("{}", 300));
            host.RunCommand("XLSWSTART");
            // The second start only reports that the bridge is already running.
            host.RunCommand("XLSWSTART");
            // The editor keeps every message in order, each beginning with a newline.
            Assert.Equal(new[] { "\neldenix AutoCAD Bridge stopped.", "\neldenix AutoCAD Bridge started on pipe velbelix-autocad-bridge.", "\neldenix AutoCAD Bridge is already running on pipe velbelix-autocad-bridge." },
                Application.DocumentManager.MdiActiveDocument.Editor.Messages);
            // After the restart, the agent's session check succeeds again.
            Assert.Contains("AutoCAD session ready", Run("ensure_autocad_session"));
        }
    }
}
