/*
 * Describes the argument shapes of SolidWorks feature tools as nested schema dictionaries and
 * routes tool calls to the controller. FeatureToolSchemas supplies reusable object schemas that
 * the tools nest inside their own Parameters. Each is built with ToolSchema helpers and then given
 * the caller's description. Each tool pairs a fixed name and description with a schema whose
 * required list names its mandatory fields. Execute hands the raw argument dictionary to
 * FeatureToolParameterReader, passes the typed result to the matching ISolidWorksController method
 * and wraps the reply in AgentResult.Continue. Defaults and units quoted in the description
 * strings are not applied anywhere in this file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using ACadSharp.IO;
using ACadSharp.Tables;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Reusable nested schemas. The description is a parameter rather than fixed text, so the same
    /// shape can be documented for the place where it is nested. HoleWizardFeatureTool does this
    /// when it embeds the counterbore, countersink, thread and feature-scope objects.
    /// </summary>
    internal static class FeatureToolSchemas
    {
        /// <summary>
        /// Array schema whose items are strings. The caller's text describes the array as a whole,
        /// while every item keeps the same fixed item description.
        /// </summary>
        public static Dictionary<string, object> SelectionNames(string description)
        {
            return ToolSchema.Array(
                description,
                ToolSchema.String("SolidWorks selection name."));
        }

        /// <summary>
        /// Object schema for one pattern direction with referenceName, count and spacing required
        /// and the two booleans optional. Count includes the seed, so count 3 with spacing 10
        /// describes the seed plus two more instances 10 mm apart along the reference.
        /// </summary>
        public static Dictionary<string, object> LinearPatternDirection(string description)
        {
            Dictionary<string, object> schema = ToolSchema.Object(
                new Dictionary<string, object>
                {
                    {
                        "referenceName",
                        ToolSchema.String("Direction reference name, such as an axis, sketch line, dimension, reference plane, Edge<1>@Boss-Extrude1, face:SolidBody:1, or Face<1>@Boss-Extrude1.")
                    },
                    {
                        "count",
                        ToolSchema.Integer("Number of pattern instances in this direction, including the seed.", 2, null)
                    },
                    {
                        "spacing",
                        ToolSchema.Number("Spacing between instances in millimeters.", 0)
                    },
                    {
                        "reverse",
                        ToolSchema.Boolean("Optional. True reverses this pattern direction. Defaults to false.")
                    },
                    {
                        "patternSeedOnly",
                        ToolSchema.Boolean("Optional Direction 2 setting. True patterns only the seed in Direction 2. Defaults to false.")
                    }
                },
                new[] { "referenceName", "count", "spacing" });
            // ToolSchema.Object receives no description here, so the text is stored afterwards on
            // the returned dictionary. Assigning through the indexer replaces any description key
            // already present instead of throwing as Add would; every helper below repeats this
            // step.
            schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// Counterbore sub-object with an empty required list, so a caller may send any subset of
        /// the five fields, including none. Whether omitted values fall back to standard-table
        /// values is decided where the parameters are read, not here.
        /// </summary>
        public static Dictionary<string, object> HoleWizardCounterbore(string description)
        {
            Dictionary<string, object> schema = ToolSchema.Object(
                new Dictionary<string, object>
                {
                    {
                        "diameter",
                        ToolSchema.Number("Optional counterbore diameter in millimeters. Omit to use the SolidWorks standard-table value.", 0)
                    },
                    {
                        "depth",
                        ToolSchema.Number("Optional counterbore depth in millimeters. Omit to use the SolidWorks standard-table value.", 0)
                    },
                    {
                        "headClearance",
                        ToolSchema.Number("Optional head clearance in millimeters.", 0)
                    },
                    {
                        "underHeadCountersinkDiameter",
                        ToolSchema.Number("Optional underhead countersink diameter in millimeters.", 0)
                    },
                    {
                        "underHeadCountersinkAngle",
                        ToolSchema.Number("Optional underhead countersink angle in degrees.", 0)
                    }
                },
                Array.Empty<string>());
            schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// Countersink sub-object with every field optional. The near and far sides each take their
        /// own diameter and angle, and headClearanceType accepts only increased_countersink or
        /// add_to_counterbore.
        /// </summary>
        public static Dictionary<string, object> HoleWizardCountersink(string description)
        {
            Dictionary<string, object> schema = ToolSchema.Object(
                new Dictionary<string, object>
                {
                    {
                        "nearDiameter",
                        ToolSchema.Number("Optional near-side countersink diameter in millimeters.", 0)
                    },
                    {
                        "nearAngle",
                        ToolSchema.Number("Optional near-side countersink angle in degrees.", 0)
                    },
                    {
                        "farDiameter",
                        ToolSchema.Number("Optional far-side countersink diameter in millimeters.", 0)
                    },
                    {
                        "farAngle",
                        ToolSchema.Number("Optional far-side countersink angle in degrees.", 0)
                    },
                    {
                        "headClearance",
                        ToolSchema.Number("Optional head clearance in millimeters.", 0)
                    },
                    {
                        "headClearanceType",
                        ToolSchema.StringEnum("Optional countersink head-clearance mode.", new[] { "increased_countersink", "add_to_counterbore" })
                    }
                },
                Array.Empty<string>());
            schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// Thread sub-object with all fields optional. Each of the three string fields is limited
        /// to its listed enum values, so any other spelling, such as through-all with a hyphen,
        /// falls outside the schema.
        /// </summary>
        public static Dictionary<string, object> HoleWizardThread(string description)
        {
            Dictionary<string, object> schema = ToolSchema.Object(
                new Dictionary<string, object>
                {
                    {
                        "depth",
                        ToolSchema.Number("Optional thread depth in millimeters. Omit to use the SolidWorks calculated or standard value.", 0)
                    },
                    {
                        "cosmeticThread",
                        ToolSchema.StringEnum("Optional cosmetic thread display mode.", new[] { "none", "with_callout", "without_callout" })
                    },
                    {
                        "endCondition",
                        ToolSchema.StringEnum("Optional thread end condition. Defaults to SolidWorks standard behavior.", new[] { "blind", "through_all", "through_next" })
                    },
                    {
                        "tapType",
                        ToolSchema.StringEnum("Optional helicoil tap type.", new[] { "plug", "bottom" })
                    }
                },
                Array.Empty<string>());
            schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// Five independent optional booleans. The first two concern bodies in a multibody part and
        /// the last three concern assembly components, and each is described as false when omitted.
        /// </summary>
        public static Dictionary<string, object> HoleWizardFeatureScope(string description)
        {
            Dictionary<string, object> schema = ToolSchema.Object(
                new Dictionary<string, object>
                {
                    {
                        "featureScope",
                        ToolSchema.Boolean("Optional. True affects only selected bodies in a multibody part. Defaults to false.")
                    },
                    {
                        "autoSelect",
                        ToolSchema.Boolean("Optional. True auto-selects affected bodies. Defaults to false.")
                    },
                    {
                        "assemblyFeatureScope",
                        ToolSchema.Boolean("Optional. True affects only selected assembly components. Defaults to false.")
                    },
                    {
                        "autoSelectComponents",
                        ToolSchema.Boolean("Optional. True auto-selects affected assembly components. Defaults to false.")
                    },
                    {
                        "propagateFeatureToParts",
                        ToolSchema.Boolean("Optional. True propagates assembly holes to affected component parts. Defaults to false.")
                    }
                },
                Array.Empty<string>());
            schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// Ray-based location object. Direction reuses the sketch point schema as a vector rather
        /// than a position, and radius bounds the ray selection in millimeters. When these are
        /// omitted, the text gives the values as 0,0,-1 and 1 mm.
        /// </summary>
        public static Dictionary<string, object> HoleWizardRayLocation(string description)
        {
            // Only origin is required. A direction of 0,0,-1 points down the model Z axis from
            // that origin.
            Dictionary<string, object> schema = ToolSchema.Object(
                new Dictionary<string, object>
                {
                    {
                        "origin",
                        SketchToolSchemas.Point("Ray start point in model coordinates, in millimeters.")
                    },
                    {
                        "direction",
                        SketchToolSchemas.Point("Optional ray direction vector. Defaults to 0,0,-1.")
                    },
                    {
                        "radius",
                        ToolSchema.Number("Optional ray selection radius in millimeters. Defaults to 1.", 0)
                    }
                },
                new[] { "origin" });
            schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// Thin-wall settings for an extrusion, with only thickness required. Per its description,
        /// sending this object is what turns on a thin feature, so enabled lets a caller send it
        /// while still keeping the extrusion solid.
        /// </summary>
        public static Dictionary<string, object> ThinFeature(string description)
        {
            // thickness2 matters only for two_sides. Thickness 2 with no thickness2 gives 2 mm on
            // both sides, because thickness2 is described as defaulting to thickness.
            Dictionary<string, object> schema = ToolSchema.Object(
                new Dictionary<string, object>
                {
                    {
                        "enabled",
                        ToolSchema.Boolean("Optional. Set false to keep the extrusion solid even when this object is present. Defaults to true.")
                    },
                    {
                        "thickness",
                        ToolSchema.Number("Thin wall thickness in millimeters.", 0)
                    },
                    {
                        "thickness2",
                        ToolSchema.Number("Optional second-side thickness in millimeters when side is two_sides. Defaults to thickness.", 0)
                    },
                    {
                        "side",
                        ToolSchema.StringEnum("Optional thin wall side. Defaults to mid_plane.", new[]
                        {
                            "one_side",
                            "reverse",
                            "mid_plane",
                            "two_sides"
                        })
                    },
                    {
                        "capEnds",
                        ToolSchema.Boolean("Optional. True caps closed thin features. Defaults to false.")
                    }
                },
                new[] { "thickness" });
            schema["description"] = description;
            return schema;
        }
    }

    /// <summary>
    /// Agent tool that fillets named edges or faces at one constant radius through the SolidWorks
    /// controller.
    /// </summary>
    internal sealed class FilletFeatureTool : SolidWorksTool
    {
        /// <summary>
        /// Fixed tool identifier. Changing it changes the name this tool is exposed under.
        /// </summary>
        public override string Name
        {
            get { return "fillet_feature"; }
        }

        public override string Description
        {
            get { return "Create a constant-radius SolidWorks fillet on named edges or faces. Distances are in millimeters."; }
        }

        /// <summary>
        /// Built anew on every read. Only selectionNames and radius are required. selectionType
        /// auto is described as trying edge, then face, then vertex, so scan face selectors such as
        /// face:SolidBody:1 should be sent with face.
        /// </summary>
        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(
                    new Dictionary<string, object>
                    {
                        {
                            "selectionNames",
                            FeatureToolSchemas.SelectionNames("Named SolidWorks edges or faces to fillet, such as Edge<1>@Boss-Extrude1, Face<2>@Boss-Extrude1, or face:SolidBody:1 from scan_current_model.")
                        },
                        {
                            "radius",
                            ToolSchema.Number("Fillet radius in millimeters.", 0)
                        },
                        {
                            "selectionType",
                            ToolSchema.StringEnum("Optional selection type. Defaults to auto, which tries edge, face, then vertex; set face when using scan face selectors.", new[]
                            {
                                "edge",
                                "face",
                                "vertex",
                                "auto"
                            })
                        },
                        {
                            "tangentPropagation",
                            ToolSchema.Boolean("Optional. True extends the fillet along tangent-connected edges. Defaults to true.")
                        },
                        {
                            "keepFeatures",
                            ToolSchema.Boolean("Optional. True asks SolidWorks to keep affected features where possible. Defaults to true.")
                        },
                        {
                            "featureName",
                            ToolSchema.String("Optional feature name assigned after creation.")
                        }
                    },
                    new[] { "selectionNames", "radius" });
            }
        }

        /// <summary>
        /// The controller goes to the base class, which exposes it as the Controller property that
        /// Execute calls.
        /// </summary>
        public FilletFeatureTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        /// <summary>
        /// The arguments are read before the controller call is made. If FeatureToolParameterReader
        /// throws on a missing or malformed argument, FilletFeature is never reached. The
        /// controller's reply is wrapped so the agent keeps going.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.FilletFeature(FeatureToolParameterReader.ReadFilletFeature(parameters)));
        }
    }

    /// <summary>
    /// Agent tool that places a Hole Wizard hole or slot on the planar face or reference plane
    /// already selected in SolidWorks.
    /// </summary>
    internal sealed class HoleWizardFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "hole_wizard_feature"; }
        }

        public override string Description
        {
            // The text makes the model select a plane or planar face before calling, because the
            // hole is placed on the existing SolidWorks selection and no placement argument exists
            // in the schema.
            get { return "Create a SolidWorks Hole Wizard hole or slot on the current SolidWorks selection. Always first call select_reference_plane or manually select a planar face/reference plane, then call this tool. Only type and size are required; distances are in millimeters and angles are in degrees."; }
        }

        /// <summary>
        /// Only type and size are required. standardIndex overrides standard, and fastenerTypeIndex
        /// overrides fastenerType. Standard auto is described as choosing ANSI inch for inch-like
        /// sizes such as 1/4 and ANSI metric for sizes such as M6. Slot types need slotLength and
        /// blind needs depth, but the required list cannot express those conditions, so they rest
        /// on whatever reads the arguments.
        /// </summary>
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // rawValues bypasses unit conversion and takes meters and radians, so a 5 mm depth
                // there is 0.005 and 90 degrees is about 1.5708. The four nested objects from
                // FeatureToolSchemas have every field optional, so an empty counterbore or thread
                // object is valid against the schema.
                return ToolSchema.Object(
                    new Dictionary<string, object>
                    {
                        {
                            "type",
                            ToolSchema.StringEnum("Hole Wizard type. clearance is a screw-clearance hole; simple is a drilled hole; tap creates straight tapped holes; pipe_tap creates pipe/tapered tap holes. Slot types require slotLength.", new[]
                            {
                                "simple",
                                "clearance",
                                "counterbore",
                                "countersink",
                                "tap",
                                "pipe_tap",
                                "straight_slot",
                                "counterbore_slot",
                                "countersink_slot"
                            })
                        },
                        {
                            "size",
                            ToolSchema.String("SolidWorks Hole Wizard size string, such as M6, M8x1.25, #10, 1/4, or #97. Must be valid for the selected standard and fastener type.")
                        },
                        {
                            "standard",
                            ToolSchema.StringEnum("Optional Hole Wizard standard. Defaults to auto: ANSI inch for inch-like sizes, otherwise ANSI metric.", new[]
                            {
                                "auto",
                                "ansi_metric",
                                "ansi_inch",
                                "iso",
                                "din",
                                "jis",
                                "gb",
                                "bsi",
                                "ks",
                                "is",
                                "as",
                                "dme",
                                "hasco_metric",
                                "helicoil_metric",
                                "helicoil_inch",
                                "pem_metric",
                                "pem_inch"
                            })
                        },
                        {
                            "standardIndex",
                            ToolSchema.Integer("Optional raw swWzdHoleStandards_e value. Overrides standard for uncommon standards.", 0, null)
                        },
                        {
                            "fastenerType",
                            ToolSchema.String("Optional fastener type alias such as auto, drill_sizes, screw_clearances, tapped_hole, bottoming_tapped_hole, pipe_tap, socket_cap_screw, or flat_head. Full swWzdHoleStandardFastenerTypes_e names are also accepted.")
                        },
                        {
                            "fastenerTypeIndex",
                            ToolSchema.Integer("Optional raw swWzdHoleStandardFastenerTypes_e value. Overrides fastenerType.", 0, null)
                        },
                        {
                            "endCondition",
                            ToolSchema.StringEnum("Optional hole end condition. Defaults to through_all. blind requires depth; up_to_selection and offset_from_surface usually require endReferenceName.", new[]
                            {
                                "through_all",
                                "blind",
                                "up_to_next",
                                "up_to_selection",
                                "offset_from_surface"
                            })
                        },
                        {
                            "depth",
                            ToolSchema.Number("Optional blind hole depth in millimeters. Required when endCondition is blind.", 0)
                        },
                        {
                            "diameter",
                            ToolSchema.Number("Optional hole diameter override in millimeters. Omit to use the SolidWorks standard-table value for size.", 0)
                        },
                        {
                            "slotLength",
                            ToolSchema.Number("Required for straight_slot, counterbore_slot, and countersink_slot; slot length in millimeters.", 0)
                        },
                        {
                            "fit",
                            ToolSchema.StringEnum("Optional clearance fit for screw-clearance holes or slots. Defaults to SolidWorks standard behavior.", new[]
                            {
                                "default",
                                "close",
                                "normal",
                                "loose"
                            })
                        },
                        {
                            "drillAngle",
                            ToolSchema.Number("Optional drill angle at bottom in degrees. Omit to use the SolidWorks default, commonly 118 degrees.", 0)
                        },
                        {
                            "reverse",
                            ToolSchema.Boolean("Optional. True reverses the hole direction. Defaults to false.")
                        },
                        {
                            "endReferenceName",
                            ToolSchema.String("Optional face, surface, plane, body feature, or vertex name used for up_to_selection or offset_from_surface end conditions. Uses selection mark 1.")
                        },
                        {
                            "offsetDistance",
                            ToolSchema.Number("Optional offset distance in millimeters for offset_from_surface.", 0)
                        },
                        {
                            "counterbore",
                            FeatureToolSchemas.HoleWizardCounterbore("Optional counterbore-specific dimensions. Omit fields to use standard-table values.")
                        },
                        {
                            "countersink",
                            FeatureToolSchemas.HoleWizardCountersink("Optional countersink-specific dimensions. Omit fields to use standard-table values.")
                        },
                        {
                            "thread",
                            FeatureToolSchemas.HoleWizardThread("Optional tap or pipe-tap thread settings.")
                        },
                        {
                            "threadClass",
                            ToolSchema.String("Optional ANSI inch thread class, such as 1B, 2B, or 3B.")
                        },
                        {
                            "featureScope",
                            FeatureToolSchemas.HoleWizardFeatureScope("Optional multibody or assembly feature-scope settings.")
                        },
                        {
                            "rawValues",
                            ToolSchema.Array("Optional advanced override for SolidWorks HoleWizard5 Value1 through Value12. Values are passed as-is except dimensions/angles should already be in SolidWorks units: meters and radians. Omitted trailing values become -1.", ToolSchema.Number("Raw HoleWizard5 ValueN.", null))
                        },
                        {
                            "featureName",
                            ToolSchema.String("Optional feature name assigned after creation.")
                        }
                    },
                    new[] { "type", "size" });
            }
        }

        /// <summary>
        /// Passes the controller to the base class for use by Execute.
        /// </summary>
        public HoleWizardFeatureTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        /// <summary>
        /// Reads the arguments into typed Hole Wizard parameters and only then calls the
        /// controller. An exception from the reader stops the call before SolidWorks is asked to do
        /// anything.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.HoleWizardFeature(FeatureToolParameterReader.ReadHoleWizardFeature(parameters)));
        }
    }
}
