/*
 * Builds the settings for a STEP verification of the active SolidWorks model and runs it through
 * the inherited Controller. Execute turns the loosely typed parameter dictionary into a
 * SolidWorksStepVerificationParameters object, passes it to VerifyCurrentModelStep, and returns
 * the result's display text. Each optional expectation is paired with a Has flag, so the
 * controller can tell an absent check from one set to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// The class declares no fields of its own; its only state is the controller handed to the base
    /// class.
    /// </summary>
    internal sealed class VerifyCurrentModelTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "verify_current_model"; }
        }

        public override string Description
        {
            get
            {
                return
                    "Export the active SolidWorks model to STEP and verify the exported file with an external OCCT step-verifier executable. "
                    + "Use this after modeling to validate the actual deliverable file rather than only trusting the SolidWorks feature tree.";
            }
        }

        /// <summary>
        /// A new schema is built on every get. Its keys must match the keys ReadParameters looks
        /// up, because a misspelt key here would simply never be read.
        /// </summary>
        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(
                    new Dictionary<string, object>
                    {
                        {
                            "stepFilePath",
                            ToolSchema.String(
                                "Optional .step or .stp path to export before verification. When omitted, a unique temp STEP path is used.")
                        },
                        {
                            "verifierPath",
                            ToolSchema.String(
                                "Optional path to the OCCT-based step-verifier.exe. When omitted, uses VELBELIX_STEP_VERIFIER_PATH or step-verifier.exe beside the app.")
                        },
                        { "overwrite", ToolSchema.Boolean("Optional. True allows replacing an existing stepFilePath. Defaults to false.") },
                        {
                            "expectedSolidCount",
                            ToolSchema.Integer("Optional exact solid count expected from the exported STEP file.", 0)
                        },
                        {
                            "expectedFaceCount",
                            ToolSchema.Integer("Optional exact topological face count expected from the exported STEP file.", 0)
                        },
                        {
                            "expectedEdgeCount",
                            ToolSchema.Integer("Optional exact topological edge count expected from the exported STEP file.", 0)
                        },
                        {
                            "expectedVertexCount",
                            ToolSchema.Integer("Optional exact topological vertex count expected from the exported STEP file.", 0)
                        },
                        {
                            "expectedPlanarFaceCount",
                            ToolSchema.Integer("Optional exact planar face count expected from the exported STEP file.", 0)
                        },
                        {
                            "minBoundingBoxSizeXMillimeters",
                            ToolSchema.Number("Optional minimum STEP bounding-box X size in millimeters.", 0)
                        },
                        {
                            "maxBoundingBoxSizeXMillimeters",
                            ToolSchema.Number("Optional maximum STEP bounding-box X size in millimeters.", 0)
                        },
                        {
                            "minBoundingBoxSizeYMillimeters",
                            ToolSchema.Number("Optional minimum STEP bounding-box Y size in millimeters.", 0)
                        },
                        {
                            "maxBoundingBoxSizeYMillimeters",
                            ToolSchema.Number("Optional maximum STEP bounding-box Y size in millimeters.", 0)
                        },
                        {
                            "minBoundingBoxSizeZMillimeters",
                            ToolSchema.Number("Optional minimum STEP bounding-box Z size in millimeters.", 0)
                        },
                        {
                            "maxBoundingBoxSizeZMillimeters",
                            ToolSchema.Number("Optional maximum STEP bounding-box Z size in millimeters.", 0)
                        },
                        {
                            "minVolumeCubicMillimeters",
                            ToolSchema.Number("Optional minimum exported STEP volume in cubic millimeters.", 0)
                        },
                        {
                            "maxVolumeCubicMillimeters",
                            ToolSchema.Number("Optional maximum exported STEP volume in cubic millimeters.", 0)
                        }
                    });
            }
        }

        public VerifyCurrentModelTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        /// <summary>
        /// Always returns Continue, whatever the verification found, so a failed check reaches the
        /// caller only as text inside the display string, not as a different result kind.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Parsing happens before any controller call, so if a reader throws on a malformed
            // value, SolidWorks is never touched.
            SolidWorksStepVerificationParameters verificationParameters = ReadParameters(parameters);
            SolidWorksStepVerificationResult result = Controller.VerifyCurrentModelStep(verificationParameters);
            // Only ToDisplayText is passed on; any structured fields on the result are not
            // returned to the caller.
            return AgentResult.Continue(result.ToDisplayText());
        }

        /// <summary>
        /// Fills the typed settings in two ways. The path and overwrite fields always get a value,
        /// falling back to an empty string or false. Each numeric expectation is copied only when
        /// its key is present with a non-null value.
        /// </summary>
        private static SolidWorksStepVerificationParameters ReadParameters(Dictionary<string, object> parameters)
        {
            SolidWorksStepVerificationParameters result =
                new SolidWorksStepVerificationParameters
                {
                    StepFilePath = ToolParameterReader.GetString(parameters, "stepFilePath", string.Empty),
                    VerifierPath = ToolParameterReader.GetString(parameters, "verifierPath", string.Empty),
                    Overwrite = ToolParameterReader.GetBoolean(parameters, "overwrite", false)
                };

            // The Has flag is what marks a check as requested. With {"expectedSolidCount": 0} the
            // flag is true and zero solids becomes an exact expectation. A missing key or a null
            // value leaves the flag false and the count untouched, so no solid check is asked for.
            // The null test on parameters lets a null dictionary skip every block.
            if (parameters != null && parameters.ContainsKey("expectedSolidCount") && parameters["expectedSolidCount"] != null)
            {
                result.HasExpectedSolidCount = true;
                // GetInteger needs no fallback here, since the key's presence and non-null value
                // were already confirmed.
                result.ExpectedSolidCount = ToolParameterReader.GetInteger(parameters, "expectedSolidCount");
            }

            if (parameters != null && parameters.ContainsKey("expectedFaceCount") && parameters["expectedFaceCount"] != null)
            {
                result.HasExpectedFaceCount = true;
                result.ExpectedFaceCount = ToolParameterReader.GetInteger(parameters, "expectedFaceCount");
            }

            if (parameters != null && parameters.ContainsKey("expectedEdgeCount") && parameters["expectedEdgeCount"] != null)
            {
                result.HasExpectedEdgeCount = true;
                result.ExpectedEdgeCount = ToolParameterReader.GetInteger(parameters, "expectedEdgeCount");
            }

            if (parameters != null && parameters.ContainsKey("expectedVertexCount") && parameters["expectedVertexCount"] != null)
            {
                result.HasExpectedVertexCount = true;
                result.ExpectedVertexCount = ToolParameterReader.GetInteger(parameters, "expectedVertexCount");
            }

            // The planar face count is a separate exact check from expectedFaceCount; setting one
            // does not set the other.
            if (parameters != null && parameters.ContainsKey("expectedPlanarFaceCount") && parameters["expectedPlanarFaceCount"] != null)
            {
                result.HasExpectedPlanarFaceCount = true;
                result.ExpectedPlanarFaceCount = ToolParameterReader.GetInteger(parameters, "expectedPlanarFaceCount");
            }

            // Each bounding-box limit is independent. Passing only minBoundingBoxSizeXMillimeters
            // = 10 sets the X minimum flag and leaves the X maximum flag false, so only a lower
            // bound on X is requested.
            if (parameters != null &&
                parameters.ContainsKey("minBoundingBoxSizeXMillimeters") &&
                parameters["minBoundingBoxSizeXMillimeters"] != null)
            {
                result.HasMinBoundingBoxSizeXMillimeters = true;
                // GetDouble is called without a default because the checks above already proved
                // the key exists and is non-null.
                result.MinBoundingBoxSizeXMillimeters = ToolParameterReader.GetDouble(parameters, "minBoundingBoxSizeXMillimeters");
            }

            if (parameters != null &&
                parameters.ContainsKey("maxBoundingBoxSizeXMillimeters") &&
                parameters["maxBoundingBoxSizeXMillimeters"] != null)
            {
                result.HasMaxBoundingBoxSizeXMillimeters = true;
                result.MaxBoundingBoxSizeXMillimeters = ToolParameterReader.GetDouble(parameters, "maxBoundingBoxSizeXMillimeters");
            }

            if (parameters != null &&
                parameters.ContainsKey("minBoundingBoxSizeYMillimeters") &&
                parameters["minBoundingBoxSizeYMillimeters"] != null)
            {
                result.HasMinBoundingBoxSizeYMillimeters = true;
                result.MinBoundingBoxSizeYMillimeters = ToolParameterReader.GetDouble(parameters, "minBoundingBoxSizeYMillimeters");
            }

            if (parameters != null &&
                parameters.ContainsKey("maxBoundingBoxSizeYMillimeters") &&
                parameters["maxBoundingBoxSizeYMillimeters"] != null)
            {
                result.HasMaxBoundingBoxSizeYMillimeters = true;
                result.MaxBoundingBoxSizeYMillimeters = ToolParameterReader.GetDouble(parameters, "maxBoundingBoxSizeYMillimeters");
            }

            if (parameters != null &&
                parameters.ContainsKey("minBoundingBoxSizeZMillimeters") &&
                parameters["minBoundingBoxSizeZMillimeters"] != null)
            {
                result.HasMinBoundingBoxSizeZMillimeters = true;
                result.MinBoundingBoxSizeZMillimeters = ToolParameterReader.GetDouble(parameters, "minBoundingBoxSizeZMillimeters");
            }

            if (parameters != null &&
                parameters.ContainsKey("maxBoundingBoxSizeZMillimeters") &&
                parameters["maxBoundingBoxSizeZMillimeters"] != null)
            {
                result.HasMaxBoundingBoxSizeZMillimeters = true;
                result.MaxBoundingBoxSizeZMillimeters = ToolParameterReader.GetDouble(parameters, "maxBoundingBoxSizeZMillimeters");
            }

            // The volume range follows the same pattern; a minimum above the maximum is not
            // rejected here and is passed on as given.
            if (parameters != null &&
                parameters.ContainsKey("minVolumeCubicMillimeters") &&
                parameters["minVolumeCubicMillimeters"] != null)
            {
                result.HasMinVolumeCubicMillimeters = true;
                result.MinVolumeCubicMillimeters = ToolParameterReader.GetDouble(parameters, "minVolumeCubicMillimeters");
            }

            if (parameters != null &&
                parameters.ContainsKey("maxVolumeCubicMillimeters") &&
                parameters["maxVolumeCubicMillimeters"] != null)
            {
                result.HasMaxVolumeCubicMillimeters = true;
                result.MaxVolumeCubicMillimeters = ToolParameterReader.GetDouble(parameters, "maxVolumeCubicMillimeters");
            }

            // Fields for absent keys keep whatever values the SolidWorksStepVerificationParameters
            // object was created with.
            return result;
        }
    }
}
