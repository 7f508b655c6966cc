/*
 * Settable fields for a cut shaped as a polygon with rounded corners: the vertices, one corner
 * radius, an end condition with an optional depth, a reverse flag, the target solid and the
 * feature name. The constructor creates an empty Vertices list and callers can only change its
 * contents, so the list is never null.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksRoundedPolygonCutoutFeatureParameters
    {
        public List<SolidWorksSketchPoint> Vertices { get; private set; }

        /// <summary>统一圆角半径，单位毫米。</summary>
        public double CornerRadiusMillimeters { get; set; }

        /// <summary>切除深度方式。</summary>
        public SolidWorksExtrudeEndCondition EndCondition { get; set; }

        /// <summary>有限深度，单位毫米。</summary>
        public double DepthMillimeters { get; set; }

        /// <summary>
        /// Marks whether DepthMillimeters was supplied, since its default of zero looks the same as
        /// no depth.
        /// </summary>
        public bool HasDepth { get; set; }

        /// <summary>调换切除材料方向。</summary>
        public bool Reverse { get; set; }

        /// <summary>用户明确指定的 solid 名称。</summary>
        public string TargetName { get; set; }

        /// <summary>用户要求的切除特征名称。</summary>
        public string FeatureName { get; set; }

        public SolidWorksRoundedPolygonCutoutFeatureParameters()
        {
            Vertices = new List<SolidWorksSketchPoint>();
        }
    }
}
