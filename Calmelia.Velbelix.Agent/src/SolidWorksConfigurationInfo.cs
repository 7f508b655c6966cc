/*
 * Records one configuration's name, description, active flag and rebuild flag as plain values.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksConfigurationInfo
    {
        public string Name { get; set; }

        public bool IsActive { get; set; }

        public string Description { get; set; }

        public bool NeedsRebuild { get; set; }
    }
}
