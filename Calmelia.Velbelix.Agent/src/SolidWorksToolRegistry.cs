/*
 * Builds a fixed set of SolidWorks tools once over one shared controller, indexes them by name,
 * and serves two callers. GetToolDefinitions returns the schema of every tool, and Execute runs
 * one tool by name. The list order decides the order of the definitions, while lookups go through
 * the case-insensitive dictionary.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Holds the fixed list of SolidWorks tools and finds them by name for both the definitions
    /// and execution.
    /// </summary>
    internal sealed class SolidWorksToolRegistry
    {
        /// <summary>
        /// The list keeps registration order for the definitions, and the dictionary gives lookup
        /// by name. Both hold the same instances, and neither is changed after construction.
        /// </summary>
        private readonly List<ISolidWorksTool> tools;
        private readonly Dictionary<string, ISolidWorksTool> toolsByName;

        public SolidWorksToolRegistry(ISolidWorksController controller)
        {
            // Every tool receives the same controller instance, so all of them act through one
            // controller.
            tools = new List<ISolidWorksTool>
            {
                new EnsureSolidWorksSessionTool(controller),
                new ScanCurrentModelTool(controller),
                new VerifyCurrentModelTool(controller),
                new BrowseFileSystemTool(controller),
                new NewPartTool(controller),
                new SelectReferencePlaneTool(controller),
                new ReferencePlaneFeatureTool(controller),
                new CreateSketchTool(controller),
                new Create3DSplinePathTool(controller),
                new EditSketchTool(controller),
                new ViewSketchTool(controller),
                new ExitSketchTool(controller),
                new SketchLineTool(controller),
                new SketchCenterlineTool(controller),
                new SketchCircleTool(controller),
                new SketchArcTool(controller),
                new SketchRectangleTool(controller),
                new SketchPolygonTool(controller),
                new SketchSplineTool(controller),
                new SketchEllipseTool(controller),
                new SketchTextTool(controller),
                new SketchLinearPatternTool(controller),
                new SketchCircularPatternTool(controller),
                new SketchMirrorTool(controller),
                new SketchOffsetTool(controller),
                new AddSketchConstraintTool(controller),
                new AddSketchDimensionTool(controller),
                new ExtrudeFeatureTool(controller),
                new RevolveFeatureTool(controller),
                new SweepFeatureTool(controller),
                new SweepProfileFeatureTool(controller),
                new MirrorFeatureTool(controller),
                new LinearPatternFeatureTool(controller),
                new HoleWizardFeatureTool(controller),
                new FilletFeatureTool(controller),
                new ChamferFeatureTool(controller),
                new InvoluteSpurGearFeatureTool(controller),
                new SimplifiedSpurGearFeatureTool(controller),
                new AnnularWedgeFeatureTool(controller),
                new RoundedPolygonFeatureTool(controller),
                new RoundedPolygonCutoutFeatureTool(controller)
            };

            // Names compare ordinally and ignore case, so "Sweep_Feature" finds sweep_feature.
            // Dictionary.Add throws on a repeated key, so two tools whose names differ only in
            // case make the constructor fail.
            toolsByName = new Dictionary<string, ISolidWorksTool>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < tools.Count; i++)
            {
                toolsByName.Add(tools[i].Name, tools[i]);
            }
        }

        public object[] GetToolDefinitions()
        {
            object[] definitions = new object[tools.Count];
            for (int i = 0; i < tools.Count; i++)
            {
                // Definitions come out in the list order above, and each is built by
                // ToolSchema.Function from the tool itself.
                definitions[i] = ToolSchema.Function(tools[i]);
            }

            return definitions;
        }

        public AgentResult Execute(string name, Dictionary<string, object> parameters)
        {
            // A null name becomes empty, and surrounding spaces are trimmed before the lookup, so
            // " extrude_feature " still matches.
            string normalizedName = (name ?? string.Empty).Trim();
            ISolidWorksTool tool;
            if (!toolsByName.TryGetValue(normalizedName, out tool))
            {
                // An unknown name does not throw. It comes back as a continuing result whose
                // message shows the name lower-cased, for example "Unknown SolidWorks action
                // 'foo'.".
                return AgentResult.Continue("Unknown SolidWorks action '" + normalizedName.ToLowerInvariant() + "'.");
            }

            // Missing parameters are replaced by an empty dictionary, so no tool ever receives
            // null.
            return tool.Execute(parameters ?? new Dictionary<string, object>());
        }
    }
}
