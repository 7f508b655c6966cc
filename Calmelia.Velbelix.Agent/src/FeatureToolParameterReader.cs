/*
 * Turns the loosely typed parameter dictionary of a feature tool call into a typed SolidWorks
 * feature parameter object, one public Read method per feature kind. Each Read method fills a new
 * object through an initializer, taking strings, numbers, booleans and string arrays from
 * ToolParameterReader and points from SketchToolParameterReader. Text options become enum values
 * through private Parse helpers that normalise the text, match it against fixed alias lists and
 * throw ArgumentException on anything else. Nested child objects are read by private helpers that
 * mostly return null when the child is absent. Numeric options that default to zero get a matching
 * Has flag from HasValue, so an omitted value and an explicit zero can be told apart. The class
 * keeps no state and works only on the dictionary passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent {
    /// <summary>
    /// Holds no fields, so calls need no setup and no ordering between them. Every
    /// ArgumentException thrown by the parsers below passes straight out to the caller, because
    /// nothing here catches it.
    /// </summary>
    internal static class FeatureToolParameterReader {
        /// <summary>
        /// operation, target and endCondition are read without a default and must match an alias in
        /// ParseOperation, ParseTarget or ParseEndCondition. A null that reaches those parsers
        /// becomes an empty string and throws. depth and draft fall back to 0, and HasDepth and
        /// HasDraft record whether a non-null value was sent. For example, "depth": 0 and an
        /// omitted depth both give DepthMillimeters 0, but only the first sets HasDepth. merge
        /// defaults to true and reverse to false.
        /// </summary>
        public static SolidWorksExtrudeFeatureParameters ReadExtrudeFeature(Dictionary<string, object> parameters) {
            // Initializer assignments run in written order. When several values are bad, the first
            // failing one decides which exception the caller sees: here operation is checked
            // before target, and target before endCondition.
            return new SolidWorksExtrudeFeatureParameters {
                Operation = ParseOperation(ToolParameterReader.GetString(parameters, "operation")),
                Target = ParseTarget(ToolParameterReader.GetString(parameters, "target")),
                SketchName = ToolParameterReader.GetString(parameters, "sketchName", null),
                EndCondition = ParseEndCondition(ToolParameterReader.GetString(parameters, "endCondition")),
                DepthMillimeters = ToolParameterReader.GetDouble(parameters, "depth", 0),
                HasDepth = HasValue(parameters, "depth"),
                Reverse = ToolParameterReader.GetBoolean(parameters, "reverse", false),
                Merge = ToolParameterReader.GetBoolean(parameters, "merge", true),
                DraftAngleDegrees = ToolParameterReader.GetDouble(parameters, "draft", 0),
                HasDraft = HasValue(parameters, "draft"),
                ThinFeature = ReadThinFeature(parameters),
                EndReferenceName = ToolParameterReader.GetString(parameters, "endReferenceName", null),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// The angle defaults to a full 360 degrees when absent. secondAngle defaults to 0, with
        /// HasSecondAngle showing whether it was supplied. Only operation and target are read
        /// without a default. axisType falls back to "auto" and direction to "one_direction", and
        /// axisName may stay null. The revolve parsers use their own alias lists, so some extrude
        /// aliases, such as the Chinese-text ones, are rejected here.
        /// </summary>
        public static SolidWorksRevolveFeatureParameters ReadRevolveFeature(Dictionary<string, object> parameters) {
            return new SolidWorksRevolveFeatureParameters {
                Operation = ParseRevolveOperation(ToolParameterReader.GetString(parameters, "operation")),
                Target = ParseRevolveTarget(ToolParameterReader.GetString(parameters, "target")),
                SketchName = ToolParameterReader.GetString(parameters, "sketchName", null),
                AxisName = ToolParameterReader.GetString(parameters, "axisName", null),
                AxisType = ParseRevolveAxisType(ToolParameterReader.GetString(parameters, "axisType", "auto")),
                Direction = ParseRevolveDirection(ToolParameterReader.GetString(parameters, "direction", "one_direction")),
                AngleDegrees = ToolParameterReader.GetDouble(parameters, "angle", 360),
                SecondAngleDegrees = ToolParameterReader.GetDouble(parameters, "secondAngle", 0),
                HasSecondAngle = HasValue(parameters, "secondAngle"),
                Reverse = ToolParameterReader.GetBoolean(parameters, "reverse", false),
                Merge = ToolParameterReader.GetBoolean(parameters, "merge", true),
                ThinFeature = ReadThinFeature(parameters),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// operation falls back to "boss". ParseSweepOperation also maps an empty or blank string
        /// to Boss, so "operation": "  " gives a boss sweep rather than an error. pathName and
        /// circularProfileDiameter are read without defaults, and the diameter is stored as
        /// millimetres without any range check in this method.
        /// </summary>
        public static SolidWorksSweepFeatureParameters ReadSweepFeature(Dictionary<string, object> parameters) {
            return new SolidWorksSweepFeatureParameters {
                Operation = ParseSweepOperation(ToolParameterReader.GetString(parameters, "operation", "boss")),
                PathName = ToolParameterReader.GetString(parameters, "pathName"),
                CircularProfileDiameterMillimeters = ToolParameterReader.GetDouble(parameters, "circularProfileDiameter"),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// Like the plain sweep, operation defaults to "boss" and a blank value also means boss.
        /// Here both profileName and pathName are read without defaults, and merge defaults to
        /// true.
        /// </summary>
        public static SolidWorksSweepProfileFeatureParameters ReadSweepProfileFeature(Dictionary<string, object> parameters) {
            // guideCurveNames is optional. GetRequiredStringArray runs only when HasValue finds a
            // non-null entry, so a missing key or an explicit null gives an empty array instead of
            // going through the required-array path.
            return new SolidWorksSweepProfileFeatureParameters {
                Operation = ParseSweepProfileOperation(ToolParameterReader.GetString(parameters, "operation", "boss")),
                ProfileName = ToolParameterReader.GetString(parameters, "profileName"),
                PathName = ToolParameterReader.GetString(parameters, "pathName"),
                GuideCurveNames = HasValue(parameters, "guideCurveNames") ? ToolParameterReader.GetRequiredStringArray(parameters, "guideCurveNames") : new string[0],
                Merge = ToolParameterReader.GetBoolean(parameters, "merge", true),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// selectionNames goes through GetRequiredStringArray, while mirrorPlane is read without a
        /// default. The boolean options default to false, except propagateVisualProperties, which
        /// defaults to true. selectionType and scope default to "auto" and "all_bodies". Both use
        /// mirror-specific parsers that return mirror enums even though their alias lists match the
        /// pattern parsers word for word.
        /// </summary>
        public static SolidWorksMirrorFeatureParameters ReadMirrorFeature(Dictionary<string, object> parameters) {
            return new SolidWorksMirrorFeatureParameters {
                MirrorPlane = ToolParameterReader.GetString(parameters, "mirrorPlane"),
                SelectionNames = ToolParameterReader.GetRequiredStringArray(parameters, "selectionNames"),
                SelectionType = ParseMirrorSelectionType(ToolParameterReader.GetString(parameters, "selectionType", "auto")),
                GeometryPattern = ToolParameterReader.GetBoolean(parameters, "geometryPattern", false),
                Merge = ToolParameterReader.GetBoolean(parameters, "merge", false),
                Knit = ToolParameterReader.GetBoolean(parameters, "knit", false),
                PropagateVisualProperties = ToolParameterReader.GetBoolean(parameters, "propagateVisualProperties", true),
                Scope = ParseMirrorFeatureScope(ToolParameterReader.GetString(parameters, "scope", "all_bodies")),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// direction1 is required and direction2 is optional, through the last argument to
        /// ReadLinearPatternDirection. A pattern without direction1 throws "direction1 is
        /// required.", while a missing direction2 leaves Direction2 null. The seed list comes from
        /// selectionNames, and selectionType and scope default to "auto" and "all_bodies".
        /// </summary>
        public static SolidWorksLinearPatternFeatureParameters ReadLinearPatternFeature(Dictionary<string, object> parameters) {
            return new SolidWorksLinearPatternFeatureParameters {
                SelectionNames = ToolParameterReader.GetRequiredStringArray(parameters, "selectionNames"),
                SelectionType = ParsePatternSeedSelectionType(ToolParameterReader.GetString(parameters, "selectionType", "auto")),
                Direction1 = ReadLinearPatternDirection(parameters, "direction1", false),
                Direction2 = ReadLinearPatternDirection(parameters, "direction2", true),
                GeometryPattern = ToolParameterReader.GetBoolean(parameters, "geometryPattern", false),
                VarySketch = ToolParameterReader.GetBoolean(parameters, "varySketch", false),
                PropagateVisualProperties = ToolParameterReader.GetBoolean(parameters, "propagateVisualProperties", true),
                Scope = ParsePatternFeatureScope(ToolParameterReader.GetString(parameters, "scope", "all_bodies")),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// type and size are read without defaults. standard falls back to "auto", endCondition to
        /// "through_all" and fit to "default". Each optional number (standardIndex,
        /// fastenerTypeIndex, diameter, depth, slotLength, drillAngle, offsetDistance) defaults to
        /// 0 with a Has flag. The countersink, counterbore, thread and featureScope children are
        /// null when absent. targetPoint falls back to null rather than to an origin point.
        /// </summary>
        public static SolidWorksHoleWizardFeatureParameters ReadHoleWizardFeature(Dictionary<string, object> parameters) {
            // Because assignments run in order, a malformed rawValues array throws from
            // ReadHoleWizardRawValues before HasRawValues is computed. HasRawValues is therefore
            // true only for an array the reader accepted, of 1 to 12 numbers. locations gives an
            // empty array when absent, never null.
            return new SolidWorksHoleWizardFeatureParameters {
                Type = ParseHoleWizardType(ToolParameterReader.GetString(parameters, "type")),
                Standard = ParseHoleWizardStandard(ToolParameterReader.GetString(parameters, "standard", "auto")),
                StandardIndex = ToolParameterReader.GetInteger(parameters, "standardIndex", 0),
                HasStandardIndex = HasValue(parameters, "standardIndex"),
                FastenerType = ToolParameterReader.GetString(parameters, "fastenerType", null),
                FastenerTypeIndex = ToolParameterReader.GetInteger(parameters, "fastenerTypeIndex", 0),
                HasFastenerTypeIndex = HasValue(parameters, "fastenerTypeIndex"),
                Size = ToolParameterReader.GetString(parameters, "size"),
                EndCondition = ParseHoleWizardEndCondition(ToolParameterReader.GetString(parameters, "endCondition", "through_all")),
                DiameterMillimeters = ToolParameterReader.GetDouble(parameters, "diameter", 0),
                HasDiameter = HasValue(parameters, "diameter"),
                DepthMillimeters = ToolParameterReader.GetDouble(parameters, "depth", 0),
                HasDepth = HasValue(parameters, "depth"),
                SlotLengthMillimeters = ToolParameterReader.GetDouble(parameters, "slotLength", 0),
                HasSlotLength = HasValue(parameters, "slotLength"),
                Fit = ParseHoleWizardFit(ToolParameterReader.GetString(parameters, "fit", "default")),
                DrillAngleDegrees = ToolParameterReader.GetDouble(parameters, "drillAngle", 0),
                HasDrillAngle = HasValue(parameters, "drillAngle"),
                Reverse = ToolParameterReader.GetBoolean(parameters, "reverse", false),
                TargetName = ToolParameterReader.GetString(parameters, "targetName", null),
                TargetPoint = SketchToolParameterReader.ReadOptionalPoint(parameters, "targetPoint", null),
                EndReferenceName = ToolParameterReader.GetString(parameters, "endReferenceName", null),
                OffsetDistanceMillimeters = ToolParameterReader.GetDouble(parameters, "offsetDistance", 0),
                HasOffsetDistance = HasValue(parameters, "offsetDistance"),
                Countersink = ReadHoleWizardCountersink(parameters),
                Counterbore = ReadHoleWizardCounterbore(parameters),
                Thread = ReadHoleWizardThread(parameters),
                FeatureScope = ReadHoleWizardFeatureScope(parameters),
                Locations = ReadHoleWizardLocations(parameters),
                RawValues = ReadHoleWizardRawValues(parameters),
                HasRawValues = HasValue(parameters, "rawValues"),
                ThreadClass = ToolParameterReader.GetString(parameters, "threadClass", null),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// radius is read without a default. selectionType defaults to "auto", and
        /// ParseSelectionType maps "point" and "vertices" to Vertex. tangentPropagation and
        /// keepFeatures both default to true, unlike the chamfer reader, where keepFeatures
        /// defaults to false.
        /// </summary>
        public static SolidWorksFilletFeatureParameters ReadFilletFeature(Dictionary<string, object> parameters) {
            return new SolidWorksFilletFeatureParameters {
                SelectionNames = ToolParameterReader.GetRequiredStringArray(parameters, "selectionNames"),
                SelectionType = ParseSelectionType(ToolParameterReader.GetString(parameters, "selectionType", "auto")),
                RadiusMillimeters = ToolParameterReader.GetDouble(parameters, "radius"),
                TangentPropagation = ToolParameterReader.GetBoolean(parameters, "tangentPropagation", true),
                KeepFeatures = ToolParameterReader.GetBoolean(parameters, "keepFeatures", true),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// distance is read without a default, while distance2 falls back to 0 with HasDistance2.
        /// angle falls back to 45 degrees with HasAngle, so an omitted angle still carries 45 but
        /// is flagged as not given. selectionType defaults to "edge" here rather than "auto". mode
        /// defaults to "equal_distance", which needs only distance.
        /// </summary>
        public static SolidWorksChamferFeatureParameters ReadChamferFeature(Dictionary<string, object> parameters) {
            return new SolidWorksChamferFeatureParameters {
                SelectionNames = ToolParameterReader.GetRequiredStringArray(parameters, "selectionNames"),
                SelectionType = ParseSelectionType(ToolParameterReader.GetString(parameters, "selectionType", "edge")),
                Mode = ParseChamferMode(ToolParameterReader.GetString(parameters, "mode", "equal_distance")),
                DistanceMillimeters = ToolParameterReader.GetDouble(parameters, "distance"),
                Distance2Millimeters = ToolParameterReader.GetDouble(parameters, "distance2", 0),
                HasDistance2 = HasValue(parameters, "distance2"),
                AngleDegrees = ToolParameterReader.GetDouble(parameters, "angle", 45),
                HasAngle = HasValue(parameters, "angle"),
                FlipDirection = ToolParameterReader.GetBoolean(parameters, "flipDirection", false),
                TangentPropagation = ToolParameterReader.GetBoolean(parameters, "tangentPropagation", true),
                KeepFeatures = ToolParameterReader.GetBoolean(parameters, "keepFeatures", false),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// teeth and module are read without defaults. faceWidth and pressureAngle fall back to the
        /// DefaultFaceWidthMillimeters and DefaultPressureAngleDegrees constants of
        /// InvoluteSpurGearGeometry. rotation, backlash and profileShift default to 0 with no Has
        /// flag. center falls back to a default-constructed point, and targetName to "front".
        /// </summary>
        public static SolidWorksInvoluteSpurGearFeatureParameters ReadInvoluteSpurGearFeature(Dictionary<string, object> parameters) {
            return new SolidWorksInvoluteSpurGearFeatureParameters {
                Teeth = ToolParameterReader.GetInteger(parameters, "teeth"),
                ModuleMillimeters = ToolParameterReader.GetDouble(parameters, "module"),
                FaceWidthMillimeters = ToolParameterReader.GetDouble(parameters, "faceWidth", InvoluteSpurGearGeometry.DefaultFaceWidthMillimeters),
                PressureAngleDegrees = ToolParameterReader.GetDouble(parameters, "pressureAngle", InvoluteSpurGearGeometry.DefaultPressureAngleDegrees),
                BoreDiameterMillimeters = ToolParameterReader.GetDouble(parameters, "boreDiameter", 0),
                HasBoreDiameter = HasValue(parameters, "boreDiameter"),
                Center = SketchToolParameterReader.ReadOptionalPoint(parameters, "center", new SolidWorksSketchPoint()),
                RotationDegrees = ToolParameterReader.GetDouble(parameters, "rotation", 0),
                BacklashMillimeters = ToolParameterReader.GetDouble(parameters, "backlash", 0),
                ProfileShiftCoefficient = ToolParameterReader.GetDouble(parameters, "profileShift", 0),
                TargetName = ToolParameterReader.GetString(parameters, "targetName", "front"),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// kind, teeth and faceWidth are read without defaults. Only pitchDiameter and boreDiameter
        /// carry Has flags. The external and ring diameters default to 0 with no flag, so an
        /// omitted diameter and an explicit 0 cannot be told apart in the result. merge defaults to
        /// false, and center and targetName follow the involute gear reader.
        /// </summary>
        public static SolidWorksSimplifiedSpurGearFeatureParameters ReadSimplifiedSpurGearFeature(Dictionary<string, object> parameters) {
            return new SolidWorksSimplifiedSpurGearFeatureParameters {
                Kind = ParseSimplifiedSpurGearKind(ToolParameterReader.GetString(parameters, "kind")),
                Teeth = ToolParameterReader.GetInteger(parameters, "teeth"),
                FaceWidthMillimeters = ToolParameterReader.GetDouble(parameters, "faceWidth"),
                PitchDiameterMillimeters = ToolParameterReader.GetDouble(parameters, "pitchDiameter", 0),
                HasPitchDiameter = HasValue(parameters, "pitchDiameter"),
                ExternalRootDiameterMillimeters = ToolParameterReader.GetDouble(parameters, "externalRootDiameter", 0),
                ExternalOutsideDiameterMillimeters = ToolParameterReader.GetDouble(parameters, "externalOutsideDiameter", 0),
                RingOutsideDiameterMillimeters = ToolParameterReader.GetDouble(parameters, "ringOutsideDiameter", 0),
                RingInternalRootDiameterMillimeters = ToolParameterReader.GetDouble(parameters, "ringInternalRootDiameter", 0),
                RingInternalTipDiameterMillimeters = ToolParameterReader.GetDouble(parameters, "ringInternalTipDiameter", 0),
                BoreDiameterMillimeters = ToolParameterReader.GetDouble(parameters, "boreDiameter", 0),
                HasBoreDiameter = HasValue(parameters, "boreDiameter"),
                Center = SketchToolParameterReader.ReadOptionalPoint(parameters, "center", new SolidWorksSketchPoint()),
                RotationDegrees = ToolParameterReader.GetDouble(parameters, "rotation", 0),
                Merge = ToolParameterReader.GetBoolean(parameters, "merge", false),
                TargetName = ToolParameterReader.GetString(parameters, "targetName", "front"),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// innerRadius, outerRadius, angleWidth and depth are read without defaults. centerAngle
        /// falls back to 0 degrees and arcSegments to 8, and center to a default-constructed point.
        /// merge defaults to false and targetName to "front".
        /// </summary>
        public static SolidWorksAnnularWedgeFeatureParameters ReadAnnularWedgeFeature(Dictionary<string, object> parameters) {
            return new SolidWorksAnnularWedgeFeatureParameters {
                InnerRadiusMillimeters = ToolParameterReader.GetDouble(parameters, "innerRadius"),
                OuterRadiusMillimeters = ToolParameterReader.GetDouble(parameters, "outerRadius"),
                CenterAngleDegrees = ToolParameterReader.GetDouble(parameters, "centerAngle", 0),
                AngleWidthDegrees = ToolParameterReader.GetDouble(parameters, "angleWidth"),
                DepthMillimeters = ToolParameterReader.GetDouble(parameters, "depth"),
                Center = SketchToolParameterReader.ReadOptionalPoint(parameters, "center", new SolidWorksSketchPoint()),
                ArcSegments = ToolParameterReader.GetInteger(parameters, "arcSegments", 8),
                Merge = ToolParameterReader.GetBoolean(parameters, "merge", false),
                TargetName = ToolParameterReader.GetString(parameters, "targetName", "front"),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
        }

        /// <summary>
        /// endCondition falls back to "through_all" and is parsed with the extrude end-condition
        /// parser, so any extrude alias is accepted here. depth defaults to 0 with HasDepth.
        /// cornerRadius is read without a default.
        /// </summary>
        public static SolidWorksRoundedPolygonCutoutFeatureParameters ReadRoundedPolygonCutoutFeature(Dictionary<string, object> parameters) {
            var definition = new SolidWorksRoundedPolygonCutoutFeatureParameters {
                CornerRadiusMillimeters = ToolParameterReader.GetDouble(parameters, "cornerRadius"),
                EndCondition = ParseEndCondition(ToolParameterReader.GetString(parameters, "endCondition", "through_all")),
                DepthMillimeters = ToolParameterReader.GetDouble(parameters, "depth", 0),
                HasDepth = HasValue(parameters, "depth"),
                Reverse = ToolParameterReader.GetBoolean(parameters, "reverse", false),
                TargetName = ToolParameterReader.GetString(parameters, "targetName", "front"),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
            // The vertices are appended to the Vertices collection after the initializer
            // completes. A bad vertex list therefore throws only after the scalar fields have
            // parsed. ReadPointList gets the key "vertices" and the number 3.
            foreach (var item in SketchToolParameterReader.ReadPointList(parameters, "vertices", 3))
                definition.Vertices.Add(item);
            return definition;
        }

        /// <summary>
        /// Same layout as the cutout reader, but operation is parsed (default "boss") and
        /// endCondition falls back to "blind" instead of "through_all". merge defaults to true.
        /// </summary>
        public static SolidWorksRoundedPolygonFeatureParameters ReadRoundedPolygonFeature(Dictionary<string, object> parameters) {
            var definition = new SolidWorksRoundedPolygonFeatureParameters {
                Operation = ParseOperation(ToolParameterReader.GetString(parameters, "operation", "boss")),
                CornerRadiusMillimeters = ToolParameterReader.GetDouble(parameters, "cornerRadius"),
                EndCondition = ParseEndCondition(ToolParameterReader.GetString(parameters, "endCondition", "blind")),
                DepthMillimeters = ToolParameterReader.GetDouble(parameters, "depth", 0),
                HasDepth = HasValue(parameters, "depth"),
                Reverse = ToolParameterReader.GetBoolean(parameters, "reverse", false),
                Merge = ToolParameterReader.GetBoolean(parameters, "merge", true),
                TargetName = ToolParameterReader.GetString(parameters, "targetName", "front"),
                FeatureName = ToolParameterReader.GetString(parameters, "featureName", null)
            };
            // Vertices are added after the initializer, as in the cutout reader, so all scalar
            // parsing failures surface before any vertex error.
            foreach (var item in SketchToolParameterReader.ReadPointList(parameters, "vertices", 3))
                definition.Vertices.Add(item);
            return definition;
        }

        /// <summary>
        /// Returns null when the countersink child is missing or null, and the hole reader keeps
        /// that null as "no countersink settings". Each number defaults to 0 with a Has flag.
        /// headClearanceType is parsed even when absent, using the "increased_countersink"
        /// fallback, so HasHeadClearanceType is the only sign of whether it was sent.
        /// </summary>
        private static SolidWorksHoleWizardCountersinkParameters ReadHoleWizardCountersink(Dictionary<string, object> parameters) {
            var child = ToolParameterReader.GetObject(parameters, "countersink", null);
            if (child == null) return null;
            return new SolidWorksHoleWizardCountersinkParameters {
                NearDiameterMillimeters = ToolParameterReader.GetDouble(child, "nearDiameter", 0),
                HasNearDiameter = HasValue(child, "nearDiameter"),
                NearAngleDegrees = ToolParameterReader.GetDouble(child, "nearAngle", 0),
                HasNearAngle = HasValue(child, "nearAngle"),
                FarDiameterMillimeters = ToolParameterReader.GetDouble(child, "farDiameter", 0),
                HasFarDiameter = HasValue(child, "farDiameter"),
                FarAngleDegrees = ToolParameterReader.GetDouble(child, "farAngle", 0),
                HasFarAngle = HasValue(child, "farAngle"),
                HeadClearanceMillimeters = ToolParameterReader.GetDouble(child, "headClearance", 0),
                HasHeadClearance = HasValue(child, "headClearance"),
                HeadClearanceType = ParseHoleWizardHeadClearanceType(ToolParameterReader.GetString(child, "headClearanceType", "increased_countersink")),
                HasHeadClearanceType = HasValue(child, "headClearanceType")
            };
        }

        /// <summary>
        /// Same pattern as the countersink reader: null for a missing child, 0 plus a Has flag for
        /// each diameter, depth, clearance and under-head countersink value. It has no enum fields,
        /// so an empty counterbore object yields all zeros and all flags false.
        /// </summary>
        private static SolidWorksHoleWizardCounterboreParameters ReadHoleWizardCounterbore(Dictionary<string, object> parameters) {
            var child = ToolParameterReader.GetObject(parameters, "counterbore", null);
            if (child == null) return null;
            return new SolidWorksHoleWizardCounterboreParameters {
                DiameterMillimeters = ToolParameterReader.GetDouble(child, "diameter", 0),
                HasDiameter = HasValue(child, "diameter"),
                DepthMillimeters = ToolParameterReader.GetDouble(child, "depth", 0),
                HasDepth = HasValue(child, "depth"),
                HeadClearanceMillimeters = ToolParameterReader.GetDouble(child, "headClearance", 0),
                HasHeadClearance = HasValue(child, "headClearance"),
                UnderHeadCountersinkDiameterMillimeters = ToolParameterReader.GetDouble(child, "underHeadCountersinkDiameter", 0),
                HasUnderHeadCountersinkDiameter = HasValue(child, "underHeadCountersinkDiameter"),
                UnderHeadCountersinkAngleDegrees = ToolParameterReader.GetDouble(child, "underHeadCountersinkAngle", 0),
                HasUnderHeadCountersinkAngle = HasValue(child, "underHeadCountersinkAngle")
            };
        }

        /// <summary>
        /// Each of the three enum fields is parsed from a fallback when absent: "none" for
        /// cosmeticThread, "blind" for endCondition and "plug" for tapType. Each is paired with a
        /// Has flag. The key "cosmeticThread" fills CosmeticThreadType, and an unknown value throws
        /// with the thread.-prefixed messages below.
        /// </summary>
        private static SolidWorksHoleWizardThreadParameters ReadHoleWizardThread(Dictionary<string, object> parameters) {
            var child = ToolParameterReader.GetObject(parameters, "thread", null);
            if (child == null) return null;
            return new SolidWorksHoleWizardThreadParameters {
                DepthMillimeters = ToolParameterReader.GetDouble(child, "depth", 0),
                HasDepth = HasValue(child, "depth"),
                CosmeticThreadType = ParseHoleWizardCosmeticThreadType(ToolParameterReader.GetString(child, "cosmeticThread", "none")),
                HasCosmeticThreadType = HasValue(child, "cosmeticThread"),
                EndCondition = ParseHoleWizardThreadEndCondition(ToolParameterReader.GetString(child, "endCondition", "blind")),
                HasEndCondition = HasValue(child, "endCondition"),
                TapType = ParseHoleWizardTapType(ToolParameterReader.GetString(child, "tapType", "plug")),
                HasTapType = HasValue(child, "tapType")
            };
        }

        /// <summary>
        /// All five switches default to false. An empty featureScope object therefore gives a
        /// non-null result with everything off, which is distinct from a missing child, which gives
        /// null.
        /// </summary>
        private static SolidWorksHoleWizardFeatureScopeParameters ReadHoleWizardFeatureScope(Dictionary<string, object> parameters) {
            var child = ToolParameterReader.GetObject(parameters, "featureScope", null);
            if (child == null) return null;
            return new SolidWorksHoleWizardFeatureScopeParameters {
                FeatureScope = ToolParameterReader.GetBoolean(child, "featureScope", false),
                AutoSelect = ToolParameterReader.GetBoolean(child, "autoSelect", false),
                AssemblyFeatureScope = ToolParameterReader.GetBoolean(child, "assemblyFeatureScope", false),
                AutoSelectComponents = ToolParameterReader.GetBoolean(child, "autoSelectComponents", false),
                PropagateFeatureToParts = ToolParameterReader.GetBoolean(child, "propagateFeatureToParts", false)
            };
        }

        /// <summary>
        /// Reads hole placements as an array of objects, each with an origin point, an optional
        /// direction and a radius. Absence gives an empty array rather than null.
        /// </summary>
        private static SolidWorksHoleWizardRayLocation[] ReadHoleWizardLocations(Dictionary<string, object> parameters) {
            if (!HasValue(parameters, "locations")) return new SolidWorksHoleWizardRayLocation[0];
            // The value must arrive as an object[]. Any other type, including a JSON-like list in
            // another collection type, fails the cast and throws.
            var values = parameters["locations"] as object[];
            if (values == null) throw new ArgumentException("parameters.locations must be an array.");
            var result = new SolidWorksHoleWizardRayLocation[values.Length];
            // Entries are checked one by one, and the index is built into the message. For
            // example, a number at position 2 throws "parameters.locations[2] must be an object."
            for (int i = 0; i < values.Length; i++) {
                var item = values[i] as Dictionary<string, object>;
                if (item == null) throw new ArgumentException("parameters.locations[" + i + "] must be an object.");
                // origin is read without a default. direction falls back to the point (0, 0, -1),
                // and radius falls back to 1 millimetre.
                result[i] = new SolidWorksHoleWizardRayLocation {
                    Origin = SketchToolParameterReader.ReadPoint(item, "origin"),
                    Direction = SketchToolParameterReader.ReadOptionalPoint(item, "direction", new SolidWorksSketchPoint(0, 0, -1)),
                    RadiusMillimeters = ToolParameterReader.GetDouble(item, "radius", 1)
                };
            }
            return result;
        }

        /// <summary>
        /// Absence gives an empty array. A present value must be an object[] of 1 to 12 entries,
        /// each convertible to double.
        /// </summary>
        private static double[] ReadHoleWizardRawValues(Dictionary<string, object> parameters) {
            if (!HasValue(parameters, "rawValues")) return new double[0];
            var values = parameters["rawValues"] as object[];
            if (values == null) throw new ArgumentException("parameters.rawValues must be an array.");
            // An explicit empty array is rejected rather than treated as absent. For example, []
            // throws, and a 13-entry array throws with the same message.
            if (values.Length == 0 || values.Length > 12) throw new ArgumentException("parameters.rawValues must contain between 1 and 12 numbers.");
            var result = new double[values.Length];
            for (int i = 0; i < values.Length; i++) result[i] = Convert.ToDouble(values[i], CultureInfo.InvariantCulture);
            return result;
        }

        /// <summary>
        /// Reads one direction of a linear pattern from the child object under the given key.
        /// referenceName, count and spacing are read without defaults, while reverse and
        /// patternSeedOnly default to false.
        /// </summary>
        private static SolidWorksLinearPatternDirection ReadLinearPatternDirection(Dictionary<string, object> parameters, string key, bool optional) {
            var child = ToolParameterReader.GetObject(parameters, key, null);
            if (child == null) {
                // The optional flag decides between a null result and an exception. The message
                // uses the key itself, for example "direction1 is required.".
                if (optional) return null;
                throw new ArgumentException(key + " is required.");
            }
            return new SolidWorksLinearPatternDirection {
                ReferenceName = ToolParameterReader.GetString(child, "referenceName"),
                Count = ToolParameterReader.GetInteger(child, "count"),
                SpacingMillimeters = ToolParameterReader.GetDouble(child, "spacing"),
                Reverse = ToolParameterReader.GetBoolean(child, "reverse", false),
                PatternSeedOnly = ToolParameterReader.GetBoolean(child, "patternSeedOnly", false)
            };
        }

        /// <summary>
        /// Returns settings for a thin feature, or null when thin mode is off. thickness is read
        /// without a default, thickness2 falls back to 0 with HasSecondThickness, side falls back
        /// to "mid_plane" and capEnds to false.
        /// </summary>
        private static SolidWorksThinFeatureParameters ReadThinFeature(Dictionary<string, object> parameters) {
            var child = ToolParameterReader.GetObject(parameters, "thinFeature", null);
            // enabled defaults to true, so a thinFeature object without an enabled key turns thin
            // mode on. "enabled": false gives the same null as an absent object, and the thickness
            // fields are then never read.
            if (child == null || !ToolParameterReader.GetBoolean(child, "enabled", true)) return null;
            return new SolidWorksThinFeatureParameters {
                ThicknessMillimeters = ToolParameterReader.GetDouble(child, "thickness"),
                SecondThicknessMillimeters = ToolParameterReader.GetDouble(child, "thickness2", 0),
                HasSecondThickness = HasValue(child, "thickness2"),
                Side = ParseThinFeatureSide(ToolParameterReader.GetString(child, "side", "mid_plane")),
                CapEnds = ToolParameterReader.GetBoolean(child, "capEnds", false)
            };
        }

        /// <summary>
        /// Accepts English singular and plural forms and Chinese-text aliases, all
        /// case-insensitively. For example, "Faces" and "solid_body" map to Face and Body, and
        /// "surface_body" maps to Body as well.
        /// </summary>
        private static SolidWorksMirrorSelectionType ParseMirrorSelectionType(string value) {
            // Null becomes an empty string, then Trim and ToLowerInvariant normalise the text, so
            // " AUTO " matches "auto" under any culture. The Chinese-text aliases have no case and
            // pass through lowering unchanged. An empty result matches no case here and throws.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "auto": case "automatic": case "自动": return SolidWorksMirrorSelectionType.Auto;
                case "特征": case "feature": case "features": return SolidWorksMirrorSelectionType.Feature;
                case "face": case "faces": case "面": return SolidWorksMirrorSelectionType.Face;
                case "body": case "实体": case "bodies": case "solid_body": case "surface_body": case "曲面体": return SolidWorksMirrorSelectionType.Body;
                default: throw new ArgumentException("selectionType must be auto, feature, face, or body.");
            }
        }

        /// <summary>
        /// Same aliases as the mirror selection parser, but the result is the pattern seed enum
        /// used by the linear pattern reader.
        /// </summary>
        private static SolidWorksPatternSeedSelectionType ParsePatternSeedSelectionType(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "auto": case "automatic": case "自动": return SolidWorksPatternSeedSelectionType.Auto;
                case "特征": case "feature": case "features": return SolidWorksPatternSeedSelectionType.Feature;
                case "face": case "faces": case "面": return SolidWorksPatternSeedSelectionType.Face;
                case "body": case "实体": case "bodies": case "solid_body": case "surface_body": case "曲面体": return SolidWorksPatternSeedSelectionType.Body;
                default: throw new ArgumentException("selectionType must be auto, feature, face, or body.");
            }
        }

        /// <summary>
        /// Accepts short forms: "all" means AllBodies, "auto_select" means SelectedBodiesAuto and
        /// "selected" means SelectedBodies. Any other text, including an empty string, throws.
        /// </summary>
        private static SolidWorksPatternFeatureScope ParsePatternFeatureScope(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "all_bodies": case "all": case "所有实体": return SolidWorksPatternFeatureScope.AllBodies;
                case "selected_bodies_auto": case "selected_auto": case "auto_select": return SolidWorksPatternFeatureScope.SelectedBodiesAuto;
                case "selected_bodies": case "selected": return SolidWorksPatternFeatureScope.SelectedBodies;
                default: throw new ArgumentException("scope must be all_bodies, selected_bodies_auto, or selected_bodies.");
            }
        }

        /// <summary>
        /// Identical alias list to the pattern scope parser, but returns the mirror scope enum.
        /// </summary>
        private static SolidWorksMirrorFeatureScope ParseMirrorFeatureScope(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "all_bodies": case "all": case "所有实体": return SolidWorksMirrorFeatureScope.AllBodies;
                case "selected_bodies_auto": case "selected_auto": case "auto_select": return SolidWorksMirrorFeatureScope.SelectedBodiesAuto;
                case "selected_bodies": case "selected": return SolidWorksMirrorFeatureScope.SelectedBodies;
                default: throw new ArgumentException("scope must be all_bodies, selected_bodies_auto, or selected_bodies.");
            }
        }

        /// <summary>
        /// Accepts "boss" or "cut" alone or joined with "revolve" in either order, for example
        /// "cut_revolve". A blank value throws, unlike the sweep parsers.
        /// </summary>
        private static SolidWorksRevolveOperation ParseRevolveOperation(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "boss": case "revolve_boss": case "boss_revolve": return SolidWorksRevolveOperation.Boss;
                case "cut": case "revolve_cut": case "cut_revolve": return SolidWorksRevolveOperation.Cut;
                default: throw new ArgumentException("operation must be boss or cut.");
            }
        }

        /// <summary>
        /// The three targets match the extrude target parser, minus the Chinese-text aliases.
        /// </summary>
        private static SolidWorksRevolveTarget ParseRevolveTarget(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "current_sketch": case "active_sketch": return SolidWorksRevolveTarget.CurrentSketch;
                case "current_selection": case "selection": case "selected": return SolidWorksRevolveTarget.CurrentSelection;
                case "sketch_name": case "specified_sketch": case "named_sketch": return SolidWorksRevolveTarget.SketchName;
                default: throw new ArgumentException("target must be current_sketch, current_selection, or sketch_name.");
            }
        }

        /// <summary>
        /// "centerline" and "sketch_line" both map to SketchSegment, and "axis" is shorthand for
        /// ReferenceAxis. The error message lists "axis" rather than "reference_axis".
        /// </summary>
        private static SolidWorksRevolveAxisType ParseRevolveAxisType(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "auto": return SolidWorksRevolveAxisType.Auto;
                case "sketch_segment": case "sketch_line": case "centerline": return SolidWorksRevolveAxisType.SketchSegment;
                case "axis": case "reference_axis": return SolidWorksRevolveAxisType.ReferenceAxis;
                case "edge": return SolidWorksRevolveAxisType.Edge;
                default: throw new ArgumentException("axisType must be auto, sketch_segment, axis, or edge.");
            }
        }

        /// <summary>
        /// "blind" is an alias for OneDirection, and "symmetric" for MidPlane. "two_sides" and
        /// "two_directions" both give TwoDirection.
        /// </summary>
        private static SolidWorksRevolveDirection ParseRevolveDirection(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "one_direction": case "one_side": case "blind": return SolidWorksRevolveDirection.OneDirection;
                case "mid_plane": case "symmetric": return SolidWorksRevolveDirection.MidPlane;
                case "two_direction": case "two_sides": case "two_directions": return SolidWorksRevolveDirection.TwoDirection;
                default: throw new ArgumentException("direction must be one_direction, mid_plane, or two_direction.");
            }
        }

        /// <summary>
        /// The empty string is an explicit Boss case, so null, blank and omitted operations all
        /// resolve to Boss after normalisation.
        /// </summary>
        private static SolidWorksSweepProfileOperation ParseSweepProfileOperation(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "boss": case "sweep_boss": case "boss_sweep": case "": return SolidWorksSweepProfileOperation.Boss;
                case "cut": case "sweep_cut": case "cut_sweep": return SolidWorksSweepProfileOperation.Cut;
                default: throw new ArgumentException("operation must be boss or cut.");
            }
        }

        /// <summary>
        /// Same aliases as the profile sweep parser, including the empty-string Boss case, but
        /// returns the plain sweep enum.
        /// </summary>
        private static SolidWorksSweepOperation ParseSweepOperation(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "boss": case "sweep_boss": case "boss_sweep": case "": return SolidWorksSweepOperation.Boss;
                case "cut": case "sweep_cut": case "cut_sweep": return SolidWorksSweepOperation.Cut;
                default: throw new ArgumentException("operation must be boss or cut.");
            }
        }

        /// <summary>
        /// "spur" and "spur_gear" count as External, and "ring" or "internal" as InternalRing.
        /// There is no default case for blank input, so kind must be given.
        /// </summary>
        private static SolidWorksSimplifiedSpurGearKind ParseSimplifiedSpurGearKind(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "external": case "external_gear": case "spur": case "spur_gear": return SolidWorksSimplifiedSpurGearKind.External;
                case "internal": case "internal_ring": case "ring": case "ring_gear": return SolidWorksSimplifiedSpurGearKind.InternalRing;
                default: throw new ArgumentException("kind must be external or internal_ring.");
            }
        }

        /// <summary>
        /// Shared by the extrude and rounded polygon readers. English and Chinese-text aliases both
        /// work, but an empty string throws. The rounded polygon reader avoids that by passing a
        /// "boss" fallback.
        /// </summary>
        private static SolidWorksExtrudeOperation ParseOperation(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "boss": case "拉伸凸台": case "extrude_boss": case "boss_extrude": case "凸台": return SolidWorksExtrudeOperation.Boss;
                case "拉伸切除": case "切除": case "cut": case "extrude_cut": case "cut_extrude": return SolidWorksExtrudeOperation.Cut;
                default: throw new ArgumentException("operation must be boss or cut.");
            }
        }

        /// <summary>
        /// The sketch_name target pairs with the separately read sketchName field. This parser only
        /// picks the enum and does not check that a name was given.
        /// </summary>
        private static SolidWorksExtrudeTarget ParseTarget(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "current_sketch": case "active_sketch": case "当前草图": return SolidWorksExtrudeTarget.CurrentSketch;
                case "当前选择": case "current_selection": case "selection": case "selected": return SolidWorksExtrudeTarget.CurrentSelection;
                case "sketch_name": case "specified_sketch": case "named_sketch": case "指定草图名": return SolidWorksExtrudeTarget.SketchName;
                default: throw new ArgumentException("target must be current_sketch, current_selection, or sketch_name.");
            }
        }

        /// <summary>
        /// Shared by the extrude, cutout and rounded polygon readers. "to_face" and "to_surface"
        /// both give UpToSurface, whereas the Hole Wizard parser maps the same words to
        /// UpToSelection.
        /// </summary>
        private static SolidWorksExtrudeEndCondition ParseEndCondition(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "blind": case "盲孔": case "盲深": return SolidWorksExtrudeEndCondition.Blind;
                case "mid_plane": case "symmetric": case "两侧对称": return SolidWorksExtrudeEndCondition.MidPlane;
                case "完全贯穿": case "through_all": case "throughall": return SolidWorksExtrudeEndCondition.ThroughAll;
                case "到面": case "to_surface": case "up_to_surface": case "to_face": return SolidWorksExtrudeEndCondition.UpToSurface;
                case "到下一面": case "up_to_next": case "to_next": return SolidWorksExtrudeEndCondition.UpToNext;
                default: throw new ArgumentException("endCondition must be blind, mid_plane, through_all, up_to_surface, or up_to_next.");
            }
        }

        /// <summary>
        /// Several everyday words map to the same type. For example, "drill", "hole" and "regular"
        /// all give Simple, and "threaded" gives Tap. Slot variants need their explicit names, such
        /// as "cbore_slot".
        /// </summary>
        private static SolidWorksHoleWizardType ParseHoleWizardType(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "simple": case "regular": case "drilled": case "drill": case "hole": return SolidWorksHoleWizardType.Simple;
                case "clearance": case "clearance_hole": case "screw_clearance": return SolidWorksHoleWizardType.Clearance;
                case "cbore": case "counterbore": case "counter_bore": return SolidWorksHoleWizardType.Counterbore;
                case "csink": case "countersink": case "counter_sink": return SolidWorksHoleWizardType.Countersink;
                case "tapped": case "tapped_hole": case "tap": case "threaded": return SolidWorksHoleWizardType.Tap;
                case "pipe": case "tapered_tap": case "pipe_tap": return SolidWorksHoleWizardType.PipeTap;
                case "slot": case "slot_hole": case "straight_slot": return SolidWorksHoleWizardType.StraightSlot;
                case "counterbore_slot": case "cbore_slot": return SolidWorksHoleWizardType.CounterboreSlot;
                case "countersink_slot": case "csink_slot": return SolidWorksHoleWizardType.CountersinkSlot;
                default: throw new ArgumentException("type must be simple, clearance, counterbore, countersink, tap, pipe_tap, straight_slot, counterbore_slot, or countersink_slot.");
            }
        }

        /// <summary>
        /// Unlike the other parsers, a blank value is accepted here and gives Auto.
        /// </summary>
        private static SolidWorksHoleWizardStandard ParseHoleWizardStandard(string value) {
            // Hyphens are turned into underscores after lowering, so "ANSI-Metric" becomes
            // "ansi_metric" and "pem-inch" becomes "pem_inch" before matching. Plain "ansi" and
            // "inch" select AnsiInch, not AnsiMetric.
            switch ((value ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "_")) {
                case "auto": case "": return SolidWorksHoleWizardStandard.Auto;
                case "ansi_metric": case "ansimetric": return SolidWorksHoleWizardStandard.AnsiMetric;
                case "ansi": case "inch": case "ansi_inch": return SolidWorksHoleWizardStandard.AnsiInch;
                case "iso": return SolidWorksHoleWizardStandard.Iso;
                case "din": return SolidWorksHoleWizardStandard.Din;
                case "jis": return SolidWorksHoleWizardStandard.Jis;
                case "gb": return SolidWorksHoleWizardStandard.Gb;
                case "bsi": return SolidWorksHoleWizardStandard.Bsi;
                case "ks": return SolidWorksHoleWizardStandard.Ks;
                case "is": return SolidWorksHoleWizardStandard.Is;
                case "as": return SolidWorksHoleWizardStandard.As;
                case "dme": return SolidWorksHoleWizardStandard.Dme;
                case "hasco_metric": case "hasco": return SolidWorksHoleWizardStandard.HascoMetric;
                case "helicoil_metric": return SolidWorksHoleWizardStandard.HelicoilMetric;
                case "helicoil_inch": return SolidWorksHoleWizardStandard.HelicoilInch;
                case "pem_metric": return SolidWorksHoleWizardStandard.PemMetric;
                case "pem_inch": return SolidWorksHoleWizardStandard.PemInch;
                default: throw new ArgumentException("standard must be auto, ansi_metric, ansi_inch, iso, din, jis, gb, bsi, ks, is, as, dme, hasco_metric, helicoil_metric, helicoil_inch, pem_metric, or pem_inch.");
            }
        }

        /// <summary>
        /// "up_to_surface" and "to_face" map to UpToSelection here, unlike ParseEndCondition.
        /// "offset" is shorthand for OffsetFromSurface. Blank input throws, so the hole reader's
        /// "through_all" fallback matters.
        /// </summary>
        private static SolidWorksHoleWizardEndCondition ParseHoleWizardEndCondition(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "through_all": case "throughall": case "thru_all": return SolidWorksHoleWizardEndCondition.ThroughAll;
                case "blind": return SolidWorksHoleWizardEndCondition.Blind;
                case "up_to_next": case "to_next": return SolidWorksHoleWizardEndCondition.UpToNext;
                case "to_surface": case "to_face": case "up_to_selection": case "up_to_surface": case "to_selection": return SolidWorksHoleWizardEndCondition.UpToSelection;
                case "offset_from_surface": case "offset": return SolidWorksHoleWizardEndCondition.OffsetFromSurface;
                default: throw new ArgumentException("endCondition must be through_all, blind, up_to_next, up_to_selection, or offset_from_surface.");
            }
        }

        /// <summary>
        /// Blank input and "default" both give Default. The hole reader's "default" fallback and an
        /// explicit empty string therefore agree.
        /// </summary>
        private static SolidWorksHoleWizardFit ParseHoleWizardFit(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "": case "default": return SolidWorksHoleWizardFit.Default;
                case "close": return SolidWorksHoleWizardFit.Close;
                case "normal": return SolidWorksHoleWizardFit.Normal;
                case "loose": return SolidWorksHoleWizardFit.Loose;
                default: throw new ArgumentException("fit must be default, close, normal, or loose.");
            }
        }

        /// <summary>
        /// Only two values are accepted. The countersink reader always calls this, using
        /// "increased_countersink" as the fallback, so an absent value still parses.
        /// </summary>
        private static SolidWorksHoleWizardHeadClearanceType ParseHoleWizardHeadClearanceType(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "increased_countersink": case "increased_csink": return SolidWorksHoleWizardHeadClearanceType.IncreasedCountersink;
                case "add_to_counterbore": case "add_to_cbore": return SolidWorksHoleWizardHeadClearanceType.AddToCounterbore;
                default: throw new ArgumentException("countersink.headClearanceType must be increased_countersink or add_to_counterbore.");
            }
        }

        /// <summary>
        /// "callout" and "no_callout" are shorthand for the two callout forms. "none" is also the
        /// thread reader's fallback.
        /// </summary>
        private static SolidWorksHoleWizardCosmeticThreadType ParseHoleWizardCosmeticThreadType(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "none": return SolidWorksHoleWizardCosmeticThreadType.None;
                case "with_callout": case "callout": return SolidWorksHoleWizardCosmeticThreadType.WithCallout;
                case "without_callout": case "no_callout": return SolidWorksHoleWizardCosmeticThreadType.WithoutCallout;
                default: throw new ArgumentException("thread.cosmeticThread must be none, with_callout, or without_callout.");
            }
        }

        /// <summary>
        /// "up_to_next" is accepted as an alias for ThroughNext, so wording from the hole end
        /// condition carries over to threads.
        /// </summary>
        private static SolidWorksHoleWizardThreadEndCondition ParseHoleWizardThreadEndCondition(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "blind": return SolidWorksHoleWizardThreadEndCondition.Blind;
                case "through_all": case "throughall": return SolidWorksHoleWizardThreadEndCondition.ThroughAll;
                case "through_next": case "up_to_next": return SolidWorksHoleWizardThreadEndCondition.ThroughNext;
                default: throw new ArgumentException("thread.endCondition must be blind, through_all, or through_next.");
            }
        }

        /// <summary>
        /// "bottoming" and "bottom" both give Bottom. Only plug and bottom are known, and plug is
        /// the thread reader's fallback.
        /// </summary>
        private static SolidWorksHoleWizardTapType ParseHoleWizardTapType(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "plug": return SolidWorksHoleWizardTapType.Plug;
                case "bottom": case "bottoming": return SolidWorksHoleWizardTapType.Bottom;
                default: throw new ArgumentException("thread.tapType must be plug or bottom.");
            }
        }

        /// <summary>
        /// "opposite" and "reverse" both give Reverse, and "two_direction" is accepted alongside
        /// "two_sides". The thin feature reader passes "mid_plane" when no side is sent.
        /// </summary>
        private static SolidWorksThinFeatureSide ParseThinFeatureSide(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "one_side": case "one_direction": return SolidWorksThinFeatureSide.OneSide;
                case "opposite": case "reverse": return SolidWorksThinFeatureSide.Reverse;
                case "mid_plane": case "symmetric": return SolidWorksThinFeatureSide.MidPlane;
                case "two_direction": case "two_sides": return SolidWorksThinFeatureSide.TwoSides;
                default: throw new ArgumentException("thinFeature.side must be one_side, reverse, mid_plane, or two_sides.");
            }
        }

        /// <summary>
        /// Used by both fillet and chamfer. "point", "vertex" and "vertices" all give Vertex. Each
        /// reader supplies its own fallback: "auto" for fillet and "edge" for chamfer.
        /// </summary>
        private static SolidWorksFeatureSelectionType ParseSelectionType(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "edge": case "edges": return SolidWorksFeatureSelectionType.Edge;
                case "face": case "faces": return SolidWorksFeatureSelectionType.Face;
                case "point": case "vertex": case "vertices": return SolidWorksFeatureSelectionType.Vertex;
                case "auto": return SolidWorksFeatureSelectionType.Auto;
                default: throw new ArgumentException("selectionType must be edge, face, vertex, or auto.");
            }
        }

        /// <summary>
        /// "equal" is shorthand for EqualDistance. "angle_distance" and "distance_angle" are
        /// interchangeable, and "two_distance(s)" gives DistanceDistance.
        /// </summary>
        private static SolidWorksChamferMode ParseChamferMode(string value) {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "equal_distance": case "distance_equal": case "equal": return SolidWorksChamferMode.EqualDistance;
                case "distance_angle": case "angle_distance": return SolidWorksChamferMode.DistanceAngle;
                case "distance_distance": case "two_distance": case "two_distances": return SolidWorksChamferMode.DistanceDistance;
                default: throw new ArgumentException("mode must be equal_distance, distance_angle, or distance_distance.");
            }
        }

        /// <summary>
        /// A key counts as present only when the dictionary is non-null, holds the key and its
        /// value is not null. An explicit JSON null is therefore treated like an omitted key, and
        /// every Has flag and optional-branch check above follows this rule.
        /// </summary>
        private static bool HasValue(Dictionary<string, object> data, string key) {
            return data != null && data.ContainsKey(key) && data[key] != null;
        }
    }
}
