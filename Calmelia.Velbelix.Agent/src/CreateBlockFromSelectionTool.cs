/*
 * Exposes create_block_from_selection as a tool. It declares blockName and basePoint as required
 * and eraseOriginals as optional. Execute reads all three from the call's parameters and passes
 * them to the controller, returning the controller's text as a Continue result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class CreateBlockFromSelectionTool : AutoCADTool
    {
        public CreateBlockFromSelectionTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override string Name
        {
            get { return "create_block_from_selection"; }
        }

        public override string Description
        {
            get
            {
                return "Create an AutoCAD DWG block definition from the current selected entities. Use this after the user has selected geometry that should become a reusable symbol.";
            }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "blockName", ToolSchema.String("Name for the new block definition.") },
                    { "basePoint", AutoCADToolSchema.Point("Block base point used as the future insertion point.") },
                    { "eraseOriginals", ToolSchema.Boolean("Optional. True to erase the originally selected entities after the block is created. Defaults to false.") }
                }, "blockName", "basePoint");
            }
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The false passed for eraseOriginals matches the default the schema describes. The
            // base point is read through the nested-object helper below.
            return AgentResult.Continue(Controller.CreateBlockFromSelection(
                ToolParameterReader.GetString(parameters, "blockName"),
                ReadPoint(parameters, "basePoint"),
                ToolParameterReader.GetBoolean(parameters, "eraseOriginals", false)));
        }

        /// <summary>
        /// Reads the point the same way as CopySelectionTool: the nested object is fetched as
        /// required, then x and y are read as doubles.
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
