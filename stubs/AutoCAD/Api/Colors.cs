// Stand-in for AutoCAD's .NET API, namespace Autodesk.AutoCAD.Colors: ACI colours only.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, None = 200 }

    /// <summary>
    /// Only method and ACI index; AutoCAD's Color also holds true colours.
    /// </summary>
    public sealed class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) { return new Color(colorMethod, colorIndex); }
        public override string ToString() { return ColorMethod == ColorMethod.ByLayer ? "BYLAYER" : ColorMethod == ColorMethod.ByBlock ? "BYBLOCK" : ColorIndex.ToString(); }
    }
}
