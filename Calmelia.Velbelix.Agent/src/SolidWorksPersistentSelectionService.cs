/*
 * Turns SolidWorks faces and edges into selector strings, and turns stored persist references back
 * into model objects. CreateFaceSelector and CreateEdgeSelector first build a millimeter geometry
 * signature of the entity and then ask the document for its persist reference. Only when both
 * succeed do they pass both to SolidWorksPersistentSelector; otherwise they return a plain
 * kind:owner:index string. TryResolvePersistentObject goes the other way through the document's
 * extension. COM, invalid-object, invalid-operation and argument exceptions raised in these steps
 * are caught and reported as false or as the fallback string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal static class SolidWorksPersistentSelectionService
    {
        /// <summary>
        /// The legacy string is built first because it is the return value whenever the signature
        /// or the persist reference cannot be obtained. The || short-circuits, so the persist
        /// reference is not requested when the signature fails. A blank ownerName becomes *: owner
        /// null and index 3 give face:*:3. legacyIndex is also passed into the persistent selector.
        /// </summary>
        public static string CreateFaceSelector(ModelDoc2 doc, Face2 face, string ownerName, int legacyIndex)
        {
            var legacySelector = BuildLegacySelector("face", ownerName, legacyIndex);
            SolidWorksGeometrySignature signature;
            byte[] persistentId;
            if (!TryCreateFaceSignature(face, out signature) || !TryGetPersistentId(doc, face, out persistentId))
            {
                return legacySelector;
            }

            return SolidWorksPersistentSelector.Create("face", ownerName, legacyIndex, persistentId, signature).ToSelectorString();
        }

        /// <summary>
        /// Same flow as CreateFaceSelector, with the edge signature's thirteen values in place of
        /// the face's seven.
        /// </summary>
        public static string CreateEdgeSelector(ModelDoc2 doc, Edge edge, string ownerName, int legacyIndex)
        {
            var legacySelector = BuildLegacySelector("edge", ownerName, legacyIndex);
            SolidWorksGeometrySignature signature;
            byte[] persistentId;
            if (!TryCreateEdgeSignature(edge, out signature) || !TryGetPersistentId(doc, edge, out persistentId))
            {
                return legacySelector;
            }

            return SolidWorksPersistentSelector.Create("edge", ownerName, legacyIndex, persistentId, signature).ToSelectorString();
        }

        /// <summary>
        /// Succeeds only when the document has an extension, the selector is non-null, and the
        /// lookup both reports the Ok state and returns an object. Any other state gives false and
        /// leaves resolvedObject null. The four listed exception types become false; any other
        /// exception still propagates.
        /// </summary>
        public static bool TryResolvePersistentObject(ModelDoc2 doc, SolidWorksPersistentSelector selector, out object resolvedObject)
        {
            resolvedObject = null;
            var extension = doc != null ? doc.Extension : null;
            if (extension == null || selector == null)
            {
                return false;
            }

            try
            {
                int status;
                var resolved = extension.GetObjectByPersistReference3(selector.PersistentId, out status);
                if (status == (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok && resolved != null)
                {
                    resolvedObject = resolved;
                    return true;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (ArgumentException)
            {
            }

            return false;
        }

        /// <summary>
        /// The signature's seven values are, in order: area in square millimeters, bounding-box
        /// center X, Y and Z, and box extents X, Y and Z, all in millimeters. GetBox is read as the
        /// min corner then the max corner in meters. A box (0, 0, 0, 0.01, 0.02, 0) gives center
        /// (5, 10, 0) and extents (10, 20, 0).
        /// </summary>
        public static bool TryCreateFaceSignature(Face2 face, out SolidWorksGeometrySignature signature)
        {
            signature = null;
            if (face == null)
            {
                return false;
            }

            try
            {
                var box = ToDoubleArray(face.GetBox());
                if (box.Length < 6)
                {
                    return false;
                }

                var minX = MetersToMillimeters(box[0]);
                var minY = MetersToMillimeters(box[1]);
                var minZ = MetersToMillimeters(box[2]);
                var maxX = MetersToMillimeters(box[3]);
                var maxY = MetersToMillimeters(box[4]);
                var maxZ = MetersToMillimeters(box[5]);
                // A non-finite area or coordinate makes Face throw ArgumentException, which the
                // catch below turns into false. A surface result that is not a Surface is cast to
                // null and named other by GetSurfaceKind.
                signature = SolidWorksGeometrySignature.Face(
                    GetSurfaceKind(face.GetSurface() as Surface),
                    new[]
                    {
                        SquareMetersToSquareMillimeters(face.GetArea()),
                        (minX + maxX) / 2,
                        (minY + maxY) / 2,
                        (minZ + maxZ) / 2,
                        Math.Abs(maxX - minX),
                        Math.Abs(maxY - minY),
                        Math.Abs(maxZ - minZ)
                    });
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // A COM failure on the face, like each caught type below, ends as false with
                // signature left null.
                return false;
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds thirteen values: curve length, bounding-box center X, Y and Z, extents X, Y and
        /// Z, then the ordered start point and end point, all in millimeters. The curve kind comes
        /// from GetCurveKind. As with faces, a non-finite value makes Edge throw ArgumentException,
        /// which is caught below and returned as false.
        /// </summary>
        public static bool TryCreateEdgeSignature(Edge edge, out SolidWorksGeometrySignature signature)
        {
            signature = null;
            if (edge == null)
            {
                return false;
            }

            try
            {
                var curve = edge.GetCurve() as Curve;
                var parameters = edge.GetCurveParams3();
                var startVertex = edge.GetStartVertex() as Vertex;
                var endVertex = edge.GetEndVertex() as Vertex;
                // Vertex positions are preferred. When a vertex is absent or its point has fewer
                // than three numbers, the endpoint stored in the curve parameter data is used
                // instead.
                var start = startVertex == null ? new double[0] : ToDoubleArray(startVertex.GetPoint());
                var end = endVertex == null ? new double[0] : ToDoubleArray(endVertex.GetPoint());
                if (start.Length < 3 && parameters != null)
                {
                    start = ToDoubleArray(parameters.StartPoint);
                }

                if (end.Length < 3 && parameters != null)
                {
                    end = ToDoubleArray(parameters.EndPoint);
                }

                // Without three coordinates for both ends, neither the endpoints nor the box can
                // be built.
                if (start.Length < 3 || end.Length < 3)
                {
                    return false;
                }

                var startPoint = MillimeterPoint(start);
                var endPoint = MillimeterPoint(end);
                // Endpoints are put in ascending order by X, then Y, then Z, so the signature does
                // not depend on which end the edge reports as its start. For example, start (10,
                // 0, 0) and end (0, 5, 0) are swapped because 10 is greater than 0. The comparison
                // is exact, with no tolerance.
                if (ComparePoint(startPoint, endPoint) > 0)
                {
                    var temp = startPoint;
                    startPoint = endPoint;
                    endPoint = temp;
                }

                // The box covers the two endpoints plus up to nine points along the curve, because
                // a curved edge such as an arc can reach past its endpoints. With no curve or
                // parameter data, the box spans only the endpoints.
                var sampledPoints = new List<double[]> { startPoint, endPoint };
                AddCurveSamplePoints(curve, parameters, sampledPoints);
                // Each min and max starts from the first point; the two endpoints make sure the
                // list is never empty.
                var minX = sampledPoints[0][0];
                var minY = sampledPoints[0][1];
                var minZ = sampledPoints[0][2];
                var maxX = sampledPoints[0][0];
                var maxY = sampledPoints[0][1];
                var maxZ = sampledPoints[0][2];
                for (var i = 1; i < sampledPoints.Count; i++)
                {
                    minX = Math.Min(minX, sampledPoints[i][0]);
                    minY = Math.Min(minY, sampledPoints[i][1]);
                    minZ = Math.Min(minZ, sampledPoints[i][2]);
                    maxX = Math.Max(maxX, sampledPoints[i][0]);
                    maxY = Math.Max(maxY, sampledPoints[i][1]);
                    maxZ = Math.Max(maxZ, sampledPoints[i][2]);
                }

                signature = SolidWorksGeometrySignature.Edge(
                    GetCurveKind(curve),
                    new[]
                    {
                        GetCurveLengthMillimeters(curve, parameters, startPoint, endPoint),
                        (minX + maxX) / 2,
                        (minY + maxY) / 2,
                        (minZ + maxZ) / 2,
                        Math.Abs(maxX - minX),
                        Math.Abs(maxY - minY),
                        Math.Abs(maxZ - minZ),
                        startPoint[0],
                        startPoint[1],
                        startPoint[2],
                        endPoint[0],
                        endPoint[1],
                        endPoint[2]
                    });
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the document for the entity's persist reference as a byte array. A null result, a
        /// result that is not a byte array, and an empty array all count as failure, and the listed
        /// exceptions become false. When an empty array is returned, persistentId is non-null even
        /// though the result is false.
        /// </summary>
        private static bool TryGetPersistentId(ModelDoc2 doc, object entity, out byte[] persistentId)
        {
            persistentId = null;
            var extension = doc != null ? doc.Extension : null;
            if (extension == null || entity == null)
            {
                return false;
            }

            try
            {
                persistentId = extension.GetPersistReference3(entity) as byte[];
                return persistentId != null && persistentId.Length > 0;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (ArgumentException)
            {
            }

            return false;
        }

        /// <summary>
        /// GetLength3 over the parameter range from UMinValue to UMaxValue gives a length in
        /// meters, which is converted to millimeters when it is positive. If the curve or its
        /// parameters are missing, the length is not positive, or one of the caught exceptions
        /// occurs, the straight distance between the millimeter endpoints is returned instead: (0,
        /// 0, 0) to (3, 4, 0) gives 5. For a curved edge that fallback is the chord, which is
        /// shorter than the curve.
        /// </summary>
        private static double GetCurveLengthMillimeters(Curve curve, CurveParamData parameters, double[] startPoint, double[] endPoint)
        {
            if (curve != null && parameters != null)
            {
                try
                {
                    var length = curve.GetLength3(parameters.UMinValue, parameters.UMaxValue);
                    if (length > 0)
                    {
                        return MetersToMillimeters(length);
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
                catch (System.Runtime.InteropServices.InvalidComObjectException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            var dx = endPoint[0] - startPoint[0];
            var dy = endPoint[1] - startPoint[1];
            var dz = endPoint[2] - startPoint[2];
            return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        /// <summary>
        /// Evaluates the curve at nine evenly spaced parameters, with i running from 0 to 8
        /// inclusive, so both ends of the range are included: UMinValue 0 and UMaxValue 2 give u =
        /// 0, 0.25, ..., 2. Only the first three numbers of each result are used, converted to
        /// millimeters. A point that fails to evaluate or returns too few numbers is skipped
        /// without stopping the others.
        /// </summary>
        private static void AddCurveSamplePoints(Curve curve, CurveParamData parameters, IList<double[]> points)
        {
            if (curve == null || parameters == null || points == null)
            {
                return;
            }

            const int sampleCount = 8;
            for (var i = 0; i <= sampleCount; i++)
            {
                var u = parameters.UMinValue + (((parameters.UMaxValue - parameters.UMinValue) * i) / sampleCount);
                try
                {
                    var evaluated = ToDoubleArray(curve.Evaluate2(u, 0));
                    if (evaluated.Length >= 3)
                    {
                        points.Add(MillimeterPoint(evaluated));
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
                catch (System.Runtime.InteropServices.InvalidComObjectException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first true test wins, so a surface that passes
        /// more than one test is named by the earliest. These strings are stored in serialized
        /// signatures and compared ordinally by the matcher, so changing one would stop stored
        /// signatures from matching newly computed ones.
        /// </summary>
        private static string GetSurfaceKind(Surface surface)
        {
            if (surface == null)
            {
                return "other";
            }

            if (surface.IsPlane()) return "plane";
            if (surface.IsCylinder()) return "cylinder";
            if (surface.IsCone()) return "cone";
            if (surface.IsSphere()) return "sphere";
            if (surface.IsTorus()) return "torus";
            if (surface.IsRevolved()) return "revolved";
            if (surface.IsSwept()) return "swept";
            return "other";
        }

        /// <summary>
        /// Same first-match rule as GetSurfaceKind, giving line, circle, ellipse or bcurve, and
        /// other for a null or unrecognized curve.
        /// </summary>
        private static string GetCurveKind(Curve curve)
        {
            if (curve == null)
            {
                return "other";
            }

            if (curve.IsLine()) return "line";
            if (curve.IsCircle()) return "circle";
            if (curve.IsEllipse()) return "ellipse";
            if (curve.IsBcurve()) return "bcurve";
            return "other";
        }

        /// <summary>
        /// The format is kind:owner:index, with * for a blank owner; kind edge, owner Body1 and
        /// index 4 give edge:Body1:4.
        /// </summary>
        private static string BuildLegacySelector(string kind, string ownerName, int index)
        {
            return kind + ":" +
                (string.IsNullOrWhiteSpace(ownerName) ? "*" : ownerName) +
                ":" +
                index.ToString();
        }

        /// <summary>
        /// Reads only the first three numbers and expects at least that many; callers check Length
        /// before calling.
        /// </summary>
        private static double[] MillimeterPoint(double[] point)
        {
            return new[]
            {
                MetersToMillimeters(point[0]),
                MetersToMillimeters(point[1]),
                MetersToMillimeters(point[2])
            };
        }

        /// <summary>
        /// Compares the first three coordinates in order with double.CompareTo and returns the
        /// first non-zero result, or 0 when all three are equal.
        /// </summary>
        private static int ComparePoint(double[] left, double[] right)
        {
            for (var i = 0; i < 3; i++)
            {
                var compared = left[i].CompareTo(right[i]);
                if (compared != 0)
                {
                    return compared;
                }
            }

            return 0;
        }

        /// <summary>
        /// A COM result of type double[] is returned as it is, and an object[] has its elements
        /// converted one by one in invariant culture. Any other value, including null, becomes an
        /// empty array, which callers treat as too short.
        /// </summary>
        private static double[] ToDoubleArray(object value)
        {
            var doubles = value as double[];
            if (doubles != null)
            {
                return doubles;
            }

            var objects = value as object[];
            if (objects == null)
            {
                return new double[0];
            }

            var result = new List<double>();
            for (var i = 0; i < objects.Length; i++)
            {
                result.Add(Convert.ToDouble(objects[i], CultureInfo.InvariantCulture));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Signatures are kept in millimeters while the API values converted here are in meters;
        /// 0.025 becomes 25.
        /// </summary>
        private static double MetersToMillimeters(double value)
        {
            return value * 1000;
        }

        /// <summary>
        /// Areas scale by the square of 1000: 0.0015 square meters becomes 1500 square millimeters.
        /// </summary>
        private static double SquareMetersToSquareMillimeters(double value)
        {
            return value * 1000000;
        }
    }
}
