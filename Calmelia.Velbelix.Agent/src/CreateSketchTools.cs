/*
 * Two agent tools that expose sketch creation in SolidWorks. Each gives the model a tool name, a
 * description and a parameter schema, and Execute forwards the call to the shared controller and
 * wraps the outcome with AgentResult.Continue. The spline tool hands its parsed point list and
 * options to Create3DSplinePath and returns the controller's text. The sketch tool returns its own
 * message naming the target the controller reports.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class Create3DSplinePathTool : SolidWorksTool
    {
        public override string Name { get { return "create_3d_spline_path"; } }
        public override string Description { get { return "Create a named 3D sketch containing one spline through model-space XYZ points. Use this for true 3D sweep paths such as helical rails, routed tubes, and curved rods before calling sweep_feature."; } }
        /// <summary>
        /// points is passed apart from the property map, matching the descriptions that leave it as
        /// the only field not marked optional.
        /// </summary>
        public override Dictionary<string, object> Parameters { get { return ToolSchema.Object(new Dictionary<string, object>
        {
            { "points", ToolSchema.Array("Two or more model-space points in millimeters for the 3D spline path.", SketchToolSchemas.Point("3D path point in model coordinates.")) },
            { "closed", ToolSchema.Boolean("Optional. True appends the first point to close the spline. Defaults to false.") },
            { "construction", ToolSchema.Boolean("Optional. True creates the spline as construction geometry. Defaults to false.") },
            { "sketchName", ToolSchema.String("Optional sketch feature name assigned after creation, for example HelicalRailPath.") }
        }, "points"); } }
        public Create3DSplinePathTool(ISolidWorksController controller) :base(controller) { }
        /// <summary>
        /// Parsing of the raw parameters happens in SketchToolParameterReader before the controller
        /// is reached.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters) { return AgentResult.Continue(Controller.Create3DSplinePath(SketchToolParameterReader.Read3DSplinePath(parameters))); }
    }

    internal sealed class CreateSketchTool : SolidWorksTool
    {
        public override string Name { get { return "create_sketch"; } }
        public override string Description { get { return "Create a new empty sketch in the active SolidWorks document. Omit targetName to use the currently selected reference plane or planar face; provide targetName for front, top, right, an exact reference plane name, a SolidWorks face selection name, or a planar face selector such as face:SolidBody:1 from scan_current_model. Standard plane axes: front uses model X/Y and extrudes along model Z; top uses model X/Z and extrudes along model Y; right uses model Y/Z and extrudes along model X."; } }
        public override Dictionary<string, object> Parameters { get { return ToolSchema.Object(new Dictionary<string, object>
        {
            { "targetName", ToolSchema.String("Optional target name. Use front, top, right, an exact SolidWorks reference plane name, a SolidWorks face selection name, or a planar scan selector such as face:SolidBody:1. Omit to use the current SolidWorks selection. For X x Y x Z blocks, front keeps Z as extrusion height.") }
        }); } }
        public CreateSketchTool(ISolidWorksController controller) :base(controller) { }
        /// <summary>
        /// An omitted targetName stays null, which the description presents as using the current
        /// selection, but a whitespace-only one trims to an empty string rather than null. The
        /// returned target name, not the requested one, goes into the message.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters) { string targetName = ToolParameterReader.GetString(parameters, "targetName", null); string plane = Controller.CreateSketch(targetName == null ? null : targetName.Trim()); return AgentResult.Continue("Created a new sketch on target '" + plane + "'."); }
    }
}
