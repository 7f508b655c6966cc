/*
 * Settable fields for building an extrusion from a polygon with rounded corners: an operation, the
 * vertices, one corner radius in millimeters, an end condition with an optional depth, reverse and
 * merge flags, and the target and feature names. Vertices starts as an empty list and its
 * reference cannot be replaced from outside, so the list is never null.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksRoundedPolygonFeatureParameters
    {
        /// <summary>用户给定的拉伸方式。</summary>
        public SolidWorksExtrudeOperation Operation { get; set; }

        public List<SolidWorksSketchPoint> Vertices { get; private set; }

        /// <summary>统一圆角半径，单位毫米。</summary>
        public double CornerRadiusMillimeters { get; set; }

        /// <summary>拉伸终止条件。</summary>
        public SolidWorksExtrudeEndCondition EndCondition { get; set; }

        /// <summary>有限深度，单位毫米。</summary>
        public double DepthMillimeters { get; set; }

        /// <summary>
        /// Tells whether DepthMillimeters holds a value, because zero is also its default.
        /// </summary>
        public bool HasDepth { get; set; }

        public bool Reverse { get; set; }

        public bool Merge { get; set; }

        /// <summary>用户明确指定的布尔目标。</summary>
        public string TargetName { get; set; }

        /// <summary>用户要求的拉伸特征名称。</summary>
        public string FeatureName { get; set; }

        public SolidWorksRoundedPolygonFeatureParameters()
        {
            Vertices = new List<SolidWorksSketchPoint>();
        }
    }
}
