/*
 * Computes the outline of a simplified gear as a closed polygon in sketch coordinates. Each tooth
 * gets four points at root, tip, tip and root radius, placed symmetrically about the tooth's
 * center angle. Teeth are spaced 360/teeth degrees apart starting at rotationDegrees, and every
 * point keeps the center's Z.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal static class SimplifiedSpurGearProfileGeometry
    {
        public const double ToothTipHalfPitchFraction = 0.02512884007303976;

        public static List<SolidWorksSketchPoint> BuildBoundaryPoints(
            SolidWorksSketchPoint center,
            int teeth,
            double rootRadiusMillimeters,
            double tipRadiusMillimeters,
            double rotationDegrees)
        {
            // The last root point of one tooth and the first root point of the next fall at the
            // same angle, so that vertex appears twice in the list. For example, with 4 teeth
            // tooth 0 ends at +45° and tooth 1 starts at 45°.
            List<SolidWorksSketchPoint> points = new List<SolidWorksSketchPoint>(teeth * 4);
            double pitchAngle = 360.0 / teeth;
            for (int index = 0; index < teeth; index++)
            {
                double centerAngle = rotationDegrees + index * pitchAngle;
                points.Add(PointOnCircle(center, rootRadiusMillimeters, centerAngle - pitchAngle * 0.50));
                points.Add(PointOnCircle(center, tipRadiusMillimeters, centerAngle - pitchAngle * ToothTipHalfPitchFraction));
                points.Add(PointOnCircle(center, tipRadiusMillimeters, centerAngle + pitchAngle * ToothTipHalfPitchFraction));
                points.Add(PointOnCircle(center, rootRadiusMillimeters, centerAngle + pitchAngle * 0.50));
            }

            return points;
        }

        private static SolidWorksSketchPoint PointOnCircle(SolidWorksSketchPoint center, double radiusMillimeters, double angleDegrees)
        {
            double radians = angleDegrees * Math.PI / 180.0;
            return new SolidWorksSketchPoint(
                center.X + Math.Cos(radians) * radiusMillimeters,
                center.Y + Math.Sin(radians) * radiusMillimeters,
                center.Z);
        }
    }
}
