/*
 * Converts the agent's own feature-parameter types into the integer codes, bit flags, units and
 * display strings that SolidWorks API calls take, and wraps a few COM edits of existing feature
 * definitions. Hole Wizard mapping runs in a fixed order: ToSolidWorksHoleWizardStandard picks a
 * standard index, and ToSolidWorksHoleWizardFastenerType then uses that index to choose a
 * per-standard table keyed by normalized fastener aliases. The pattern and mirror helpers read a
 * feature's definition, take selection access, change properties and write the definition back,
 * releasing access even when that fails and turning COM errors into false. Text helpers format
 * millimeters and degrees with the invariant culture, and the sketch helpers check for an active
 * sketch and valid inputs before drawing.
 */
using System;
using System.Globalization;
using System.Security;
using System.Drawing;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal sealed partial class SolidWorksController : ISolidWorksController
    {
        /// <summary>
        /// Returns the Hole Wizard standard index. A caller-supplied StandardIndex wins outright
        /// and is passed through unchecked. Otherwise the standard is resolved (explicit Standard,
        /// or guessed from the size text) and mapped through the switch below. The result is also
        /// the key that ToSolidWorksHoleWizardFastenerType switches on, so the two switches must
        /// stay in step.
        /// </summary>
        private static int ToSolidWorksHoleWizardStandard(SolidWorksHoleWizardFeatureParameters parameters)
        {
            // An explicit index skips both resolution and the enum mapping, so even an index with
            // no fastener table below is returned as given.
            if (parameters.HasStandardIndex)
            {
                return parameters.StandardIndex;
            }

            switch (ResolveHoleWizardStandard(parameters))
            {
                case SolidWorksHoleWizardStandard.AnsiInch:
                    return 0;
                case SolidWorksHoleWizardStandard.Iso:
                    return 8;
                case SolidWorksHoleWizardStandard.Din:
                    return 4;
                case SolidWorksHoleWizardStandard.Jis:
                    return 9;
                case SolidWorksHoleWizardStandard.Gb:
                    return 13;
                case SolidWorksHoleWizardStandard.Bsi:
                    return 2;
                case SolidWorksHoleWizardStandard.Ks:
                    return 14;
                case SolidWorksHoleWizardStandard.Is:
                    return 15;
                case SolidWorksHoleWizardStandard.As:
                    return 16;
                case SolidWorksHoleWizardStandard.Dme:
                    return 3;
                case SolidWorksHoleWizardStandard.HascoMetric:
                    return 5;
                case SolidWorksHoleWizardStandard.HelicoilMetric:
                    return 7;
                case SolidWorksHoleWizardStandard.HelicoilInch:
                    return 6;
                case SolidWorksHoleWizardStandard.PemMetric:
                    return 18;
                case SolidWorksHoleWizardStandard.PemInch:
                    return 17;
                // AnsiMetric and any enum value not listed land here and get 1. Unset cannot reach
                // this switch, because ResolveHoleWizardStandard never returns it.
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Chooses a standard when none was given, by looking for inch notation in the size text.
        /// Examples: "#10", "1/4-20", "0.25\"" and "1/2 inch" each yield AnsiInch; "M6" and a null
        /// or empty size yield AnsiMetric.
        /// </summary>
        private static SolidWorksHoleWizardStandard ResolveHoleWizardStandard(SolidWorksHoleWizardFeatureParameters parameters)
        {
            if (parameters.Standard != SolidWorksHoleWizardStandard.Unset)
            {
                return parameters.Standard;
            }

            // A null size becomes empty so the IndexOf checks below cannot throw, and the fallback
            // is then metric.
            string size = parameters.Size ?? string.Empty;
            // Any one marker is enough. The checks are case-insensitive, so "INCH" counts as well.
            if (size.IndexOf("#", StringComparison.OrdinalIgnoreCase) >= 0 ||
                size.IndexOf("/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                size.IndexOf("\"", StringComparison.OrdinalIgnoreCase) >= 0 ||
                size.IndexOf("inch", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return SolidWorksHoleWizardStandard.AnsiInch;
            }

            return SolidWorksHoleWizardStandard.AnsiMetric;
        }

        /// <summary>
        /// Finds the fastener-type code in three steps. An explicit FastenerTypeIndex is used
        /// first. Next, FastenerType is tried as a swWzdHoleStandardFastenerTypes_e member name.
        /// Last, FastenerType is reduced to a common alias and looked up in the table for
        /// standardIndex. Example: "tap" with index 8 normalizes to "tapped_hole", and
        /// IsoFastenerType returns 147.
        /// </summary>
        private static int ToSolidWorksHoleWizardFastenerType(SolidWorksHoleWizardFeatureParameters parameters, int standardIndex)
        {
            if (parameters.HasFastenerTypeIndex)
            {
                return parameters.FastenerTypeIndex;
            }

            int explicitEnumValue;
            // Parsing the full enum name before alias lookup lets callers reach database entries
            // that the short tables below don't cover, and it works for any standard.
            if (TryParseHoleWizardFastenerEnum(parameters.FastenerType, out explicitEnumValue))
            {
                return explicitEnumValue;
            }

            string fastenerAlias = NormalizeHoleWizardFastenerAlias(parameters.FastenerType, parameters.Type);
            switch (standardIndex)
            {
                case 0:
                    return AnsiInchFastenerType(fastenerAlias);
                case 1:
                    return AnsiMetricFastenerType(fastenerAlias);
                case 8:
                    return IsoFastenerType(fastenerAlias);
                case 4:
                    return DinFastenerType(fastenerAlias);
                case 9:
                    return JisFastenerType(fastenerAlias);
                case 13:
                    return GbFastenerType(fastenerAlias);
                case 2:
                    return BsiFastenerType(fastenerAlias);
                case 14:
                    return KsFastenerType(fastenerAlias);
                case 15:
                    return IsFastenerType(fastenerAlias);
                case 16:
                    return AsFastenerType(fastenerAlias);
                case 3:
                    return DmeFastenerType(fastenerAlias);
                case 5:
                    return HascoMetricFastenerType(fastenerAlias);
                // Indices with no alias table end up here: the HeliCoil and PEM indices, plus any
                // unmapped explicit index. For these, the caller must send an explicit index or a
                // full enum name.
                default:
                    throw new ArgumentException("fastenerTypeIndex is required for this Hole Wizard standard, or use a full swWzdHoleStandardFastenerTypes_e fastenerType name.");
            }
        }

        /// <summary>
        /// Enum.TryParse runs with ignoreCase set to true, so
        /// "swstandardansimetricdrillsizes"-style casing also matches. Enum.TryParse also accepts a
        /// numeric string such as "42" and returns that number, even when no member has that value.
        /// </summary>
        private static bool TryParseHoleWizardFastenerEnum(string value, out int enumValue)
        {
            // The out value is set to 0 up front, so on a false return it holds a defined value
            // that callers must ignore.
            enumValue = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            swWzdHoleStandardFastenerTypes_e parsed;
            if (Enum.TryParse(value.Trim(), true, out parsed))
            {
                enumValue = (int)parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Canonicalizes a fastener name by trimming it, lower-casing it with the invariant culture
        /// and turning hyphens into underscores. Example: " Socket-Head-Cap-Screw " becomes
        /// "socket_head_cap_screw" and then "socket_cap_screw". The result feeds the per-standard
        /// tables, which only recognize the canonical forms returned here.
        /// </summary>
        private static string NormalizeHoleWizardFastenerAlias(string value, SolidWorksHoleWizardType type)
        {
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "_");
            // A blank value or "auto" lets the hole type choose the fastener. Example: Countersink
            // becomes "flat_head". Any hole type not listed becomes "drill_sizes".
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "auto")
            {
                switch (type)
                {
                    case SolidWorksHoleWizardType.Clearance:
                        return "screw_clearances";
                    case SolidWorksHoleWizardType.Counterbore:
                    case SolidWorksHoleWizardType.CounterboreSlot:
                        return "socket_cap_screw";
                    case SolidWorksHoleWizardType.Countersink:
                    case SolidWorksHoleWizardType.CountersinkSlot:
                        return "flat_head";
                    case SolidWorksHoleWizardType.Tap:
                        return "tapped_hole";
                    case SolidWorksHoleWizardType.PipeTap:
                        return "pipe_tap";
                    default:
                        return "drill_sizes";
                }
            }

            switch (normalized)
            {
                case "drill":
                case "drills":
                case "drill_size":
                case "drill_sizes":
                case "all_drill_sizes":
                    return "drill_sizes";
                case "screw_clearance":
                case "clearance":
                case "screw_clearances":
                    return "screw_clearances";
                case "tapped":
                case "tapped_hole":
                case "tap":
                    return "tapped_hole";
                case "bottoming":
                case "bottoming_tap":
                case "bottoming_tapped_hole":
                    return "bottoming_tapped_hole";
                case "tapered_pipe_tap":
                case "pipe":
                case "pipe_tap":
                    return "pipe_tap";
                case "socket_cap":
                case "socket_cap_screw":
                case "socket_head_cap_screw":
                    return "socket_cap_screw";
                case "flat_socket":
                case "countersunk":
                case "flat_head":
                case "flat":
                    return "flat_head";
                // Unknown names pass through in normalized form. They are not rejected here; the
                // standard's table throws UnsupportedHoleWizardFastenerAlias for them instead.
                default:
                    return normalized;
            }
        }

        /// <summary>
        /// Each of the tables below maps the canonical aliases to one standard's fastener-type
        /// code. The tables differ in coverage: this one and HascoMetricFastenerType have no
        /// "pipe_tap" entry, so that alias throws for those standards.
        /// </summary>
        private static int AnsiMetricFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 39;
                case "screw_clearances":
                    return 40;
                case "tapped_hole":
                    return 43;
                case "bottoming_tapped_hole":
                    return 42;
                case "socket_cap_screw":
                    return 33;
                case "flat_head":
                    return 36;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int AnsiInchFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 18;
                case "screw_clearances":
                    return 22;
                case "tapped_hole":
                    return 27;
                case "bottoming_tapped_hole":
                    return 26;
                case "pipe_tap":
                    return 25;
                case "socket_cap_screw":
                    return 9;
                case "flat_head":
                    return 15;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int IsoFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 143;
                case "screw_clearances":
                    return 144;
                case "tapped_hole":
                    return 147;
                case "bottoming_tapped_hole":
                    return 146;
                case "pipe_tap":
                    return 148;
                case "socket_cap_screw":
                    return 139;
                case "flat_head":
                    return 141;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int DinFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 72;
                case "screw_clearances":
                    return 73;
                case "tapped_hole":
                    return 76;
                case "bottoming_tapped_hole":
                    return 75;
                case "pipe_tap":
                    return 77;
                case "socket_cap_screw":
                    return 67;
                case "flat_head":
                    return 69;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int JisFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 160;
                case "screw_clearances":
                    return 161;
                case "tapped_hole":
                    return 164;
                case "bottoming_tapped_hole":
                    return 163;
                case "pipe_tap":
                    return 165;
                case "socket_cap_screw":
                    return 156;
                case "flat_head":
                    return 158;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int GbFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 355;
                case "screw_clearances":
                    return 356;
                case "tapped_hole":
                    return 359;
                case "bottoming_tapped_hole":
                    return 358;
                case "pipe_tap":
                    return 360;
                case "socket_cap_screw":
                    return 361;
                case "flat_head":
                    return 362;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int BsiFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 54;
                case "screw_clearances":
                    return 55;
                case "tapped_hole":
                    return 58;
                case "bottoming_tapped_hole":
                    return 57;
                case "pipe_tap":
                    return 59;
                case "socket_cap_screw":
                    return 49;
                case "flat_head":
                    return 51;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int KsFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 450;
                case "screw_clearances":
                    return 451;
                case "tapped_hole":
                    return 455;
                case "bottoming_tapped_hole":
                    return 454;
                case "pipe_tap":
                    return 453;
                case "socket_cap_screw":
                    return 458;
                case "flat_head":
                    return 456;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int IsFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 550;
                case "screw_clearances":
                    return 551;
                case "tapped_hole":
                    return 555;
                case "bottoming_tapped_hole":
                    return 554;
                case "pipe_tap":
                    return 553;
                case "socket_cap_screw":
                    return 564;
                case "flat_head":
                    return 556;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int AsFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 650;
                case "screw_clearances":
                    return 651;
                case "tapped_hole":
                    return 655;
                case "bottoming_tapped_hole":
                    return 654;
                case "pipe_tap":
                    return 653;
                case "socket_cap_screw":
                    return 663;
                case "flat_head":
                    return 657;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int DmeFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 94;
                case "screw_clearances":
                    return 98;
                case "tapped_hole":
                    return 107;
                case "bottoming_tapped_hole":
                    return 106;
                case "pipe_tap":
                    return 108;
                case "socket_cap_screw":
                    return 83;
                case "flat_head":
                    return 89;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        private static int HascoMetricFastenerType(string alias)
        {
            switch (alias)
            {
                case "drill_sizes":
                    return 117;
                case "screw_clearances":
                    return 118;
                case "tapped_hole":
                    return 123;
                case "bottoming_tapped_hole":
                    return 122;
                case "socket_cap_screw":
                    return 114;
                case "flat_head":
                    return 116;
                default:
                    throw UnsupportedHoleWizardFastenerAlias(alias);
            }
        }

        /// <summary>
        /// Builds the exception rather than throwing it, so each table can write "throw
        /// UnsupportedHoleWizardFastenerAlias(alias)" and its switch still compiles as returning on
        /// every path. The message names the rejected alias and tells the caller how to reach
        /// entries that aren't in the tables.
        /// </summary>
        private static ArgumentException UnsupportedHoleWizardFastenerAlias(string alias)
        {
            return new ArgumentException("Unsupported fastenerType alias for the selected Hole Wizard standard: " + alias + ". Use fastenerTypeIndex or a full swWzdHoleStandardFastenerTypes_e name for uncommon database entries.");
        }

        /// <summary>
        /// Any end condition not listed, ThroughAll included, maps to swEndCondThroughAll. Unlike
        /// the extrude mapping, this one never throws.
        /// </summary>
        private static int ToSolidWorksHoleWizardEndCondition(SolidWorksHoleWizardEndCondition endCondition)
        {
            switch (endCondition)
            {
                case SolidWorksHoleWizardEndCondition.Blind:
                    return (int)swEndConditions_e.swEndCondBlind;
                case SolidWorksHoleWizardEndCondition.UpToNext:
                    return (int)swEndConditions_e.swEndCondUpToNext;
                case SolidWorksHoleWizardEndCondition.UpToSelection:
                    return (int)swEndConditions_e.swEndCondUpToSelection;
                case SolidWorksHoleWizardEndCondition.OffsetFromSurface:
                    return (int)swEndConditions_e.swEndCondOffsetFromSurface;
                default:
                    return (int)swEndConditions_e.swEndCondThroughAll;
            }
        }

        /// <summary>
        /// Close, Normal and Loose map to 0, 1 and 2. Any other value gives -1, the same value the
        /// Parameter* helpers return for an absent length or angle.
        /// </summary>
        private static double ToSolidWorksHoleWizardFitValue(SolidWorksHoleWizardFit fit)
        {
            switch (fit)
            {
                case SolidWorksHoleWizardFit.Close:
                    return 0;
                case SolidWorksHoleWizardFit.Normal:
                    return 1;
                case SolidWorksHoleWizardFit.Loose:
                    return 2;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Only AddToCounterbore gives 1; every other value gives 0.
        /// </summary>
        private static double ToSolidWorksHeadClearanceType(SolidWorksHoleWizardHeadClearanceType type)
        {
            if (type == SolidWorksHoleWizardHeadClearanceType.AddToCounterbore)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// WithCallout gives 1 and WithoutCallout gives 2; any other value gives 0.
        /// </summary>
        private static double ToSolidWorksCosmeticThreadType(SolidWorksHoleWizardCosmeticThreadType type)
        {
            switch (type)
            {
                case SolidWorksHoleWizardCosmeticThreadType.WithCallout:
                    return 1;
                case SolidWorksHoleWizardCosmeticThreadType.WithoutCallout:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// ThroughAll gives 1 and ThroughNext gives 2; any other value gives 0.
        /// </summary>
        private static double ToSolidWorksThreadEndCondition(SolidWorksHoleWizardThreadEndCondition endCondition)
        {
            switch (endCondition)
            {
                case SolidWorksHoleWizardThreadEndCondition.ThroughAll:
                    return 1;
                case SolidWorksHoleWizardThreadEndCondition.ThroughNext:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Bottom gives 1; every other tap type gives 0.
        /// </summary>
        private static double ToSolidWorksTapType(SolidWorksHoleWizardTapType tapType)
        {
            if (tapType == SolidWorksHoleWizardTapType.Bottom)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Converts an optional length from millimeters to meters with MmToMeters, returning -1
        /// when no value was supplied. Because -1 stands for "absent", a supplied length is
        /// converted as given even when it is negative, and the two cases can then look alike.
        /// </summary>
        private static double ParameterLength(bool hasValue, double millimeters)
        {
            return hasValue ? MmToMeters(millimeters) : -1;
        }

        /// <summary>
        /// Same pattern as ParameterLength for angles: supplied degrees become radians through
        /// DegreesToRadians, and an absent angle becomes -1.
        /// </summary>
        private static double ParameterAngle(bool hasValue, double degrees)
        {
            return hasValue ? DegreesToRadians(degrees) : -1;
        }

        /// <summary>
        /// Only Blind and MidPlane extrusions need a depth. ThroughAll, UpToSurface and UpToNext
        /// get their extent from geometry.
        /// </summary>
        private static bool RequiresExtrudeDepth(SolidWorksExtrudeEndCondition endCondition)
        {
            return endCondition == SolidWorksExtrudeEndCondition.Blind || endCondition == SolidWorksExtrudeEndCondition.MidPlane;
        }

        /// <summary>
        /// A missing depth becomes 0 meters rather than an error, so callers that need a depth must
        /// check RequiresExtrudeDepth and HasDepth themselves.
        /// </summary>
        private static double GetExtrudeDepthMeters(SolidWorksExtrudeFeatureParameters parameters)
        {
            return parameters.HasDepth ? MmToMeters(parameters.DepthMillimeters) : 0;
        }

        /// <summary>
        /// Without a separate second angle, the second direction copies the first. Example:
        /// AngleDegrees 90 with no second angle gives 90.
        /// </summary>
        private static double GetRevolveSecondAngle(SolidWorksRevolveFeatureParameters parameters)
        {
            return parameters.HasSecondAngle ? parameters.SecondAngleDegrees : parameters.AngleDegrees;
        }

        private static bool HasDraft(SolidWorksExtrudeFeatureParameters parameters)
        {
            // double.Epsilon is the smallest positive double, so this is true for any angle other
            // than exactly zero. A draft flag with a 0-degree angle counts as no draft.
            return parameters.HasDraft && Math.Abs(parameters.DraftAngleDegrees) > double.Epsilon;
        }

        /// <summary>
        /// Thickness for the second side, in millimeters. It is 0 unless the side is TwoSides, and
        /// it falls back to the first thickness when none was given. Example: TwoSides with
        /// thickness 2 and no second value gives 2.
        /// </summary>
        private static double GetThinFeatureSecondThickness(SolidWorksThinFeatureParameters parameters)
        {
            if (parameters.Side != SolidWorksThinFeatureSide.TwoSides)
            {
                return 0;
            }

            return parameters.HasSecondThickness ? parameters.SecondThicknessMillimeters : parameters.ThicknessMillimeters;
        }

        /// <summary>
        /// UpToSurface maps to swEndCondUpToSelection, so the target surface has to be selected
        /// before the feature is created. Unknown values throw instead of falling back to a
        /// default.
        /// </summary>
        private static int ToSolidWorksEndCondition(SolidWorksExtrudeEndCondition endCondition)
        {
            switch (endCondition)
            {
                case SolidWorksExtrudeEndCondition.Blind:
                    return (int)swEndConditions_e.swEndCondBlind;
                case SolidWorksExtrudeEndCondition.MidPlane:
                    return (int)swEndConditions_e.swEndCondMidPlane;
                case SolidWorksExtrudeEndCondition.ThroughAll:
                    return (int)swEndConditions_e.swEndCondThroughAll;
                case SolidWorksExtrudeEndCondition.UpToSurface:
                    return (int)swEndConditions_e.swEndCondUpToSelection;
                case SolidWorksExtrudeEndCondition.UpToNext:
                    return (int)swEndConditions_e.swEndCondUpToNext;
                default:
                    throw new ArgumentException("Unsupported extrude end condition.");
            }
        }

        /// <summary>
        /// The revolve direction is mapped onto an end condition. OneDirection and TwoDirection are
        /// both blind; the second angle that tells them apart is passed separately.
        /// </summary>
        private static int ToSolidWorksRevolveEndCondition(SolidWorksRevolveDirection direction)
        {
            switch (direction)
            {
                case SolidWorksRevolveDirection.OneDirection:
                case SolidWorksRevolveDirection.TwoDirection:
                    return (int)swEndConditions_e.swEndCondBlind;
                case SolidWorksRevolveDirection.MidPlane:
                    return (int)swEndConditions_e.swEndCondMidPlane;
                default:
                    throw new ArgumentException("Unsupported revolve direction.");
            }
        }

        /// <summary>
        /// Maps the thin-wall side to 0–3 in enum order. Unknown values throw.
        /// </summary>
        private static int ToSolidWorksThinWallType(SolidWorksThinFeatureSide side)
        {
            switch (side)
            {
                case SolidWorksThinFeatureSide.OneSide:
                    return 0;
                case SolidWorksThinFeatureSide.Reverse:
                    return 1;
                case SolidWorksThinFeatureSide.MidPlane:
                    return 2;
                case SolidWorksThinFeatureSide.TwoSides:
                    return 3;
                default:
                    throw new ArgumentException("Unsupported thin feature side.");
            }
        }

        /// <summary>
        /// Maps the mirror body scope to 0, 1 or 2. Unknown values throw.
        /// </summary>
        private static int ToSolidWorksMirrorFeatureScope(SolidWorksMirrorFeatureScope scope)
        {
            switch (scope)
            {
                case SolidWorksMirrorFeatureScope.AllBodies:
                    return 0;
                case SolidWorksMirrorFeatureScope.SelectedBodiesAuto:
                    return 1;
                case SolidWorksMirrorFeatureScope.SelectedBodies:
                    return 2;
                default:
                    throw new ArgumentException("Unsupported mirror feature scope.");
            }
        }

        /// <summary>
        /// Changes body-pattern, visual-property and scope settings on a linear pattern that has
        /// already been created, by editing its definition. It returns true if the edit succeeds or
        /// is not needed, and false if the definition can't be read, opened or modified, or if a
        /// COM call fails.
        /// </summary>
        private static bool TryApplyLinearPatternSettings(Feature feature, ModelDoc2 doc, bool bodyPattern, bool propagateVisualProperties, SolidWorksPatternFeatureScope scope)
        {
            // Not a body pattern, visual properties kept and all bodies in scope is the
            // combination that needs no edit, so the COM round-trip is skipped.
            if (!bodyPattern && propagateVisualProperties && scope == SolidWorksPatternFeatureScope.AllBodies)
            {
                return true;
            }

            try
            {
                ILinearPatternFeatureData patternData = feature == null ? null : feature.GetDefinition() as ILinearPatternFeatureData;
                if (patternData == null)
                {
                    return false;
                }

                // AccessSelections has to succeed before properties are changed and
                // ModifyDefinition is called; a refusal returns false without touching the
                // feature.
                if (!patternData.AccessSelections(doc, null))
                {
                    return false;
                }

                try
                {
                    // Properties are set only when they differ from the combination checked at the
                    // top, so the other settings are left as they were.
                    if (bodyPattern)
                    {
                        patternData.BodyPattern = true;
                    }

                    if (!propagateVisualProperties)
                    {
                        patternData.PropagateVisualProperty = false;
                    }

                    // The scope call swallows its own failures, so a scope that can't be set does
                    // not stop ModifyDefinition from running.
                    ApplyLinearPatternFeatureScope(patternData, scope);

                    return feature.ModifyDefinition(patternData, doc, null);
                }
                finally
                {
                    // The finally block releases selection access on every path out of the inner
                    // try, including a false return from ModifyDefinition and exceptions.
                    patternData.ReleaseSelectionAccess();
                }
            }
            catch (COMException)
            {
                return false;
            }
            catch (InvalidComObjectException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets FeatureScope and AutoSelect as a pair for each scope. Example: SelectedBodies sets
        /// FeatureScope=true and AutoSelect=false. The properties are set by name through
        /// TrySetComBooleanProperty, and the bool results are ignored, so a property that can't be
        /// set is skipped. A null patternData and scopes not listed leave the data unchanged.
        /// </summary>
        private static void ApplyLinearPatternFeatureScope(ILinearPatternFeatureData patternData, SolidWorksPatternFeatureScope scope)
        {
            if (patternData == null)
            {
                return;
            }

            try
            {
                switch (scope)
                {
                    case SolidWorksPatternFeatureScope.AllBodies:
                        TrySetComBooleanProperty(patternData, "FeatureScope", false);
                        TrySetComBooleanProperty(patternData, "AutoSelect", true);
                        break;
                    case SolidWorksPatternFeatureScope.SelectedBodiesAuto:
                        TrySetComBooleanProperty(patternData, "FeatureScope", true);
                        TrySetComBooleanProperty(patternData, "AutoSelect", true);
                        break;
                    case SolidWorksPatternFeatureScope.SelectedBodies:
                        TrySetComBooleanProperty(patternData, "FeatureScope", true);
                        TrySetComBooleanProperty(patternData, "AutoSelect", false);
                        break;
                }
            }
            catch (COMException)
            {
            }
            catch (InvalidComObjectException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Sets a named boolean property by reflection InvokeMember with SetProperty. It returns
        /// false for a null target, a blank name, a missing member or a COM or invocation failure,
        /// instead of throwing. Other exception types still propagate.
        /// </summary>
        private static bool TrySetComBooleanProperty(object target, string propertyName, bool value)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }

            try
            {
                target.GetType().InvokeMember(
                    propertyName,
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    target,
                    new object[] { value },
                    CultureInfo.InvariantCulture);
                return true;
            }
            catch (COMException)
            {
                return false;
            }
            catch (InvalidComObjectException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (MissingMethodException)
            {
                return false;
            }
            catch (System.Reflection.TargetInvocationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets PropagateVisualProperty on a mirror feature. It first tries the definition as
        /// IMirrorPatternFeatureData and, if the cast fails, as IMirrorSolidFeatureData. It returns
        /// ModifyDefinition's result for the first match, and false when neither matches, access is
        /// refused or a COM call fails.
        /// </summary>
        private static bool TryApplyMirrorVisualProperties(Feature feature, ModelDoc2 doc, bool propagateVisualProperties)
        {
            try
            {
                IMirrorPatternFeatureData patternData = feature == null ? null : feature.GetDefinition() as IMirrorPatternFeatureData;
                if (patternData != null)
                {
                    // Selection access must be granted before the property is written; access is
                    // released in the finally block whatever the outcome.
                    if (!patternData.AccessSelections(doc, null))
                    {
                        return false;
                    }

                    try
                    {
                        patternData.PropagateVisualProperty = propagateVisualProperties;
                        return feature.ModifyDefinition(patternData, doc, null);
                    }
                    finally
                    {
                        patternData.ReleaseSelectionAccess();
                    }
                }

                // A null feature reaches here too: both casts give null and the method falls
                // through to return false.
                IMirrorSolidFeatureData solidData = feature == null ? null : feature.GetDefinition() as IMirrorSolidFeatureData;
                if (solidData != null)
                {
                    if (!solidData.AccessSelections(doc, null))
                    {
                        return false;
                    }

                    try
                    {
                        solidData.PropagateVisualProperty = propagateVisualProperties;
                        return feature.ModifyDefinition(solidData, doc, null);
                    }
                    finally
                    {
                        solidData.ReleaseSelectionAccess();
                    }
                }
            }
            catch (COMException)
            {
                return false;
            }
            catch (InvalidComObjectException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Builds the fillet options bit mask. It starts from 2, which is always set, then ORs in 1
        /// for tangent propagation and 128 for keeping features. Example: both flags set gives
        /// 2|1|128 = 131; neither gives 2.
        /// </summary>
        private static int ToSolidWorksFilletOptions(SolidWorksFilletFeatureParameters parameters)
        {
            int value = 2;
            if (parameters.TangentPropagation)
            {
                value |= 1;
            }

            if (parameters.KeepFeatures)
            {
                value |= 128;
            }

            return value;
        }

        /// <summary>
        /// Builds the chamfer options bit mask from 0: flip adds 1, keep features adds 2, tangent
        /// propagation adds 4. Example: flip and tangent give 5; all three give 7.
        /// </summary>
        private static int ToSolidWorksChamferOptions(SolidWorksChamferFeatureParameters parameters)
        {
            int value = 0;
            if (parameters.FlipDirection)
            {
                value |= 1;
            }

            if (parameters.KeepFeatures)
            {
                value |= 2;
            }

            if (parameters.TangentPropagation)
            {
                value |= 4;
            }

            return value;
        }

        /// <summary>
        /// A vertex chamfer overrides Mode and gives 3. Otherwise EqualDistance and DistanceAngle
        /// both give 1 and DistanceDistance gives 2, so the distance and angle values passed
        /// elsewhere are what tell the first two apart.
        /// </summary>
        private static int ToSolidWorksChamferType(SolidWorksChamferFeatureParameters parameters)
        {
            if (UsesVertexChamfer(parameters))
            {
                return 3;
            }

            switch (parameters.Mode)
            {
                case SolidWorksChamferMode.EqualDistance:
                    return 1;
                case SolidWorksChamferMode.DistanceAngle:
                    return 1;
                case SolidWorksChamferMode.DistanceDistance:
                    return 2;
                default:
                    throw new ArgumentException("Unsupported chamfer mode.");
            }
        }

        /// <summary>
        /// True when the selection type is explicitly Vertex. With Auto, it is true only when there
        /// is at least one name and every name, after trimming, starts with "Vertex"
        /// (case-insensitive). Example: {"Vertex1", " vertex2"} is true; {"Vertex1", "Edge3"} is
        /// false; an empty list is false.
        /// </summary>
        private static bool UsesVertexChamfer(SolidWorksChamferFeatureParameters parameters)
        {
            if (parameters.SelectionType == SolidWorksFeatureSelectionType.Vertex)
            {
                return true;
            }

            if (parameters.SelectionType != SolidWorksFeatureSelectionType.Auto ||
                parameters.SelectionNames == null ||
                parameters.SelectionNames.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < parameters.SelectionNames.Length; i++)
            {
                // A null entry is treated as an empty name, which fails the prefix test and makes
                // the whole selection count as not a vertex chamfer.
                string selectionName = parameters.SelectionNames[i] ?? string.Empty;
                if (!selectionName.Trim().StartsWith("Vertex", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses Distance2 when one was supplied, and otherwise repeats the first distance. Example:
        /// distance 3 and no Distance2 gives 3.
        /// </summary>
        private static double GetChamferSecondDistance(SolidWorksChamferFeatureParameters parameters)
        {
            return parameters.HasDistance2 ? parameters.Distance2Millimeters : parameters.DistanceMillimeters;
        }

        /// <summary>
        /// The second distance is passed through only in DistanceDistance mode; every other mode
        /// gives 0.
        /// </summary>
        private static double GetChamferOtherDistance(SolidWorksChamferFeatureParameters parameters)
        {
            if (parameters.Mode != SolidWorksChamferMode.DistanceDistance)
            {
                return 0;
            }

            return GetChamferSecondDistance(parameters);
        }

        /// <summary>
        /// Falls back to 45 degrees when no angle was supplied.
        /// </summary>
        private static double GetChamferAngle(SolidWorksChamferFeatureParameters parameters)
        {
            return parameters.HasAngle ? parameters.AngleDegrees : 45;
        }

        /// <summary>
        /// Depth shown with up to three decimals in the invariant culture, or "-" when there is
        /// none. Example: 12.34567 becomes "12.346 mm" and 5 becomes "5 mm".
        /// </summary>
        private static string DepthDisplayText(SolidWorksExtrudeFeatureParameters parameters)
        {
            return parameters.HasDepth
                ? parameters.DepthMillimeters.ToString("0.###", CultureInfo.InvariantCulture) + " mm"
                : "-";
        }

        /// <summary>
        /// Same format as DepthDisplayText for any optional millimeter value.
        /// </summary>
        private static string OptionalMillimeterDisplay(bool hasValue, double millimeters)
        {
            return hasValue ? millimeters.ToString("0.###", CultureInfo.InvariantCulture) + " mm" : "-";
        }

        /// <summary>
        /// Two-direction revolves show both angles, with the second falling back as in
        /// GetRevolveSecondAngle. Example: 90 with no second angle gives "90 deg + 90 deg". Other
        /// directions show only the first angle.
        /// </summary>
        private static string RevolveAngleDisplayText(SolidWorksRevolveFeatureParameters parameters)
        {
            if (parameters.Direction == SolidWorksRevolveDirection.TwoDirection)
            {
                return parameters.AngleDegrees.ToString("0.###", CultureInfo.InvariantCulture) + " deg + " +
                    GetRevolveSecondAngle(parameters).ToString("0.###", CultureInfo.InvariantCulture) + " deg";
            }

            return parameters.AngleDegrees.ToString("0.###", CultureInfo.InvariantCulture) + " deg";
        }

        /// <summary>
        /// Shown for DistanceDistance mode and for vertex chamfers, using the fallback in
        /// GetChamferSecondDistance; otherwise "-". This is wider than GetChamferOtherDistance,
        /// which ignores vertex chamfers.
        /// </summary>
        private static string ChamferSecondDistanceDisplayText(SolidWorksChamferFeatureParameters parameters)
        {
            if (parameters.Mode != SolidWorksChamferMode.DistanceDistance && !UsesVertexChamfer(parameters))
            {
                return "-";
            }

            return GetChamferSecondDistance(parameters).ToString("0.###", CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>
        /// Shown only in DistanceAngle mode when the chamfer is not a vertex chamfer, with the
        /// 45-degree default applied; otherwise "-".
        /// </summary>
        private static string ChamferAngleDisplayText(SolidWorksChamferFeatureParameters parameters)
        {
            if (parameters.Mode != SolidWorksChamferMode.DistanceAngle || UsesVertexChamfer(parameters))
            {
                return "-";
            }

            return GetChamferAngle(parameters).ToString("0.###", CultureInfo.InvariantCulture) + " deg";
        }

        /// <summary>
        /// Reads the name of a COM feature. It returns an empty string for a null feature and for
        /// COM or invalid-object failures, so callers never get an exception from a stale feature
        /// reference.
        /// </summary>
        private static string GetFeatureName(Feature feature)
        {
            try
            {
                return feature == null ? string.Empty : feature.Name;
            }
            catch (COMException)
            {
                return string.Empty;
            }
            catch (InvalidComObjectException)
            {
                return string.Empty;
            }
            catch (InvalidOperationException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the document's sketch manager only while a sketch is open for editing. The two
        /// failure cases throw InvalidOperationException with different messages: the manager can't
        /// be reached, or no sketch is active.
        /// </summary>
        private static SketchManager GetActiveSketchManager(ModelDoc2 doc)
        {
            SketchManager sketchManager = doc == null ? null : doc.SketchManager;
            if (sketchManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            if (sketchManager.ActiveSketch == null)
            {
                throw new InvalidOperationException("There is no active sketch. Create or edit a sketch before using this tool.");
            }

            return sketchManager;
        }

        /// <summary>
        /// Each validator below throws ArgumentNullException for missing parameters and checks
        /// every point through ValidatePoint, labeled with its role so errors name the bad field.
        /// </summary>
        private static void ValidateSketchLineParameters(SolidWorksSketchLineParameters parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            ValidatePoint(parameters.Start, "start");
            ValidatePoint(parameters.End, "end");
        }

        /// <summary>
        /// Checks the circle's center and passes the radius to RequirePositive.
        /// </summary>
        private static void ValidateSketchCircleParameters(SolidWorksSketchCircleParameters parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            ValidatePoint(parameters.Center, "center");
            RequirePositive(parameters.RadiusMillimeters, "radius");
        }

        /// <summary>
        /// The radius is not an input here; it is derived as the center-to-start distance and
        /// passed to RequirePositive. Only the start point takes part in that check, while the end
        /// point goes through ValidatePoint alone.
        /// </summary>
        private static void ValidateSketchArcParameters(SolidWorksSketchArcParameters parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            ValidatePoint(parameters.Center, "center");
            ValidatePoint(parameters.Start, "start");
            ValidatePoint(parameters.End, "end");
            RequirePositive(Distance(parameters.Center, parameters.Start), "arc radius");
        }
    }
}
