/*
 * Exposes a parameterless list_blocks tool that returns the controller's ListBlocks reply through
 * AgentResult.Continue, supplying the names that insert_block can use.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class ListBlocksTool : AutoCADTool
    {
        public override string Name => "list_blocks";

        public override string Description => "List named AutoCAD DWG block definitions that can be used with insert_block. Use this before inserting symbols, doors, windows, fixtures, or reusable details.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters =>
            ToolSchema.EmptyObject();

        public ListBlocksTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // The parameter dictionary is not read, so every call makes the same controller
            // request.
            return AgentResult.Continue(Controller.ListBlocks());
        }
    }
}
