/*
 * Finds, identifies and selects items in a part's feature tree, and reads details of the current
 * selection, all through the SolidWorks COM interop API. Every tree search except the
 * reference-plane ordinal search starts at the document's first feature. It follows top-level
 * siblings with GetNextFeature and goes depth-first into each feature's subfeatures, stopping at
 * the first node that matches. Feature-name lookups compare case-insensitively, and name-based
 * selection falls back to an alias of a type word plus a trailing number when no feature with that
 * exact name can be selected. Most COM calls are wrapped so that COMException,
 * InvalidComObjectException and InvalidOperationException become a neutral result (null, 0, empty,
 * false, or true for planarity) instead of propagating. The file ends with plain property-bag
 * types that carry no behavior.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal sealed partial class SolidWorksController : ISolidWorksController
    {
        /// <summary>
        /// Returns the document's selection manager, or null when doc is null, is not an
        /// IModelDoc2, or the COM call fails. Callers must check for null before passing the result
        /// to the selection helpers below.
        /// </summary>
        private static SelectionMgr GetSelectionManager(ModelDoc2 doc)
        {
            try
            {
                // The as-casts turn a wrong runtime type into null instead of throwing an
                // InvalidCastException.
                return (doc as IModelDoc2)?.SelectionManager as SelectionMgr;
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

        /// <summary>
        /// Returns the count GetSelectedObjectCount2 reports for mark argument -1. Any caught
        /// failure reads as 0, so a broken selection manager looks the same as an empty selection.
        /// </summary>
        private static int GetSelectedObjectCount(SelectionMgr selectionManager)
        {
            try
            {
                return ((ISelectionMgr)selectionManager).GetSelectedObjectCount2(-1);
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

        /// <summary>
        /// Passes index straight to GetSelectedObjectType3 with mark -1 and returns the raw integer
        /// type code. A caught failure returns 0, which callers cannot tell apart from a genuine 0
        /// code.
        /// </summary>
        private static int GetSelectedObjectType(SelectionMgr selectionManager, int index)
        {
            try
            {
                return ((ISelectionMgr)selectionManager).GetSelectedObjectType3(index, -1);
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

        /// <summary>
        /// Reports whether the selected face at index lies on a plane, leaning toward true. A
        /// missing face, a missing surface, a null IsPlane answer and every caught exception all
        /// return true, so only an explicit IsPlane() == false gives false.
        /// </summary>
        private static bool IsSelectedFacePlanar(SelectionMgr selectionManager, int index)
        {
            try
            {
                var face = ((ISelectionMgr)selectionManager).GetSelectedObjectsFace(index, -1) as Face2;
                if (face == null)
                {
                    return true;
                }

                var surface = (face as IFace2)?.GetSurface() as Surface;
                // With a nullable bool, != false holds for both true and null, so only a definite
                // non-planar answer returns false.
                return surface == null || (surface as ISurface)?.IsPlane() != false;
            }
            catch (COMException)
            {
                return true;
            }
            catch (InvalidComObjectException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the specification name reported for the selection at index. It returns fallback
        /// when the call throws, returns false, or gives a blank name. The type name, type code and
        /// coordinates are read only because the call needs them as out parameters.
        /// </summary>
        private static string GetSelectionDisplayName(SelectionMgr selectionManager, int index, string fallback)
        {
            try
            {
                int objectType;
                double x;
                double y;
                double z;
                if (((ISelectionMgr)selectionManager).GetSelectionSpecification(
                        index,
                        out var specificationName,
                        out var objectTypeName,
                        out objectType,
                        out x,
                        out y,
                        out z) &&
                    !string.IsNullOrWhiteSpace(specificationName))
                {
                    return specificationName;
                }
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

            // Every failure path ends up here, because the empty catch blocks fall through.
            return fallback;
        }

        /// <summary>
        /// Maps user text to a standard plane. The input is trimmed and lowercased with the
        /// invariant culture first, so "Front Plane", " TOP " and "right_plane" all match, while
        /// the CJK-script spellings are compared as written.
        /// </summary>
        private static bool TryParseReferencePlane(string value, out SolidWorksReferencePlane plane)
        {
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "front":
                case "前视基准面":
                case "前视基準面":
                case "front plane":
                case "front_plane":
                case "前基准面":
                case "前":
                    plane = SolidWorksReferencePlane.Front;
                    return true;
                case "上视基准面":
                case "上视基準面":
                case "上基准面":
                case "top":
                case "top plane":
                case "top_plane":
                case "上":
                    plane = SolidWorksReferencePlane.Top;
                    return true;
                case "right":
                case "右视基准面":
                case "右视基準面":
                case "right plane":
                case "right_plane":
                case "右基准面":
                case "右":
                    plane = SolidWorksReferencePlane.Right;
                    return true;
                default:
                    // Unrecognized text, including null or empty, still assigns Front to satisfy
                    // the out parameter. Callers must look at the return value, not at plane.
                    plane = SolidWorksReferencePlane.Front;
                    return false;
            }
        }

        /// <summary>
        /// Tries to select an end-condition reference by its trimmed name. It offers the name to
        /// TrySelectById as each type in typeNames in turn, with append true and mark 32, and the
        /// first type that succeeds wins.
        /// </summary>
        private static bool TrySelectExtrudeEndReferenceByName(ModelDoc2 doc, string referenceName, out string selectedName)
        {
            selectedName = string.Empty;
            if (doc == null || string.IsNullOrWhiteSpace(referenceName))
            {
                return false;
            }

            var name = referenceName.Trim();
            // Order matters: a name that could resolve as more than one type is taken as the
            // earliest type in this list that selects, so a face is tried before a plane.
            string[] typeNames =
            {
                "FACE",
                "SURFACEBODY",
                "PLANE",
                "BODYFEATURE",
                "VERTEX"
            };

            foreach (var typeName in typeNames)
            {
                if (TrySelectById(doc, name, typeName, true, 32))
                {
                    // Reports the trimmed input name, not a name read back from the model.
                    selectedName = name;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the Sketch behind a feature whose name matches sketchName case-insensitively and
        /// whose specific feature is a Sketch. It searches top-level features in order and each
        /// one's subfeatures depth-first. resolvedSketchName holds the name as stored in the model,
        /// which may differ in case from the input.
        /// </summary>
        private static bool TryGetSketchByFeatureName(ModelDoc2 doc, string sketchName, out Sketch sketch, out string resolvedSketchName)
        {
            sketch = null;
            resolvedSketchName = string.Empty;
            if (doc == null || string.IsNullOrWhiteSpace(sketchName))
            {
                return false;
            }

            Feature feature;
            try
            {
                // If FirstFeature fails or returns a non-Feature, there is nothing to walk, and
                // the result is reported as not found rather than as an error.
                feature = (doc as IModelDoc2)?.FirstFeature() as Feature;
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

            while (feature != null)
            {
                if (TryGetSketchByFeatureNameNode(feature, sketchName, out sketch, out resolvedSketchName))
                {
                    return true;
                }

                // GetNextFeature returns null on COM failure, so a broken link ends the walk and
                // looks the same as reaching the last feature.
                feature = GetNextFeature(feature);
            }

            return false;
        }

        /// <summary>
        /// Checks one node, then recurses into its subfeatures. If the node itself matches but its
        /// sketch or name cannot be read, the method returns false without looking at that node's
        /// subfeatures, and the caller moves on to the next sibling.
        /// </summary>
        private static bool TryGetSketchByFeatureNameNode(
            Feature feature,
            string sketchName,
            out Sketch sketch,
            out string resolvedSketchName)
        {
            sketch = null;
            resolvedSketchName = string.Empty;
            if (IsSketchFeatureNamed(feature, sketchName))
            {
                try
                {
                    // GetSpecificFeature2 is called again here because IsSketchFeatureNamed only
                    // tests the type and does not hand back the object.
                    sketch = (feature as IFeature)?.GetSpecificFeature2() as Sketch;
                    resolvedSketchName = GetFeatureName(feature);
                    return sketch != null && !string.IsNullOrWhiteSpace(resolvedSketchName);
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

            for (var subFeature = GetFirstSubFeature(feature);
                subFeature != null;
                subFeature = GetNextSubFeature(subFeature))
            {
                // Each recursive call resets sketch and resolvedSketchName before it searches, so
                // a failed branch never leaves a stale match in the outputs.
                if (TryGetSketchByFeatureNameNode(subFeature, sketchName, out sketch, out resolvedSketchName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reverse lookup: given a Sketch object, finds the tree feature that owns it and returns
        /// that feature's name. It returns false when no owner is found or the owner's name is
        /// blank.
        /// </summary>
        private static bool TryGetSketchFeatureName(ModelDoc2 doc, Sketch sketch, out string sketchName)
        {
            sketchName = string.Empty;
            if (!TryGetSketchFeature(doc, sketch, out var feature))
            {
                return false;
            }

            sketchName = GetFeatureName(feature);
            return !string.IsNullOrWhiteSpace(sketchName);
        }

        /// <summary>
        /// Finds the feature whose specific feature is the same COM object as sketch, using the
        /// same top-level-then-subfeature walk as the name searches. Identity is tested with
        /// ComObjectsReferToSameObject, so two different managed wrappers for one sketch still
        /// match.
        /// </summary>
        private static bool TryGetSketchFeature(ModelDoc2 doc, Sketch sketch, out Feature sketchFeature)
        {
            sketchFeature = null;
            if (doc == null || sketch == null)
            {
                return false;
            }

            Feature feature;
            try
            {
                feature = (doc as IModelDoc2)?.FirstFeature() as Feature;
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

            while (feature != null)
            {
                if (TryGetSketchFeatureNode(feature, sketch, out sketchFeature))
                {
                    return true;
                }

                feature = GetNextFeature(feature);
            }

            return false;
        }

        /// <summary>
        /// Node-level version of TryGetSketchFeatureName: searches this feature and its subtree for
        /// the owner of sketch and returns the owner's name. It returns false when no owner is
        /// found or the name is blank.
        /// </summary>
        private static bool TryGetSketchFeatureNameNode(Feature feature, Sketch sketch, out string sketchName)
        {
            sketchName = string.Empty;
            if (!TryGetSketchFeatureNode(feature, sketch, out var sketchFeature))
            {
                return false;
            }

            sketchName = GetFeatureName(sketchFeature);
            return !string.IsNullOrWhiteSpace(sketchName);
        }

        /// <summary>
        /// Preorder match: the node itself is tested before any of its subfeatures, and the first
        /// subtree that contains the owner ends the search.
        /// </summary>
        private static bool TryGetSketchFeatureNode(Feature feature, Sketch sketch, out Feature sketchFeature)
        {
            sketchFeature = null;
            if (IsSketchFeatureForSketch(feature, sketch))
            {
                sketchFeature = feature;
                return true;
            }

            for (var subFeature = GetFirstSubFeature(feature);
                subFeature != null;
                subFeature = GetNextSubFeature(subFeature))
            {
                if (TryGetSketchFeatureNode(subFeature, sketch, out sketchFeature))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when both arguments are non-null and the feature's specific feature is the
        /// same COM object as sketch. Exceptions while reading the specific feature count as no
        /// match.
        /// </summary>
        private static bool IsSketchFeatureForSketch(Feature feature, Sketch sketch)
        {
            try
            {
                return feature != null &&
                    sketch != null &&
                    ComObjectsReferToSameObject((feature as IFeature)?.GetSpecificFeature2(), sketch);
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
        /// Compares two COM objects by identity. Under COM rules, querying IUnknown on one object
        /// always yields the same pointer, so equal IUnknown pointers mean one object even when the
        /// managed references differ.
        /// </summary>
        private static bool ComObjectsReferToSameObject(object left, object right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            // Fast path for the same managed reference; it also skips acquiring and releasing two
            // interface pointers.
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            var leftUnknown = IntPtr.Zero;
            var rightUnknown = IntPtr.Zero;
            try
            {
                // Each GetIUnknownForObject call adds a reference to the returned pointer, and the
                // finally block balances it with Release.
                leftUnknown = Marshal.GetIUnknownForObject(left);
                rightUnknown = Marshal.GetIUnknownForObject(right);
                return leftUnknown == rightUnknown;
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
            finally
            {
                // Pointers are released only if they were acquired. If the second call throws, the
                // first pointer is still released here.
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

        /// <summary>
        /// Selects a feature by name in two passes. The first pass is an exact, case-insensitive
        /// name match over the whole tree. The second runs only if nothing with that name could be
        /// selected, and tries an alias such as a type word plus a trailing number. Example:
        /// "Boss-Extrude2" with no feature of that name falls back to the second Extrusion in tree
        /// order.
        /// </summary>
        private static bool TrySelectFeatureByName(ModelDoc2 doc, string featureName, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            if (doc == null || string.IsNullOrWhiteSpace(featureName))
            {
                return false;
            }

            Feature feature;
            try
            {
                feature = (doc as IModelDoc2)?.FirstFeature() as Feature;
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

            while (feature != null)
            {
                // A node whose name matches but whose Select2 fails does not stop the walk; later
                // features with the same name still get a chance.
                if (TrySelectFeatureNodeByName(feature, featureName, append, mark, out selectedName))
                {
                    return true;
                }

                feature = GetNextFeature(feature);
            }

            // Reached only after the exact-name pass found nothing selectable, so a real feature
            // whose name looks like an alias always wins over the alias reading.
            return TrySelectFeatureByCommonAlias(doc, featureName, append, mark, out selectedName);
        }

        /// <summary>
        /// Resolves an alias into one or more feature type names and a 1-based position. It then
        /// selects the feature at that position among features of those types in tree order,
        /// subfeatures included.
        /// </summary>
        private static bool TrySelectFeatureByCommonAlias(ModelDoc2 doc, string featureName, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            if (!TryParseCommonFeatureAlias(featureName, out var typeNames, out var targetIndex))
            {
                return false;
            }

            Feature feature;
            try
            {
                feature = (doc as IModelDoc2)?.FirstFeature() as Feature;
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

            // Shared across every top-level feature and every recursion level through ref, so
            // positions are counted over the whole tree, not per branch.
            var matchedCount = 0;
            while (feature != null)
            {
                if (TrySelectFeatureNodeByCommonAlias(feature, typeNames, targetIndex, ref matchedCount, append, mark, out selectedName))
                {
                    return true;
                }

                feature = GetNextFeature(feature);
            }

            return false;
        }

        /// <summary>
        /// Increments currentIndex for each node whose type matches, checking the node before its
        /// subfeatures. If the node at targetIndex fails to select, the count moves past the
        /// target, so the rest of the walk finds nothing and the result is false.
        /// </summary>
        private static bool TrySelectFeatureNodeByCommonAlias(
            Feature feature,
            string[] typeNames,
            int targetIndex,
            ref int currentIndex,
            bool append,
            int mark,
            out string selectedName)
        {
            selectedName = string.Empty;
            if (IsFeatureTypeNamed(feature, typeNames))
            {
                currentIndex++;
                // Example: for "Fillet3", the third node whose type is Fillet brings currentIndex
                // to 3 and is the one selected; the first two only advance the count.
                if (currentIndex == targetIndex && TrySelectFeature(feature, append, mark, out selectedName))
                {
                    return true;
                }
            }

            for (var subFeature = GetFirstSubFeature(feature);
                subFeature != null;
                subFeature = GetNextSubFeature(subFeature))
            {
                if (TrySelectFeatureNodeByCommonAlias(subFeature, typeNames, targetIndex, ref currentIndex, append, mark, out selectedName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits text into a prefix and a trailing positive integer, then maps the normalized
        /// prefix to feature type names. "Cut-Extrude10" gives prefix "cutextrude" and index 10,
        /// which maps to Cut. "Fillet" with no trailing digits, "Fillet0", and numbers too large
        /// for int are all rejected.
        /// </summary>
        private static bool TryParseCommonFeatureAlias(string value, out string[] typeNames, out int targetIndex)
        {
            typeNames = null;
            targetIndex = 0;

            var source = (value ?? string.Empty).Trim();
            if (source.Length == 0)
            {
                return false;
            }

            // Scans back from the end while the characters are digits, leaving digitIndex at the
            // first trailing digit. It stays at source.Length when the text has no trailing
            // digits.
            var digitIndex = source.Length;
            while (digitIndex > 0 && char.IsDigit(source[digitIndex - 1]))
            {
                digitIndex--;
            }

            // char.IsDigit also accepts non-ASCII decimal digits, which int.TryParse with the
            // invariant culture does not, so such input fails here.
            if (digitIndex == source.Length ||
                !int.TryParse(source.Substring(digitIndex), NumberStyles.Integer, CultureInfo.InvariantCulture, out targetIndex) ||
                targetIndex <= 0)
            {
                return false;
            }

            // Normalization drops separators and case, so "Boss-Extrude", "boss extrude" and
            // "BossExtrude" all become "bossextrude".
            var prefix = NormalizeCommonFeatureAliasPrefix(source.Substring(0, digitIndex));
            switch (prefix)
            {
                case "bossextrude":
                case "extrudeboss":
                case "boss":
                    typeNames = new[] { "Extrusion" };
                    return true;
                case "cutextrude":
                case "extrudecut":
                case "cut":
                    typeNames = new[] { "Cut" };
                    return true;
                case "bossrevolve":
                case "revolveboss":
                case "revolution":
                case "revolve":
                    typeNames = new[] { "Revolution" };
                    return true;
                case "revolvecut":
                case "cutrevolve":
                case "revcut":
                    typeNames = new[] { "RevCut" };
                    return true;
                case "fillet":
                    typeNames = new[] { "Fillet" };
                    return true;
                case "chamfer":
                    typeNames = new[] { "Chamfer" };
                    return true;
                case "mirror":
                case "mirrorpattern":
                    // Both type names count toward the same position, so "Mirror2" is the second
                    // feature whose type is either MirrorPattern or Mirror.
                    typeNames = new[] { "MirrorPattern", "Mirror" };
                    return true;
                case "linearpattern":
                case "lpattern":
                    typeNames = new[] { "LPattern" };
                    return true;
                case "cirpattern":
                case "circularpattern":
                    typeNames = new[] { "CirPattern" };
                    return true;
                // An unknown prefix rejects the alias and leaves typeNames null.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture. Null or
        /// whitespace-only input returns empty, which matches no alias case.
        /// </summary>
        private static string NormalizeCommonFeatureAliasPrefix(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var result = new System.Text.StringBuilder();
            for (var index = 0; index < value.Length; index++)
            {
                if (char.IsLetterOrDigit(value[index]))
                {
                    result.Append(char.ToLowerInvariant(value[index]));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// True when the feature's type name equals any entry in typeNames, ignoring case. A
        /// feature whose type cannot be read never matches, and neither does anything when the list
        /// is null.
        /// </summary>
        private static bool IsFeatureTypeNamed(Feature feature, string[] typeNames)
        {
            var actualTypeName = GetFeatureTypeName(feature);
            if (string.IsNullOrWhiteSpace(actualTypeName) || typeNames == null)
            {
                return false;
            }

            for (var index = 0; index < typeNames.Length; index++)
            {
                if (string.Equals(actualTypeName, typeNames[index], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the type name from GetTypeName2, or empty for a null feature or any caught
        /// failure.
        /// </summary>
        private static string GetFeatureTypeName(Feature feature)
        {
            try
            {
                return feature == null ? string.Empty : ((IFeature)feature).GetTypeName2();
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

        /// <summary>
        /// Finds, without selecting, the first feature in preorder whose name matches
        /// case-insensitively. Unlike TrySelectFeatureByName, it has no alias fallback.
        /// </summary>
        private static bool TryFindFeatureByName(ModelDoc2 doc, string featureName, out Feature foundFeature)
        {
            foundFeature = null;
            if (doc == null || string.IsNullOrWhiteSpace(featureName))
            {
                return false;
            }

            Feature feature;
            try
            {
                feature = (doc as IModelDoc2)?.FirstFeature() as Feature;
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

            while (feature != null)
            {
                // foundFeature is overwritten with null for each top-level branch that does not
                // match, so it is null whenever the method returns false.
                foundFeature = FindFeatureNodeByName(feature, featureName);
                if (foundFeature != null)
                {
                    return true;
                }

                feature = GetNextFeature(feature);
            }

            return false;
        }

        /// <summary>
        /// Returns this node when it matches, otherwise the first match in its subfeatures,
        /// searched depth-first in sibling order. It returns null when the subtree has none.
        /// </summary>
        private static Feature FindFeatureNodeByName(Feature feature, string featureName)
        {
            if (IsFeatureNamed(feature, featureName))
            {
                return feature;
            }

            for (var subFeature = GetFirstSubFeature(feature);
                subFeature != null;
                subFeature = GetNextSubFeature(subFeature))
            {
                var foundFeature = FindFeatureNodeByName(subFeature, featureName);
                if (foundFeature != null)
                {
                    return foundFeature;
                }
            }

            return null;
        }

        /// <summary>
        /// Node-level step of TrySelectFeatureByName: selects this feature when its name matches,
        /// otherwise searches its subfeatures. selectedName is read from the feature after
        /// selection, so it carries the model's own casing.
        /// </summary>
        private static bool TrySelectFeatureNodeByName(
            Feature feature,
            string featureName,
            bool append,
            int mark,
            out string selectedName)
        {
            selectedName = string.Empty;
            if (IsFeatureNamed(feature, featureName) && TrySelectFeature(feature, append, mark, out selectedName))
            {
                return true;
            }

            for (var subFeature = GetFirstSubFeature(feature);
                subFeature != null;
                subFeature = GetNextSubFeature(subFeature))
            {
                if (TrySelectFeatureNodeByName(subFeature, featureName, append, mark, out selectedName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ordinal case-insensitive name comparison. A null feature or a failure reading Name
        /// counts as no match.
        /// </summary>
        private static bool IsFeatureNamed(Feature feature, string featureName)
        {
            try
            {
                return feature != null &&
                    string.Equals((feature as IFeature)?.Name, featureName, StringComparison.OrdinalIgnoreCase);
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
        /// Convenience overload that selects without appending and with mark 0.
        /// </summary>
        private static bool TrySelectSketchFeatureByName(ModelDoc2 doc, string sketchName, out string selectedName)
        {
            return TrySelectSketchFeatureByName(doc, sketchName, false, 0, out selectedName);
        }

        /// <summary>
        /// Selects the first feature in preorder whose name matches case-insensitively and which
        /// wraps a Sketch, so a non-sketch feature with the same name is skipped.
        /// </summary>
        private static bool TrySelectSketchFeatureByName(ModelDoc2 doc, string sketchName, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            if (doc == null || string.IsNullOrWhiteSpace(sketchName))
            {
                return false;
            }

            Feature feature;
            try
            {
                feature = (doc as IModelDoc2)?.FirstFeature() as Feature;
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

            while (feature != null)
            {
                if (TrySelectSketchFeatureNode(feature, sketchName, append, mark, out selectedName))
                {
                    return true;
                }

                feature = GetNextFeature(feature);
            }

            return false;
        }

        /// <summary>
        /// Like TrySelectFeatureNodeByName but also requires the feature to be a sketch. A matching
        /// sketch that fails to select does not stop the search of its subfeatures.
        /// </summary>
        private static bool TrySelectSketchFeatureNode(Feature feature, string sketchName, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            if (IsSketchFeatureNamed(feature, sketchName) && TrySelectFeature(feature, append, mark, out selectedName))
            {
                return true;
            }

            for (var subFeature = GetFirstSubFeature(feature);
                subFeature != null;
                subFeature = GetNextSubFeature(subFeature))
            {
                if (TrySelectSketchFeatureNode(subFeature, sketchName, append, mark, out selectedName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The name is checked first, so GetSpecificFeature2 is called only for features whose name
        /// already matches.
        /// </summary>
        private static bool IsSketchFeatureNamed(Feature feature, string sketchName)
        {
            try
            {
                return feature != null &&
                    string.Equals((feature as IFeature)?.Name, sketchName, StringComparison.OrdinalIgnoreCase) &&
                    (feature as IFeature)?.GetSpecificFeature2() is Sketch;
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
        /// Null-safe step to the next top-level sibling. It returns null on failure, which ends any
        /// loop driven by it.
        /// </summary>
        private static Feature GetNextFeature(Feature feature)
        {
            try
            {
                return feature == null ? null : (feature as IFeature)?.GetNextFeature() as Feature;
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

        /// <summary>
        /// Returns the first child in the feature's subfeature list, or null when there is none or
        /// the call fails. It is paired with GetNextSubFeature to walk children.
        /// </summary>
        private static Feature GetFirstSubFeature(Feature feature)
        {
            try
            {
                return feature == null ? null : (feature as IFeature)?.GetFirstSubFeature() as Feature;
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

        /// <summary>
        /// Returns the next sibling within a parent's subfeature list; null ends the child loop,
        /// including after a COM failure.
        /// </summary>
        private static Feature GetNextSubFeature(Feature feature)
        {
            try
            {
                return feature == null ? null : (feature as IFeature)?.GetNextSubFeature() as Feature;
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

        /// <summary>
        /// Convenience overload that selects without appending and with mark 0.
        /// </summary>
        private static bool TrySelectReferencePlaneByOrdinal(ModelDoc2 doc, SolidWorksReferencePlane plane, out string selectedName)
        {
            return TrySelectReferencePlaneByOrdinal(doc, plane, false, 0, out selectedName);
        }

        /// <summary>
        /// Selects a standard plane by its position among RefPlane features rather than by name, so
        /// the result does not depend on plane names. Only top-level features are counted. Example:
        /// Right has ordinal 2, so the third RefPlane met while walking is the one selected.
        /// </summary>
        private static bool TrySelectReferencePlaneByOrdinal(
            ModelDoc2 doc,
            SolidWorksReferencePlane plane,
            bool append,
            int mark,
            out string selectedName)
        {
            selectedName = string.Empty;
            var planeOrdinal = GetReferencePlaneOrdinal(plane);
            var planeIndex = 0;
            // Expects a non-null document. This walk calls FirstFeature and GetNextFeature
            // directly rather than through the guarded helpers.
            Feature feature = ((IModelDoc2)doc).FirstFeature() as Feature;
            while (feature != null)
            {
                if (IsReferencePlaneFeature(feature))
                {
                    // If the plane at the target position fails to select, planeIndex moves past
                    // the ordinal and no later plane can match, so the result is false.
                    if (planeIndex == planeOrdinal && TrySelectFeature(feature, append, mark, out selectedName))
                    {
                        return true;
                    }

                    planeIndex++;
                }

                feature = (feature as IFeature)?.GetNextFeature() as Feature;
            }

            return false;
        }

        /// <summary>
        /// True when the feature's type name is RefPlane, ignoring case; failures while reading
        /// count as not a plane.
        /// </summary>
        private static bool IsReferencePlaneFeature(Feature feature)
        {
            try
            {
                return feature != null &&
                    string.Equals((feature as IFeature)?.GetTypeName2(), "RefPlane", StringComparison.OrdinalIgnoreCase);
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
        /// Convenience overload that selects without appending and with mark 0.
        /// </summary>
        private static bool TrySelectFeature(Feature feature, out string selectedName)
        {
            return TrySelectFeature(feature, false, 0, out selectedName);
        }

        /// <summary>
        /// Calls Select2 with the given append flag and mark, and reads the feature's name only
        /// after it reports success. selectedName stays empty when selection fails or a caught
        /// exception occurs.
        /// </summary>
        private static bool TrySelectFeature(Feature feature, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            try
            {
                if (!((IFeature)feature).Select2(append, mark))
                {
                    return false;
                }

                selectedName = ((IFeature)feature).Name;
                return true;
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
        /// Maps a plane to its position among RefPlane features for
        /// TrySelectReferencePlaneByOrdinal. Any other enum value falls back to 0, the same as
        /// Front.
        /// </summary>
        private static int GetReferencePlaneOrdinal(SolidWorksReferencePlane plane)
        {
            switch (plane)
            {
                case SolidWorksReferencePlane.Front:
                    return 0;
                case SolidWorksReferencePlane.Top:
                    return 1;
                case SolidWorksReferencePlane.Right:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns a lowercase label for each of the three planes; any other value gives "unknown".
        /// </summary>
        private static string GetReferencePlaneLabel(SolidWorksReferencePlane plane)
        {
            switch (plane)
            {
                case SolidWorksReferencePlane.Front:
                    return "front";
                case SolidWorksReferencePlane.Top:
                    return "top";
                case SolidWorksReferencePlane.Right:
                    return "right";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Lists the names a standard plane may carry, English first and then CJK-script variants;
        /// any other value yields an empty array. A new array is built on each call, so callers may
        /// change it freely.
        /// </summary>
        private static string[] GetReferencePlaneNameCandidates(SolidWorksReferencePlane plane)
        {
            switch (plane)
            {
                case SolidWorksReferencePlane.Front:
                    return new[] { "Front Plane", "前视基准面", "前基准面", "前视基準面" };
                case SolidWorksReferencePlane.Top:
                    return new[] { "Top Plane", "上视基准面", "上基准面", "上视基準面" };
                case SolidWorksReferencePlane.Right:
                    return new[] { "Right Plane", "右视基准面", "右基准面", "右视基準面" };
                default:
                    return new string[0];
            }
        }

        /// <summary>
        /// Holds three sketch points for one corner and has no behavior of its own.
        /// </summary>
        private sealed class RoundedPolygonCorner
        {
            public SolidWorksSketchPoint IncomingTangent { get; set; }

            public SolidWorksSketchPoint OutgoingTangent { get; set; }

            public SolidWorksSketchPoint Center { get; set; }
        }

        /// <summary>
        /// Holds a revolve's target and axis names, plus whether the axis was chosen automatically;
        /// callers set all values.
        /// </summary>
        private sealed class SolidWorksRevolveSelection
        {
            public string TargetDisplayName { get; set; }

            public string AxisDisplayName { get; set; }

            public bool AxisWasAutoSelected { get; set; }
        }

        /// <summary>
        /// Pairs a sketch segment with its name and a length in meters; nothing here checks these
        /// values.
        /// </summary>
        private sealed class SolidWorksRevolveAxisCandidate
        {
            public SketchSegment Segment { get; set; }

            public string Name { get; set; }

            public double LengthMeters { get; set; }
        }

        /// <summary>
        /// Carries the names to mirror, the mirror plane name, whether bodies are mirrored, and a
        /// type label; SelectionNames stays null until assigned.
        /// </summary>
        private sealed class SolidWorksMirrorSelection
        {
            public string[] SelectionNames { get; set; }

            public string MirrorPlaneName { get; set; }

            public bool MirrorsBodies { get; set; }

            public string SelectionTypeLabel { get; set; }
        }

        /// <summary>
        /// Uses explicit values 0 to 2, the same as SolidWorksPatternResolvedSelectionType, but the
        /// two enums are distinct types and need a cast to convert between them.
        /// </summary>
        private enum SolidWorksMirrorResolvedSelectionType
        {
            Feature = 0,
            Face = 1,
            Body = 2,
        }

        /// <summary>
        /// Holds selection data for a linear pattern: the items, up to two direction names, whether
        /// bodies are patterned, and a label. Direction2Name is just another settable string and
        /// may be left null.
        /// </summary>
        private sealed class SolidWorksLinearPatternSelection
        {
            public string[] SelectionNames { get; set; }

            public string Direction1Name { get; set; }

            public string Direction2Name { get; set; }

            public bool PatternsBodies { get; set; }

            public string SelectionTypeLabel { get; set; }
        }

        /// <summary>
        /// An immutable pair of flags fixed at construction, unlike the settable bags around it.
        /// </summary>
        private sealed class SolidWorksLinearPatternCreationAttempt
        {
            public SolidWorksLinearPatternCreationAttempt(bool geometryPattern, bool varySketch)
            {
                GeometryPattern = geometryPattern;
                VarySketch = varySketch;
            }

            public bool GeometryPattern { get; }

            public bool VarySketch { get; }
        }

        /// <summary>
        /// Records the created feature, the selection used, and which of the two flags were in
        /// effect.
        /// </summary>
        private sealed class SolidWorksLinearPatternCreationResult
        {
            public Feature Feature { get; set; }

            public SolidWorksLinearPatternSelection Selection { get; set; }

            public bool GeometryPatternApplied { get; set; }

            public bool VarySketchApplied { get; set; }
        }

        /// <summary>
        /// Same numbering as SolidWorksMirrorResolvedSelectionType, kept as a separate type.
        /// </summary>
        private enum SolidWorksPatternResolvedSelectionType
        {
            Feature = 0,
            Face = 1,
            Body = 2,
        }

        /// <summary>
        /// Holds an application instance with its process id and active document title.
        /// </summary>
        private sealed class SolidWorksRotCandidate
        {
            public SldWorks App { get; set; }

            public int ProcessId { get; set; }

            public string ActiveDocumentTitle { get; set; }
        }
    }

    /// <summary>
    /// Describes one custom property by scope, name, type name, raw value and resolved value.
    /// WasResolved is a separate flag, and nothing here ties it to ResolvedValue.
    /// </summary>
    internal sealed class SolidWorksCustomPropertyInfo
    {
        public string Scope { get; set; }

        public string Name { get; set; }

        public string TypeName { get; set; }

        public string RawValue { get; set; }

        public string ResolvedValue { get; set; }

        public bool WasResolved { get; set; }
    }

    /// <summary>
    /// Dimension record with names, an integer type code, and both a meters value and a millimeters
    /// value. The two values are independent setters; no conversion happens here.
    /// </summary>
    internal sealed class SolidWorksDimensionInfo
    {
        public string Name { get; set; }

        public string FullName { get; set; }

        public string DisplayName { get; set; }

        public int Type { get; set; }

        public double SystemValueMeters { get; set; }

        public double ValueMillimeters { get; set; }
    }

    /// <summary>
    /// Describes a drawing view by name and by the title, path and configuration of the document it
    /// references.
    /// </summary>
    internal sealed class SolidWorksDrawingViewNode
    {
        public string Name { get; set; }

        public string ReferencedDocumentTitle { get; set; }

        public string ReferencedDocumentPath { get; set; }

        public string ReferencedConfiguration { get; set; }
    }
}
