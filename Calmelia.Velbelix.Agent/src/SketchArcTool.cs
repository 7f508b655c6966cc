/*
 * Exposes arc drawing in the active sketch as an agent tool. The schema requires center, start and
 * end points and offers optional direction and construction flags. Execute passes the dictionary
 * to SketchToolParameterReader.ReadArc, forwards the parsed arc to the controller, and returns the
 * controller's text as a continuing result.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SketchArcTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "sketch_arc"; }
        }

        public override string Description
        {
            get { return "Draw a circular arc in the active SolidWorks sketch from center, start, and end points. Coordinates are sketch-space millimeters; keep z=0 for normal 2D sketches."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                Dictionary<string, object> properties = new Dictionary<string, object>();
                properties.Add("center", SketchToolSchemas.Point("Arc center point in millimeters."));
                properties.Add("start", SketchToolSchemas.Point("Arc start point in millimeters."));
                properties.Add("end", SketchToolSchemas.Point("Arc end point in millimeters."));
                properties.Add("direction", ToolSchema.StringEnum("Optional arc direction. Defaults to counterclockwise.", "clockwise", "counterclockwise"));
                properties.Add("construction", ToolSchema.Boolean("Optional. True creates the arc as construction geometry. Defaults to false."));
                return ToolSchema.Object(properties, "center", "start", "end");
            }
        }

        public SketchArcTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Parsing comes before the controller call in this one expression, so if the reader
            // throws, the sketch is never touched and the exception reaches the caller.
            return AgentResult.Continue(Controller.SketchArc(SketchToolParameterReader.ReadArc(parameters)));
        }
    }
}
