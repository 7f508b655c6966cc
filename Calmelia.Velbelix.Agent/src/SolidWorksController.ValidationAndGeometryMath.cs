/*
 * Checks request parameter objects for sketch entities, sketch patterns and solid features, and
 * provides the unit-conversion and 2D/3D vector helpers used by the geometry code. A null
 * parameter object raises ArgumentNullException, and any other broken rule raises
 * ArgumentException whose message names the field. Each validator runs its checks in a fixed
 * order, so the first rule that fails decides which message the caller sees. The validators share
 * a few rule helpers: RequireText, RequirePositive, RequireAngle, ValidatePoint and the two array
 * checks, which build indexed names such as points[2] with the invariant culture. The rounded
 * polygon check uses the signed-area and cross-product helpers to confirm the vertex loop is
 * strictly convex before passing it to the corner builder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal sealed partial class SolidWorksController : ISolidWorksController
    {
        private static void ValidateSketchRectangleParameters(SolidWorksSketchRectangleParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidatePoint(parameters.Corner1, "corner1");
            ValidatePoint(parameters.Corner2, "corner2");
            // For a centered rectangle, only Corner2's X and Y are checked, as width and height.
            // Taking the absolute value accepts a corner in any quadrant but rejects a zero on
            // either axis. For example, (-5, 3) passes and (0, 3) fails as width.
            if (parameters.Centered)
            {
                RequirePositive(Math.Abs(parameters.Corner2.X), "width");
                RequirePositive(Math.Abs(parameters.Corner2.Y), "height");
            }
        }
        private static void ValidateSketchPolygonParameters(SolidWorksSketchPolygonParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidatePoint(parameters.Center, "center");
            // Both bounds are inclusive, so a triangle (3) and a 100-sided polygon are accepted,
            // while 2 or 101 sides are rejected.
            if (parameters.Sides < 3 || parameters.Sides > 100) { throw new ArgumentException("sides must be between 3 and 100."); }
            RequirePositive(parameters.RadiusMillimeters, "radius");
        }
        private static void ValidateSketchSplineParameters(SolidWorksSketchSplineParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            // A spline needs at least two points. A null list is reported with the same message as
            // a short list, and the check runs before the loop so the loop never sees a null list.
            if (parameters.Points == null || parameters.Points.Count < 2) { throw new ArgumentException("points must contain at least two points."); }
            // The index is written with the invariant culture so the field name in the message,
            // such as points[1], is the same on any machine locale.
            for (var i = 0; i < parameters.Points.Count; i++) { ValidatePoint(parameters.Points[i], "points[" + i.ToString(CultureInfo.InvariantCulture) + "]"); }
        }
        private static void Validate3DSplinePathParameters(SolidWorks3DSplinePathParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            // Uses the same two-point minimum and per-point null check as the planar spline. Z
            // values are not restricted here.
            if (parameters.Points == null || parameters.Points.Count < 2) { throw new ArgumentException("points must contain at least two points."); }
            for (var i = 0; i < parameters.Points.Count; i++) { ValidatePoint(parameters.Points[i], "points[" + i.ToString(CultureInfo.InvariantCulture) + "]"); }
        }
        private static void ValidateSketchEllipseParameters(SolidWorksSketchEllipseParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidatePoint(parameters.Center, "center");
            RequirePositive(parameters.MajorAxisLengthMillimeters, "majorAxis.length");
            RequirePositive(parameters.MinorAxisLengthMillimeters, "minorAxis");
        }
        private static void ValidateSketchTextParameters(SolidWorksSketchTextParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            RequireText(parameters.Text, "text");
            ValidatePoint(parameters.Position, "position");
            // Height is only checked when HasHeight is set, so an absent height is never compared
            // against zero.
            if (parameters.HasHeight) { RequirePositive(parameters.HeightMillimeters, "height"); }
            // Both limits are inclusive percentages. For example, 6 and 1667 pass, while 5 or 1668
            // are rejected.
            if (parameters.WidthFactorPercent < 6 || parameters.WidthFactorPercent > 1667) { throw new ArgumentException("widthFactor must be between 6 and 1667."); }
            if (parameters.CharacterSpacingPercent < 1 || parameters.CharacterSpacingPercent > 10000) { throw new ArgumentException("characterSpacing must be between 1 and 10000."); }
            // With fully justified alignment, only the neutral spacing value of exactly 100 is
            // accepted. Any other value, even one inside the 1 to 10000 range, is rejected.
            if (parameters.Alignment == SolidWorksSketchTextAlignment.FullyJustified && parameters.CharacterSpacingPercent != 100) { throw new ArgumentException("characterSpacing is not valid when alignment is fully_justified."); }
        }
        private static void ValidateSketchConstraintParameters(SolidWorksSketchConstraintParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            // Only Entity1 is required at this stage. Any further fields of the constraint are not
            // checked here.
            RequireText(parameters.Entity1, "entity1");
        }
        private static void ValidateSketchDimensionParameters(SolidWorksSketchDimensionParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            RequireText(parameters.Entity, "entity");
            ValidatePoint(parameters.Position, "position");
        }
        private static void ValidateSketchLinearPatternParameters(SolidWorksSketchLinearPatternParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            // Runs first, so an empty or blank entity list is reported before any problem with the
            // pattern directions.
            ValidateEntityArray(parameters.Entities, "entities");
            // Passes requireMultiple as true, so direction1 must have a count of at least 2.
            // Spacing and a non-zero vector are then checked as well, because the count is above
            // 1.
            ValidatePatternDirection(parameters.Direction1, "direction1", true);
            // The second direction is optional. When it is present, it must meet the same rules as
            // the first.
            if (parameters.Direction2 != null) { ValidatePatternDirection(parameters.Direction2, "direction2", true); }
        }
        private static void ValidateSketchCircularPatternParameters(SolidWorksSketchCircularPatternParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidateEntityArray(parameters.Entities, "entities");
            ValidatePoint(parameters.Center, "center");
            // Count must be at least 2. The angle may be positive or negative because only its
            // absolute value must be above zero. For example, -90 passes and 0 fails.
            if (parameters.Count < 2) { throw new ArgumentException("count must be at least 2."); }
            RequirePositive(Math.Abs(parameters.AngleDegrees), "angle");
        }
        private static void ValidateSketchMirrorParameters(SolidWorksSketchMirrorParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidateEntityArray(parameters.Entities, "entities");
            RequireText(parameters.MirrorLine, "mirrorLine");
        }
        private static void ValidateSketchOffsetParameters(SolidWorksSketchOffsetParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidateEntityArray(parameters.Entities, "entities");
            // The sign of the offset distance is allowed through, presumably for the offset side,
            // but a zero distance is rejected.
            RequirePositive(Math.Abs(parameters.DistanceMillimeters), "distance");
        }
        private static void ValidateExtrudeFeatureParameters(SolidWorksExtrudeFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            // A sketch name is only required when the target is a named sketch. Other targets skip
            // this check.
            if (parameters.Target == SolidWorksExtrudeTarget.SketchName)
            {
                RequireText(parameters.SketchName, "sketchName");
            }
            // RequiresExtrudeDepth decides, from the end condition, whether a depth is mandatory.
            // If it is, depth must be present and above 0. Otherwise, a supplied depth may be 0
            // but not negative.
            if (RequiresExtrudeDepth(parameters.EndCondition))
            {
                if (!parameters.HasDepth) { throw new ArgumentException("depth is required for blind and mid_plane extrudes."); }
                RequirePositive(parameters.DepthMillimeters, "depth");
            }
            else if (parameters.HasDepth && parameters.DepthMillimeters < 0)
            {
                throw new ArgumentException("depth cannot be negative.");
            }
            // Checked only when a draft is present. The magnitude must stay below 89, so -88.5
            // passes while 89 and -89 are rejected.
            if (parameters.HasDraft && Math.Abs(parameters.DraftAngleDegrees) >= 89) { throw new ArgumentException("draft must be greater than -89 and less than 89 degrees."); }
            // An up-to-surface extrude needs an end reference name. The only exception is a
            // current-selection target, where the reference is expected to be part of the existing
            // selection.
            if (parameters.EndCondition == SolidWorksExtrudeEndCondition.UpToSurface && parameters.Target != SolidWorksExtrudeTarget.CurrentSelection && string.IsNullOrWhiteSpace(parameters.EndReferenceName))
            {
                throw new ArgumentException("endReferenceName is required for up_to_surface unless target is current_selection and the reference is already selected.");
            }
            // A thin feature needs a positive first thickness. The second thickness is validated
            // only for the two-sides option and only when it was supplied.
            if (parameters.ThinFeature != null)
            {
                RequirePositive(parameters.ThinFeature.ThicknessMillimeters, "thinFeature.thickness");
                if (parameters.ThinFeature.Side == SolidWorksThinFeatureSide.TwoSides && parameters.ThinFeature.HasSecondThickness) { RequirePositive(parameters.ThinFeature.SecondThicknessMillimeters, "thinFeature.thickness2"); }
            }
        }
        private static void ValidateRevolveFeatureParameters(SolidWorksRevolveFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            if (parameters.Target == SolidWorksRevolveTarget.SketchName)
            {
                RequireText(parameters.SketchName, "sketchName");
            }
            // The first angle must lie in (0, 360].
            RequireAngle(parameters.AngleDegrees, "angle");
            // For two-direction revolves, GetRevolveSecondAngle supplies the second angle, which
            // must also lie in (0, 360]. The two angles together may not exceed a full turn. For
            // example, 180 plus 180 passes, while 200 plus 170, which is 370, fails.
            if (parameters.Direction == SolidWorksRevolveDirection.TwoDirection)
            {
                var secondAngle = GetRevolveSecondAngle(parameters);
                RequireAngle(secondAngle, "secondAngle");
                if (parameters.AngleDegrees + secondAngle > 360) { throw new ArgumentException("angle plus secondAngle cannot exceed 360 degrees."); }
            }
            if (parameters.ThinFeature != null)
            {
                RequirePositive(parameters.ThinFeature.ThicknessMillimeters, "thinFeature.thickness");
                if (parameters.ThinFeature.Side == SolidWorksThinFeatureSide.TwoSides && parameters.ThinFeature.HasSecondThickness) { RequirePositive(parameters.ThinFeature.SecondThicknessMillimeters, "thinFeature.thickness2"); }
            }
        }
        private static void ValidateSweepFeatureParameters(SolidWorksSweepFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            RequireText(parameters.PathName, "pathName");
            // This sweep form needs a path name and a positive circular profile diameter.
            RequirePositive(parameters.CircularProfileDiameterMillimeters, "circularProfileDiameter");
        }
        private static void ValidateSweepProfileFeatureParameters(SolidWorksSweepProfileFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            RequireText(parameters.ProfileName, "profileName");
            RequireText(parameters.PathName, "pathName");
            // This changes the caller's object: a null guide-curve list becomes an empty array.
            // The loop below, and any later code reading GuideCurveNames, can then iterate without
            // a null check. An empty list is allowed.
            if (parameters.GuideCurveNames == null) { parameters.GuideCurveNames = new string[0]; }
            // Every guide curve name that is present must be non-blank, and the message reports
            // its index.
            for (var i = 0; i < parameters.GuideCurveNames.Length; i++) { RequireText(parameters.GuideCurveNames[i], "guideCurveNames[" + i.ToString(CultureInfo.InvariantCulture) + "]"); }
        }
        private static void ValidateMirrorFeatureParameters(SolidWorksMirrorFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            RequireText(parameters.MirrorPlane, "mirrorPlane");
            // At least one non-blank selection name is required. The mirror plane was already
            // checked above, so a missing plane is reported first.
            ValidateFeatureSelectionArray(parameters.SelectionNames, "selectionNames");
        }
        private static void ValidateLinearPatternFeatureParameters(SolidWorksLinearPatternFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidateFeatureSelectionArray(parameters.SelectionNames, "selectionNames");
            ValidateLinearPatternDirection(parameters.Direction1, "direction1", true);
            // Direction2 is optional. When present, it must satisfy the same reference, count and
            // spacing rules as direction1.
            if (parameters.Direction2 != null) { ValidateLinearPatternDirection(parameters.Direction2, "direction2", true); }
        }
        /// <summary>
        /// Unlike the sketch pattern direction check, this one always requires a reference name and
        /// a positive spacing, whatever the count.
        /// </summary>
        private static void ValidateLinearPatternDirection(SolidWorksLinearPatternDirection direction, string name, bool requireMultiple)
        {
            if (direction == null) { throw new ArgumentException(name + " is required."); }
            RequireText(direction.ReferenceName, name + ".referenceName");
            if (requireMultiple && direction.Count < 2) { throw new ArgumentException(name + ".count must be at least 2."); }
            RequirePositive(direction.SpacingMillimeters, name + ".spacing");
        }
        private static void ValidateHoleWizardFeatureParameters(SolidWorksHoleWizardFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            // Size is the one field that is always required. The other dimensions below are
            // checked only when their Has flag is set or the end condition calls for them.
            RequireText(parameters.Size, "size");
            if (parameters.HasDiameter) { RequirePositive(parameters.DiameterMillimeters, "diameter"); }
            if (parameters.HasDepth) { RequirePositive(parameters.DepthMillimeters, "depth"); }
            // Runs after the HasDepth value check, so a blind hole fails here only when the depth
            // is missing entirely. A depth of 0 has already failed above.
            if (parameters.EndCondition == SolidWorksHoleWizardEndCondition.Blind && !parameters.HasDepth) { throw new ArgumentException("depth is required when endCondition is blind."); }
            // The three slot types need a slot length that is present and above 0. Other hole
            // types ignore the slot length.
            if (IsHoleWizardSlot(parameters.Type))
            {
                if (!parameters.HasSlotLength) { throw new ArgumentException("slotLength is required for Hole Wizard slot types."); }
                RequirePositive(parameters.SlotLengthMillimeters, "slotLength");
            }
            if (parameters.HasDrillAngle)
            {
                // Together with the check below, this keeps the drill angle in the open range (0,
                // 180). For example, 118 passes, while 0 and 180 fail.
                RequirePositive(parameters.DrillAngleDegrees, "drillAngle");
                if (parameters.DrillAngleDegrees >= 180) { throw new ArgumentException("drillAngle must be less than 180 degrees."); }
            }
            if (parameters.EndCondition == SolidWorksHoleWizardEndCondition.UpToSelection && string.IsNullOrWhiteSpace(parameters.EndReferenceName)) { throw new ArgumentException("endReferenceName is required when endCondition is up_to_selection."); }
            // Offset from surface needs both a reference name and an offset distance. Presence is
            // checked here, before the value check on the next step.
            if (parameters.EndCondition == SolidWorksHoleWizardEndCondition.OffsetFromSurface)
            {
                if (string.IsNullOrWhiteSpace(parameters.EndReferenceName)) { throw new ArgumentException("endReferenceName is required when endCondition is offset_from_surface."); }
                if (!parameters.HasOffsetDistance) { throw new ArgumentException("offsetDistance is required when endCondition is offset_from_surface."); }
            }
            // Checked whenever an offset is present, not only for offset from surface. Either sign
            // is allowed, but zero is rejected.
            if (parameters.HasOffsetDistance) { RequirePositive(Math.Abs(parameters.OffsetDistanceMillimeters), "offsetDistance"); }
            // Each sub-validator below returns at once on null, so counterbore, countersink,
            // thread and locations are all optional blocks. When a block is present, only the
            // values flagged as present are checked.
            ValidateHoleWizardCounterbore(parameters.Counterbore);
            ValidateHoleWizardCountersink(parameters.Countersink);
            ValidateHoleWizardThread(parameters.Thread);
            ValidateHoleWizardLocations(parameters.Locations);
        }
        /// <summary>
        /// Reports whether the type is one of the three slot variants: straight, counterbore or
        /// countersink.
        /// </summary>
        private static bool IsHoleWizardSlot(SolidWorksHoleWizardType type)
        {
            return type == SolidWorksHoleWizardType.StraightSlot
                || type == SolidWorksHoleWizardType.CounterboreSlot
                || type == SolidWorksHoleWizardType.CountersinkSlot;
        }
        private static void ValidateHoleWizardCounterbore(SolidWorksHoleWizardCounterboreParameters parameters)
        {
            if (parameters == null) { return; }
            if (parameters.HasDiameter) { RequirePositive(parameters.DiameterMillimeters, "counterbore.diameter"); }
            if (parameters.HasDepth) { RequirePositive(parameters.DepthMillimeters, "counterbore.depth"); }
            if (parameters.HasHeadClearance) { RequirePositive(parameters.HeadClearanceMillimeters, "counterbore.headClearance"); }
            if (parameters.HasUnderHeadCountersinkDiameter) { RequirePositive(parameters.UnderHeadCountersinkDiameterMillimeters, "counterbore.underHeadCountersinkDiameter"); }
            // The under-head countersink angle only has to be above 0. No upper bound is enforced
            // here.
            if (parameters.HasUnderHeadCountersinkAngle) { RequirePositive(parameters.UnderHeadCountersinkAngleDegrees, "counterbore.underHeadCountersinkAngle"); }
        }
        private static void ValidateHoleWizardCountersink(SolidWorksHoleWizardCountersinkParameters parameters)
        {
            if (parameters == null) { return; }
            if (parameters.HasNearDiameter) { RequirePositive(parameters.NearDiameterMillimeters, "countersink.nearDiameter"); }
            if (parameters.HasNearAngle) { RequirePositive(parameters.NearAngleDegrees, "countersink.nearAngle"); }
            if (parameters.HasFarDiameter) { RequirePositive(parameters.FarDiameterMillimeters, "countersink.farDiameter"); }
            if (parameters.HasFarAngle) { RequirePositive(parameters.FarAngleDegrees, "countersink.farAngle"); }
            if (parameters.HasHeadClearance) { RequirePositive(parameters.HeadClearanceMillimeters, "countersink.headClearance"); }
        }
        private static void ValidateHoleWizardThread(SolidWorksHoleWizardThreadParameters parameters)
        {
            if (parameters == null) { return; }
            if (parameters.HasDepth) { RequirePositive(parameters.DepthMillimeters, "thread.depth"); }
        }
        private static void ValidateHoleWizardLocations(SolidWorksHoleWizardRayLocation[] locations)
        {
            // A null array means no explicit locations. A null entry inside the array is an error
            // that names its index.
            if (locations == null) { return; }
            for (var i = 0; i < locations.Length; i++)
            {
                var location = locations[i];
                if (location == null) { throw new ArgumentException("locations[" + i.ToString(CultureInfo.InvariantCulture) + "] is required."); }
                ValidatePoint(location.Origin, "locations[" + i.ToString(CultureInfo.InvariantCulture) + "].origin");
                ValidatePoint(location.Direction, "locations[" + i.ToString(CultureInfo.InvariantCulture) + "].direction");
                // Math.Abs(v) < double.Epsilon holds only when v is exactly zero, so this rejects
                // only a direction of exactly (0, 0, 0). A very short but non-zero vector passes.
                if (Math.Abs(location.Direction.X) < double.Epsilon && Math.Abs(location.Direction.Y) < double.Epsilon && Math.Abs(location.Direction.Z) < double.Epsilon) { throw new ArgumentException("locations[" + i.ToString(CultureInfo.InvariantCulture) + "].direction cannot be zero."); }
                // Each ray location also needs a radius above 0.
                RequirePositive(location.RadiusMillimeters, "locations[" + i.ToString(CultureInfo.InvariantCulture) + "].radius");
            }
        }
        private static void ValidateSimplifiedSpurGearFeatureParameters(SolidWorksSimplifiedSpurGearFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            // The teeth count is inclusive on both ends: 3 to 400.
            if (parameters.Teeth < 3 || parameters.Teeth > 400) { throw new ArgumentException("teeth must be between 3 and 400."); }
            RequirePositive(parameters.FaceWidthMillimeters, "faceWidth");
            ValidatePoint(parameters.Center, "center");
            // Pitch diameter is optional. When it is given, it must be positive here, and it is
            // later confined between the diameters of the chosen gear kind.
            if (parameters.HasPitchDiameter)
            {
                RequirePositive(parameters.PitchDiameterMillimeters, "pitchDiameter");
            }

            // For an internal ring, the diameters must be strictly ordered as outside > internal
            // root > internal tip, and the pitch diameter must sit strictly between tip and root.
            // For example, 120, 100 and 90 with pitch 95 pass, while pitch 100 fails.
            if (parameters.Kind == SolidWorksSimplifiedSpurGearKind.InternalRing)
            {
                RequirePositive(parameters.RingOutsideDiameterMillimeters, "ringOutsideDiameter");
                RequirePositive(parameters.RingInternalRootDiameterMillimeters, "ringInternalRootDiameter");
                RequirePositive(parameters.RingInternalTipDiameterMillimeters, "ringInternalTipDiameter");
                if (parameters.RingOutsideDiameterMillimeters <= parameters.RingInternalRootDiameterMillimeters)
                {
                    throw new ArgumentException("ringOutsideDiameter must be greater than ringInternalRootDiameter.");
                }
                if (parameters.RingInternalRootDiameterMillimeters <= parameters.RingInternalTipDiameterMillimeters)
                {
                    throw new ArgumentException("ringInternalRootDiameter must be greater than ringInternalTipDiameter for inward-facing teeth.");
                }
                if (parameters.HasPitchDiameter
                    && (parameters.PitchDiameterMillimeters <= parameters.RingInternalTipDiameterMillimeters
                        || parameters.PitchDiameterMillimeters >= parameters.RingInternalRootDiameterMillimeters))
                {
                    throw new ArgumentException("pitchDiameter must lie between ringInternalTipDiameter and ringInternalRootDiameter.");
                }
                if (parameters.HasBoreDiameter)
                {
                    throw new ArgumentException("boreDiameter is only supported for external simplified gears.");
                }
                // The early return means the external root, outside and bore fields are never
                // checked for an internal ring. Only the ring diameters are used.
                return;
            }

            // For an external gear, outside must exceed root, and the pitch diameter must sit
            // strictly between them. For example, root 40 and outside 50 accept pitch 45 but
            // reject 40 or 50.
            RequirePositive(parameters.ExternalRootDiameterMillimeters, "externalRootDiameter");
            RequirePositive(parameters.ExternalOutsideDiameterMillimeters, "externalOutsideDiameter");
            if (parameters.ExternalOutsideDiameterMillimeters <= parameters.ExternalRootDiameterMillimeters)
            {
                throw new ArgumentException("externalOutsideDiameter must be greater than externalRootDiameter.");
            }
            if (parameters.HasPitchDiameter
                && (parameters.PitchDiameterMillimeters <= parameters.ExternalRootDiameterMillimeters
                    || parameters.PitchDiameterMillimeters >= parameters.ExternalOutsideDiameterMillimeters))
            {
                throw new ArgumentException("pitchDiameter must lie between externalRootDiameter and externalOutsideDiameter.");
            }
            if (parameters.HasBoreDiameter)
            {
                RequirePositive(parameters.BoreDiameterMillimeters, "boreDiameter");
                // The bore must be smaller than the root diameter. For example, with root 40, a
                // bore of 39.9 passes and 40 fails.
                if (parameters.BoreDiameterMillimeters >= parameters.ExternalRootDiameterMillimeters)
                {
                    throw new ArgumentException("boreDiameter must be smaller than externalRootDiameter.");
                }
            }
        }
        private static void ValidateAnnularWedgeFeatureParameters(SolidWorksAnnularWedgeFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            RequirePositive(parameters.InnerRadiusMillimeters, "innerRadius");
            RequirePositive(parameters.OuterRadiusMillimeters, "outerRadius");
            RequirePositive(parameters.AngleWidthDegrees, "angleWidth");
            RequirePositive(parameters.DepthMillimeters, "depth");
            ValidatePoint(parameters.Center, "center");
            // Runs after both radii are known to be positive. For example, inner 10 with outer 10
            // fails, while outer 10.5 passes.
            if (parameters.OuterRadiusMillimeters <= parameters.InnerRadiusMillimeters) { throw new ArgumentException("outerRadius must be greater than innerRadius."); }
            // Combined with RequirePositive, the angular width must lie in (0, 360). A full
            // 360-degree ring is rejected.
            if (parameters.AngleWidthDegrees >= 360) { throw new ArgumentException("angleWidth must be less than 360 degrees."); }
            // ArcSegments is limited to the inclusive range 1 to 96.
            if (parameters.ArcSegments < 1 || parameters.ArcSegments > 96) { throw new ArgumentException("arcSegments must be between 1 and 96."); }
        }
        private static void ValidateRoundedPolygonCutoutFeatureParameters(SolidWorksRoundedPolygonCutoutFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            // The description argument only changes the wording of the z error message, naming
            // cutouts here and features in the sibling validator.
            ValidateRoundedPolygonProfileParameters(parameters.Vertices, parameters.CornerRadiusMillimeters, "cutouts");
            // Uses the same depth rule as the extrude validator: a mandatory depth must be present
            // and above 0, and an optional one may be 0 but not negative.
            if (RequiresExtrudeDepth(parameters.EndCondition))
            {
                if (!parameters.HasDepth) { throw new ArgumentException("depth is required for blind and mid_plane rounded polygon cutouts."); }
                RequirePositive(parameters.DepthMillimeters, "depth");
            }
            else if (parameters.HasDepth && parameters.DepthMillimeters < 0)
            {
                throw new ArgumentException("depth cannot be negative.");
            }
        }
        private static void ValidateRoundedPolygonFeatureParameters(SolidWorksRoundedPolygonFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidateRoundedPolygonProfileParameters(parameters.Vertices, parameters.CornerRadiusMillimeters, "features");
            if (RequiresExtrudeDepth(parameters.EndCondition))
            {
                if (!parameters.HasDepth) { throw new ArgumentException("depth is required for blind and mid_plane rounded polygon features."); }
                RequirePositive(parameters.DepthMillimeters, "depth");
            }
            else if (parameters.HasDepth && parameters.DepthMillimeters < 0)
            {
                throw new ArgumentException("depth cannot be negative.");
            }
        }
        private static void ValidateRoundedPolygonProfileParameters(IList<SolidWorksSketchPoint> vertices, double cornerRadiusMillimeters, string description)
        {
            // Checks the shape first, then the radius, then each vertex. A missing or too short
            // list fails before the corner radius is examined.
            if (vertices == null || vertices.Count < 3) { throw new ArgumentException("vertices must contain at least three points."); }
            RequirePositive(cornerRadiusMillimeters, "cornerRadius");
            for (var i = 0; i < vertices.Count; i++)
            {
                ValidatePoint(vertices[i], "vertices[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                // Vertices must lie in the sketch plane, with |z| at most 1e-6. For example, z =
                // 0.0000005 passes and z = 0.001 fails.
                if (Math.Abs(vertices[i].Z) > 1e-6) { throw new ArgumentException("vertices[" + i.ToString(CultureInfo.InvariantCulture) + "].z must be 0 for 2D sketch-space " + description + "."); }
            }
            // The signed area both rejects degenerate loops and gives the winding direction. For
            // example, the square (0,0), (10,0), (10,10), (0,10) has area +100, which is
            // counterclockwise. Listing it in the reverse order gives -100.
            var area = SignedPolygonArea(vertices);
            if (Math.Abs(area) < 1e-6) { throw new ArgumentException("vertices must enclose a non-zero polygon area."); }
            // Multiplying each cross product by the winding sign makes a convex corner positive
            // for either orientation. The convexity test below therefore works for clockwise and
            // counterclockwise input alike.
            var direction = area > 0 ? 1.0 : -1.0;
            for (var i = 0; i < vertices.Count; i++)
            {
                // The modulo arithmetic wraps around, so vertex 0 uses the last vertex as its
                // previous point and the last vertex uses vertex 0 as its next point.
                var previous = vertices[(i + vertices.Count - 1) % vertices.Count];
                var current = vertices[i];
                var next = vertices[(i + 1) % vertices.Count];
                var ingoing = Subtract2D(current, previous);
                var outgoing = Subtract2D(next, current);
                // For the counterclockwise square at (10,0), the ingoing edge is (10,0) and the
                // outgoing edge is (0,10). Their cross product is 100, so the turn is positive. A
                // collinear or repeated vertex gives a cross of 0, and a reflex corner gives a
                // negative value. Both are rejected by the 1e-6 threshold.
                var turn = direction * Cross2D(ingoing, outgoing);
                if (turn <= 1e-6) { throw new ArgumentException("vertices must describe a strictly convex polygon in boundary order."); }
            }
            // Reached only with at least three in-plane vertices forming a strictly convex loop
            // and a positive radius. Any exception the corner builder throws ends validation with
            // that error.
            BuildRoundedPolygonCorners(vertices, cornerRadiusMillimeters);
        }
        /// <summary>
        /// Builds a one-line description of the diameters for the gear kind, using invariant
        /// formatting with up to three decimals. For example, 12.34567 becomes 12.346 and 40 stays
        /// 40.
        /// </summary>
        private static string SimplifiedSpurGearDiameterSummary(SolidWorksSimplifiedSpurGearFeatureParameters parameters)
        {
            if (parameters.Kind == SolidWorksSimplifiedSpurGearKind.InternalRing)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "outsideDiameter={0:0.###} mm; internalRootDiameter={1:0.###} mm; internalTipDiameter={2:0.###} mm",
                    parameters.RingOutsideDiameterMillimeters,
                    parameters.RingInternalRootDiameterMillimeters,
                    parameters.RingInternalTipDiameterMillimeters);
            }

            return string.Format(CultureInfo.InvariantCulture,
                "rootDiameter={0:0.###} mm; outsideDiameter={1:0.###} mm; boreDiameter={2}",
                parameters.ExternalRootDiameterMillimeters,
                parameters.ExternalOutsideDiameterMillimeters,
                parameters.HasBoreDiameter ? parameters.BoreDiameterMillimeters.ToString("0.###", CultureInfo.InvariantCulture) + " mm" : "-");
        }
        private static void ValidateFilletFeatureParameters(SolidWorksFilletFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidateFeatureSelectionArray(parameters.SelectionNames, "selectionNames");
            RequirePositive(parameters.RadiusMillimeters, "radius");
        }
        private static void ValidateChamferFeatureParameters(SolidWorksChamferFeatureParameters parameters)
        {
            if (parameters == null) { throw new ArgumentNullException("parameters"); }
            ValidateFeatureSelectionArray(parameters.SelectionNames, "selectionNames");
            RequirePositive(parameters.DistanceMillimeters, "distance");
            if (parameters.HasDistance2) { RequirePositive(parameters.Distance2Millimeters, "distance2"); }
            if (parameters.HasAngle) { RequirePositive(parameters.AngleDegrees, "angle"); }
            // In distance-angle mode, the angle from GetChamferAngle must be below 180. A supplied
            // angle has already been required to be above 0, which together gives the range in the
            // message.
            if (parameters.Mode == SolidWorksChamferMode.DistanceAngle && GetChamferAngle(parameters) >= 180) { throw new ArgumentException("angle must be greater than 0 and less than 180 degrees."); }
        }
        private static void ValidatePoint(SolidWorksSketchPoint point, string name)
        {
            // Only checks that the point exists. Its coordinates are not range-checked here.
            if (point == null) { throw new ArgumentException(name + " is required."); }
        }
        private static void ValidateEntityArray(string[] entities, string name)
        {
            // Both a null array and an empty array fail with the same message. Each entry must
            // then be non-blank, and the message reports its index.
            if (entities == null || entities.Length == 0) { throw new ArgumentException(name + " must contain at least one sketch entity name."); }
            for (var i = 0; i < entities.Length; i++) { RequireText(entities[i], name + "[" + i.ToString(CultureInfo.InvariantCulture) + "]"); }
        }
        private static void ValidateFeatureSelectionArray(string[] selectionNames, string name)
        {
            // Same shape as the entity array check, but the message refers to SolidWorks selection
            // names instead of sketch entity names.
            if (selectionNames == null || selectionNames.Length == 0) { throw new ArgumentException(name + " must contain at least one SolidWorks selection name."); }
            for (var i = 0; i < selectionNames.Length; i++) { RequireText(selectionNames[i], name + "[" + i.ToString(CultureInfo.InvariantCulture) + "]"); }
        }
        private static void ValidatePatternDirection(SolidWorksSketchPatternDirection direction, string name, bool requireMultiple)
        {
            if (direction == null) { throw new ArgumentException(name + " is required."); }
            // With requireMultiple, a count below 2 fails. Without it, only a count below 1 fails,
            // so a single-instance direction is accepted.
            if (requireMultiple && direction.Count < 2) { throw new ArgumentException(name + ".count must be at least 2."); }
            if (!requireMultiple && direction.Count < 1) { throw new ArgumentException(name + ".count must be at least 1."); }
            // Spacing and the vector are only checked when more than one instance is requested. A
            // count of 1 needs neither, which matches DirectionAngle returning 0 for that case.
            if (direction.Count > 1)
            {
                RequirePositive(direction.SpacingMillimeters, name + ".spacing");
                // Only X and Y are tested. The vector fails only when both are exactly zero,
                // because an absolute value below double.Epsilon means zero.
                if (Math.Abs(direction.X) < double.Epsilon && Math.Abs(direction.Y) < double.Epsilon) { throw new ArgumentException(name + " direction vector cannot be zero."); }
            }
        }
        private static void RequireText(string value, string name)
        {
            // Null, empty and whitespace-only strings all count as missing.
            if (string.IsNullOrWhiteSpace(value)) { throw new ArgumentException(name + " is required."); }
        }
        private static void RequirePositive(double value, string name)
        {
            // Zero and negative values are rejected, so every caller passing Math.Abs of a value
            // is demanding a non-zero magnitude of either sign.
            if (value <= 0) { throw new ArgumentException(name + " must be greater than 0."); }
        }
        private static void RequireAngle(double value, string name)
        {
            // Accepts the half-open range (0, 360]. A full 360-degree turn passes, while 0 and
            // 360.5 fail.
            if (value <= 0 || value > 360) { throw new ArgumentException(name + " must be greater than 0 and less than or equal to 360 degrees."); }
        }
        private static double MmToMeters(double millimeters)
        {
            // For example, 25 mm gives 0.025.
            return millimeters / 1000.0;
        }
        private static double DegreesToRadians(double degrees)
        {
            // For example, 90 degrees gives π/2, about 1.5708.
            return degrees * Math.PI / 180.0;
        }
        private static double DirectionAngle(SolidWorksSketchPatternDirection direction)
        {
            // Returns the direction of the (X, Y) vector in radians, measured from the +X axis.
            // For example, (1, 1) gives π/4. A null direction or a count of at most 1 yields 0
            // without reading the vector.
            return direction == null || direction.Count <= 1 ? 0 : Math.Atan2(direction.Y, direction.X);
        }
        /// <summary>
        /// This is a full 3D Euclidean distance, unlike the 2D helpers below, which ignore Z. For
        /// example, (0,0,0) to (1,2,2) gives 3.
        /// </summary>
        private static double Distance(SolidWorksSketchPoint left, SolidWorksSketchPoint right)
        {
            var dx = right.X - left.X;
            var dy = right.Y - left.Y;
            var dz = right.Z - left.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        /// <summary>
        /// Uses the shoelace formula over the XY coordinates, wrapping the last vertex back to the
        /// first. A positive result means counterclockwise order and a negative one clockwise. Z is
        /// ignored.
        /// </summary>
        private static double SignedPolygonArea(IList<SolidWorksSketchPoint> points)
        {
            double sum = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var current = points[i];
                var next = points[(i + 1) % points.Count];
                sum += current.X * next.Y - next.X * current.Y;
            }
            return sum / 2.0;
        }
        private static SolidWorksSketchPoint Add2D(SolidWorksSketchPoint left, SolidWorksSketchPoint right)
        {
            // The 2D helpers read only X and Y and always return Z = 0, so any Z on the inputs is
            // dropped.
            return new SolidWorksSketchPoint(left.X + right.X, left.Y + right.Y, 0);
        }
        private static SolidWorksSketchPoint Subtract2D(SolidWorksSketchPoint left, SolidWorksSketchPoint right)
        {
            return new SolidWorksSketchPoint(left.X - right.X, left.Y - right.Y, 0);
        }
        private static SolidWorksSketchPoint Scale2D(SolidWorksSketchPoint point, double scale)
        {
            return new SolidWorksSketchPoint(point.X * scale, point.Y * scale, 0);
        }
        private static SolidWorksSketchPoint Normalize2D(SolidWorksSketchPoint point)
        {
            var length = Math.Sqrt(point.X * point.X + point.Y * point.Y);
            // Edge vectors shorter than 1e-6 are rejected before dividing, which avoids a division
            // by zero or near zero. The message assumes a rounded polygon edge. For example, (3,
            // 4) normalizes to (0.6, 0.8).
            if (length < 1e-6) { throw new ArgumentException("rounded polygon edge direction cannot be zero."); }
            return new SolidWorksSketchPoint(point.X / length, point.Y / length, 0);
        }
        private static double Dot2D(SolidWorksSketchPoint left, SolidWorksSketchPoint right)
        {
            return left.X * right.X + left.Y * right.Y;
        }
        private static double Cross2D(SolidWorksSketchPoint left, SolidWorksSketchPoint right)
        {
            // This is the Z component of the 3D cross product. It is positive when right turns
            // counterclockwise from left. For example, (1,0) × (0,1) = 1.
            return left.X * right.Y - left.Y * right.X;
        }
        /// <summary>
        /// Limits the value to the given bounds. For example, Clamp(1.2, -1, 1) returns 1 and
        /// Clamp(0.3, -1, 1) returns 0.3.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum) { return minimum; }
            if (value > maximum) { return maximum; }
            return value;
        }
        /// <summary>
        /// Adds the 3D lengths of consecutive segments, plus the closing segment back to the first
        /// point when closed is set. For example, the corners of a 10 mm square give 30 open and 40
        /// closed. An empty list or a single point gives 0.
        /// </summary>
        private static double PolylineLength(IList<SolidWorksSketchPoint> points, bool closed)
        {
            double length = 0;
            for (var i = 1; i < points.Count; i++) { length += Distance(points[i - 1], points[i]); }
            if (closed && points.Count > 1) { length += Distance(points[points.Count - 1], points[0]); }
            return length;
        }
        /// <summary>
        /// Passes the spline's Points and Closed flag to the overload that takes them separately.
        /// No null or count check happens in this method.
        /// </summary>
        private static double[] BuildSplinePointData(SolidWorksSketchSplineParameters parameters)
        {
            return BuildSplinePointData(parameters.Points, parameters.Closed);
        }
    }
}
