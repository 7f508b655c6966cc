/*
 * Exposes a create_viewport tool that reads a paper-space rectangle, a model-space center and
 * height, and an optional lock flag from a parameter dictionary, then hands them to the
 * controller's CreateViewport and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class CreateViewportTool : AutoCADTool
    {
        public override string Name => "create_viewport";

        public override string Description => "Create a rectangular paper-space viewport on the current AutoCAD layout and focus it on a model-space center and height.";

        /// <summary>
        /// The keys form two groups: paperCenter, paperWidth and paperHeight place the viewport on
        /// the layout, while modelCenter and modelHeight pick what it shows. lockViewport is the
        /// only key left out of the required list.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "paperCenter", AutoCADToolSchema.Point("Viewport center on the paper layout.") },
                { "paperWidth", ToolSchema.Number("Viewport width in paper-space drawing units.") },
                { "paperHeight", ToolSchema.Number("Viewport height in paper-space drawing units.") },
                { "modelCenter", AutoCADToolSchema.Point("Model-space center point to show inside the viewport.") },
                { "modelHeight", ToolSchema.Number("Model-space view height visible inside the viewport.") },
                { "lockViewport", ToolSchema.Boolean("Whether to lock the viewport scale after creation. Defaults to true.") }
            },
            new[] { "paperCenter", "paperWidth", "paperHeight", "modelCenter", "modelHeight" });

        public CreateViewportTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // Arguments are read in the order the controller expects them. lockViewport falls back
            // to true when absent, which matches the schema text.
            var result = Controller.CreateViewport(
                ReadPoint(parameters, "paperCenter"),
                ToolParameterReader.GetDouble(parameters, "paperWidth"),
                ToolParameterReader.GetDouble(parameters, "paperHeight"),
                ReadPoint(parameters, "modelCenter"),
                ToolParameterReader.GetDouble(parameters, "modelHeight"),
                ToolParameterReader.GetBoolean(parameters, "lockViewport", true));

            return AgentResult.Continue(result);
        }

        private static AutoCADPoint ReadPoint(
            System.Collections.Generic.Dictionary<string, object> parameters,
            string key)
        {
            // Only x and y are read from the nested point object, so any other member of it is
            // ignored.
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
