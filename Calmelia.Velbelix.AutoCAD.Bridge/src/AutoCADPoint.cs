namespace Calmelia.Velbelix.AutoCAD.Bridge
{
    /// <summary>
    /// AutoCAD坐标格式
    /// </summary>
    internal sealed class AutoCADPoint
    {
        /// <summary>
        /// X坐标
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Y坐标
        /// </summary>
        public double Y { get; set; }
    }
}
