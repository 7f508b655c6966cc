/*
 * Holds the parameter classes for thin-wall and sweep features and the two sweep tools that offer
 * sweeps to the agent. Each tool publishes a JSON schema built with ToolSchema. At run time the
 * tool hands the raw parameter dictionary to FeatureToolParameterReader and passes the typed
 * parameters to the matching controller method. Whatever the controller returns is wrapped in
 * AgentResult.Continue, so the agent keeps going after each sweep.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// HasSecondThickness records whether SecondThicknessMillimeters was supplied, since a plain
    /// double cannot itself be absent.
    /// </summary>
    internal sealed class SolidWorksThinFeatureParameters
    {
        public double ThicknessMillimeters { get; set; }
        public double SecondThicknessMillimeters { get; set; }
        public bool HasSecondThickness { get; set; }
        public SolidWorksThinFeatureSide Side { get; set; }
        public bool CapEnds { get; set; }
    }

    /// <summary>
    /// Typed input for a circular-profile sweep. The path sketch is found by name, and the profile
    /// is only a diameter in millimetres, so no profile sketch is needed.
    /// </summary>
    internal sealed class SolidWorksSweepFeatureParameters
    {
        public SolidWorksSweepOperation Operation { get; set; }
        public string PathName { get; set; }
        public double CircularProfileDiameterMillimeters { get; set; }
        public string FeatureName { get; set; }
    }

    /// <summary>
    /// Typed input for sweeping an existing profile sketch. Unlike the circular sweep, it also
    /// carries guide curve names and a merge flag.
    /// </summary>
    internal sealed class SolidWorksSweepProfileFeatureParameters
    {
        public SolidWorksSweepProfileOperation Operation { get; set; }
        public string ProfileName { get; set; }
        public string PathName { get; set; }
        public string[] GuideCurveNames { get; set; }
        public bool Merge { get; set; }
        public string FeatureName { get; set; }
    }

    /// <summary>
    /// Sweeps a circle of the given diameter along a named path sketch, as a boss or a cut.
    /// </summary>
    internal sealed class SweepFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "sweep_feature"; }
        }

        public override string Description
        {
            get { return "Create a SolidWorks circular-profile sweep along a named path sketch, such as one made by create_3d_spline_path. Use boss for rods and tubes, cut for bores along an angled or curved path. Distances are in millimeters."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values.Add("pathName", ToolSchema.String("Path sketch name, for example Sketch2 or HelicalRailPath."));
                values.Add("circularProfileDiameter", ToolSchema.Number("Diameter of the circular profile in millimeters.", 0));
                values.Add("operation", ToolSchema.StringEnum("Optional sweep operation. Defaults to boss.", "boss", "cut"));
                values.Add("featureName", ToolSchema.String("Optional feature name assigned after creation."));
                // Only pathName and circularProfileDiameter are listed as required. The operation
                // is described as defaulting to boss, and featureName may be left out.
                return ToolSchema.Object(values, "pathName", "circularProfileDiameter");
            }
        }

        public SweepFeatureTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Reading and validating the raw dictionary happens in FeatureToolParameterReader, so
            // this method only forwards the typed parameters to the controller.
            return AgentResult.Continue(Controller.SweepFeature(FeatureToolParameterReader.ReadSweepFeature(parameters)));
        }
    }

    /// <summary>
    /// Sweeps a named profile sketch along a named path sketch, optionally along guide curves.
    /// </summary>
    internal sealed class SweepProfileFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "sweep_profile_feature"; }
        }

        public override string Description
        {
            get { return "Create a SolidWorks sweep of a named closed profile sketch along a named path sketch, optionally guided by guide curve sketches, as a boss or a cut."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values.Add("profileName", ToolSchema.String("Profile sketch name, for example Sketch1."));
                values.Add("pathName", ToolSchema.String("Path sketch name, for example Sketch2."));
                // Guide curves are passed as an array of sketch names, each described by its own
                // string schema.
                values.Add("guideCurveNames", ToolSchema.Array("Optional guide curve sketch names.", ToolSchema.String("Guide curve sketch name.")));
                values.Add("operation", ToolSchema.StringEnum("Optional sweep operation. Defaults to boss.", "boss", "cut"));
                values.Add("merge", ToolSchema.Boolean("Optional. Boss only: true merges result with existing solid bodies. Defaults to true."));
                values.Add("featureName", ToolSchema.String("Optional feature name assigned after creation."));
                // Only the profile and path names are required. The merge flag is described as
                // applying to boss sweeps only and defaulting to true.
                return ToolSchema.Object(values, "profileName", "pathName");
            }
        }

        public SweepProfileFeatureTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // This follows the same path as the circular sweep but calls the controller's
            // profile-sweep method with the profile-sweep parameters.
            return AgentResult.Continue(Controller.SweepProfileFeature(FeatureToolParameterReader.ReadSweepProfileFeature(parameters)));
        }
    }
}
