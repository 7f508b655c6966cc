/*
 * Implements sketch-editing commands (dimension, linear and circular step-and-repeat, mirror,
 * offset) and solid-feature commands (extrude, revolve, sweep, mirror, linear pattern, Hole
 * Wizard) on the controller. Most methods follow the same pipeline: validate the parameters, get
 * the active document, clear and rebuild the document's selection with the marks the next
 * SolidWorks call reads, call the API, and throw InvalidOperationException when that call returns
 * false or null. Callers supply millimetres and degrees, which are converted to metres and radians
 * only at the API call; the returned summary strings echo the caller's original units. The
 * document selection is shared state between the selection helpers and the API calls, so selecting
 * must come before creating, and failed attempts rebuild the selection before retrying. After
 * success the view is redrawn and an invariant-culture summary is returned.
 */
#nullable disable
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal sealed partial class SolidWorksController : ISolidWorksController
    {
        /// <summary>
        /// Selects one named sketch entity, places a dimension of the requested kind at Position,
        /// then overwrites the value SolidWorks measured with the caller's Value.
        /// </summary>
        public string AddSketchDimension(SolidWorksSketchDimensionParameters parameters)
        {
            ValidateSketchDimensionParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            GetActiveSketchManager(doc);
            // The dimension call works on whatever is selected, so earlier selections are cleared
            // first; otherwise leftover entities would be dimensioned too.
            doc.ClearSelection2(true);
            // The entity is selected without appending, with mark 0, so it is the only selected
            // item when the dimension is added.
            SelectSketchEntityByName(doc, parameters.Entity, false, 0);

            object displayDimensionObject;
            switch (parameters.Type)
            {
                // Linear and angular dimensions share the general AddDimension2 call. The only
                // difference between them is the value conversion further down.
                case SolidWorksSketchDimensionType.Linear:
                case SolidWorksSketchDimensionType.Angular:
                    displayDimensionObject = doc.AddDimension2(
                        MmToMeters(parameters.Position.X),
                        MmToMeters(parameters.Position.Y),
                        MmToMeters(parameters.Position.Z));
                    break;
                case SolidWorksSketchDimensionType.Radial:
                    displayDimensionObject = doc.AddRadialDimension2(
                        MmToMeters(parameters.Position.X),
                        MmToMeters(parameters.Position.Y),
                        MmToMeters(parameters.Position.Z));
                    break;
                case SolidWorksSketchDimensionType.Diameter:
                    displayDimensionObject = doc.AddDiameterDimension2(
                        MmToMeters(parameters.Position.X),
                        MmToMeters(parameters.Position.Y),
                        MmToMeters(parameters.Position.Z));
                    break;
                default:
                    throw new ArgumentException("Unsupported sketch dimension type.");
            }

            // The placement call returns a plain object. A null result or one that is not a
            // DisplayDimension is treated as failure.
            DisplayDimension displayDimension = displayDimensionObject as DisplayDimension;
            if (displayDimension == null)
            {
                throw new InvalidOperationException("SolidWorks failed to add the sketch dimension.");
            }

            // The display dimension only draws the annotation. Its value has to be written through
            // the underlying Dimension, so a missing one is reported separately.
            Dimension dimension = displayDimension.GetDimension() as Dimension;
            if (dimension == null)
            {
                throw new InvalidOperationException("SolidWorks added a display dimension, but its value could not be edited.");
            }

            // SystemValue is in SolidWorks system units. Angular values go from degrees to radians
            // (90 becomes about 1.5708), and all other kinds go from millimetres to metres (25
            // becomes 0.025).
            dimension.SystemValue = parameters.Type == SolidWorksSketchDimensionType.Angular
                ? DegreesToRadians(parameters.Value)
                : MmToMeters(parameters.Value);
            doc.GraphicsRedraw2();

            // The summary reports the caller's value with at most three decimals (12.3456 prints
            // as 12.346) plus a unit suffix picked by the same angular test.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Sketch {0} dimension added to '{1}' with value={2:0.###}{3}.",
                ToParameterValue(parameters.Type),
                parameters.Entity,
                parameters.Value,
                parameters.Type == SolidWorksSketchDimensionType.Angular ? " deg" : " mm");
        }

        /// <summary>
        /// Copies the selected sketch segments along one or two directions with sketch
        /// step-and-repeat and reports the total instance count.
        /// </summary>
        public string SketchLinearPattern(SolidWorksSketchLinearPatternParameters parameters)
        {
            ValidateSketchLinearPatternParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);
            doc.ClearSelection2(true);
            // All seed segments are selected with mark 0, because the step-and-repeat call
            // patterns the current selection.
            SelectSketchSegmentNames(doc, parameters.Entities, 0, false);

            // Without a second direction, a direction along +Y with Count 1 and spacing 0 is used.
            // That adds no copies, so the pattern stays one-dimensional and the instance count
            // below is just Direction1.Count.
            SolidWorksSketchPatternDirection direction2 = parameters.Direction2 ?? new SolidWorksSketchPatternDirection
            {
                X = 0,
                Y = 1,
                Count = 1,
                SpacingMillimeters = 0
            };

            // Counts and metre spacings are passed for both directions, with angles derived from
            // each direction's X/Y by DirectionAngle. The empty string lists no instances to skip,
            // and the trailing false flags add no pattern dimensions.
            bool created = sketchManager.CreateLinearSketchStepAndRepeat(
                parameters.Direction1.Count,
                direction2.Count,
                MmToMeters(parameters.Direction1.SpacingMillimeters),
                MmToMeters(direction2.SpacingMillimeters),
                DirectionAngle(parameters.Direction1),
                DirectionAngle(direction2),
                string.Empty,
                false,
                false,
                false,
                false,
                false);

            if (!created)
            {
                throw new InvalidOperationException("SolidWorks failed to create the sketch linear pattern.");
            }

            doc.GraphicsRedraw2();
            // totalInstances is the product of the two counts, seeds included; for example 4 along
            // direction 1 and 3 along direction 2 reports 12.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Sketch linear pattern created for {0} entities; totalInstances={1}.",
                parameters.Entities.Length,
                parameters.Direction1.Count * direction2.Count);
        }

        /// <summary>
        /// Rotates copies of the selected sketch segments about Center with circular
        /// step-and-repeat.
        /// </summary>
        public string SketchCircularPattern(SolidWorksSketchCircularPatternParameters parameters)
        {
            ValidateSketchCircularPatternParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);
            doc.ClearSelection2(true);
            SelectSketchSegmentNames(doc, parameters.Entities, 0, false);

            // The API takes the center in polar form. Center (30, 40) mm becomes radius 50 mm and
            // angle atan2(40, 30), about 0.927 rad, measured from the sketch origin.
            double radiusMillimeters = Math.Sqrt((parameters.Center.X * parameters.Center.X) + (parameters.Center.Y * parameters.Center.Y));
            double centerAngle = Math.Atan2(parameters.Center.Y, parameters.Center.X);
            // With equal spacing the total angle is split into Count steps, so 360 degrees with
            // Count 6 gives 60 degrees and the last copy does not land on the seed. Otherwise it
            // is split into Count minus 1 steps so the last copy sits at the end angle; 90 degrees
            // with Count 4 gives 30 degrees.
            double stepAngle = DegreesToRadians(parameters.AngleDegrees / (parameters.EqualSpacing ? parameters.Count : parameters.Count - 1));
            // Radius is converted to metres, while centerAngle and stepAngle are already in
            // radians. The empty string skips no instances, and the false flags add no dimensions.
            bool created = sketchManager.CreateCircularSketchStepAndRepeat(
                MmToMeters(radiusMillimeters),
                centerAngle,
                parameters.Count,
                stepAngle,
                parameters.RotateEntities,
                string.Empty,
                false,
                false,
                false);

            if (!created)
            {
                throw new InvalidOperationException("SolidWorks failed to create the sketch circular pattern.");
            }

            doc.GraphicsRedraw2();
            return string.Format(
                CultureInfo.InvariantCulture,
                "Sketch circular pattern created for {0} entities; count={1}; totalAngle={2:0.###} deg.",
                parameters.Entities.Length,
                parameters.Count,
                parameters.AngleDegrees);
        }

        /// <summary>
        /// Mirrors the named sketch entities about a named mirror line using the document's
        /// sketch-mirror command, which reads the current selection.
        /// </summary>
        public string SketchMirror(SolidWorksSketchMirrorParameters parameters)
        {
            ValidateSketchMirrorParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            GetActiveSketchManager(doc);
            doc.ClearSelection2(true);
            // Entities to mirror are selected first with mark 0, replacing any previous selection.
            SelectSketchSegmentNames(doc, parameters.Entities, 0, false);
            // The mirror line is appended (true) with mark 1. Selecting it without appending would
            // drop the entities chosen just before.
            SelectSketchEntityByName(doc, parameters.MirrorLine, true, 1);
            // SketchMirror returns nothing here, so this method reports success without checking a
            // result.
            doc.SketchMirror();
            doc.GraphicsRedraw2();

            return string.Format(
                CultureInfo.InvariantCulture,
                "Mirrored {0} sketch entities about '{1}'.",
                parameters.Entities.Length,
                parameters.MirrorLine);
        }

        /// <summary>
        /// Offsets the selected sketch segments by a distance to one side or both sides.
        /// </summary>
        public string SketchOffset(SolidWorksSketchOffsetParameters parameters)
        {
            ValidateSketchOffsetParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);
            doc.ClearSelection2(true);
            SelectSketchSegmentNames(doc, parameters.Entities, 0, false);

            // Both makes SolidWorks offset to each side, and the sign of the distance then only
            // chooses a default side.
            bool bothDirections = parameters.Side == SolidWorksSketchOffsetSide.Both;
            // Only the magnitude of the caller's distance is used; the sign comes from Side alone.
            // Right with 2 mm becomes -0.002 m, while Left or Both with -2 mm stays +0.002 m.
            double signedDistance = Math.Abs(parameters.DistanceMillimeters);
            if (parameters.Side == SolidWorksSketchOffsetSide.Right)
            {
                signedDistance = -signedDistance;
            }

            // Cap is passed through from the parameters and the remaining flags stay false. Corner
            // appears only in the summary text.
            bool created = sketchManager.SketchOffset(
                MmToMeters(signedDistance),
                bothDirections,
                false,
                parameters.Cap,
                false,
                false);

            if (!created)
            {
                throw new InvalidOperationException("SolidWorks failed to create the sketch offset.");
            }

            doc.GraphicsRedraw2();
            return string.Format(
                CultureInfo.InvariantCulture,
                "Sketch offset created for {0} entities; distance={1:0.###} mm; side={2}; corner={3}.",
                parameters.Entities.Length,
                parameters.DistanceMillimeters,
                ToParameterValue(parameters.Side),
                ToParameterValue(parameters.Corner));
        }

        /// <summary>
        /// Builds a boss or cut extrusion from a prepared sketch selection, with a thin-wall
        /// variant when ThinFeature is set.
        /// </summary>
        public string ExtrudeFeature(SolidWorksExtrudeFeatureParameters parameters)
        {
            ValidateExtrudeFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            // PrepareExtrudeSelection sets up the document selection the feature call consumes and
            // returns the source name used in the summary. It must run before either create call.
            string sourceName = PrepareExtrudeSelection(doc, parameters);
            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // The presence of ThinFeature alone picks the thin-wall path; no other field switches
            // between the two builders.
            Feature feature = parameters.ThinFeature != null
                ? CreateThinExtrudeFeature(featureManager, parameters)
                : CreateStandardExtrudeFeature(featureManager, parameters);
            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the extrude feature. Verify the selected sketch contour and end condition references.");
            }

            // The name is read back after renaming, so the summary shows the name the feature
            // actually carries rather than just the requested text.
            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            // Merge is reported true only for Boss operations with Merge set, so a cut always
            // reports false. Depth text comes from DepthDisplayText, because some end conditions
            // have no depth.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Extrude {0} feature created from {1}; endCondition={2}; depth={3}; reverse={4}; merge={5}; thinFeature={6}; featureName={7}.",
                ToParameterValue(parameters.Operation),
                sourceName,
                ToParameterValue(parameters.EndCondition),
                DepthDisplayText(parameters),
                parameters.Reverse,
                parameters.Operation == SolidWorksExtrudeOperation.Boss && parameters.Merge,
                parameters.ThinFeature != null,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        /// <summary>
        /// Revolves a prepared sketch profile about an axis as a boss or cut, in one or two
        /// directions, optionally as a thin feature.
        /// </summary>
        public string RevolveFeature(SolidWorksRevolveFeatureParameters parameters)
        {
            ValidateRevolveFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            // The selection helper chooses the profile and axis, possibly picking the axis itself,
            // and records names and the auto-select flag for the summary.
            SolidWorksRevolveSelection selection = PrepareRevolveSelection(doc, parameters);
            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // A null ThinFeature means a solid revolve. Every thin argument below falls back to a
            // one-direction wall type and zero thicknesses.
            SolidWorksThinFeatureParameters thinFeature = parameters.ThinFeature;
            // The first flag is single-direction unless Direction is TwoDirection, and the Cut
            // operation sets the cut flag. The end condition comes from Direction, while the
            // second end condition is always blind. Both angles are converted from degrees to
            // radians, and the second angle is resolved by GetRevolveSecondAngle.
            Feature feature = featureManager.FeatureRevolve2(
                parameters.Direction != SolidWorksRevolveDirection.TwoDirection,
                true,
                thinFeature != null,
                parameters.Operation == SolidWorksRevolveOperation.Cut,
                parameters.Reverse,
                false,
                ToSolidWorksRevolveEndCondition(parameters.Direction),
                (int)swEndConditions_e.swEndCondBlind,
                DegreesToRadians(parameters.AngleDegrees),
                DegreesToRadians(GetRevolveSecondAngle(parameters)),
                false,
                false,
                0,
                0,
                thinFeature != null ? ToSolidWorksThinWallType(thinFeature.Side) : (int)swThinWallType_e.swThinWallOneDirection,
                thinFeature != null ? MmToMeters(thinFeature.ThicknessMillimeters) : 0,
                thinFeature != null ? MmToMeters(GetThinFeatureSecondThickness(thinFeature)) : 0,
                parameters.Merge,
                false,
                true);

            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the revolve feature. Verify the sketch profile, selected axis, and angle.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            // The axis name prints as a dash when the selection helper recorded none. autoAxis
            // shows whether the helper chose the axis rather than the caller.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Revolve {0} feature created from {1}; axis={2}; autoAxis={3}; direction={4}; angle={5}; reverse={6}; merge={7}; thinFeature={8}; featureName={9}.",
                ToParameterValue(parameters.Operation),
                selection.TargetDisplayName,
                string.IsNullOrWhiteSpace(selection.AxisDisplayName) ? "-" : selection.AxisDisplayName,
                selection.AxisWasAutoSelected,
                ToParameterValue(parameters.Direction),
                RevolveAngleDisplayText(parameters),
                parameters.Reverse,
                parameters.Operation == SolidWorksRevolveOperation.Boss && parameters.Merge,
                thinFeature != null,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        /// <summary>
        /// Sweeps a circular cross-section of the given diameter along a named path sketch, so no
        /// profile sketch is selected.
        /// </summary>
        public string SweepFeature(SolidWorksSweepFeatureParameters parameters)
        {
            ValidateSweepFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            doc.ClearSelection2(true);
            string pathName;
            // The path sketch is selected with mark 4, the mark the sweep calls read as the path.
            // The resolved sketch name is returned for the summary.
            if (!TrySelectSketchFeatureByName(doc, parameters.PathName.Trim(), false, 4, out pathName))
            {
                throw new InvalidOperationException("Sweep path sketch was not found or could not be selected: " + parameters.PathName.Trim());
            }

            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // Any operation other than Cut builds a protrusion, and Cut uses the cut-sweep call.
            // In both, the circular-profile flag is true and the diameter is converted to metres
            // near the end of the argument list; twist follows the path and no tangency is
            // applied.
            Feature feature = parameters.Operation != SolidWorksSweepOperation.Cut
                ? featureManager.InsertProtrusionSwept4(
                    false,
                    false,
                    (int)swTwistControlType_e.swTwistControlFollowPath,
                    false,
                    false,
                    (int)swTangencyType_e.swTangencyNone,
                    (int)swTangencyType_e.swTangencyNone,
                    false,
                    0,
                    0,
                    (int)swThinWallType_e.swThinWallOneDirection,
                    (int)swTangencyType_e.swTangencyNone,
                    true,
                    false,
                    true,
                    0,
                    true,
                    true,
                    MmToMeters(parameters.CircularProfileDiameterMillimeters),
                    0)
                : featureManager.InsertCutSwept5(
                    false,
                    false,
                    (int)swTwistControlType_e.swTwistControlFollowPath,
                    false,
                    false,
                    (int)swTangencyType_e.swTangencyNone,
                    (int)swTangencyType_e.swTangencyNone,
                    false,
                    0,
                    0,
                    (int)swThinWallType_e.swThinWallOneDirection,
                    (int)swTangencyType_e.swTangencyNone,
                    false,
                    true,
                    0,
                    true,
                    false,
                    false,
                    false,
                    true,
                    MmToMeters(parameters.CircularProfileDiameterMillimeters),
                    0);

            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the sweep feature. Verify the path sketch is valid for a circular-profile sweep.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            return string.Format(
                CultureInfo.InvariantCulture,
                "Sweep {0} feature created from {1}; circularProfileDiameter={2:0.###} mm; featureName={3}.",
                parameters.Operation.ToString().ToLowerInvariant(),
                pathName,
                parameters.CircularProfileDiameterMillimeters,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        /// <summary>
        /// Sweeps a named profile sketch along a named path sketch, optionally steered by
        /// guide-curve sketches, as a boss or cut.
        /// </summary>
        public string SweepProfileFeature(SolidWorksSweepProfileFeatureParameters parameters)
        {
            ValidateSweepProfileFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            doc.ClearSelection2(true);
            string profileName;
            // The profile is selected first with mark 1 and without appending, which replaces any
            // prior selection. The guides and path below are then appended to it.
            if (!TrySelectSketchFeatureByName(doc, parameters.ProfileName.Trim(), false, 1, out profileName))
            {
                throw new InvalidOperationException("Sweep profile sketch was not found or could not be selected: " + parameters.ProfileName.Trim());
            }

            // Guides are appended in input order with mark 2, and each resolved name is kept for
            // the summary. An empty array adds none and prints "-". The first guide that cannot be
            // selected throws, and the later ones are not tried.
            var guideCurveNames = new System.Collections.Generic.List<string>();
            for (int i = 0; i < parameters.GuideCurveNames.Length; i++)
            {
                string guideName;
                if (!TrySelectSketchFeatureByName(doc, parameters.GuideCurveNames[i].Trim(), true, 2, out guideName))
                {
                    throw new InvalidOperationException("Sweep guide curve sketch was not found or could not be selected: " + parameters.GuideCurveNames[i].Trim());
                }

                guideCurveNames.Add(guideName);
            }

            string pathName;
            // The path is appended last with mark 4, after the profile and guides, so all three
            // roles are selected when the sweep call runs.
            if (!TrySelectSketchFeatureByName(doc, parameters.PathName.Trim(), true, 4, out pathName))
            {
                throw new InvalidOperationException("Sweep path sketch was not found or could not be selected: " + parameters.PathName.Trim());
            }

            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // The calls match SweepFeature except that the circular-profile flag is false and the
            // diameter is 0, so the selected profile sketch defines the cross-section. Merge is
            // passed only on the boss path.
            Feature feature = parameters.Operation != SolidWorksSweepProfileOperation.Cut
                ? featureManager.InsertProtrusionSwept4(
                    false,
                    false,
                    (int)swTwistControlType_e.swTwistControlFollowPath,
                    false,
                    false,
                    (int)swTangencyType_e.swTangencyNone,
                    (int)swTangencyType_e.swTangencyNone,
                    false,
                    0,
                    0,
                    (int)swThinWallType_e.swThinWallOneDirection,
                    (int)swTangencyType_e.swTangencyNone,
                    parameters.Merge,
                    false,
                    true,
                    0,
                    true,
                    false,
                    0,
                    0)
                : featureManager.InsertCutSwept5(
                    false,
                    false,
                    (int)swTwistControlType_e.swTwistControlFollowPath,
                    false,
                    false,
                    (int)swTangencyType_e.swTangencyNone,
                    (int)swTangencyType_e.swTangencyNone,
                    false,
                    0,
                    0,
                    (int)swThinWallType_e.swThinWallOneDirection,
                    (int)swTangencyType_e.swTangencyNone,
                    false,
                    true,
                    0,
                    true,
                    false,
                    false,
                    false,
                    false,
                    0,
                    0);

            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the sweep profile feature. Verify the profile sketch, path sketch, and guide curves.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            return string.Format(
                CultureInfo.InvariantCulture,
                "Sweep profile {0} feature created from profile={1}; path={2}; guideCurves={3}; merge={4}; featureName={5}.",
                ToParameterValue(parameters.Operation),
                profileName,
                pathName,
                guideCurveNames.Count == 0 ? "-" : string.Join(",", guideCurveNames.ToArray()),
                parameters.Operation == SolidWorksSweepProfileOperation.Boss && parameters.Merge,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        /// <summary>
        /// Mirrors selected features or bodies about a plane. If the geometry-pattern option makes
        /// creation fail, it retries once without it.
        /// </summary>
        public string MirrorFeature(SolidWorksMirrorFeatureParameters parameters)
        {
            ValidateMirrorFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            // The selection helper decides whether bodies or features are mirrored and records the
            // plane and seed names used in the summary.
            SolidWorksMirrorSelection selection = PrepareMirrorFeatureSelection(doc, parameters);
            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // Requested and applied geometry-pattern states are tracked separately, so the summary
            // can show when the option was dropped.
            bool geometryPatternApplied = parameters.GeometryPattern;
            bool geometryPatternFallback = false;
            var feature = featureManager.InsertMirrorFeature2(
                selection.MirrorsBodies,
                geometryPatternApplied,
                parameters.Merge,
                parameters.Knit,
                ToSolidWorksMirrorFeatureScope(parameters.Scope));
            // The retry happens only when geometry pattern was requested and the first call
            // returned null. The selection is rebuilt rather than relying on what the failed call
            // left selected.
            if (feature == null && parameters.GeometryPattern)
            {
                geometryPatternFallback = true;
                geometryPatternApplied = false;
                selection = PrepareMirrorFeatureSelection(doc, parameters);
                feature = featureManager.InsertMirrorFeature2(
                    selection.MirrorsBodies,
                    false,
                    parameters.Merge,
                    parameters.Knit,
                    ToSolidWorksMirrorFeatureScope(parameters.Scope));
            }

            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the mirror feature. Verify the mirror plane, selected objects, and mirror options.");
            }

            // Visual properties are applied to the finished feature as a separate step. The
            // Try-named helper is given the caller's flag.
            TryApplyMirrorVisualProperties(feature, doc, parameters.PropagateVisualProperties);

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            // Merge and knit are reported only when bodies are mirrored; for feature mirrors they
            // always print false.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Mirror feature created from {0} about {1}; selectionType={2}; geometryPatternRequested={3}; geometryPatternApplied={4}; geometryPatternFallback={5}; merge={6}; knit={7}; propagateVisualProperties={8}; scope={9}; featureName={10}.",
                string.Join(", ", selection.SelectionNames),
                selection.MirrorPlaneName,
                selection.SelectionTypeLabel,
                parameters.GeometryPattern,
                geometryPatternApplied,
                geometryPatternFallback,
                selection.MirrorsBodies && parameters.Merge,
                selection.MirrorsBodies && parameters.Knit,
                parameters.PropagateVisualProperties,
                ToParameterValue(parameters.Scope),
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        /// <summary>
        /// Creates a one- or two-direction linear pattern feature, dropping the geometry-pattern
        /// and vary-sketch options if creation fails with them.
        /// </summary>
        public string LinearPatternFeature(SolidWorksLinearPatternFeatureParameters parameters)
        {
            ValidateLinearPatternFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // A null Direction2 means a one-direction pattern. This flag is passed down so
            // direction-two arguments fall back to neutral values.
            bool hasDirection2 = parameters.Direction2 != null;
            SolidWorksLinearPatternCreationResult creation = CreateLinearPatternFeatureWithFallbacks(
                doc,
                featureManager,
                parameters,
                hasDirection2);
            Feature feature = creation.Feature;

            // Settings that the creation call does not take are applied afterwards. patternsBodies
            // comes from the selection of the attempt that succeeded.
            TryApplyLinearPatternSettings(
                feature,
                doc,
                creation.Selection.PatternsBodies,
                parameters.PropagateVisualProperties,
                parameters.Scope);

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            // Fallback flags are true when an option was requested but the successful attempt ran
            // without it. Direction 2 prints "-" when absent.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Linear pattern feature created from {0}; selectionType={1}; direction1={2} x {3} at {4:0.###} mm; direction2={5}; geometryPatternRequested={6}; geometryPatternApplied={7}; geometryPatternFallback={8}; varySketchRequested={9}; varySketchApplied={10}; varySketchFallback={11}; propagateVisualProperties={12}; scope={13}; featureName={14}.",
                string.Join(", ", creation.Selection.SelectionNames),
                creation.Selection.SelectionTypeLabel,
                creation.Selection.Direction1Name,
                parameters.Direction1.Count,
                parameters.Direction1.SpacingMillimeters,
                hasDirection2
                    ? string.Format(CultureInfo.InvariantCulture, "{0} x {1} at {2:0.###} mm", creation.Selection.Direction2Name, parameters.Direction2.Count, parameters.Direction2.SpacingMillimeters)
                    : "-",
                parameters.GeometryPattern,
                creation.GeometryPatternApplied,
                parameters.GeometryPattern && !creation.GeometryPatternApplied,
                parameters.VarySketch,
                creation.VarySketchApplied,
                parameters.VarySketch && !creation.VarySketchApplied,
                parameters.PropagateVisualProperties,
                ToParameterValue(parameters.Scope),
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        /// <summary>
        /// Builds an ordered list of option combinations and returns the first one that creates a
        /// feature. With both options requested it tries (geometry, vary) as (T,T), (T,F), (F,T),
        /// (F,F). With only varySketch it tries (F,T) then (F,F), and with neither it makes a
        /// single (F,F) attempt.
        /// </summary>
        private static SolidWorksLinearPatternCreationResult CreateLinearPatternFeatureWithFallbacks(
            ModelDoc2 doc,
            FeatureManager featureManager,
            SolidWorksLinearPatternFeatureParameters parameters,
            bool hasDirection2)
        {
            var attempts = new System.Collections.Generic.List<SolidWorksLinearPatternCreationAttempt>();
            // The caller's exact combination is always tried first, so requested options are only
            // dropped after a failure.
            attempts.Add(new SolidWorksLinearPatternCreationAttempt(parameters.GeometryPattern, parameters.VarySketch));
            if (parameters.VarySketch)
            {
                attempts.Add(new SolidWorksLinearPatternCreationAttempt(parameters.GeometryPattern, false));
            }

            if (parameters.GeometryPattern)
            {
                attempts.Add(new SolidWorksLinearPatternCreationAttempt(false, parameters.VarySketch));
            }

            if (parameters.GeometryPattern || parameters.VarySketch)
            {
                attempts.Add(new SolidWorksLinearPatternCreationAttempt(false, false));
            }

            // Each attempt rebuilds the selection inside TryCreateLinearPatternFeature. The
            // returned result records that attempt's options as the applied ones.
            for (int i = 0; i < attempts.Count; i++)
            {
                SolidWorksLinearPatternCreationAttempt attempt = attempts[i];
                SolidWorksLinearPatternSelection selection;
                Feature feature;
                if (TryCreateLinearPatternFeature(
                    doc,
                    featureManager,
                    parameters,
                    hasDirection2,
                    attempt.GeometryPattern,
                    attempt.VarySketch,
                    out selection,
                    out feature))
                {
                    return new SolidWorksLinearPatternCreationResult
                    {
                        Feature = feature,
                        Selection = selection,
                        GeometryPatternApplied = attempt.GeometryPattern,
                        VarySketchApplied = attempt.VarySketch
                    };
                }
            }

            // Reached only when every combination in the list failed.
            throw new InvalidOperationException("SolidWorks failed to create the linear pattern feature. Verify the seed selections, direction references, counts, spacing, and optional geometryPattern/varySketch compatibility.");
        }

        /// <summary>
        /// Rebuilds the seed and direction selection, then calls the linear pattern API once. It
        /// returns false instead of throwing for null results and for COM or invalid-operation
        /// exceptions.
        /// </summary>
        private static bool TryCreateLinearPatternFeature(
            ModelDoc2 doc,
            FeatureManager featureManager,
            SolidWorksLinearPatternFeatureParameters parameters,
            bool hasDirection2,
            bool geometryPattern,
            bool varySketch,
            out SolidWorksLinearPatternSelection selection,
            out Feature feature)
        {
            // The selection is prepared outside the try block, so a selection error propagates and
            // stops all remaining attempts instead of falling back.
            selection = PrepareLinearPatternFeatureSelection(doc, parameters);
            feature = null;

            try
            {
                // Without a second direction, direction two gets count 1, spacing 0, no reverse
                // and no seed-only flag, and the direction-two flag is false. Spacings are
                // converted to metres, and the two empty strings skip no instances.
                feature = featureManager.FeatureLinearPattern5(
                    parameters.Direction1.Count,
                    MmToMeters(parameters.Direction1.SpacingMillimeters),
                    hasDirection2 ? parameters.Direction2.Count : 1,
                    hasDirection2 ? MmToMeters(parameters.Direction2.SpacingMillimeters) : 0,
                    parameters.Direction1.Reverse,
                    hasDirection2 && parameters.Direction2.Reverse,
                    string.Empty,
                    string.Empty,
                    geometryPattern,
                    varySketch,
                    false,
                    false,
                    true,
                    hasDirection2,
                    false,
                    false,
                    false,
                    false,
                    0,
                    0,
                    hasDirection2 && parameters.Direction2.PatternSeedOnly,
                    false);
            }
            catch (COMException)
            {
                feature = null;
            }
            catch (InvalidComObjectException)
            {
                feature = null;
            }
            catch (InvalidOperationException)
            {
                feature = null;
            }

            return feature != null;
        }

        /// <summary>
        /// Creates a Hole Wizard hole on a prepared face or plane selection. It maps type,
        /// standard, fastener type and end condition to SolidWorks values and passes twelve extra
        /// data values by position.
        /// </summary>
        public string HoleWizardFeature(SolidWorksHoleWizardFeatureParameters parameters)
        {
            ValidateHoleWizardFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            // Selection must come before HoleWizard5, which places holes on the current selection.
            // The returned name is used only in the summary.
            string selectionName = PrepareHoleWizardSelection(doc, parameters);

            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // The standard is resolved first because the fastener-type mapping takes it as input.
            int standard = ToSolidWorksHoleWizardStandard(parameters);
            int fastenerType = ToSolidWorksHoleWizardFastenerType(parameters, standard);
            // Indices 0 to 11 are read by position below, so BuildHoleWizardValues must return at
            // least twelve values in the order HoleWizard5 expects.
            double[] holeWizardDataArgs = BuildHoleWizardValues(parameters);

            // A missing FeatureScope falls back to a default-constructed scope object, so the five
            // scope arguments are never read from null.
            var scope = parameters.FeatureScope ?? new SolidWorksHoleWizardFeatureScopeParameters();
            // The end condition is narrowed to short, as HoleWizard5 requires. Diameter, depth and
            // slot length go through ParameterLength with their Has flags, so unset values are not
            // taken from the raw millimetre fields. A blank ThreadClass is sent as an empty
            // string.
            var feature = featureManager.HoleWizard5(
                ToSolidWorksHoleWizardType(parameters.Type),
                standard,
                fastenerType,
                parameters.Size.Trim(),
                (short)ToSolidWorksHoleWizardEndCondition(parameters.EndCondition),
                ParameterLength(parameters.HasDiameter, parameters.DiameterMillimeters),
                ParameterLength(parameters.HasDepth, parameters.DepthMillimeters),
                ParameterLength(parameters.HasSlotLength, parameters.SlotLengthMillimeters),
                holeWizardDataArgs[0],
                holeWizardDataArgs[1],
                holeWizardDataArgs[2],
                holeWizardDataArgs[3],
                holeWizardDataArgs[4],
                holeWizardDataArgs[5],
                holeWizardDataArgs[6],
                holeWizardDataArgs[7],
                holeWizardDataArgs[8],
                holeWizardDataArgs[9],
                holeWizardDataArgs[10],
                holeWizardDataArgs[11],
                string.IsNullOrWhiteSpace(parameters.ThreadClass) ? string.Empty : parameters.ThreadClass.Trim(),
                parameters.Reverse,
                scope.FeatureScope,
                scope.AutoSelect,
                scope.AssemblyFeatureScope,
                scope.AutoSelectComponents,
                scope.PropagateFeatureToParts);

            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the Hole Wizard feature. Verify the selected face or plane, size, standard, fastener type, and end-condition reference.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            // The summary prints the numeric standard and fastener indices that were actually
            // passed. Unset optional lengths are formatted by OptionalMillimeterDisplay according
            // to their Has flags.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Hole Wizard {0} feature created on {1}; size={2}; standardIndex={3}; fastenerTypeIndex={4}; endCondition={5}; depth={6}; diameter={7}; slotLength={8}; reverse={9}; featureName={10}.",
                ToParameterValue(parameters.Type),
                selectionName,
                parameters.Size.Trim(),
                standard,
                fastenerType,
                ToParameterValue(parameters.EndCondition),
                OptionalMillimeterDisplay(parameters.HasDepth, parameters.DepthMillimeters),
                OptionalMillimeterDisplay(parameters.HasDiameter, parameters.DiameterMillimeters),
                OptionalMillimeterDisplay(parameters.HasSlotLength, parameters.SlotLengthMillimeters),
                parameters.Reverse,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }
    }
}
