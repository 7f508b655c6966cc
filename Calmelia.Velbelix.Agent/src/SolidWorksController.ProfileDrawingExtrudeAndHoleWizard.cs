/*
 * Turns feature parameters into SolidWorks sketch geometry and feature calls. The profile drawers
 * for annular wedges, rounded polygons and involute gears compute points in millimeters and emit
 * lines, arcs and splines through the SketchManager in meters. Each drawer switches the sketch
 * manager to direct database insertion with display and solving off, and restores the caller's
 * settings in a finally block. The Hole Wizard helpers first build the selection: placement
 * target, optional end reference and optional ray-picked faces, returning a readable description.
 * A separate set of helpers packs the 12-slot value array whose layout depends on hole type.
 * Another helper exits and reselects the active sketch so an extrude can consume it, and the
 * extrude helpers call the standard or thin extrusion or cut API with only direction one
 * configured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal sealed partial class SolidWorksController : ISolidWorksController
    {
        /// <summary>
        /// Draws the wedge as one closed polyline of chords, so the curved sides are approximations
        /// made of straight lines and ArcSegments controls how smooth they are.
        /// </summary>
        private static void DrawAnnularWedgeProfile(SketchManager sketchManager, SolidWorksAnnularWedgeFeatureParameters parameters)
        {
            // The caller's sketch manager settings are captured so the finally block can put them
            // back even when a segment fails and an exception escapes.
            bool previousAddToDb = sketchManager.AddToDB;
            bool previousDisplayWhenAdded = sketchManager.DisplayWhenAdded;
            bool previousAutoSolve = sketchManager.AutoSolve;
            // Entities go straight into the sketch database, without snapping or inferencing onto
            // nearby geometry and without display updates or solving between segments; solving is
            // left to whoever runs after the settings are restored.
            sketchManager.AddToDB = true;
            sketchManager.DisplayWhenAdded = false;
            sketchManager.AutoSolve = false;

            try
            {
                DrawClosedPolyline(
                    sketchManager,
                    BuildAnnularWedgeBoundaryPoints(
                        parameters.Center,
                        parameters.InnerRadiusMillimeters,
                        parameters.OuterRadiusMillimeters,
                        parameters.CenterAngleDegrees,
                        parameters.AngleWidthDegrees,
                        parameters.ArcSegments),
                    "annular wedge boundary");
            }
            finally
            {
                sketchManager.AutoSolve = previousAutoSolve;
                sketchManager.DisplayWhenAdded = previousDisplayWhenAdded;
                sketchManager.AddToDB = previousAddToDb;
            }
        }

        /// <summary>
        /// Replaces every polygon corner with a tangent arc of cornerRadiusMillimeters, so each
        /// edge becomes a shortened line between tangent points. BuildRoundedPolygonCorners throws
        /// ArgumentException when the radius does not fit.
        /// </summary>
        private static void DrawRoundedPolygonProfile(SketchManager sketchManager, IList<SolidWorksSketchPoint> vertices, double cornerRadiusMillimeters)
        {
            bool previousAddToDb = sketchManager.AddToDB;
            bool previousDisplayWhenAdded = sketchManager.DisplayWhenAdded;
            bool previousAutoSolve = sketchManager.AutoSolve;
            sketchManager.AddToDB = true;
            sketchManager.DisplayWhenAdded = false;
            sketchManager.AutoSolve = false;

            try
            {
                List<RoundedPolygonCorner> corners = BuildRoundedPolygonCorners(vertices, cornerRadiusMillimeters);
                // The arc direction follows the polygon winding: a signed area of zero or more
                // gives 1, otherwise -1, so every arc turns the same way the vertices are ordered.
                short arcDirection = SignedPolygonArea(vertices) >= 0.0 ? (short)1 : (short)-1;
                for (int index = 0; index < corners.Count; index++)
                {
                    RoundedPolygonCorner corner = corners[index];
                    // The modulo wraps the last corner back to corner 0, closing the outline.
                    RoundedPolygonCorner nextCorner = corners[(index + 1) % corners.Count];
                    // Each pass draws the edge leaving this corner and then the arc at the
                    // following corner, so corner 0's arc is drawn by the final pass; n vertices
                    // give n lines and n arcs.
                    CreateSketchLine(sketchManager, corner.OutgoingTangent, nextCorner.IncomingTangent, "rounded polygon cutout edge");
                    CreateSketchArc(
                        sketchManager,
                        nextCorner.Center,
                        nextCorner.IncomingTangent,
                        nextCorner.OutgoingTangent,
                        arcDirection,
                        "rounded polygon cutout corner");
                }
            }
            finally
            {
                sketchManager.AutoSolve = previousAutoSolve;
                sketchManager.DisplayWhenAdded = previousDisplayWhenAdded;
                sketchManager.AddToDB = previousAddToDb;
            }
        }

        /// <summary>
        /// Delegates unchanged to SimplifiedSpurGearProfileGeometry.BuildBoundaryPoints; all of the
        /// gear math lives there.
        /// </summary>
        private static List<SolidWorksSketchPoint> BuildSimplifiedGearBoundaryPoints(
            SolidWorksSketchPoint center,
            int teeth,
            double rootRadiusMillimeters,
            double tipRadiusMillimeters,
            double rotationDegrees)
        {
            return SimplifiedSpurGearProfileGeometry.BuildBoundaryPoints(center, teeth, rootRadiusMillimeters, tipRadiusMillimeters, rotationDegrees);
        }

        /// <summary>
        /// Lists the outer arc points from the start angle to the end angle, then the inner arc
        /// points in reverse, so walking the list traces the outline once; DrawClosedPolyline
        /// supplies the closing edge. Example: center 90°, width 60° and 2 segments give outer
        /// points at 60°, 90° and 120°, then inner points at 120°, 90° and 60°, six points in all.
        /// </summary>
        private static List<SolidWorksSketchPoint> BuildAnnularWedgeBoundaryPoints(
            SolidWorksSketchPoint center,
            double innerRadiusMillimeters,
            double outerRadiusMillimeters,
            double centerAngleDegrees,
            double angleWidthDegrees,
            int arcSegments)
        {
            // Forcing at least one segment keeps the division by segments below from dividing by
            // zero; zero or negative ArcSegments becomes a single chord per arc.
            int segments = Math.Max(1, arcSegments);
            // The wedge is centered on centerAngleDegrees, spanning half the width on either side.
            double startAngleDegrees = centerAngleDegrees - angleWidthDegrees / 2.0;
            // The capacity matches exactly: segments + 1 points on each of the two arcs.
            var points = new List<SolidWorksSketchPoint>((segments + 1) * 2);

            for (int index = 0; index <= segments; index++)
            {
                double angleDegrees = startAngleDegrees + angleWidthDegrees * index / segments;
                points.Add(PointOnCircle(center, outerRadiusMillimeters, angleDegrees));
            }

            // The reverse order makes the inner arc run back to the start angle. With an inner
            // radius of zero, all these points coincide at the center, and DrawClosedPolyline
            // skips the zero-length edges between them, leaving a pie slice.
            for (int index = segments; index >= 0; index--)
            {
                double angleDegrees = startAngleDegrees + angleWidthDegrees * index / segments;
                points.Add(PointOnCircle(center, innerRadiusMillimeters, angleDegrees));
            }

            return points;
        }

        /// <summary>
        /// For each vertex, computes where a circle of the given radius touches the two
        /// neighbouring edges and where that circle's center lies, using the angle between the
        /// edges.
        /// </summary>
        private static List<RoundedPolygonCorner> BuildRoundedPolygonCorners(
            IList<SolidWorksSketchPoint> vertices,
            double cornerRadiusMillimeters)
        {
            var corners = new List<RoundedPolygonCorner>(vertices.Count);
            var tangentDistances = new List<double>(vertices.Count);
            for (int index = 0; index < vertices.Count; index++)
            {
                // Neighbours wrap around, so vertex 0's previous vertex is the last one.
                SolidWorksSketchPoint previous = vertices[(index + vertices.Count - 1) % vertices.Count];
                SolidWorksSketchPoint current = vertices[index];
                SolidWorksSketchPoint next = vertices[(index + 1) % vertices.Count];
                double previousEdgeLength = Distance(current, previous);
                double nextEdgeLength = Distance(current, next);
                // Adjacent duplicate points would leave the direction vectors below undefined, so
                // they are rejected up front.
                if (previousEdgeLength < 0.000001 || nextEdgeLength < 0.000001)
                {
                    throw new ArgumentException("rounded polygon vertices must not repeat adjacent points.");
                }

                SolidWorksSketchPoint previousDirection = Normalize2D(Subtract2D(previous, current));
                SolidWorksSketchPoint nextDirection = Normalize2D(Subtract2D(next, current));
                // The clamp keeps the Acos input in range despite rounding and keeps the angle
                // strictly between 0 and π, so the tangent and sine below stay finite and nonzero.
                double interiorAngle = Math.Acos(Clamp(Dot2D(previousDirection, nextDirection), -0.999999, 0.999999));
                double halfInteriorAngle = interiorAngle / 2.0;
                // The distance from the corner to each touch point is r / tan(θ/2). Example: a 90°
                // corner with radius 2 gives 2 / tan 45° = 2, so both tangent points sit 2 mm
                // along the edges.
                double tangentDistance = cornerRadiusMillimeters / Math.Tan(halfInteriorAngle);
                // Both neighbouring edges are checked against this corner's own tangent distance
                // here; the combined tangent distances of two corners sharing one edge are checked
                // once all corners are known.
                if (tangentDistance <= 0.0 || tangentDistance >= previousEdgeLength || tangentDistance >= nextEdgeLength)
                {
                    // A zero radius gives a tangent distance of 0 and is rejected here, as is a
                    // negative radius. Very sharp corners give long tangent distances that fail
                    // the edge-length tests.
                    throw new ArgumentException("cornerRadius is too large for the rounded polygon edge lengths.");
                }

                // Kept per vertex so the shared-edge check below can add the distances at both
                // ends of each edge.
                tangentDistances.Add(tangentDistance);

                // The sum of the two unit edge directions points along the angle bisector into the
                // corner, which is where the arc center lies.
                SolidWorksSketchPoint centerDirection = Normalize2D(Add2D(previousDirection, nextDirection));
                // The center lies r / sin(θ/2) from the vertex; for the 90° corner with radius 2
                // that is about 2.828 mm, an offset of 2 mm along each edge direction.
                double centerDistance = cornerRadiusMillimeters / Math.Sin(halfInteriorAngle);
                corners.Add(new RoundedPolygonCorner
                {
                    IncomingTangent = Add2D(current, Scale2D(previousDirection, tangentDistance)),
                    OutgoingTangent = Add2D(current, Scale2D(nextDirection, tangentDistance)),
                    Center = Add2D(current, Scale2D(centerDirection, centerDistance))
                });
            }

            // Edge index runs from a vertex to the next one; the corners at both ends of that edge
            // use up part of its length.
            for (int index = 0; index < vertices.Count; index++)
            {
                int nextIndex = (index + 1) % vertices.Count;
                // The 0.000001 tolerance lets tangent points meet exactly. Example: a 10 mm edge
                // with tangent distances 6 and 5 passes each per-corner test, but 11 > 10 would
                // make the two arcs overlap, so it is rejected.
                if (tangentDistances[index] + tangentDistances[nextIndex] > Distance(vertices[index], vertices[nextIndex]) + 0.000001)
                {
                    throw new ArgumentException("cornerRadius is too large for the rounded polygon edge lengths.");
                }
            }

            return corners;
        }

        /// <summary>
        /// The angle is measured from +X toward +Y in the sketch X/Y plane, and Z is copied from
        /// the center, so every point stays in the center's plane. Example: radius 10 at 90° around
        /// (0, 0, 0) gives about (0, 10, 0).
        /// </summary>
        private static SolidWorksSketchPoint PointOnCircle(SolidWorksSketchPoint center, double radiusMillimeters, double angleDegrees)
        {
            double angleRadians = DegreesToRadians(angleDegrees);
            return new SolidWorksSketchPoint(
                center.X + Math.Cos(angleRadians) * radiusMillimeters,
                center.Y + Math.Sin(angleRadians) * radiusMillimeters,
                center.Z);
        }

        /// <summary>
        /// Draws one line per consecutive pair plus a closing line from the last point to the
        /// first. Coordinates arrive in millimeters and go through MmToMeters because the
        /// SolidWorks sketch API takes meters.
        /// </summary>
        private static void DrawClosedPolyline(SketchManager sketchManager, IList<SolidWorksSketchPoint> points, string description)
        {
            // A null list or fewer than three points cannot enclose an area; the description makes
            // the error message name the shape.
            if (points == null || points.Count < 3)
            {
                throw new ArgumentException("A " + description + " requires at least three points.");
            }

            for (int index = 0; index < points.Count; index++)
            {
                SolidWorksSketchPoint start = points[index];
                SolidWorksSketchPoint end = points[(index + 1) % points.Count];
                // Edges shorter than 0.000001 mm are skipped, which lets builders emit coincident
                // points, such as a zero inner radius, without creating degenerate lines.
                if (Distance(start, end) < 0.000001)
                {
                    continue;
                }

                SketchSegment segment = sketchManager.CreateLine(
                    MmToMeters(start.X),
                    MmToMeters(start.Y),
                    MmToMeters(start.Z),
                    MmToMeters(end.X),
                    MmToMeters(end.Y),
                    MmToMeters(end.Z));
                // CreateLine returns null when SolidWorks refuses the segment; that becomes an
                // exception rather than a silently open profile.
                if (segment == null)
                {
                    throw new InvalidOperationException("SolidWorks failed to draw the " + description + ".");
                }
            }
        }

        /// <summary>
        /// Uses the same conversion and null check as DrawClosedPolyline for a single segment. A
        /// zero-length line is skipped silently, which happens in rounded polygons when the tangent
        /// points of neighbouring corners meet exactly.
        /// </summary>
        private static void CreateSketchLine(SketchManager sketchManager, SolidWorksSketchPoint start, SolidWorksSketchPoint end, string description)
        {
            if (Distance(start, end) < 0.000001)
            {
                return;
            }

            SketchSegment segment = sketchManager.CreateLine(
                MmToMeters(start.X),
                MmToMeters(start.Y),
                MmToMeters(start.Z),
                MmToMeters(end.X),
                MmToMeters(end.Y),
                MmToMeters(end.Z));
            if (segment == null)
            {
                throw new InvalidOperationException("SolidWorks failed to draw the " + description + ".");
            }
        }

        /// <summary>
        /// direction is handed to CreateArc as given. Start and end points that are equal within
        /// 0.000001 mm are skipped rather than drawn, so this method never produces a full circle.
        /// </summary>
        private static void CreateSketchArc(SketchManager sketchManager, SolidWorksSketchPoint center, SolidWorksSketchPoint start, SolidWorksSketchPoint end, short direction, string description)
        {
            if (Distance(start, end) < 0.000001)
            {
                return;
            }

            SketchSegment segment = sketchManager.CreateArc(
                MmToMeters(center.X),
                MmToMeters(center.Y),
                MmToMeters(center.Z),
                MmToMeters(start.X),
                MmToMeters(start.Y),
                MmToMeters(start.Z),
                MmToMeters(end.X),
                MmToMeters(end.Y),
                MmToMeters(end.Z),
                direction);
            if (segment == null)
            {
                throw new InvalidOperationException("SolidWorks failed to draw the " + description + ".");
            }
        }

        /// <summary>
        /// Emits each tooth as four entities in outline order: left flank spline, tip arc, right
        /// flank spline, then root arc.
        /// </summary>
        private static void DrawInvoluteSpurGearProfile(SketchManager sketchManager, SolidWorksSketchPoint center, InvoluteSpurGearGeometryResult geometry)
        {
            // Validation runs before the sketch manager settings are touched, so empty or null
            // geometry leaves them unchanged.
            if (geometry == null || geometry.ToothProfiles.Count == 0)
            {
                throw new ArgumentException("Involute spur gear profile must contain at least one tooth.");
            }

            bool previousAddToDb = sketchManager.AddToDB;
            bool previousDisplayWhenAdded = sketchManager.DisplayWhenAdded;
            bool previousAutoSolve = sketchManager.AutoSolve;
            sketchManager.AddToDB = true;
            sketchManager.DisplayWhenAdded = false;
            sketchManager.AutoSolve = false;

            try
            {
                for (int index = 0; index < geometry.ToothProfiles.Count; index++)
                {
                    InvoluteSpurGearToothProfile tooth = geometry.ToothProfiles[index];
                    CreateInvoluteSpline(sketchManager, tooth.LeftFlank.Points, "left involute flank");
                    CreateCircularArc(sketchManager, center, tooth.TipArc, "gear tooth tip arc");
                    CreateInvoluteSpline(sketchManager, tooth.RightFlank.Points, "right involute flank");
                    CreateCircularArc(sketchManager, center, tooth.RootArc, "gear tooth root arc");
                }
            }
            finally
            {
                sketchManager.AutoSolve = previousAutoSolve;
                sketchManager.DisplayWhenAdded = previousDisplayWhenAdded;
                sketchManager.AddToDB = previousAddToDb;
            }
        }

        /// <summary>
        /// Tries CreateSpline2 first and falls back to the older CreateSpline when it returns null;
        /// the method throws only if both calls fail.
        /// </summary>
        private static void CreateInvoluteSpline(SketchManager sketchManager, IList<SolidWorksSketchPoint> points, string description)
        {
            // A spline needs at least two points; ToSketchPointData builds the flat array in
            // meters.
            if (points == null || points.Count < 2)
            {
                throw new ArgumentException("A " + description + " requires at least two points.");
            }

            double[] pointData = ToSketchPointData(points);
            SketchSegment spline = sketchManager.CreateSpline2(pointData, false);
            if (spline == null)
            {
                spline = sketchManager.CreateSpline(pointData);
            }
            if (spline == null)
            {
                throw new InvalidOperationException("SolidWorks failed to draw the " + description + ".");
            }
        }

        /// <summary>
        /// Draws a gear arc about the gear center with direction +1, which CreateArc treats as
        /// counterclockwise, so arc.Start must come before arc.End going counterclockwise.
        /// </summary>
        private static void CreateCircularArc(SketchManager sketchManager, SolidWorksSketchPoint center, InvoluteSpurGearArc arc, string description)
        {
            if (arc == null || arc.Start == null || arc.End == null)
            {
                throw new ArgumentException("A " + description + " requires start and end points.");
            }
            // Coincident endpoints are skipped, as in CreateSketchArc.
            if (Distance(arc.Start, arc.End) < 0.000001)
            {
                return;
            }

            SketchSegment segment = sketchManager.CreateArc(
                MmToMeters(center.X),
                MmToMeters(center.Y),
                MmToMeters(center.Z),
                MmToMeters(arc.Start.X),
                MmToMeters(arc.Start.Y),
                MmToMeters(arc.Start.Z),
                MmToMeters(arc.End.X),
                MmToMeters(arc.End.Y),
                MmToMeters(arc.End.Z),
                +1);
            if (segment == null)
            {
                throw new InvalidOperationException("SolidWorks failed to draw the " + description + ".");
            }
        }

        /// <summary>
        /// Flattens the points into x, y, z triples in meters. Example: two points give six values
        /// [x0, y0, z0, x1, y1, z1].
        /// </summary>
        private static double[] ToSketchPointData(IList<SolidWorksSketchPoint> points)
        {
            double[] data = new double[points.Count * 3];
            for (int index = 0; index < points.Count; index++)
            {
                data[index * 3] = MmToMeters(points[index].X);
                data[index * 3 + 1] = MmToMeters(points[index].Y);
                data[index * 3 + 2] = MmToMeters(points[index].Z);
            }

            return data;
        }

        /// <summary>
        /// Builds the selection that a Hole Wizard call will consume and returns a readable
        /// description of it. The placement target comes first, from a named target, the current
        /// selection or a target point. An optional end reference and ray-picked faces follow, and
        /// neither of these later steps clears the target.
        /// </summary>
        private static string PrepareHoleWizardSelection(ModelDoc2 doc, SolidWorksHoleWizardFeatureParameters parameters)
        {
            string initialTargetName;
            // Read before any ClearSelection2 call, so an existing user selection can still be
            // reused when no targetName is given.
            bool hasInitialTarget = TryGetCurrentSelectedSketchTarget(doc, out initialTargetName);

            string targetName;
            // An explicit targetName takes precedence over whatever is currently selected; the
            // selection is cleared first so only the new target is picked.
            if (!string.IsNullOrWhiteSpace(parameters.TargetName))
            {
                doc.ClearSelection2(true);
                if (!TrySelectHoleWizardTarget(doc, parameters.TargetName, parameters.TargetPoint, out targetName))
                {
                    throw new InvalidOperationException("Unable to select Hole Wizard target as a planar face or reference plane: " + (string.IsNullOrWhiteSpace(parameters.TargetName) ? "targetPoint" : parameters.TargetName));
                }

                string selectionTargetName;
                // Confirms through the selection manager that a sketch target is actually
                // selected, and prefers the name it reports over the requested one.
                if (!TryGetCurrentSelectedSketchTarget(doc, out selectionTargetName))
                {
                    throw new InvalidOperationException("Hole Wizard target selection did not reach SolidWorks SelectionMgr. For reliable placement, call select_reference_plane first or manually select a planar face/reference plane, then call hole_wizard_feature without targetName.");
                }
                if (!string.IsNullOrWhiteSpace(selectionTargetName))
                {
                    targetName = selectionTargetName;
                }
            }
            else if (hasInitialTarget)
            {
                // With no name given, the user's current face or plane selection is kept
                // untouched.
                targetName = initialTargetName;
            }
            else
            {
                // Without a name or a prior selection, a target point is the only remaining way to
                // find the face.
                if (parameters.TargetPoint == null)
                {
                    throw new InvalidOperationException("Hole Wizard requires a currently selected planar face or reference plane. Call select_reference_plane first, or manually select the target face/plane in SolidWorks, then call hole_wizard_feature without targetName or targetPoint.");
                }

                doc.ClearSelection2(true);
                if (!TrySelectHoleWizardTarget(doc, null, parameters.TargetPoint, out targetName))
                {
                    throw new InvalidOperationException("Unable to select Hole Wizard target from targetPoint. For reliable placement, call select_reference_plane first or manually select a planar face/reference plane, then call hole_wizard_feature without targetPoint.");
                }
            }

            if (!string.IsNullOrWhiteSpace(parameters.EndReferenceName))
            {
                string endReferenceName;
                // Nothing is cleared before this call, and TrySelectHoleWizardEndReferenceByName
                // selects with true and 1 where the target used false and 0, so the end reference
                // is added after the target.
                if (!TrySelectHoleWizardEndReferenceByName(doc, parameters.EndReferenceName.Trim(), out endReferenceName))
                {
                    throw new InvalidOperationException("Hole Wizard end reference was not found or could not be selected: " + parameters.EndReferenceName.Trim());
                }

                // The description is built from the selected names, e.g. "Plane1 to Face2 with 2
                // ray location(s)".
                targetName = targetName + " to " + endReferenceName;
            }

            if (parameters.Locations != null && parameters.Locations.Length > 0)
            {
                // Ray selections come after the target and any end reference. A failure on any ray
                // throws, and the selections made before it remain.
                SelectHoleWizardRayLocations(doc, parameters.Locations);
                targetName = targetName + " with " + parameters.Locations.Length.ToString(CultureInfo.InvariantCulture) + " ray location(s)";
            }

            return targetName;
        }

        /// <summary>
        /// Tries three things in order: a face at targetPoint (the name is optional), then a plane
        /// with the given name at targetPoint, then selection by name alone through
        /// TrySelectSketchTargetByName. Returns false when no name is usable and the point
        /// selections fail.
        /// </summary>
        private static bool TrySelectHoleWizardTarget(ModelDoc2 doc, string targetName, SolidWorksSketchPoint targetPoint, out string selectedName)
        {
            selectedName = string.Empty;
            // A null name becomes an empty string so the whitespace checks and the id-based calls
            // always receive a string.
            string normalizedTargetName = (targetName ?? string.Empty).Trim();

            if (targetPoint != null)
            {
                if (TrySelectById(doc, normalizedTargetName, "FACE", targetPoint, false, 0))
                {
                    // When only a point was supplied, the description says so instead of being
                    // empty.
                    selectedName = string.IsNullOrWhiteSpace(normalizedTargetName) ? "face at targetPoint" : normalizedTargetName;
                    return true;
                }

                // The plane lookup needs a name; a point on its own is only tried against faces.
                if (!string.IsNullOrWhiteSpace(normalizedTargetName) && TrySelectById(doc, normalizedTargetName, "PLANE", targetPoint, false, 0))
                {
                    selectedName = normalizedTargetName;
                    return true;
                }
            }

            if (string.IsNullOrWhiteSpace(normalizedTargetName))
            {
                return false;
            }

            return TrySelectSketchTargetByName(doc, normalizedTargetName, out selectedName);
        }

        /// <summary>
        /// Tries each entity type in the listed order and stops at the first one that selects; the
        /// trimmed name is reported back unchanged.
        /// </summary>
        private static bool TrySelectHoleWizardEndReferenceByName(ModelDoc2 doc, string referenceName, out string selectedName)
        {
            selectedName = string.Empty;
            if (doc == null || string.IsNullOrWhiteSpace(referenceName))
            {
                return false;
            }

            string normalizedName = referenceName.Trim();
            // The order matters when a name could match more than one type: faces are tried before
            // surface bodies, planes, body features and vertices.
            string[] selectionTypes = { "FACE", "SURFACEBODY", "PLANE", "BODYFEATURE", "VERTEX" };
            for (int index = 0; index < selectionTypes.Length; index++)
            {
                if (TrySelectById(doc, normalizedName, selectionTypes[index], true, 1))
                {
                    selectedName = normalizedName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Selects one face per location by casting a ray from Origin along Direction with a pick
        /// radius. Origin and radius are millimeters converted to meters; the direction is passed
        /// unscaled because it is not a length.
        /// </summary>
        private static void SelectHoleWizardRayLocations(ModelDoc2 doc, SolidWorksHoleWizardRayLocation[] locations)
        {
            if (doc == null || doc.Extension == null)
            {
                throw new InvalidOperationException("Unable to access the active document extension for ray selection.");
            }

            for (int index = 0; index < locations.Length; index++)
            {
                SolidWorksHoleWizardRayLocation location = locations[index];
                bool selected = false;
                try
                {
                    // The append argument is true, so each ray face is added to the existing
                    // selection instead of replacing the target.
                    selected = doc.Extension.SelectByRay(
                        MmToMeters(location.Origin.X),
                        MmToMeters(location.Origin.Y),
                        MmToMeters(location.Origin.Z),
                        location.Direction.X,
                        location.Direction.Y,
                        location.Direction.Z,
                        MmToMeters(location.RadiusMillimeters),
                        (int)swSelectType_e.swSelFACES,
                        true,
                        0,
                        (int)swSelectOption_e.swSelectOptionDefault);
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

                // The COM, invalid-object and invalid-operation exceptions swallowed above end up
                // here the same way as a false result, and the message carries the failing index.
                if (!selected)
                {
                    throw new InvalidOperationException("Unable to select Hole Wizard ray location at locations[" + index.ToString(CultureInfo.InvariantCulture) + "].");
                }
            }
        }

        /// <summary>
        /// Closes the active sketch, rebuilds, and reselects the sketch feature by name so a
        /// following extrude can use it. Returns the selected name, or "current sketch" when the
        /// name could not be found.
        /// </summary>
        private static string ExitAndSelectCurrentSketchForExtrude(ModelDoc2 doc)
        {
            SketchManager sketchManager = doc == null ? null : doc.SketchManager;
            if (sketchManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            Sketch activeSketch = sketchManager.ActiveSketch;
            if (activeSketch == null)
            {
                throw new InvalidOperationException("There is no active sketch. Create or edit a sketch before using current_sketch.");
            }

            // The feature name is looked up before edit mode is left, while the sketch is still
            // the active one.
            string sketchFeatureName;
            if (!TryGetSketchFeatureName(doc, activeSketch, out sketchFeatureName))
            {
                sketchFeatureName = string.Empty;
            }

            // InsertSketch(true) leaves sketch edit mode; the rebuild that follows must succeed
            // before any reselection is attempted.
            sketchManager.InsertSketch(true);
            if (!doc.ForceRebuild3(false))
            {
                throw new InvalidOperationException("Exited sketch edit mode, but the active document rebuild failed.");
            }

            // Without a name the sketch cannot be reselected, so whatever selection remains after
            // exiting is left as it is.
            if (string.IsNullOrWhiteSpace(sketchFeatureName))
            {
                return "current sketch";
            }

            doc.ClearSelection2(true);
            string selectedName;
            if (!TrySelectSketchFeatureByName(doc, sketchFeatureName, false, 0, out selectedName))
            {
                throw new InvalidOperationException("Exited the current sketch, but Example CAD 智能体 could not reselect it for extrusion: " + sketchFeatureName);
            }

            return selectedName;
        }

        /// <summary>
        /// Maps the parameters onto FeatureCut4 or FeatureExtrusion3 in a single direction. End
        /// condition, depth and draft go to direction one, the direction-two slots are zero or
        /// false, and the start condition is the sketch plane in both calls.
        /// </summary>
        private static Feature CreateStandardExtrudeFeature(FeatureManager featureManager, SolidWorksExtrudeFeatureParameters parameters)
        {
            int endCondition = ToSolidWorksEndCondition(parameters.EndCondition);
            double depth = GetExtrudeDepthMeters(parameters);
            bool hasDraft = HasDraft(parameters);
            // A negative draft angle sets the draft direction flag, and its magnitude is used as
            // the angle. Example: -3° sets the flag and passes about 0.05236 radians.
            bool innerWallDraft = parameters.DraftAngleDegrees < 0.0;
            double draftAngle = DegreesToRadians(Math.Abs(parameters.DraftAngleDegrees));
            int offsetType = (int)swStartConditions_e.swStartSketchPlane;

            if (parameters.Operation == SolidWorksExtrudeOperation.Cut)
            {
                return featureManager.FeatureCut4(
                    true,
                    false,
                    parameters.Reverse,
                    endCondition,
                    0,
                    depth,
                    0,
                    hasDraft,
                    false,
                    innerWallDraft,
                    false,
                    draftAngle,
                    0,
                    false,
                    false,
                    false,
                    false,
                    false,
                    true,
                    true,
                    false,
                    true,
                    false,
                    offsetType,
                    0,
                    false,
                    true);
            }

            // parameters.Merge feeds both the merge-result position and the feature-scope position
            // of FeatureExtrusion3.
            return featureManager.FeatureExtrusion3(
                true,
                false,
                parameters.Reverse,
                endCondition,
                0,
                depth,
                0,
                hasDraft,
                false,
                innerWallDraft,
                false,
                draftAngle,
                0,
                false,
                false,
                false,
                false,
                parameters.Merge,
                parameters.Merge,
                true,
                offsetType,
                0,
                false);
        }

        /// <summary>
        /// The thin variant of the same mapping adds the wall thicknesses in meters, a thin wall
        /// type derived from Side, and an end cap flag.
        /// </summary>
        private static Feature CreateThinExtrudeFeature(FeatureManager featureManager, SolidWorksExtrudeFeatureParameters parameters)
        {
            int endCondition = ToSolidWorksEndCondition(parameters.EndCondition);
            double depth = GetExtrudeDepthMeters(parameters);
            bool hasDraft = HasDraft(parameters);
            bool innerWallDraft = parameters.DraftAngleDegrees < 0.0;
            double draftAngle = DegreesToRadians(Math.Abs(parameters.DraftAngleDegrees));
            double thickness1 = MmToMeters(parameters.ThinFeature.ThicknessMillimeters);
            // The second thickness is derived by GetThinFeatureSecondThickness rather than read
            // straight from the parameters.
            double thickness2 = MmToMeters(GetThinFeatureSecondThickness(parameters.ThinFeature));
            int thinType = ToSolidWorksThinWallType(parameters.ThinFeature.Side);
            // Anything other than an explicit false for CapEnds caps the ends, giving 1.
            int endCap = parameters.ThinFeature.CapEnds != false ? 1 : 0;
            int offsetType = (int)swStartConditions_e.swStartSketchPlane;

            if (parameters.Operation == SolidWorksExtrudeOperation.Cut)
            {
                return featureManager.FeatureCutThin2(
                    true,
                    false,
                    parameters.Reverse,
                    endCondition,
                    0,
                    depth,
                    0,
                    hasDraft,
                    false,
                    innerWallDraft,
                    false,
                    draftAngle,
                    0,
                    false,
                    false,
                    false,
                    false,
                    thickness1,
                    thickness2,
                    0,
                    thinType,
                    endCap,
                    false,
                    0,
                    true,
                    true,
                    offsetType,
                    0,
                    false);
            }

            return featureManager.FeatureExtrusionThin2(
                true,
                false,
                parameters.Reverse,
                endCondition,
                0,
                depth,
                0,
                hasDraft,
                false,
                innerWallDraft,
                false,
                draftAngle,
                0,
                false,
                false,
                false,
                false,
                parameters.Merge,
                thickness1,
                thickness2,
                0,
                thinType,
                endCap,
                false,
                0,
                parameters.Merge,
                true,
                offsetType,
                0,
                false);
        }

        /// <summary>
        /// Produces the 12-value array for the Hole Wizard call. RawValues, when present, replace
        /// the typed fields entirely; otherwise the hole type picks which slot layout to fill.
        /// </summary>
        private static double[] BuildHoleWizardValues(SolidWorksHoleWizardFeatureParameters parameters)
        {
            // Every slot starts at -1.0, so the positions a layout does not write keep that value.
            double[] values = CreateIgnoredHoleWizardValues();
            if (parameters.HasRawValues)
            {
                // Copies up to the shorter of the two lengths: 5 raw values leave slots 5 to 11 at
                // -1.0, and 15 raw values drop the last three.
                for (int index = 0; index < parameters.RawValues.Length && index < values.Length; index++)
                {
                    values[index] = parameters.RawValues[index];
                }

                return values;
            }

            // Slot variants reuse their hole's layout and both tap kinds share one. Every other
            // type, including Simple, Clearance and StraightSlot, uses the regular layout.
            switch (parameters.Type)
            {
                case SolidWorksHoleWizardType.Counterbore:
                case SolidWorksHoleWizardType.CounterboreSlot:
                    SetCounterboreHoleWizardValues(values, parameters);
                    break;
                case SolidWorksHoleWizardType.Countersink:
                case SolidWorksHoleWizardType.CountersinkSlot:
                    SetCountersinkHoleWizardValues(values, parameters);
                    break;
                case SolidWorksHoleWizardType.Tap:
                case SolidWorksHoleWizardType.PipeTap:
                    SetTapHoleWizardValues(values, parameters);
                    break;
                default:
                    SetRegularHoleWizardValues(values, parameters);
                    break;
            }

            return values;
        }

        /// <summary>
        /// Twelve slots, matching the largest layout, the counterbore one, which fills slots 0 to
        /// 11.
        /// </summary>
        private static double[] CreateIgnoredHoleWizardValues()
        {
            double[] values = new double[12];
            for (int index = 0; index < values.Length; index++)
            {
                values[index] = -1.0;
            }

            return values;
        }

        /// <summary>
        /// The counterbore layout fills all 12 slots. A missing Counterbore or Countersink object
        /// leaves its slots at -1.0, while fit, drill angle and offset are always written.
        /// </summary>
        private static void SetCounterboreHoleWizardValues(double[] values, SolidWorksHoleWizardFeatureParameters parameters)
        {
            SolidWorksHoleWizardCounterboreParameters counterbore = parameters.Counterbore;
            SolidWorksHoleWizardCountersinkParameters countersink = parameters.Countersink;
            values[0] = counterbore == null ? -1.0 : ParameterLength(counterbore.HasDiameter, counterbore.DiameterMillimeters);
            values[1] = counterbore == null ? -1.0 : ParameterLength(counterbore.HasDepth, counterbore.DepthMillimeters);
            values[2] = counterbore == null ? -1.0 : ParameterLength(counterbore.HasHeadClearance, counterbore.HeadClearanceMillimeters);
            values[3] = ToSolidWorksHoleWizardFitValue(parameters.Fit);
            values[4] = ParameterAngle(parameters.HasDrillAngle, parameters.DrillAngleDegrees);
            values[5] = countersink == null ? -1.0 : ParameterLength(countersink.HasNearDiameter, countersink.NearDiameterMillimeters);
            values[6] = countersink == null ? -1.0 : ParameterAngle(countersink.HasNearAngle, countersink.NearAngleDegrees);
            values[7] = counterbore == null ? -1.0 : ParameterLength(counterbore.HasUnderHeadCountersinkDiameter, counterbore.UnderHeadCountersinkDiameterMillimeters);
            values[8] = counterbore == null ? -1.0 : ParameterAngle(counterbore.HasUnderHeadCountersinkAngle, counterbore.UnderHeadCountersinkAngleDegrees);
            values[9] = countersink == null ? -1.0 : ParameterLength(countersink.HasFarDiameter, countersink.FarDiameterMillimeters);
            values[10] = countersink == null ? -1.0 : ParameterAngle(countersink.HasFarAngle, countersink.FarAngleDegrees);
            values[11] = ParameterLength(parameters.HasOffsetDistance, parameters.OffsetDistanceMillimeters);
        }

        /// <summary>
        /// The countersink layout uses slots 0 to 8, with the offset at 7 and the head clearance
        /// type at 8; slots 9 to 11 stay at -1.0.
        /// </summary>
        private static void SetCountersinkHoleWizardValues(double[] values, SolidWorksHoleWizardFeatureParameters parameters)
        {
            SolidWorksHoleWizardCountersinkParameters countersink = parameters.Countersink;
            values[0] = countersink == null ? -1.0 : ParameterLength(countersink.HasNearDiameter, countersink.NearDiameterMillimeters);
            values[1] = countersink == null ? -1.0 : ParameterAngle(countersink.HasNearAngle, countersink.NearAngleDegrees);
            values[2] = countersink == null ? -1.0 : ParameterLength(countersink.HasHeadClearance, countersink.HeadClearanceMillimeters);
            values[3] = ToSolidWorksHoleWizardFitValue(parameters.Fit);
            values[4] = ParameterAngle(parameters.HasDrillAngle, parameters.DrillAngleDegrees);
            values[5] = countersink == null ? -1.0 : ParameterLength(countersink.HasFarDiameter, countersink.FarDiameterMillimeters);
            values[6] = countersink == null ? -1.0 : ParameterAngle(countersink.HasFarAngle, countersink.FarAngleDegrees);
            values[7] = ParameterLength(parameters.HasOffsetDistance, parameters.OffsetDistanceMillimeters);
            // The head clearance type is only written when it was explicitly provided.
            values[8] = countersink == null || !countersink.HasHeadClearanceType ? -1.0 : ToSolidWorksHeadClearanceType(countersink.HeadClearanceType);
        }

        /// <summary>
        /// The regular layout uses slots 0 to 6, starting with fit and drill angle; the offset
        /// lands at 6 here, against 11 for counterbores.
        /// </summary>
        private static void SetRegularHoleWizardValues(double[] values, SolidWorksHoleWizardFeatureParameters parameters)
        {
            SolidWorksHoleWizardCountersinkParameters countersink = parameters.Countersink;
            values[0] = ToSolidWorksHoleWizardFitValue(parameters.Fit);
            values[1] = ParameterAngle(parameters.HasDrillAngle, parameters.DrillAngleDegrees);
            values[2] = countersink == null ? -1.0 : ParameterLength(countersink.HasNearDiameter, countersink.NearDiameterMillimeters);
            values[3] = countersink == null ? -1.0 : ParameterAngle(countersink.HasNearAngle, countersink.NearAngleDegrees);
            values[4] = countersink == null ? -1.0 : ParameterLength(countersink.HasFarDiameter, countersink.FarDiameterMillimeters);
            values[5] = countersink == null ? -1.0 : ParameterAngle(countersink.HasFarAngle, countersink.FarAngleDegrees);
            values[6] = ParameterLength(parameters.HasOffsetDistance, parameters.OffsetDistanceMillimeters);
        }

        /// <summary>
        /// The tap layout puts thread depth first and drill angle at slot 5; the two tap kinds
        /// diverge from slot 7 onward.
        /// </summary>
        private static void SetTapHoleWizardValues(double[] values, SolidWorksHoleWizardFeatureParameters parameters)
        {
            SolidWorksHoleWizardThreadParameters thread = parameters.Thread;
            SolidWorksHoleWizardCountersinkParameters countersink = parameters.Countersink;
            values[0] = thread == null ? -1.0 : ParameterLength(thread.HasDepth, thread.DepthMillimeters);
            values[1] = countersink == null ? -1.0 : ParameterLength(countersink.HasNearDiameter, countersink.NearDiameterMillimeters);
            values[2] = countersink == null ? -1.0 : ParameterAngle(countersink.HasNearAngle, countersink.NearAngleDegrees);
            values[3] = countersink == null ? -1.0 : ParameterLength(countersink.HasFarDiameter, countersink.FarDiameterMillimeters);
            values[4] = countersink == null ? -1.0 : ParameterAngle(countersink.HasFarAngle, countersink.FarAngleDegrees);
            values[5] = ParameterAngle(parameters.HasDrillAngle, parameters.DrillAngleDegrees);
            values[6] = thread == null || !thread.HasCosmeticThreadType ? -1.0 : ToSolidWorksCosmeticThreadType(thread.CosmeticThreadType);
            // Pipe taps end at slot 7 with the offset, and slots 8 to 11 stay at -1.0.
            if (parameters.Type == SolidWorksHoleWizardType.PipeTap)
            {
                values[7] = ParameterLength(parameters.HasOffsetDistance, parameters.OffsetDistanceMillimeters);
                return;
            }

            // Other taps use slot 7 for the thread end condition, 8 for the tap type and 9 for the
            // offset.
            values[7] = thread == null || !thread.HasEndCondition ? -1.0 : ToSolidWorksThreadEndCondition(thread.EndCondition);
            values[8] = thread == null || !thread.HasTapType ? -1.0 : ToSolidWorksTapType(thread.TapType);
            values[9] = ParameterLength(parameters.HasOffsetDistance, parameters.OffsetDistanceMillimeters);
        }

        /// <summary>
        /// Maps the enum to the integer Hole Wizard type codes; Simple and Clearance both map to 2,
        /// and any value not listed throws ArgumentException.
        /// </summary>
        private static int ToSolidWorksHoleWizardType(SolidWorksHoleWizardType type)
        {
            switch (type)
            {
                case SolidWorksHoleWizardType.Counterbore:
                    return 0;
                case SolidWorksHoleWizardType.Countersink:
                    return 1;
                case SolidWorksHoleWizardType.Tap:
                    return 4;
                case SolidWorksHoleWizardType.PipeTap:
                    return 3;
                case SolidWorksHoleWizardType.CounterboreSlot:
                    return 6;
                case SolidWorksHoleWizardType.CountersinkSlot:
                    return 7;
                case SolidWorksHoleWizardType.StraightSlot:
                    return 8;
                case SolidWorksHoleWizardType.Simple:
                case SolidWorksHoleWizardType.Clearance:
                    return 2;
                default:
                    throw new ArgumentException("Unsupported Hole Wizard type.");
            }
        }
    }
}
