/*
 * Exposes copy_selection as a tool. It declares a required delta point, reads it from the call's
 * parameters, and forwards it to the controller's CopySelection. The returned text is wrapped in a
 * Continue result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class CopySelectionTool : AutoCADTool
    {
        public CopySelectionTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override string Name
        {
            get { return "copy_selection"; }
        }

        public override string Description
        {
            get
            {
                return "Copy the current selected AutoCAD DWG entities by a 2D drawing-space delta, preserving the originals and offsetting the new entities.";
            }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // delta is the only property and is required. It uses the shared point schema with
                // x and y.
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "delta", AutoCADToolSchema.Point("Copy offset vector.") }
                }, "delta");
            }
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.CopySelection(ReadPoint(parameters, "delta")));
        }

        /// <summary>
        /// Fetches the nested delta object through GetRequiredObject, then reads its x and y values
        /// as doubles.
        /// </summary>
        private static AutoCADPoint ReadPoint(Dictionary<string, object> parameters, string key)
        {
            Dictionary<string, object> point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
