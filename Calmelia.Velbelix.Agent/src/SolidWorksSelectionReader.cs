/*
 * Turns a document's current selection into a SolidWorksSelectionSnapshot. Read walks the
 * selection manager's indices from 1. ReadSelectionItem first labels each entry from its numeric
 * selection type, then ApplyObjectDetails refines the label from the actual object. Faces and
 * edges get a body name and a persistent selector, faces also get planarity, and features get
 * their name and type. Every SolidWorks call goes through a Safe* wrapper that turns COM,
 * invalid-COM-object and invalid-operation exceptions into null, zero, false or an empty string. A
 * failing call therefore leaves a partial item rather than failing the whole snapshot.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal static class SolidWorksSelectionReader
    {
        /// <summary>
        /// Extra numeric selection types that ToKind and ToSource handle next to the named
        /// swSelectType_e values.
        /// </summary>
        private const int SelectionTypeEdgeAlternate = 51;
        private const int SelectionTypeBodyAlternate = 74;
        private const int SelectionTypeBodyExtra = 274;
        private const int SelectionTypeFeatureTreeExtra = 118;

        public static SolidWorksSelectionSnapshot Read(ModelDoc2 doc)
        {
            var snapshot = new SolidWorksSelectionSnapshot();
            // A null document yields an empty snapshot with no title and no error message.
            if (doc == null)
            {
                return snapshot;
            }

            snapshot.DocumentTitle = SafeString(() => doc.GetTitle());

            // Without a selection manager, the snapshot keeps only the title.
            var selectionManager = SafeSelectionManager(doc);
            if (selectionManager == null)
            {
                return snapshot;
            }

            // A count of zero, including one caused by a failed call, leaves Items empty.
            var selectedCount = SafeSelectedObjectCount(selectionManager);
            // Selection indices count from 1, so the loop runs from 1 through the count inclusive.
            for (var index = 1; index <= selectedCount; index++)
            {
                var item = ReadSelectionItem(doc, selectionManager, index);
                if (item != null)
                {
                    snapshot.Items.Add(item);
                }
            }

            return snapshot;
        }

        public static SolidWorksSelectionSnapshot Error(string message)
        {
            return new SolidWorksSelectionSnapshot
            {
                ErrorMessage = message ?? string.Empty,
            };
        }

        private static SolidWorksSelectionItem ReadSelectionItem(
            ModelDoc2 doc,
            SelectionMgr selectionManager,
            int index)
        {
            // A failed type read gives 0, so ToKind then falls back to checking the object itself,
            // and Source becomes graphics_area.
            var selectionType = SafeSelectedObjectType(selectionManager, index);
            var selectedObject = SafeSelectedObject(selectionManager, index);
            var item = new SolidWorksSelectionItem
            {
                Kind = ToKind(selectionType, selectedObject),
                Source = ToSource(selectionType),
                SelectionType = selectionType,
                SelectionTypeName = ToSelectionTypeName(selectionType),
                DisplayName = SafeSelectionDisplayName(selectionManager, index),
            };

            // Runs after the initial fill and may overwrite Kind, Source and DisplayName, so the
            // object's real type takes priority over the numeric selection type.
            ApplyObjectDetails(doc, selectedObject, item);

            // For example, an item whose type name is "swSelFACES" at index 2 becomes
            // "swSelFACES#2". A type with no named member gives its number, such as "999#2".
            if (string.IsNullOrWhiteSpace(item.DisplayName))
            {
                item.DisplayName = FallbackDisplayName(item, index);
            }

            return item;
        }

        private static void ApplyObjectDetails(
            ModelDoc2 doc,
            object selectedObject,
            SolidWorksSelectionItem item)
        {
            // Any Face2 is reported as a face from the graphics area, whatever its numeric
            // selection type was.
            var face = selectedObject as Face2;
            if (face != null)
            {
                item.Kind = "face";
                item.Source = "graphics_area";
                item.FeatureName = SafeFeatureName(SafeFaceFeature(face));
                item.BodyName = SafeBodyName(SafeFaceBody(face));
                item.HasPlanarInfo = true;
                item.IsPlanar = IsFacePlanar(face);
                // Stays empty when the body's faces cannot be read or no face matches.
                item.Selector = BuildFaceSelector(doc, face);
                return;
            }

            var edge = selectedObject as Edge;
            if (edge != null)
            {
                item.Kind = "edge";
                item.Source = "graphics_area";
                item.BodyName = SafeBodyName(SafeEdgeBody(edge));
                item.Selector = BuildEdgeSelector(doc, edge);
                return;
            }

            var feature = selectedObject as Feature;
            if (feature != null)
            {
                // The feature name replaces the selection name even when empty. In that case the
                // fallback name from ReadSelectionItem applies.
                item.DisplayName = SafeFeatureName(feature);
                item.TypeName = SafeString(() => feature.GetTypeName2());
                // A sketch keeps its kind but is marked as picked from the feature tree. A blank
                // or unknown kind becomes a feature, and any other kind, such as body, keeps both
                // its kind and its source.
                if (string.Equals(
                    item.Kind,
                    "sketch",
                    StringComparison.OrdinalIgnoreCase))
                {
                    item.Source = "feature_tree";
                }
                else if (string.IsNullOrWhiteSpace(item.Kind) ||
                    string.Equals(
                        item.Kind,
                        "unknown",
                        StringComparison.OrdinalIgnoreCase))
                {
                    item.Kind = "feature";
                    item.Source = "feature_tree";
                }
            }
        }

        /// <summary>
        /// Finds the face's position in its body's face list by COM identity and passes that
        /// position counting from 1. For example, the third face gives legacy index 3, which meets
        /// the selector's rule that the index must be positive. A null body makes SafeBodyFaces
        /// return null, and the result is an empty string.
        /// </summary>
        private static string BuildFaceSelector(ModelDoc2 doc, Face2 targetFace)
        {
            var body = SafeFaceBody(targetFace);
            var ownerName = SafeBodyName(body);
            var faces = SafeBodyFaces(body);
            if (faces == null)
            {
                return string.Empty;
            }

            for (var index = 0; index < faces.Length; index++)
            {
                // Entries that are not Face2 become null, and AreSameComObject returns false for
                // null.
                var candidate = faces[index] as Face2;
                if (AreSameComObject(candidate, targetFace))
                {
                    return SolidWorksPersistentSelectionService
                        .CreateFaceSelector(
                            doc,
                            targetFace,
                            ownerName,
                            index + 1);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same search as BuildFaceSelector over the body's edge list. The first match at position
        /// i gives legacy index i + 1.
        /// </summary>
        private static string BuildEdgeSelector(ModelDoc2 doc, Edge targetEdge)
        {
            var body = SafeEdgeBody(targetEdge);
            var ownerName = SafeBodyName(body);
            var edges = SafeBodyEdges(body);
            if (edges == null)
            {
                return string.Empty;
            }

            for (var index = 0; index < edges.Length; index++)
            {
                var candidate = edges[index] as Edge;
                if (AreSameComObject(candidate, targetEdge))
                {
                    return SolidWorksPersistentSelectionService
                        .CreateEdgeSelector(
                            doc,
                            targetEdge,
                            ownerName,
                            index + 1);
                }
            }

            return string.Empty;
        }

        private static string ToKind(int selectionType, object selectedObject)
        {
            switch (selectionType)
            {
                case (int)swSelectType_e.swSelFACES:
                    return "face";
                case (int)swSelectType_e.swSelEDGES:
                case SelectionTypeEdgeAlternate:
                    return "edge";
                case (int)swSelectType_e.swSelVERTICES:
                    return "vertex";
                case (int)swSelectType_e.swSelSKETCHSEGS:
                case (int)swSelectType_e.swSelEXTSKETCHSEGS:
                    return "sketch_segment";
                case (int)swSelectType_e.swSelBODYFEATURES:
                    return "feature";
                case (int)swSelectType_e.swSelSKETCHES:
                    return "sketch";
                case SelectionTypeBodyAlternate:
                case (int)swSelectType_e.swSelSURFACEBODIES:
                case (int)swSelectType_e.swSelSOLIDBODIES:
                case SelectionTypeBodyExtra:
                    return "body";
                case (int)swSelectType_e.swSelDATUMPLANES:
                    return "reference_plane";
                case (int)swSelectType_e.swSelDIMENSIONS:
                    return "dimension";
            }

            // Reached only for types not listed above, including 0 from a failed read.
            if (selectedObject is Feature)
            {
                return "feature";
            }

            return "unknown";
        }

        private static string ToSource(int selectionType)
        {
            // Only these three types count as picked from the feature tree. ApplyObjectDetails may
            // later change the source.
            if (selectionType == (int)swSelectType_e.swSelBODYFEATURES ||
                selectionType == (int)swSelectType_e.swSelSKETCHES ||
                selectionType == SelectionTypeFeatureTreeExtra)
            {
                return "feature_tree";
            }

            return "graphics_area";
        }

        private static string ToSelectionTypeName(int selectionType)
        {
            // Enum.GetName gives null for a number with no named member, which then falls back to
            // its invariant decimal text.
            var name = Enum.GetName(typeof(swSelectType_e), selectionType);
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            return selectionType.ToString(CultureInfo.InvariantCulture);
        }

        private static string FallbackDisplayName(
            SolidWorksSelectionItem item,
            int index)
        {
            var prefix = string.IsNullOrWhiteSpace(item.SelectionTypeName)
                ? "selection"
                : item.SelectionTypeName;
            return prefix + "#" + index.ToString(CultureInfo.InvariantCulture);
        }

        private static SelectionMgr SafeSelectionManager(ModelDoc2 doc)
        {
            try
            {
                return doc == null ? null : doc.SelectionManager as SelectionMgr;
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidComObjectException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static int SafeSelectedObjectCount(SelectionMgr selectionManager)
        {
            try
            {
                return selectionManager == null
                    ? 0
                    : selectionManager.GetSelectedObjectCount2(-1);
            }
            catch (COMException)
            {
                return 0;
            }
            catch (InvalidComObjectException)
            {
                return 0;
            }
            catch (InvalidOperationException)
            {
                return 0;
            }
        }

        private static int SafeSelectedObjectType(
            SelectionMgr selectionManager,
            int index)
        {
            try
            {
                return selectionManager == null
                    ? 0
                    : selectionManager.GetSelectedObjectType3(index, -1);
            }
            catch (COMException)
            {
                return 0;
            }
            catch (InvalidComObjectException)
            {
                return 0;
            }
            catch (InvalidOperationException)
            {
                return 0;
            }
        }

        private static object SafeSelectedObject(
            SelectionMgr selectionManager,
            int index)
        {
            try
            {
                return selectionManager == null
                    ? null
                    : selectionManager.GetSelectedObject6(index, -1);
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidComObjectException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static string SafeSelectionDisplayName(
            SelectionMgr selectionManager,
            int index)
        {
            try
            {
                // Only selectByName is used. The other out values are required by the call and
                // then ignored.
                string selectByName = null;
                string objectTypeName;
                int selectType;
                double pointX;
                double pointY;
                double pointZ;
                var found = selectionManager != null &&
                    selectionManager.GetSelectionSpecification(
                        index,
                        out selectByName,
                        out objectTypeName,
                        out selectType,
                        out pointX,
                        out pointY,
                        out pointZ);

                // Returns an empty string when the specification is not found or its name is
                // blank, so ReadSelectionItem can pick a fallback name.
                if (found && !string.IsNullOrWhiteSpace(selectByName))
                {
                    return selectByName;
                }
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

            return string.Empty;
        }

        private static Feature SafeFaceFeature(Face2 face)
        {
            try
            {
                return face == null ? null : face.GetFeature() as Feature;
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidComObjectException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static Body2 SafeFaceBody(Face2 face)
        {
            try
            {
                return face == null ? null : face.GetBody() as Body2;
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidComObjectException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static Body2 SafeEdgeBody(Edge edge)
        {
            try
            {
                return edge == null ? null : edge.GetBody();
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidComObjectException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static object[] SafeBodyFaces(Body2 body)
        {
            try
            {
                return body == null
                    ? null
                    : body.GetFaces() as object[];
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidComObjectException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static object[] SafeBodyEdges(Body2 body)
        {
            try
            {
                return body == null
                    ? null
                    : body.GetEdges() as object[];
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidComObjectException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static string SafeFeatureName(Feature feature)
        {
            return SafeString(() => feature == null ? string.Empty : feature.Name);
        }

        private static string SafeBodyName(Body2 body)
        {
            return SafeString(() => body == null ? string.Empty : body.Name);
        }

        private static bool IsFacePlanar(Face2 face)
        {
            try
            {
                var surface = face == null ? null : face.GetSurface() as Surface;
                return surface == null || surface.IsPlane();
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
        /// Two runtime wrappers for the same COM object can be different .NET references, so
        /// identity is checked by comparing IUnknown pointers. Each pointer obtained is released in
        /// finally, and on a COM error the check falls back to reference equality.
        /// </summary>
        private static bool AreSameComObject(object left, object right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            var leftUnknown = IntPtr.Zero;
            var rightUnknown = IntPtr.Zero;
            try
            {
                leftUnknown = Marshal.GetIUnknownForObject(left);
                rightUnknown = Marshal.GetIUnknownForObject(right);
                return leftUnknown == rightUnknown;
            }
            catch (COMException)
            {
                return ReferenceEquals(left, right);
            }
            catch (InvalidComObjectException)
            {
                return ReferenceEquals(left, right);
            }
            finally
            {
                if (leftUnknown != IntPtr.Zero)
                {
                    Marshal.Release(leftUnknown);
                }

                if (rightUnknown != IntPtr.Zero)
                {
                    Marshal.Release(rightUnknown);
                }
            }
        }

        private static string SafeString(Func<string> read)
        {
            try
            {
                // A null delegate, a null result and the caught exceptions all give an empty
                // string, so callers never see null.
                return read == null ? string.Empty : (read() ?? string.Empty);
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

        private static string EmptyToStar(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "*" : value.Trim();
        }
    }
}
