/*
 * Groups the settings for a hole wizard feature into one parameter object, with optional
 * sub-objects for countersink, counterbore, thread and feature scope, plus the enums those
 * settings choose from. A number that may be left unspecified has a matching Has flag, because a
 * double or int alone cannot tell an unset value from zero. Lengths are carried in millimeters and
 * angles in degrees.
 */
namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Default is the first member, so a new parameter object holds this Fit until it is set.
    /// </summary>
    internal enum SolidWorksHoleWizardFit
    {
        Default,
        Close,
        Normal,
        Loose,
    }

    internal enum SolidWorksHoleWizardHeadClearanceType
    {
        IncreasedCountersink,
        AddToCounterbore,
    }

    internal enum SolidWorksHoleWizardCosmeticThreadType
    {
        None,
        WithCallout,
        WithoutCallout,
    }

    internal enum SolidWorksHoleWizardTapType
    {
        Plug,
        Bottom,
    }

    /// <summary>
    /// Counterbore dimensions, each paired with a Has flag. The under-head countersink diameter and
    /// angle are optional values alongside the counterbore's own diameter, depth and head
    /// clearance.
    /// </summary>
    internal sealed class SolidWorksHoleWizardCounterboreParameters
    {
        public double DiameterMillimeters { get; set; }

        public bool HasDiameter { get; set; }

        public double DepthMillimeters { get; set; }

        public bool HasDepth { get; set; }

        public double HeadClearanceMillimeters { get; set; }

        public bool HasHeadClearance { get; set; }

        public double UnderHeadCountersinkDiameterMillimeters { get; set; }

        public bool HasUnderHeadCountersinkDiameter { get; set; }

        public double UnderHeadCountersinkAngleDegrees { get; set; }

        public bool HasUnderHeadCountersinkAngle { get; set; }
    }

    /// <summary>
    /// Near and far countersink sizes plus head clearance. HeadClearanceType has its own Has flag
    /// like the numbers, because an enum property always holds some member, and by default that
    /// member is IncreasedCountersink.
    /// </summary>
    internal sealed class SolidWorksHoleWizardCountersinkParameters
    {
        public double NearDiameterMillimeters { get; set; }

        public bool HasNearDiameter { get; set; }

        public double NearAngleDegrees { get; set; }

        public bool HasNearAngle { get; set; }

        public double FarDiameterMillimeters { get; set; }

        public bool HasFarDiameter { get; set; }

        public double FarAngleDegrees { get; set; }

        public bool HasFarAngle { get; set; }

        public double HeadClearanceMillimeters { get; set; }

        public bool HasHeadClearance { get; set; }

        public SolidWorksHoleWizardHeadClearanceType HeadClearanceType { get; set; }

        public bool HasHeadClearanceType { get; set; }
    }

    /// <summary>
    /// Type, Standard, Size, EndCondition and Fit have no Has flag, so they always carry a value.
    /// Standard and FastenerType each have a parallel index with its own Has flag. The sub-objects
    /// may be null when their options are not given.
    /// </summary>
    internal sealed class SolidWorksHoleWizardFeatureParameters
    {
        public SolidWorksHoleWizardType Type { get; set; }

        public SolidWorksHoleWizardStandard Standard { get; set; }

        public int StandardIndex { get; set; }

        public bool HasStandardIndex { get; set; }

        public string FastenerType { get; set; }

        public int FastenerTypeIndex { get; set; }

        public bool HasFastenerTypeIndex { get; set; }

        public string Size { get; set; }

        public SolidWorksHoleWizardEndCondition EndCondition { get; set; }

        public double DiameterMillimeters { get; set; }

        public bool HasDiameter { get; set; }

        public double DepthMillimeters { get; set; }

        public bool HasDepth { get; set; }

        public double SlotLengthMillimeters { get; set; }

        public bool HasSlotLength { get; set; }

        public SolidWorksHoleWizardFit Fit { get; set; }

        public double DrillAngleDegrees { get; set; }

        public bool HasDrillAngle { get; set; }

        public bool Reverse { get; set; }

        public string TargetName { get; set; }

        public SolidWorksSketchPoint TargetPoint { get; set; }

        public string EndReferenceName { get; set; }

        public double OffsetDistanceMillimeters { get; set; }

        public bool HasOffsetDistance { get; set; }

        public SolidWorksHoleWizardCountersinkParameters Countersink { get; set; }

        public SolidWorksHoleWizardCounterboreParameters Counterbore { get; set; }

        public SolidWorksHoleWizardThreadParameters Thread { get; set; }

        public SolidWorksHoleWizardFeatureScopeParameters FeatureScope { get; set; }

        /// <summary>
        /// Locations lists placement rays, each with an origin, a direction and a radius.
        /// RawValues, with HasRawValues, carries an unlabelled number array beside the named
        /// fields.
        /// </summary>
        public SolidWorksHoleWizardRayLocation[] Locations { get; set; }

        public double[] RawValues { get; set; }

        public bool HasRawValues { get; set; }

        public string ThreadClass { get; set; }

        public string FeatureName { get; set; }
    }

    /// <summary>
    /// Five independent switches for the bodies or components the hole affects. All of them start
    /// false.
    /// </summary>
    internal sealed class SolidWorksHoleWizardFeatureScopeParameters
    {
        public bool FeatureScope { get; set; }

        public bool AutoSelect { get; set; }

        public bool AssemblyFeatureScope { get; set; }

        public bool AutoSelectComponents { get; set; }

        public bool PropagateFeatureToParts { get; set; }
    }

    /// <summary>
    /// Direction uses the same point type as Origin. RadiusMillimeters is a plain value with no Has
    /// flag.
    /// </summary>
    internal sealed class SolidWorksHoleWizardRayLocation
    {
        public SolidWorksSketchPoint Origin { get; set; }

        public SolidWorksSketchPoint Direction { get; set; }

        public double RadiusMillimeters { get; set; }
    }

    /// <summary>
    /// Thread options: depth, cosmetic thread style, end condition and tap type. Each has a Has
    /// flag, so an unset enum is not mistaken for its first member, such as None for the cosmetic
    /// type or Plug for the tap type.
    /// </summary>
    internal sealed class SolidWorksHoleWizardThreadParameters
    {
        public double DepthMillimeters { get; set; }

        public bool HasDepth { get; set; }

        public SolidWorksHoleWizardCosmeticThreadType CosmeticThreadType { get; set; }

        public bool HasCosmeticThreadType { get; set; }

        public SolidWorksHoleWizardThreadEndCondition EndCondition { get; set; }

        public bool HasEndCondition { get; set; }

        public SolidWorksHoleWizardTapType TapType { get; set; }

        public bool HasTapType { get; set; }
    }
}
