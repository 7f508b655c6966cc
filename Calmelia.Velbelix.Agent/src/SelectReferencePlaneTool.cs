/*
 * Exposes reference-plane selection as an agent tool. Execute reads the required "plane" string,
 * and ParsePlane maps it to one of three enum values or throws. The controller then performs the
 * selection and returns the plane's name in the document, and the reply combines that name with
 * the canonical parameter word. ToParameterValue turns the enum back into the word used in the
 * schema.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SelectReferencePlaneTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "select_reference_plane"; }
        }

        public override string Description
        {
            get { return "Select one of the active SolidWorks document's standard reference planes. Use front, top, or right; the selected plane becomes the active selection for the next sketch or feature operation. Axis convention: front=sketch model X/Y and extrudes along model Z; top=sketch model X/Z and extrudes along model Y; right=sketch model Y/Z and extrudes along model X."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                Dictionary<string, object> properties = new Dictionary<string, object>();
                properties.Add("plane", ToolSchema.StringEnum("Reference plane to select: front, top, or right. For length x width x height parts, choose front when height should be model Z.", "front", "top", "right"));
                return ToolSchema.Object(properties, "plane");
            }
        }

        public SelectReferencePlaneTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Parsing happens first, so an unrecognized plane name throws before the controller is
            // asked to change the selection.
            SolidWorksReferencePlane plane = ParsePlane(ToolParameterReader.GetString(parameters, "plane"));
            string selectedName = Controller.SelectReferencePlane(plane);
            return AgentResult.Continue("Selected " + ToParameterValue(plane) + " reference plane: " + selectedName);
        }

        private static SolidWorksReferencePlane ParsePlane(string value)
        {
            // A null value becomes empty and lands in the default case. Input is trimmed and
            // lowercased with the invariant culture, so " Top_Plane " matches top. The non-English
            // entries in each group are extra aliases that map to the same plane.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "front":
                case "前视基准面":
                case "前视基準面":
                case "front plane":
                case "front_plane":
                case "前基准面":
                case "前":
                    return SolidWorksReferencePlane.Front;
                case "top":
                case "上视基准面":
                case "上视基準面":
                case "top plane":
                case "top_plane":
                case "上基准面":
                case "上":
                    return SolidWorksReferencePlane.Top;
                case "right":
                case "右视基准面":
                case "右视基準面":
                case "right plane":
                case "right_plane":
                case "右基准面":
                case "右":
                    return SolidWorksReferencePlane.Right;
                default:
                    throw new ArgumentException("plane must be one of: front, top, right.");
            }
        }

        private static string ToParameterValue(SolidWorksReferencePlane plane)
        {
            switch (plane)
            {
                case SolidWorksReferencePlane.Front:
                    return "front";
                case SolidWorksReferencePlane.Top:
                    return "top";
                case SolidWorksReferencePlane.Right:
                    return "right";
                default:
                    // Any enum value other than the three handled here is reported as unknown
                    // instead of throwing.
                    return "unknown";
            }
        }
    }
}
