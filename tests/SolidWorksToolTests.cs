/*
 * Exercises SolidWorksAgent by tool name, passing parameters parsed by JavaScriptSerializer from
 * the single-quoted, unquoted-key JSON the tests write, and checking the returned message text.
 * Each test gets a fresh agent and temp folder. The longer tests call tools in sequence on one
 * session, so later calls rely on names such as Sketch1, Line6 or Boss-Extrude1 made by earlier
 * ones. One test calls SolidWorksStepVerifier directly on a hand-written STEP file to check how
 * requested limits are applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Calmelia.Velbelix.Agent;
using Xunit;

namespace Calmelia.Velbelix.Tests
{
    public class SolidWorksToolTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "velbelix-sw-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// xUnit builds a new instance per test, so session and document state never carry from one
        /// test to the next.
        /// </summary>
        private readonly SolidWorksAgent agent = new SolidWorksAgent(new SolidWorksController());

        public SolidWorksToolTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The parsed value is cast to a dictionary, so the JSON must be an object; only Message is
        /// returned.
        /// </summary>
        private string Run(string tool, string json = "{}")
        {
            return agent.ExecuteAction(tool, (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json)).Message;
        }

        /// <summary>
        /// A substring match, so the expected text can be just a fragment of the message.
        /// </summary>
        private void Expect(string tool, string json, string expected)
        {
            Assert.Contains(expected, Run(tool, json));
        }

        /// <summary>
        /// The session must exist before new_part; without it, tools answer with the error checked
        /// in the registry test.
        /// </summary>
        private void StartPart()
        {
            Expect("ensure_solidworks_session", "{}", "Started a new SolidWorks instance.");
            Expect("new_part", "{}", "Created a new part document.");
        }

        [Fact]
        public void RegistryOffersAll41ToolsAndAnswersUnknownOnes()
        {
            Assert.Equal(41, agent.GetToolDefinitions().Length);
            // " No_Such_Tool " comes back as 'no_such_tool', so names are trimmed and lowercased
            // before the lookup.
            Assert.Equal("Unknown SolidWorks action 'no_such_tool'.", Run(" No_Such_Tool "));
            Assert.Equal("Error: No running SolidWorks session was found. Run ensure_solidworks_session first, then try this tool again.", Run("create_sketch", "{targetName:'front'}"));
        }

        [Fact]
        public void SketchToolsDrawEditAndViewASketch()
        {
            StartPart();
            Expect("select_reference_plane", "{plane:'front'}", "Selected front reference plane: Front Plane");
            Expect("create_sketch", "{targetName:'front'}", "Created a new sketch on target 'Front Plane'.");
            // The tests expect the rectangle to give Line1 to Line4, sketch_line to give Line5
            // (length 40, which is why the dimension value is 40) and the centerline to give
            // Line6.
            Expect("sketch_rectangle", "{corner1:{x:0,y:0},corner2:{x:40,y:20}}", "width=40 mm; height=20 mm; area=800 mm^2");
            // Area is π·3² ≈ 28.274 mm².
            Expect("sketch_circle", "{center:{x:10,y:10},radius:3}", "radius=3 mm; area=28.274 mm^2");
            Expect("sketch_line", "{start:{x:0,y:25},end:{x:40,y:25}}", "to (40, 25, 0); length=40 mm.");
            Expect("sketch_centerline", "{start:{x:20,y:-5},end:{x:20,y:30}}", "Sketch centerline created from (20, -5, 0) to (20, 30, 0).");
            Expect("sketch_arc", "{center:{x:30,y:10},start:{x:33,y:10},end:{x:30,y:13},direction:'ccw'}", "radius=3 mm, direction=counterclockwise.");
            Expect("sketch_polygon", "{center:{x:60,y:10},sides:6,radius:5}", "sides=6; radius=5 mm");
            // With inscribed set, radius 5 is treated as the apothem. Side = 2·5·tan 30° ≈ 5.774,
            // perimeter = 6·5.774 ≈ 34.641, and area = perimeter·5/2 ≈ 86.603.
            Expect("sketch_polygon", "{center:{x:60,y:30},sides:6,radius:5,inscribed:true}", "sideLength=5.774 mm; area=86.603 mm^2; perimeter=34.641 mm.");
            Expect("sketch_spline", "{points:[{x:0,y:30},{x:10,y:35},{x:20,y:30}]}", "Sketch spline created through 3 points");
            Expect("sketch_ellipse", "{center:{x:80,y:10},majorAxis:{length:10},minorAxis:5}", "majorAxis=10 mm; minorAxis=5 mm");
            Expect("sketch_text", "{text:'AB',position:{x:0,y:-10},alignment:'center'}", "text='AB'; height=document default; path=-; alignment=center.");
            // A count of 2 yields 2 instances in total, so the count includes the original.
            Expect("sketch_linear_pattern", "{entities:['Arc1'],direction1:{x:1,y:0,count:2,spacing:5}}", "Sketch linear pattern created for 1 entities; totalInstances=2.");
            // With no angle given, the pattern spans the full 360 degrees.
            Expect("sketch_circular_pattern", "{entities:['Arc1'],center:{x:20,y:10},count:3}", "count=3; totalAngle=360 deg.");
            Expect("sketch_mirror", "{entities:['Arc1'],mirrorLine:'Line6'}", "Mirrored 1 sketch entities about 'Line6'.");
            Expect("sketch_offset", "{entities:['Line5'],distance:2,side:'left',corner:'round'}", "distance=2 mm; side=left; corner=round.");
            // A "collinear" request is reported back as "colinear".
            Expect("add_sketch_constraint", "{type:'collinear',entity1:'Line1',entity2:'Line3'}", "Sketch constraint added: colinear.");
            Expect("add_sketch_dimension", "{type:'linear',entity:'Line5',value:40,position:{x:20,y:28}}", "Sketch linear dimension added to 'Line5' with value=40 mm.");
            Expect("view_sketch", "{}", "Sketch: Sketch1 [ProfileFeature]");
            Expect("exit_sketch", "{}", "Exited sketch edit mode and rebuilt the active document.");
            Expect("edit_sketch", "{sketchName:'Sketch1'}", "Entered sketch edit mode for 'Sketch1'.");
        }

        [Fact]
        public void FeatureToolsBuildAPartThatScansAndVerifies()
        {
            StartPart();
            Expect("create_sketch", "{targetName:'front'}", "Front Plane");
            Expect("sketch_rectangle", "{corner1:{x:0,y:0},corner2:{x:40,y:20}}", "width=40 mm");
            // A 40x20 sketch extruded 10 mm makes a block with 6 planar faces, 12 edges and 8
            // vertices. The verifier must reproduce that and report a bounding box of (40, 20,
            // 10). The STEP path uses forward slashes because backslashes inside the JSON string
            // would be read as escapes. It also creates block.step, which browse_file_system lists
            // at the end.
            Expect("extrude_feature", "{operation:'boss',target:'current_sketch',endCondition:'blind',depth:10}", "Extrude boss feature created from Sketch1; endCondition=blind; depth=10 mm");
            string verified = Run("verify_current_model", "{stepFilePath:'" + Path.Combine(folder, "block.step").Replace("\\", "/")
                + "',expectedSolidCount:1,expectedFaceCount:6,expectedEdgeCount:12,expectedVertexCount:8,expectedPlanarFaceCount:6,maxBoundingBoxSizeXMillimeters:40}");
            Assert.StartsWith("SolidWorks STEP self-verification: PASS", verified);
            Assert.Contains("boundingBoxSizeMillimeters=(40, 20, 10)", verified);
            Expect("reference_plane_feature", "{referenceName:'Top Plane',offsetDistance:30,featureName:'Shelf'}", "Reference plane feature created: Shelf; from 'Top Plane'; offsetDistance=30 mm");
            Expect("create_3d_spline_path", "{points:[{x:0,y:0,z:20},{x:20,y:10,z:40},{x:40,y:0,z:60}],sketchName:'Rail'}", "3D spline path sketch created: Rail; points=3");
            Expect("sweep_feature", "{pathName:'Rail',circularProfileDiameter:2}", "Sweep boss feature created from Rail; circularProfileDiameter=2 mm; featureName=Sweep1.");
            Expect("create_sketch", "{targetName:'right'}", "Right Plane");
            Expect("sketch_circle", "{center:{x:0,y:0},radius:1}", "radius=1 mm");
            Expect("exit_sketch", "{}", "Exited");
            // Sketch2 is the radius-1 circle drawn on the Right Plane just above, used as the
            // profile along Rail.
            Expect("sweep_profile_feature", "{profileName:'Sketch2',pathName:'Rail',operation:'cut'}", "Sweep profile cut feature created from profile=Sketch2; path=Rail; guideCurves=-");
            Expect("create_sketch", "{targetName:'top'}", "Top Plane");
            Expect("sketch_centerline", "{start:{x:-50,y:0},end:{x:-50,y:10}}", "created");
            Expect("sketch_rectangle", "{corner1:{x:-48,y:0},corner2:{x:-45,y:5}}", "width=3 mm");
            // The rectangle spans x from -48 to -45, beside the centerline at x = -50, so the
            // profile stays clear of the axis. The centerline, named Line1 in Sketch3, is picked
            // as the axis automatically.
            Expect("revolve_feature", "{operation:'boss',target:'current_sketch'}", "Revolve boss feature created from Sketch3; axis=Line1; autoAxis=True");
            Expect("mirror_feature", "{mirrorPlane:'Right Plane',selectionNames:['Boss-Extrude1']}", "Mirror feature created from Boss-Extrude1 about Right Plane; selectionType=feature");
            Expect("linear_pattern_feature", "{selectionNames:['Boss-Extrude1'],direction1:{referenceName:'Top Plane',count:2,spacing:50}}", "direction1=Top Plane x 2 at 50 mm");
            Expect("select_reference_plane", "{plane:'front'}", "Front Plane");
            Expect("hole_wizard_feature", "{type:'tap',size:'1/4-20'}", "Hole Wizard tap feature created on Front Plane; size=1/4-20; standardIndex=0;");
            // The selection name Edge<1>@Boss-Extrude1 is reported as edge:Boss-Extrude1:1.
            Expect("fillet_feature", "{selectionNames:['Edge<1>@Boss-Extrude1'],radius:1}", "Fillet feature created on edge:Boss-Extrude1:1; radius=1 mm");
            Expect("chamfer_feature", "{selectionNames:['Edge<2>@Boss-Extrude1'],distance:1}", "Chamfer feature created on edge:Boss-Extrude1:2; mode=equal_distance; distance=1 mm");
            // Face width 10 mm and pressure angle 20 deg are reported although not requested.
            Expect("involute_spur_gear_feature", "{teeth:12,module:2,center:{x:100,y:0}}", "teeth=12; module=2 mm; faceWidth=10 mm; pressureAngle=20 deg");
            Expect("simplified_spur_gear_feature", "{kind:'external',teeth:10,faceWidth:5,pitchDiameter:20,externalRootDiameter:18,externalOutsideDiameter:22,center:{x:150,y:0}}", "kind=external; teeth=10; faceWidth=5 mm; pitchDiameter=20 mm");
            Expect("annular_wedge_feature", "{innerRadius:10,outerRadius:20,angleWidth:30,depth:5,center:{x:-100,y:0}}", "innerRadius=10 mm; outerRadius=20 mm; centerAngle=0 deg; angleWidth=30 deg; depth=5 mm");
            Expect("rounded_polygon_feature", "{vertices:[{x:200,y:0},{x:220,y:0},{x:220,y:20},{x:200,y:20}],cornerRadius:2,depth:5}", "operation=boss; vertices=4; cornerRadius=2 mm; endCondition=blind; depth=5 mm");
            // Without a depth, the cutout runs through_all.
            Expect("rounded_polygon_cutout_feature", "{vertices:[{x:5,y:5},{x:15,y:5},{x:10,y:15}],cornerRadius:1}", "vertices=3; cornerRadius=1 mm; endCondition=through_all");
            string scan = Run("scan_current_model", "{detailLevel:'full'}");
            Assert.Contains("Document: Part1 [Part]", scan);
            Assert.Contains("- Rail [3DProfileFeature] | segments=1", scan);
            Expect("browse_file_system", "{directoryPath:'" + folder.Replace("\\", "/") + "'}", "[F] block.step");
        }

        [Theory]
        [InlineData("extrude_feature", "{operation:'drill',target:'current_sketch',endCondition:'blind'}", "Error: operation must be boss or cut.")]
        [InlineData("sketch_circle", "{center:{x:0,y:0}}", "Error: radius is required.")]
        [InlineData("hole_wizard_feature", "{type:'tap',size:'M6',fit:'tight'}", "Error: fit must be default, close, normal, or loose.")]
        [InlineData("sweep_profile_feature", "{profileName:'Sketch1'}", "Error: pathName is required.")]
        [InlineData("rounded_polygon_feature", "{vertices:[{x:0,y:0},{x:20,y:0},{x:20,y:2},{x:0,y:2}],cornerRadius:1.5,depth:5}", "Error: cornerRadius is too large for the rounded polygon edge lengths.")]
        public void ReadersRefuseBadParameters(string tool, string json, string message)
        {
            Assert.Equal(message, Run(tool, json));
        }

        [Fact]
        public void VerifierAppliesTheRequestedLimits()
        {
            string step = Path.Combine(folder, "block.step");
            // Two points in metres, (0,0,0) and (0.04,0.02,0.01), with a METRE unit, give a
            // 40x20x10 mm box. The file also holds one solid, one face on a PLANE, two vertices
            // and no edges.
            File.WriteAllText(step, "ISO-10303-21;\nHEADER;\nENDSEC;\nDATA;\n"
                + "#1=CARTESIAN_POINT('',(0.,0.,0.));\n#2=CARTESIAN_POINT('',(0.04,0.02,0.01));\n"
                + "#3=VERTEX_POINT('',#1);\n#4=VERTEX_POINT('',#2);\n#5=PLANE('',#9);\n"
                + "#6=ADVANCED_FACE('',(#8),#5,.T.);\n#7=MANIFOLD_SOLID_BREP('',#10);\n"
                + "#11=(LENGTH_UNIT()NAMED_UNIT(*)SI_UNIT($,.METRE.));\nENDSEC;\nEND-ISO-10303-21;\n");
            var limits = new SolidWorksStepVerificationParameters
            {
                HasExpectedSolidCount = true,
                ExpectedSolidCount = 1,
                HasMinBoundingBoxSizeXMillimeters = true,
                MinBoundingBoxSizeXMillimeters = 39.5,
                HasMaxBoundingBoxSizeZMillimeters = true,
                MaxBoundingBoxSizeZMillimeters = 10.5
            };

            SolidWorksStepVerificationResult passed = SolidWorksStepVerifier.Verify(limits, step);
            Assert.True(passed.Passed, passed.ToDisplayText());
            // Values are rounded to 6 places, since converting metres to millimetres can leave
            // floating-point residue.
            Assert.Equal(new double?[] { 40, 20, 10 }, new[] { passed.BoundingBoxSizeXMillimeters, passed.BoundingBoxSizeYMillimeters, passed.BoundingBoxSizeZMillimeters }.Select(v => v.HasValue ? Math.Round(v.Value, 6) : v));
            Assert.Equal(new int?[] { 1, 1, 0, 2, 1 }, new[] { passed.SolidCount, passed.FaceCount, passed.EdgeCount, passed.VertexCount, passed.PlanarFaceCount });

            // Volume is requested with its maximum left at 0, and the file reports none, so that
            // check fails as "not reported". Changing the expected solids to 2 fails the solid
            // count as well, while both box checks still pass. Only requested checks appear, in
            // the order shown.
            limits.HasMaxVolumeCubicMillimeters = true;
            limits.ExpectedSolidCount = 2;
            SolidWorksStepVerificationResult failed = SolidWorksStepVerifier.Verify(limits, step);
            Assert.False(failed.Passed);
            Assert.Equal(
                new[] { "solidCount: FAIL - expected 2, got 1", "min boundingBoxSizeX: PASS - minimum 39.5, got 40", "max boundingBoxSizeZ: PASS - maximum 10.5, got 10", "max volume: FAIL - maximum 0, got not reported" },
                failed.Checks.Select(check => check.ToDisplayText()));

            // A missing STEP file fails with a message from the file read.
            SolidWorksStepVerificationResult broken = SolidWorksStepVerifier.Verify(new SolidWorksStepVerificationParameters(), Path.Combine(folder, "missing.step"));
            Assert.False(broken.Passed);
            Assert.StartsWith("Could not find file", broken.VerifierMessage);

            // A VerifierPath that doesn't exist fails with a different message from a missing STEP
            // file.
            SolidWorksStepVerificationResult absent = SolidWorksStepVerifier.Verify(new SolidWorksStepVerificationParameters { VerifierPath = Path.Combine(folder, "none.exe") }, step);
            Assert.False(absent.Passed);
            Assert.StartsWith("The STEP verifier could not be run", absent.VerifierMessage);
        }
    }
}
