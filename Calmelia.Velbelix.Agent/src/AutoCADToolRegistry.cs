/*
 * Builds a fixed set of AutoCAD tools over one controller and exposes their function definitions
 * in list order. It also dispatches a named call to the matching tool. Names are trimmed and then
 * looked up case-insensitively, and an unknown name yields a Continue result instead of an
 * exception.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AutoCADToolRegistry
    {
        /// <summary>
        /// Keeps construction order, which is also the order GetToolDefinitions returns.
        /// </summary>
        private readonly List<IAutoCADTool> tools;
        private readonly Dictionary<string, IAutoCADTool> toolsByName;

        public AutoCADToolRegistry(IAutoCADController controller)
        {
            // Every tool receives the same controller instance.
            tools = new List<IAutoCADTool>
            {
                new EnsureAutoCADSessionTool(controller),
                new ScanCurrentDrawingTool(controller),
                new AnalyzeDrawingFileTool(controller),
                new NewDrawingTool(controller),
                new OpenDrawingTool(controller),
                new SetDrawingUnitsTool(controller),
                new SaveCurrentDrawingAsTool(controller),
                new ListLayersTool(controller),
                new ListBlocksTool(controller),
                new ListLayoutsTool(controller),
                new SetCurrentLayoutTool(controller),
                new CreateLayoutTool(controller),
                new CreateViewportTool(controller),
                new ListPlotSettingsTool(controller),
                new SetPlotSettingsTool(controller),
                new PlotCurrentLayoutToPdfTool(controller),
                new CreateBlockFromSelectionTool(controller),
                new CreateLayerTool(controller),
                new SetCurrentLayerTool(controller),
                new PurgeUnusedSymbolsTool(controller),
                new GetAutoCADSelectionTool(controller),
                new InspectSelectionTool(controller),
                new SelectEntitiesTool(controller),
                new SetSelectionLayerTool(controller),
                new SetSelectionColorTool(controller),
                new SetSelectionLineWeightTool(controller),
                new SetSelectionLinetypeTool(controller),
                new MoveSelectionTool(controller),
                new CopySelectionTool(controller),
                new MirrorSelectionTool(controller),
                new ExplodeSelectionTool(controller),
                new JoinCurvesTool(controller),
                new RotateSelectionTool(controller),
                new ScaleSelectionTool(controller),
                new OffsetCurveTool(controller),
                new DeleteSelectionTool(controller),
                new DrawLineTool(controller),
                new DrawCircleTool(controller),
                new DrawArcTool(controller),
                new AddAlignedDimensionTool(controller),
                new InsertBlockTool(controller),
                new DrawPolylineTool(controller),
                new DrawRectangleTool(controller),
                new AddHatchTool(controller),
                new DrawTextTool(controller),
                new AddMTextTool(controller)
            };

            // OrdinalIgnoreCase makes "Draw_Line" and "draw_line" the same key.
            toolsByName = new Dictionary<string, IAutoCADTool>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < tools.Count; i++)
            {
                // Add throws ArgumentException if two tools share a name under that comparison, so
                // each Name must be unique.
                toolsByName.Add(tools[i].Name, tools[i]);
            }
        }

        public object[] GetToolDefinitions()
        {
            object[] definitions = new object[tools.Count];
            for (int i = 0; i < tools.Count; i++)
            {
                // Each entry is the {type, function} wrapper built from the tool's name,
                // description and parameter schema.
                definitions[i] = AutoCADToolSchema.Function(tools[i]);
            }

            return definitions;
        }

        public AgentResult Execute(string name, Dictionary<string, object> parameters)
        {
            // Null becomes empty, which matches no tool and so takes the unknown branch.
            string normalizedName = (name ?? string.Empty).Trim();
            IAutoCADTool tool;
            if (!toolsByName.TryGetValue(normalizedName, out tool))
            {
                // The name is lowercased only for the message, so ' Foo_Bar ' is reported as
                // 'foo_bar'.
                return AgentResult.Continue("Unknown AutoCAD action '" + normalizedName.ToLowerInvariant() + "'.");
            }

            // Tools always receive a non-null dictionary, even when the caller passes null.
            return tool.Execute(parameters ?? new Dictionary<string, object>());
        }
    }
}
