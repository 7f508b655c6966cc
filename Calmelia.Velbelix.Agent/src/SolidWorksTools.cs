/*
 * Exposes an involute spur gear tool and computes the tooth outline the gear is built from. The
 * tool reads its arguments into typed parameters and passes them to the controller.
 * InvoluteSpurGearGeometry.Build first validates those parameters. It then derives the pitch,
 * base, outside and root radii and the tooth thickness from module, teeth, pressure angle, profile
 * shift and backlash, and builds one profile per tooth. Each profile runs left flank root to tip,
 * tip arc, right flank tip to root, then a root arc to the next tooth's left flank, so the
 * profiles chain into one closed outline around the center. The result also carries summary
 * dimensions and sketch entity counts, which FormatSummary renders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class InvoluteSpurGearFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "involute_spur_gear_feature"; }
        }

        public override string Description
        {
            get { return "Create a manufacturable involute spur gear as a SolidWorks boss feature. Generates true involute flank curves from module, teeth, pressure angle, backlash, and profile shift; only teeth and metric module are required."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // The 6 and 400 given for teeth equal MinimumTeeth and MaximumTeeth in
                // InvoluteSpurGearGeometry.Validate. The faceWidth and pressureAngle defaults
                // quoted here equal its public default constants, so both places must change
                // together.
                return ToolSchema.Object(
                    new Dictionary<string, object>
                    {
                        {
                            "teeth",
                            ToolSchema.Integer("Number of gear teeth. Practical range: 6 to 400.", 6, 400)
                        },
                        {
                            "module",
                            ToolSchema.Number("Metric gear module in millimeters. Pitch diameter is teeth * module.", 0)
                        },
                        {
                            "faceWidth",
                            ToolSchema.Number("Optional gear thickness in millimeters. Defaults to 10.", 0)
                        },
                        {
                            "pressureAngle",
                            ToolSchema.Number("Optional pressure angle in degrees. Defaults to 20; common values are 14.5, 20, and 25.", 0)
                        },
                        {
                            "boreDiameter",
                            ToolSchema.Number("Optional center bore diameter in millimeters. Omit for a solid gear blank.", 0)
                        },
                        {
                            "center",
                            SketchToolSchemas.Point("Optional gear center in sketch coordinates, in millimeters. Defaults to the sketch origin.")
                        },
                        {
                            "rotation",
                            ToolSchema.Number("Optional tooth-center rotation in degrees. Defaults to 0.", null)
                        },
                        {
                            "backlash",
                            ToolSchema.Number("Optional backlash allowance subtracted from tooth thickness at the pitch circle, in millimeters. Defaults to 0.", 0)
                        },
                        {
                            "profileShift",
                            ToolSchema.Number("Optional profile shift coefficient x. Defaults to 0; positive values thicken teeth and increase outside diameter.", null)
                        },
                        {
                            "targetName",
                            ToolSchema.String("Optional sketch target. Use front, top, right, an exact reference plane name, or a planar face selection name. Defaults to front.")
                        },
                        {
                            "featureName",
                            ToolSchema.String("Optional feature name assigned after creation.")
                        }
                    },
                    new[] { "teeth", "module" });
            }
        }

        public InvoluteSpurGearFeatureTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        /// <summary>
        /// The arguments are read before the controller call, so a reader exception means no
        /// SolidWorks work is started.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.InvoluteSpurGearFeature(FeatureToolParameterReader.ReadInvoluteSpurGearFeature(parameters)));
        }
    }

    /// <summary>
    /// One tooth's outline as four connected pieces. The constructor creates all four so that Build
    /// can fill the flank point lists and arc ends without null checks. The private setters keep
    /// those instances fixed while their contents change.
    /// </summary>
    internal sealed class InvoluteSpurGearToothProfile
    {
        public InvoluteSpurGearToothProfile()
        {
            LeftFlank = new InvoluteSpurGearCurve();
            RightFlank = new InvoluteSpurGearCurve();
            TipArc = new InvoluteSpurGearArc();
            RootArc = new InvoluteSpurGearArc();
        }

        public InvoluteSpurGearCurve LeftFlank { get; private set; }

        public InvoluteSpurGearCurve RightFlank { get; private set; }

        public InvoluteSpurGearArc TipArc { get; private set; }

        public InvoluteSpurGearArc RootArc { get; private set; }
    }

    /// <summary>
    /// Ordered sample points for one flank. Each flank is counted as one spline in
    /// SketchSplineCount.
    /// </summary>
    internal sealed class InvoluteSpurGearCurve
    {
        public InvoluteSpurGearCurve()
        {
            Points = new List<SolidWorksSketchPoint>();
        }

        public List<SolidWorksSketchPoint> Points { get; private set; }
    }

    /// <summary>
    /// Arc given only by its endpoints and radius. Both endpoints lie on one circle about the gear
    /// center passed to Build, and that center is not stored here.
    /// </summary>
    internal sealed class InvoluteSpurGearArc
    {
        public SolidWorksSketchPoint Start { get; set; }

        public SolidWorksSketchPoint End { get; set; }

        public double RadiusMillimeters { get; set; }
    }

    /// <summary>
    /// Build's output: per-tooth profiles, derived dimensions in millimeters, and how many sketch
    /// entities of each kind the profiles need.
    /// </summary>
    internal sealed class InvoluteSpurGearGeometryResult
    {
        public InvoluteSpurGearGeometryResult()
        {
            ToothProfiles = new List<InvoluteSpurGearToothProfile>();
        }

        public List<InvoluteSpurGearToothProfile> ToothProfiles { get; private set; }

        public double PitchDiameterMillimeters { get; set; }

        public double BaseDiameterMillimeters { get; set; }

        public double OutsideDiameterMillimeters { get; set; }

        public double RootDiameterMillimeters { get; set; }

        public double AddendumMillimeters { get; set; }

        public double DedendumMillimeters { get; set; }

        public double ToothThicknessAtPitchMillimeters { get; set; }

        public double CircularPitchMillimeters { get; set; }

        public int SketchSplineCount { get; set; }

        public int SketchArcCount { get; set; }

        public int SketchLineCount { get; set; }
    }

    internal static class InvoluteSpurGearGeometry
    {
        public const double DefaultFaceWidthMillimeters = 10.0;

        public const double DefaultPressureAngleDegrees = 20.0;

        private const int MinimumTeeth = 6;

        private const int MaximumTeeth = 400;

        /// <summary>
        /// Each flank gets FlankSamples + 1 points, 19 with this value. The points are spaced
        /// evenly in radius from root to tip rather than evenly along the curve.
        /// </summary>
        private const int FlankSamples = 18;

        private const double StandardAddendumCoefficient = 1.0;

        private const double StandardClearanceCoefficient = 0.25;

        /// <summary>
        /// Worked case with 20 teeth, module 2, 20 degrees, and no shift or backlash. Pitch radius
        /// is 20, base radius is 20 × cos 20° ≈ 18.794, outside radius is 22, root radius is 17.5,
        /// pitch angle is 18°, circular pitch ≈ 6.283, and tooth thickness ≈ 3.142. That makes the
        /// half tooth angle 3.142 / 40 ≈ 0.0785 rad. Here the root circle lies inside the base
        /// circle.
        /// </summary>
        public static InvoluteSpurGearGeometryResult Build(SolidWorksInvoluteSpurGearFeatureParameters parameters)
        {
            Validate(parameters);

            var result = new InvoluteSpurGearGeometryResult();
            double pitchDiameter = parameters.ModuleMillimeters * parameters.Teeth;
            double pitchRadius = pitchDiameter / 2.0;
            double pressureAngle = DegreesToRadians(parameters.PressureAngleDegrees);
            double baseRadius = pitchRadius * Math.Cos(pressureAngle);
            // Addendum is module × (1 + x) and dedendum is module × (1.25 − x), where x is the
            // profile shift. Shift therefore moves the tip and root circles outward together while
            // whole depth stays 2.25 × module.
            double addendum = parameters.ModuleMillimeters * (StandardAddendumCoefficient + parameters.ProfileShiftCoefficient);
            double dedendum = parameters.ModuleMillimeters * (StandardAddendumCoefficient + StandardClearanceCoefficient - parameters.ProfileShiftCoefficient);
            double outsideRadius = pitchRadius + addendum;
            double rootRadius = pitchRadius - dedendum;
            double pitchAngle = 2.0 * Math.PI / parameters.Teeth;
            double circularPitch = Math.PI * parameters.ModuleMillimeters;
            // Half the circular pitch, widened by 2·x·m·tan α for profile shift and narrowed by
            // backlash. With x 0.5, module 2 and 20°, this is 3.142 + 0.728 = 3.870 mm before
            // backlash is subtracted.
            double toothThickness = circularPitch / 2.0 + 2.0 * parameters.ProfileShiftCoefficient * parameters.ModuleMillimeters * Math.Tan(pressureAngle) - parameters.BacklashMillimeters;
            double halfToothAngleAtPitch = toothThickness / (2.0 * pitchRadius);
            // inv α at the pitch circle. FlankAngle adds or subtracts it so that each flank
            // crosses the pitch circle exactly at ± halfToothAngleAtPitch.
            double pitchInvolute = Involute(pressureAngle);
            double centerRotation = DegreesToRadians(parameters.RotationDegrees);

            // Checked after the values are derived but before any profile is built, so excessive
            // backlash fails without partial output.
            if (toothThickness <= 0.0)
            {
                throw new ArgumentException("backlash is too large for the selected tooth count, module, and profile shift.");
            }

            if (rootRadius <= 0.0 || rootRadius >= outsideRadius)
            {
                throw new ArgumentException("module, teeth, and profileShift produce an invalid root or outside diameter.");
            }

            // Tooth centers are pitchAngle apart, starting at the rotation. For the last tooth
            // nextCenterAngle is rotation + 2π, which brings its root arc back onto the first
            // tooth's starting point.
            for (int index = 0; index < parameters.Teeth; index++)
            {
                double centerAngle = centerRotation + index * pitchAngle;
                double nextCenterAngle = centerRotation + (index + 1) * pitchAngle;
                result.ToothProfiles.Add(BuildToothProfile(
                    parameters.Center,
                    centerAngle,
                    nextCenterAngle,
                    halfToothAngleAtPitch,
                    pitchInvolute,
                    rootRadius,
                    baseRadius,
                    outsideRadius));
            }

            result.PitchDiameterMillimeters = pitchDiameter;
            result.BaseDiameterMillimeters = baseRadius * 2.0;
            result.OutsideDiameterMillimeters = outsideRadius * 2.0;
            result.RootDiameterMillimeters = rootRadius * 2.0;
            result.AddendumMillimeters = addendum;
            result.DedendumMillimeters = dedendum;
            result.ToothThicknessAtPitchMillimeters = toothThickness;
            result.CircularPitchMillimeters = circularPitch;
            // Two splines (the flanks) and two arcs (tip and root) per tooth and no lines, so 20
            // teeth give 40 splines and 40 arcs.
            result.SketchSplineCount = parameters.Teeth * 2;
            result.SketchArcCount = parameters.Teeth * 2;
            result.SketchLineCount = 0;
            return result;
        }

        /// <summary>
        /// Invariant culture keeps a dot decimal separator, and 0.### drops trailing zeros, so 40
        /// prints as 40 and 3.14159 as 3.142.
        /// </summary>
        public static string FormatSummary(InvoluteSpurGearGeometryResult geometry)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "pitchDiameter={0:0.###} mm; outsideDiameter={1:0.###} mm; rootDiameter={2:0.###} mm; baseDiameter={3:0.###} mm; circularPitch={4:0.###} mm; toothThickness={5:0.###} mm",
                geometry.PitchDiameterMillimeters,
                geometry.OutsideDiameterMillimeters,
                geometry.RootDiameterMillimeters,
                geometry.BaseDiameterMillimeters,
                geometry.CircularPitchMillimeters,
                geometry.ToothThicknessAtPitchMillimeters);
        }

        private static InvoluteSpurGearToothProfile BuildToothProfile(
            SolidWorksSketchPoint center,
            double centerAngle,
            double nextCenterAngle,
            double halfToothAngleAtPitch,
            double pitchInvolute,
            double rootRadius,
            double baseRadius,
            double outsideRadius)
        {
            var profile = new InvoluteSpurGearToothProfile();
            // The left flank uses side −1 with ascending radius, root to tip. The right flank uses
            // side +1 with descending radius, so walking left flank, tip arc, right flank and root
            // arc gives one continuous path.
            AddFlankPoints(
                profile.LeftFlank.Points,
                center,
                centerAngle,
                halfToothAngleAtPitch,
                pitchInvolute,
                rootRadius,
                baseRadius,
                outsideRadius,
                -1,
                false);
            AddFlankPoints(
                profile.RightFlank.Points,
                center,
                centerAngle,
                halfToothAngleAtPitch,
                pitchInvolute,
                rootRadius,
                baseRadius,
                outsideRadius,
                1,
                true);

            // The tip arc joins the left flank's last point and the right flank's first point.
            // Both are sampled at exactly outsideRadius because the interpolation amount is 1
            // there.
            profile.TipArc.Start = LastPoint(profile.LeftFlank.Points);
            profile.TipArc.End = FirstPoint(profile.RightFlank.Points);
            profile.TipArc.RadiusMillimeters = outsideRadius;

            profile.RootArc.Start = LastPoint(profile.RightFlank.Points);
            // The end point recomputes the next tooth's first left-flank point, side −1 at
            // rootRadius, with the same formula, so consecutive profiles meet at the same
            // coordinates.
            profile.RootArc.End = PolarPoint(center, rootRadius, FlankAngle(nextCenterAngle, halfToothAngleAtPitch, pitchInvolute, rootRadius, baseRadius, -1));
            profile.RootArc.RadiusMillimeters = rootRadius;
            return profile;
        }

        private static void AddFlankPoints(
            IList<SolidWorksSketchPoint> points,
            SolidWorksSketchPoint center,
            double centerAngle,
            double halfToothAngleAtPitch,
            double pitchInvolute,
            double rootRadius,
            double baseRadius,
            double outsideRadius,
            int side,
            bool descending)
        {
            for (int sample = 0; sample <= FlankSamples; sample++)
            {
                // When descending, samples run from FlankSamples down to 0, which reverses the
                // order of the radii without changing which radii are used.
                int parameterSample = descending ? FlankSamples - sample : sample;
                double amount = parameterSample / (double)FlankSamples;
                double radius = Lerp(rootRadius, outsideRadius, amount);
                double angle = FlankAngle(centerAngle, halfToothAngleAtPitch, pitchInvolute, radius, baseRadius, side);
                points.Add(PolarPoint(center, radius, angle));
            }
        }

        /// <summary>
        /// Offsets the point from the tooth center by the half tooth angle plus inv α at the pitch
        /// circle, minus the involute at this radius. At the pitch radius the two involutes cancel,
        /// giving ± halfToothAngleAtPitch, and toward the tip the flanks close in. In the 20-tooth
        /// case the left flank sits 0.0785 rad before center at the pitch circle and about 0.032
        /// rad before it at the tip.
        /// </summary>
        private static double FlankAngle(
            double centerAngle,
            double halfToothAngleAtPitch,
            double pitchInvolute,
            double radius,
            double baseRadius,
            int side)
        {
            double involuteAngle = InvoluteAngleAtRadius(radius, baseRadius);
            if (side < 0)
            {
                return centerAngle - halfToothAngleAtPitch - pitchInvolute + involuteAngle;
            }

            return centerAngle + halfToothAngleAtPitch + pitchInvolute - involuteAngle;
        }

        private static double InvoluteAngleAtRadius(double radius, double baseRadius)
        {
            // No involute exists below the base circle, so 0 is returned there. The flank then
            // becomes a radial line from the root up to the base circle, as in the 20-tooth case
            // with root radius 17.5 and base radius 18.794.
            if (radius <= baseRadius)
            {
                return 0.0;
            }

            return Involute(Math.Acos(baseRadius / radius));
        }

        private static double Involute(double angle)
        {
            return Math.Tan(angle) - angle;
        }

        /// <summary>
        /// Every point keeps the center's Z, so the whole outline stays in the center's plane.
        /// </summary>
        private static SolidWorksSketchPoint PolarPoint(SolidWorksSketchPoint center, double radius, double angle)
        {
            return new SolidWorksSketchPoint(
                center.X + radius * Math.Cos(angle),
                center.Y + radius * Math.Sin(angle),
                center.Z);
        }

        /// <summary>
        /// Flank lists always hold FlankSamples + 1 points when these are called, so both indexes
        /// stay in range.
        /// </summary>
        private static SolidWorksSketchPoint FirstPoint(IList<SolidWorksSketchPoint> points)
        {
            return points[0];
        }

        private static SolidWorksSketchPoint LastPoint(IList<SolidWorksSketchPoint> points)
        {
            return points[points.Count - 1];
        }

        private static double Lerp(double start, double end, double amount)
        {
            return start + (end - start) * amount;
        }

        private static double DegreesToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        /// <summary>
        /// Runs before any derived value is computed, so a null parameters object fails here
        /// instead of at the first member access in Build.
        /// </summary>
        private static void Validate(SolidWorksInvoluteSpurGearFeatureParameters parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            if (parameters.Teeth < MinimumTeeth || parameters.Teeth > MaximumTeeth)
            {
                throw new ArgumentException("teeth must be between 6 and 400.");
            }

            RequirePositive(parameters.ModuleMillimeters, "module");
            RequirePositive(parameters.FaceWidthMillimeters, "faceWidth");

            // Pressure angle bounds are inclusive, so 10 and 35 pass. The profile shift check
            // below uses exclusive bounds, so ±0.9 itself fails.
            if (parameters.PressureAngleDegrees < 10.0 || parameters.PressureAngleDegrees > 35.0)
            {
                throw new ArgumentException("pressureAngle must be between 10 and 35 degrees.");
            }

            if (parameters.ProfileShiftCoefficient <= -0.9 || parameters.ProfileShiftCoefficient >= 0.9)
            {
                throw new ArgumentException("profileShift must be greater than -0.9 and less than 0.9.");
            }

            if (parameters.Center == null)
            {
                throw new ArgumentException("center is required.");
            }

            if (parameters.BacklashMillimeters < 0.0)
            {
                throw new ArgumentException("backlash must be greater than or equal to 0.");
            }

            // Equals twice the rootRadius that Build derives. With 20 teeth and module 2, this is
            // 40 − 2 × 2 × 1.25 = 35 mm.
            double rootDiameter = parameters.ModuleMillimeters * parameters.Teeth - 2.0 * parameters.ModuleMillimeters * (StandardAddendumCoefficient + StandardClearanceCoefficient - parameters.ProfileShiftCoefficient);
            if (rootDiameter <= 0.0)
            {
                throw new ArgumentException("module, teeth, and profileShift produce a non-positive root diameter.");
            }

            // The bore is checked only when one was supplied, and it must fit inside the root
            // circle, so a 35 mm or larger bore fails in that case. Build itself draws no bore.
            if (parameters.HasBoreDiameter)
            {
                if (parameters.BoreDiameterMillimeters <= 0.0)
                {
                    throw new ArgumentException("boreDiameter must be greater than 0 when provided.");
                }

                if (parameters.BoreDiameterMillimeters >= rootDiameter)
                {
                    throw new ArgumentException("boreDiameter must be smaller than the root diameter.");
                }
            }
        }

        private static void RequirePositive(double value, string name)
        {
            if (value <= 0.0)
            {
                throw new ArgumentException(name + " must be greater than 0.");
            }
        }
    }
}
