/*
 * Resolves text selectors for faces, edges and bodies in a SolidWorks part and selects the
 * matching entity under a caller-supplied selection mark. Each entry point tries its forms in a
 * fixed order: a parsed persistent selector, then a lookup through TrySelectById, then the
 * "face:"/"edge:" owner-and-index form, then the "Face<n>@owner" form. The first form that
 * succeeds wins. Index forms walk the visible bodies from GetBodies2 and number faces or edges in
 * one of three ways: across all bodies, within a named body, or among those whose owning feature
 * carries the name. Every COM call goes through a Safe* or Try* wrapper that turns COM and
 * invalid-object exceptions into null, an empty array or false, so a failed lookup falls through
 * to the next strategy instead of throwing.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Calmelia.Velbelix.Agent;

namespace Calmelia.Velbelix.Agent
{
    internal sealed partial class SolidWorksController : ISolidWorksController
    {
        /// <summary>
        /// Decides how to read a mirror input name. Feature, Face and Body each restrict the search
        /// to one kind. Auto tries feature, then face, then body, and stops at the first that
        /// selects something, so a name matching both a feature and a body resolves as the feature.
        /// Each kind passes its own fixed mark to the selection call. When the method returns
        /// false, resolvedType still holds its Feature default, so callers must check the return
        /// value before reading it.
        /// </summary>
        private static bool TrySelectMirrorEntity(
            ModelDoc2 doc,
            string selectionName,
            SolidWorksMirrorSelectionType selectionType,
            bool append,
            out string selectedName,
            out SolidWorksMirrorResolvedSelectionType resolvedType)
        {
            selectedName = string.Empty;
            resolvedType = SolidWorksMirrorResolvedSelectionType.Feature;

            if (doc == null || string.IsNullOrWhiteSpace(selectionName))
            {
                return false;
            }

            // Trimming once here means every strategy below sees the same text; for example, "
            // Face<2>@Body1 " is tried as "Face<2>@Body1".
            var normalized = selectionName.Trim();
            if (selectionType == SolidWorksMirrorSelectionType.Feature ||
                selectionType == SolidWorksMirrorSelectionType.Auto)
            {
                if (TrySelectFeatureByName(doc, normalized, append, 1, out selectedName))
                {
                    resolvedType = SolidWorksMirrorResolvedSelectionType.Feature;
                    return true;
                }
            }

            if (selectionType == SolidWorksMirrorSelectionType.Face ||
                selectionType == SolidWorksMirrorSelectionType.Auto)
            {
                if (TrySelectMirrorFaceByName(doc, normalized, append, 128, out selectedName))
                {
                    resolvedType = SolidWorksMirrorResolvedSelectionType.Face;
                    return true;
                }
            }

            if (selectionType == SolidWorksMirrorSelectionType.Body ||
                selectionType == SolidWorksMirrorSelectionType.Auto)
            {
                if (TrySelectMirrorBodyByName(doc, normalized, append, 256, out selectedName))
                {
                    resolvedType = SolidWorksMirrorResolvedSelectionType.Body;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Selects one face from a name in any of four forms and echoes the accepted text in
        /// selectedName. A string that parses as a persistent selector is committed to that path.
        /// If it names another kind or cannot be resolved, the method returns false without trying
        /// the ID or index forms. The kind check is ordinal, so only the exact lowercase "face"
        /// passes.
        /// </summary>
        private static bool TrySelectMirrorFaceByName(ModelDoc2 doc, string faceName, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            SolidWorksPersistentSelector selector;
            if (SolidWorksPersistentSelector.TryParse(faceName, out selector))
            {
                if (!string.Equals(selector.Kind, "face", StringComparison.Ordinal))
                {
                    return false;
                }

                Face2 persistentFace;
                // The stored persistent reference is tried first. The geometry-signature search is
                // the fallback for when that reference resolves to nothing or to something other
                // than a face.
                if ((TryResolvePersistentFace(doc, selector, out persistentFace) ||
                     TryResolveFaceBySignature(doc, selector, out persistentFace)) &&
                    TrySelectFaceEntity(persistentFace, doc.SelectionManager as SelectionMgr, append, mark))
                {
                    selectedName = faceName;
                    return true;
                }

                return false;
            }

            // Plain names go to the ID lookup with the FACE type before any index syntax is
            // parsed. A name that exists as an ID is therefore selected by ID even if it also
            // looks like an index selector.
            if (TrySelectById(doc, faceName, "FACE", append, mark))
            {
                selectedName = faceName;
                return true;
            }

            string bodyName;
            int faceIndex;
            // The "face:owner:n" form, for example "face:Body1:3", is parsed first.
            // TrySelectFaceByIndex then picks the face and rewrites selectedName into canonical
            // form.
            if (TryParseFaceSelector(faceName, out bodyName, out faceIndex) &&
                TrySelectFaceByIndex(doc, bodyName, faceIndex, append, mark, out selectedName))
            {
                return true;
            }

            // The "Face<n>@owner" form is the last resort. It shares TrySelectFaceByIndex, so both
            // index forms number faces in the same way.
            if (TryParseIndexedSelectionName(faceName, "Face", out bodyName, out faceIndex) &&
                TrySelectFaceByIndex(doc, bodyName, faceIndex, append, mark, out selectedName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false both when the persistent object cannot be resolved and when it resolves to
        /// something that is not a Face2, such as an edge.
        /// </summary>
        private static bool TryResolvePersistentFace(ModelDoc2 doc, SolidWorksPersistentSelector selector, out Face2 face)
        {
            face = null;
            object entity;
            if (!SolidWorksPersistentSelectionService.TryResolvePersistentObject(doc, selector, out entity))
            {
                return false;
            }

            face = entity as Face2;
            return face != null;
        }

        /// <summary>
        /// Finds a face again from its stored geometry signature by collecting candidate faces from
        /// every visible body of a part document; other document types return false. Owner
        /// filtering matches the index path. An empty or "*" owner admits every face. Otherwise a
        /// face qualifies if its body has that name, or if its owning or seed feature does. Faces
        /// whose signature cannot be built are dropped and can never match. The matcher returns an
        /// index into the candidate list, and a negative or out-of-range index yields false.
        /// </summary>
        private static bool TryResolveFaceBySignature(ModelDoc2 doc, SolidWorksPersistentSelector selector, out Face2 resolvedFace)
        {
            resolvedFace = null;
            var part = doc as PartDoc;
            if (part == null || selector == null)
            {
                return false;
            }

            var bodies = SafeGetBodies(part, (int)swBodyType_e.swAllBodies);
            if (bodies == null)
            {
                return false;
            }

            // A blank owner and "*" mean the same thing here, so "*" cannot be used to name a body
            // that is literally called "*".
            var matchAllOwners = string.IsNullOrWhiteSpace(selector.OwnerName) ||
                                 string.Equals(selector.OwnerName, "*", StringComparison.OrdinalIgnoreCase);

            var candidates = new List<Face2>();
            var geometryCandidates = new List<SolidWorksGeometryCandidate>();
            foreach (var item in bodies)
            {
                var body = item as Body2;
                if (body == null)
                {
                    continue;
                }

                // The body name is tested once per body. Every face of a body matched by name then
                // passes without the per-face feature lookup in IsFaceOwnedByName.
                var ownerBodyMatched = !matchAllOwners && IsBodyNamed(body, selector.OwnerName);
                var faces = SafeGetBodyFaces(body);
                if (faces == null)
                {
                    continue;
                }

                foreach (var faceItem in faces)
                {
                    var face = faceItem as Face2;
                    if (face == null)
                    {
                        continue;
                    }

                    if (!matchAllOwners && !ownerBodyMatched && !IsFaceOwnedByName(face, selector.OwnerName))
                    {
                        continue;
                    }

                    SolidWorksGeometrySignature signature;
                    if (!SolidWorksPersistentSelectionService.TryCreateFaceSignature(face, out signature))
                    {
                        continue;
                    }

                    // candidateIndex is the face's position in candidates. This keeps the face
                    // list and the geometry list aligned, so the index the matcher returns maps
                    // straight back to a Face2.
                    var candidateIndex = candidates.Count;
                    candidates.Add(face);
                    geometryCandidates.Add(new SolidWorksGeometryCandidate(candidateIndex, signature));
                }
            }

            var resolvedIndex = SolidWorksGeometryMatcher.FindUniqueBestMatch(selector.Signature, geometryCandidates);
            if (resolvedIndex < 0 || resolvedIndex >= candidates.Count)
            {
                return false;
            }

            resolvedFace = candidates[resolvedIndex];
            return true;
        }

        private static bool TryParseIndexedSelectionName(
            string value,
            string entityPrefix,
            out string ownerName,
            out int entityIndex)
        {
            ownerName = string.Empty;
            entityIndex = 0;

            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(entityPrefix))
            {
                return false;
            }

            var normalized = value.Trim();
            var prefix = entityPrefix.Trim() + "<";
            if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The search starts after the prefix, so "Face<>@B" gives empty index text, which then
            // fails int.TryParse.
            var closeIndex = normalized.IndexOf('>', prefix.Length);
            if (closeIndex < 0)
            {
                return false;
            }

            var atIndex = normalized.IndexOf('@', closeIndex + 1);
            if (atIndex < 0 || atIndex == normalized.Length - 1)
            {
                return false;
            }

            // The invariant culture keeps index parsing independent of the machine's regional
            // settings.
            var indexText = normalized.Substring(prefix.Length, closeIndex - prefix.Length).Trim();
            ownerName = normalized.Substring(atIndex + 1).Trim();
            if (string.IsNullOrWhiteSpace(ownerName))
            {
                ownerName = "*";
            }

            return int.TryParse(indexText, NumberStyles.Integer, CultureInfo.InvariantCulture, out entityIndex) &&
                   entityIndex > 0;
        }

        /// <summary>
        /// Parses "face:owner:n" or "face:n", with the "face:" prefix matched without regard to
        /// case. For example, "face:Body1:4" gives body "Body1" and index 4, and "face:7" gives
        /// body "*" and index 7. An empty owner, as in "face::2", also becomes "*". Zero, negative
        /// or non-numeric indices return false.
        /// </summary>
        private static bool TryParseFaceSelector(string value, out string bodyName, out int faceIndex)
        {
            bodyName = string.Empty;
            faceIndex = 0;
            if (string.IsNullOrWhiteSpace(value) ||
                !value.Trim().StartsWith("face:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var normalized = value.Trim().Substring(5);
            // Splitting at the last colon keeps colons inside the owner name, so "face:A:B:3"
            // gives body "A:B" and index 3.
            var colonIndex = normalized.LastIndexOf(':');
            string indexText;
            if (colonIndex < 0)
            {
                bodyName = "*";
                indexText = normalized;
            }
            else
            {
                bodyName = normalized.Substring(0, colonIndex).Trim();
                indexText = normalized.Substring(colonIndex + 1);
            }

            if (string.IsNullOrWhiteSpace(bodyName))
            {
                bodyName = "*";
            }

            return int.TryParse(indexText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out faceIndex) &&
                   faceIndex > 0;
        }

        /// <summary>
        /// Selects the faceIndex-th face (1-based) under one of three numbering schemes. With "*"
        /// or a blank owner, faces are counted across all visible bodies in GetBodies2 order. For a
        /// body whose name matches, the face's position in that body's face array is used.
        /// Otherwise only faces owned by a feature of that name are counted, and that count runs on
        /// across bodies. Only part documents with a selection manager are handled.
        /// </summary>
        private static bool TrySelectFaceByIndex(
            ModelDoc2 doc,
            string bodyName,
            int faceIndex,
            bool append,
            int mark,
            out string selectedName)
        {
            selectedName = string.Empty;
            var part = doc as PartDoc;
            var selectionManager = doc == null ? null : doc.SelectionManager as SelectionMgr;
            if (part == null || selectionManager == null || faceIndex <= 0)
            {
                return false;
            }

            var bodies = SafeGetBodies(part, (int)swBodyType_e.swAllBodies);
            if (bodies == null)
            {
                return false;
            }

            var matchAllBodies = string.IsNullOrWhiteSpace(bodyName) ||
                                 string.Equals(bodyName, "*", StringComparison.OrdinalIgnoreCase);
            // The two counters persist across bodies. globalFaceCount serves the "*" scheme, and
            // namedOwnerFaceCount serves the feature-owner scheme.
            var globalFaceCount = 0;
            var namedOwnerFaceCount = 0;
            foreach (var bodyValue in bodies)
            {
                var body = bodyValue as Body2;
                if (body == null)
                {
                    continue;
                }

                var ownerBodyMatched = !matchAllBodies && IsBodyNamed(body, bodyName);
                var faces = SafeGetBodyFaces(body);
                if (faces == null)
                {
                    continue;
                }

                for (var zeroBasedFaceIndex = 0; zeroBasedFaceIndex < faces.Length; zeroBasedFaceIndex++)
                {
                    var face = faces[zeroBasedFaceIndex] as Face2;
                    if (face == null)
                    {
                        continue;
                    }

                    int candidateIndex;
                    if (matchAllBodies)
                    {
                        // Example with "*": body A has 3 faces and body B has 2, so index 4
                        // selects the first face of B.
                        candidateIndex = ++globalFaceCount;
                    }
                    else if (ownerBodyMatched)
                    {
                        // For a body matched by name, the raw array position is used, so null
                        // slots still take up a number and numbering restarts at 1 for each body
                        // with that name.
                        candidateIndex = zeroBasedFaceIndex + 1;
                    }
                    else if (IsFaceOwnedByName(face, bodyName))
                    {
                        // A face is counted under the feature-owner scheme only when its body's
                        // name did not match.
                        candidateIndex = ++namedOwnerFaceCount;
                    }
                    else
                    {
                        continue;
                    }

                    // If the face at the wanted index fails to select, the loop goes on. Only
                    // another body with the same name can yield the same index again, and if none
                    // does, the method returns false.
                    if (candidateIndex == faceIndex &&
                        TrySelectFaceEntity(face, selectionManager, append, mark))
                    {
                        // The returned name uses the canonical "face:owner:n" form. The owner
                        // stays "*" for the all-bodies scheme; otherwise it comes from
                        // GetBodyDisplayName.
                        selectedName = "face:" + (matchAllBodies ? "*" : GetBodyDisplayName(body, bodyName)) +
                                       ":" + faceIndex.ToString(CultureInfo.InvariantCulture);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the owner name against the face's feature first and its seed feature second. A
        /// null face, a blank name, or a feature that cannot be read counts as no match.
        /// </summary>
        private static bool IsFaceOwnedByName(Face2 face, string ownerName)
        {
            if (face == null || string.IsNullOrWhiteSpace(ownerName))
            {
                return false;
            }

            var owner = SafeGetFaceFeature(face);
            if (owner != null && IsFeatureNamed(owner, ownerName))
            {
                return true;
            }

            var seedFeature = SafeGetFaceSeedFeature(face);
            return seedFeature != null && IsFeatureNamed(seedFeature, ownerName);
        }

        /// <summary>
        /// This and the Safe* accessors below each wrap one COM call. A null argument, a
        /// COMException, an InvalidComObjectException for a released wrapper, or an
        /// InvalidOperationException all become null, so callers treat an unreadable entity the
        /// same as a missing one.
        /// </summary>
        private static Feature SafeGetFaceFeature(Face2 face)
        {
            try
            {
                // A GetFeature result that is not a Feature also comes back as null through the as
                // cast.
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

        private static Feature SafeGetFaceSeedFeature(Face2 face)
        {
            try
            {
                return face == null ? null : face.GetSeedFeature();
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
        /// Uses the same null-on-failure contract, and also returns null when GetBody returns
        /// something other than a Body2.
        /// </summary>
        private static Body2 SafeGetFaceBody(Face2 face)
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

        /// <summary>
        /// Returns null rather than an empty array when the call fails or the result is not an
        /// object[], so callers must check for null before iterating.
        /// </summary>
        private static object[] SafeGetFeatureFaces(Feature feature)
        {
            try
            {
                return feature == null ? null : feature.GetFaces() as object[];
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
        /// Selects a face with the mark attached. Select4 is tried first with a SelectData that
        /// carries the mark. Select2 with the same append flag and mark is used when Select4
        /// returns false or no SelectData was created. Passing append as false replaces the current
        /// selection, and true adds to it.
        /// </summary>
        private static bool TrySelectFaceEntity(Face2 face, SelectionMgr selectionManager, bool append, int mark)
        {
            var entity = face as Entity;
            if (entity == null || selectionManager == null)
            {
                return false;
            }

            var selectData = selectionManager.CreateSelectData();
            if (selectData != null)
            {
                selectData.Mark = mark;
            }

            try
            {
                return (selectData != null && entity.Select4(append, selectData)) ||
                       entity.Select2(append, mark);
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
        /// Returns the body's faces as an object[]; the entries may still need a Face2 cast, which
        /// callers do one by one.
        /// </summary>
        private static object[] SafeGetBodyFaces(Body2 body)
        {
            try
            {
                return body == null ? null : body.GetFaces() as object[];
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
        /// Passes true for visible-only, so hidden bodies never take part in index numbering or
        /// signature search.
        /// </summary>
        private static object[] SafeGetBodies(PartDoc part, int bodyType)
        {
            try
            {
                return part == null ? null : part.GetBodies2(bodyType, true) as object[];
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

        private static bool TrySelectEdgeByName(ModelDoc2 doc, string edgeName, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            SolidWorksPersistentSelector selector;
            if (SolidWorksPersistentSelector.TryParse(edgeName, out selector))
            {
                if (!string.Equals(selector.Kind, "edge", StringComparison.Ordinal))
                {
                    return false;
                }

                Edge persistentEdge;
                // The persistent reference is tried first, and the geometry-signature search is
                // the fallback when it does not resolve to an Edge.
                if ((TryResolvePersistentEdge(doc, selector, out persistentEdge) ||
                     TryResolveEdgeBySignature(doc, selector, out persistentEdge)) &&
                    TrySelectEdgeEntity(persistentEdge, doc.SelectionManager as SelectionMgr, append, mark))
                {
                    selectedName = edgeName;
                    return true;
                }

                return false;
            }

            if (TrySelectById(doc, edgeName, "EDGE", append, mark))
            {
                selectedName = edgeName;
                return true;
            }

            string ownerName;
            int edgeIndex;
            if (TryParseEdgeSelector(edgeName, out ownerName, out edgeIndex) &&
                TrySelectEdgeByIndex(doc, ownerName, edgeIndex, append, mark, out selectedName))
            {
                return true;
            }

            if (TryParseIndexedSelectionName(edgeName, "Edge", out ownerName, out edgeIndex) &&
                TrySelectEdgeByIndex(doc, ownerName, edgeIndex, append, mark, out selectedName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false both when nothing resolves and when the resolved object is not an Edge.
        /// </summary>
        private static bool TryResolvePersistentEdge(ModelDoc2 doc, SolidWorksPersistentSelector selector, out Edge edge)
        {
            edge = null;
            object entity;
            if (!SolidWorksPersistentSelectionService.TryResolvePersistentObject(doc, selector, out entity))
            {
                return false;
            }

            edge = entity as Edge;
            return edge != null;
        }

        /// <summary>
        /// Uses the same candidate-and-signature search as TryResolveFaceBySignature, over each
        /// visible body's edges. A named owner admits an edge when its body has that name, when the
        /// edge's own body does, or when an adjacent face belongs to a feature of that name. Edges
        /// without a buildable signature are dropped, and a negative or out-of-range matcher result
        /// yields false.
        /// </summary>
        private static bool TryResolveEdgeBySignature(ModelDoc2 doc, SolidWorksPersistentSelector selector, out Edge resolvedEdge)
        {
            resolvedEdge = null;
            var part = doc as PartDoc;
            if (part == null || selector == null)
            {
                return false;
            }

            var bodies = SafeGetBodies(part, (int)swBodyType_e.swAllBodies);
            if (bodies == null)
            {
                return false;
            }

            var matchAllOwners = string.IsNullOrWhiteSpace(selector.OwnerName) ||
                                 string.Equals(selector.OwnerName, "*", StringComparison.OrdinalIgnoreCase);
            var candidates = new List<Edge>();
            var geometryCandidates = new List<SolidWorksGeometryCandidate>();
            foreach (var item in bodies)
            {
                var body = item as Body2;
                if (body == null)
                {
                    continue;
                }

                // The body name is tested once per body, so every edge of a named body skips the
                // per-edge ownership lookup.
                var ownerBodyMatched = !matchAllOwners && IsBodyNamed(body, selector.OwnerName);
                var edges = SafeGetBodyEdges(body);
                if (edges == null)
                {
                    continue;
                }

                foreach (var edgeItem in edges)
                {
                    var edge = edgeItem as Edge;
                    if (edge == null)
                    {
                        continue;
                    }

                    if (!matchAllOwners && !ownerBodyMatched && !IsEdgeOwnedByName(edge, selector.OwnerName))
                    {
                        continue;
                    }

                    SolidWorksGeometrySignature signature;
                    if (!SolidWorksPersistentSelectionService.TryCreateEdgeSignature(edge, out signature))
                    {
                        continue;
                    }

                    // The shared position keeps candidates and geometryCandidates aligned, so the
                    // matcher's index maps back to the Edge.
                    var candidateIndex = candidates.Count;
                    candidates.Add(edge);
                    geometryCandidates.Add(new SolidWorksGeometryCandidate(candidateIndex, signature));
                }
            }

            var resolvedIndex = SolidWorksGeometryMatcher.FindUniqueBestMatch(selector.Signature, geometryCandidates);
            if (resolvedIndex < 0 || resolvedIndex >= candidates.Count)
            {
                return false;
            }

            resolvedEdge = candidates[resolvedIndex];
            return true;
        }

        /// <summary>
        /// Parses "edge:owner:n" or "edge:n", with the prefix matched without regard to case. For
        /// example, "edge:Boss-Extrude1:2" gives owner "Boss-Extrude1" and index 2, and "edge:5"
        /// gives "*" and 5. The last colon is the split point, a blank owner becomes "*", and the
        /// index must be a positive integer.
        /// </summary>
        private static bool TryParseEdgeSelector(string value, out string ownerName, out int edgeIndex)
        {
            ownerName = string.Empty;
            edgeIndex = 0;
            if (string.IsNullOrWhiteSpace(value) ||
                !value.Trim().StartsWith("edge:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var normalized = value.Trim().Substring(5);
            var colonIndex = normalized.LastIndexOf(':');
            string indexText;
            if (colonIndex < 0)
            {
                ownerName = "*";
                indexText = normalized;
            }
            else
            {
                ownerName = normalized.Substring(0, colonIndex).Trim();
                indexText = normalized.Substring(colonIndex + 1);
            }

            if (string.IsNullOrWhiteSpace(ownerName))
            {
                ownerName = "*";
            }

            return int.TryParse(indexText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out edgeIndex) &&
                   edgeIndex > 0;
        }

        /// <summary>
        /// Uses the same three numbering schemes as TrySelectFaceByIndex, applied to each body's
        /// GetEdges array. With "*", edges are counted across bodies. In a body matched by name,
        /// array position plus one is used. Otherwise edges owned by the named feature or body are
        /// counted across bodies. A matched edge that cannot be selected as an entity gets a
        /// geometric fallback.
        /// </summary>
        private static bool TrySelectEdgeByIndex(
            ModelDoc2 doc,
            string ownerName,
            int edgeIndex,
            bool append,
            int mark,
            out string selectedName)
        {
            selectedName = string.Empty;
            var part = doc as PartDoc;
            var selectionManager = doc == null ? null : doc.SelectionManager as SelectionMgr;
            if (part == null || selectionManager == null || edgeIndex <= 0)
            {
                return false;
            }

            var bodies = SafeGetBodies(part, (int)swBodyType_e.swAllBodies);
            if (bodies == null)
            {
                return false;
            }

            var matchAllOwners = string.IsNullOrWhiteSpace(ownerName) ||
                                 string.Equals(ownerName, "*", StringComparison.OrdinalIgnoreCase);
            var globalEdgeCount = 0;
            var namedOwnerEdgeCount = 0;
            foreach (var bodyValue in bodies)
            {
                var body = bodyValue as Body2;
                if (body == null)
                {
                    continue;
                }

                var ownerBodyMatched = !matchAllOwners && IsBodyNamed(body, ownerName);
                var edges = SafeGetBodyEdges(body);
                if (edges == null)
                {
                    continue;
                }

                for (var zeroBasedEdgeIndex = 0; zeroBasedEdgeIndex < edges.Length; zeroBasedEdgeIndex++)
                {
                    var edge = edges[zeroBasedEdgeIndex] as Edge;
                    if (edge == null)
                    {
                        continue;
                    }

                    int candidateIndex;
                    if (matchAllOwners)
                    {
                        // Example: body A has 12 edges and body B has 9, so "edge:*:14" selects
                        // the second edge of B.
                        candidateIndex = ++globalEdgeCount;
                    }
                    else if (ownerBodyMatched)
                    {
                        candidateIndex = zeroBasedEdgeIndex + 1;
                    }
                    else if (IsEdgeOwnedByName(edge, ownerName))
                    {
                        candidateIndex = ++namedOwnerEdgeCount;
                    }
                    else
                    {
                        continue;
                    }

                    // When direct entity selection fails, TrySelectEdgeByRay picks by location at
                    // the edge's midpoint. That selects whichever edge SolidWorks finds there, not
                    // necessarily this Edge object.
                    if (candidateIndex == edgeIndex &&
                        (TrySelectEdgeEntity(edge, selectionManager, append, mark) ||
                         TrySelectEdgeByRay(doc, edge, append, mark)))
                    {
                        // Unlike the face path, the owner text is echoed exactly as given rather
                        // than replaced by a body display name.
                        selectedName = "edge:" + (matchAllOwners ? "*" : ownerName) +
                                       ":" + edgeIndex.ToString(CultureInfo.InvariantCulture);
                        return true;
                    }
                }
            }

            return false;
        }

        private static object[] SafeGetBodyEdges(Body2 body)
        {
            try
            {
                return body == null ? null : body.GetEdges() as object[];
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
        /// An edge counts as owned when its body has the given name, or when either adjacent face
        /// belongs to a feature of that name, checked through IsFaceOwnedByName. An edge on the
        /// border between two features therefore matches both features.
        /// </summary>
        private static bool IsEdgeOwnedByName(Edge edge, string ownerName)
        {
            if (edge == null || string.IsNullOrWhiteSpace(ownerName))
            {
                return false;
            }

            var edgeBody = SafeGetEdgeBody(edge);
            if (edgeBody != null && IsBodyNamed(edgeBody, ownerName))
            {
                return true;
            }

            // GetTwoAdjacentFaces2 gives the faces that meet at the edge. A null or unreadable
            // result means no feature match.
            var faces = SafeGetEdgeAdjacentFaces(edge);
            if (faces == null)
            {
                return false;
            }

            foreach (var faceItem in faces)
            {
                var face = faceItem as Face2;
                if (face != null && IsFaceOwnedByName(face, ownerName))
                {
                    return true;
                }
            }

            return false;
        }

        private static Body2 SafeGetEdgeBody(Edge edge)
        {
            try
            {
                // GetBody already returns a Body2 here, so no cast is needed. Exceptions are still
                // turned into null like the other accessors.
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

        private static object[] SafeGetEdgeAdjacentFaces(Edge edge)
        {
            try
            {
                return edge == null ? null : edge.GetTwoAdjacentFaces2() as object[];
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

        private static bool TrySelectEdgeEntity(Edge edge, SelectionMgr selectionManager, bool append, int mark)
        {
            var entity = edge as Entity;
            if (entity == null || selectionManager == null)
            {
                return false;
            }

            // Follows the same Select4-then-Select2 sequence as TrySelectFaceEntity, with the mark
            // carried in SelectData when one is created.
            var selectData = selectionManager.CreateSelectData();
            if (selectData != null)
            {
                selectData.Mark = mark;
            }

            try
            {
                return (selectData != null && entity.Select4(append, selectData)) ||
                       entity.Select2(append, mark);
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
        /// Selects by location at the point halfway between the edge's end vertices. A point pick
        /// through SelectByID2 comes first, then up to six axis-aligned rays. The first success
        /// returns true. Edges without readable end vertices return false before any pick is
        /// attempted.
        /// </summary>
        private static bool TrySelectEdgeByRay(ModelDoc2 doc, Edge edge, bool append, int mark)
        {
            var extension = doc == null ? null : doc.Extension;
            double centerX;
            double centerY;
            double centerZ;
            if (extension == null || !TryGetEdgeCenter(edge, out centerX, out centerY, out centerZ))
            {
                return false;
            }

            if (TrySelectEdgeByCoordinate(doc, centerX, centerY, centerZ, append, mark))
            {
                return true;
            }

            // Rays run along +Z, -Z, +X, -X, +Y and -Y in that order. Trying several directions
            // lets a ray that misses from one side still hit from another.
            var rayVectors = new[]
            {
                new[] { 0.0, 0.0, 1.0 },
                new[] { 0.0, 0.0, -1.0 },
                new[] { 1.0, 0.0, 0.0 },
                new[] { -1.0, 0.0, 0.0 },
                new[] { 0.0, 1.0, 0.0 },
                new[] { 0.0, -1.0, 0.0 }
            };

            foreach (var vector in rayVectors)
            {
                // An exception on one ray is swallowed so the remaining directions are still
                // tried.
                try
                {
                    // Each ray starts 0.005 behind the center along its direction, so it passes
                    // through the center, and uses 0.0005 as its radius. For example, with
                    // direction (0,0,1) and center (0.1,0,0.02), the ray starts at (0.1,0,0.015).
                    if (extension.SelectByRay(
                            centerX - (vector[0] * 0.005),
                            centerY - (vector[1] * 0.005),
                            centerZ - (vector[2] * 0.005),
                            vector[0],
                            vector[1],
                            vector[2],
                            0.0005,
                            (int)swSelectType_e.swSelEDGES,
                            append,
                            mark,
                            (int)swSelectOption_e.swSelectOptionDefault))
                    {
                        return true;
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
            }

            return false;
        }

        /// <summary>
        /// An empty name with coordinates makes SelectByID2 pick by position, restricted to the
        /// EDGE type and carrying the given append flag and mark.
        /// </summary>
        private static bool TrySelectEdgeByCoordinate(
            ModelDoc2 doc,
            double centerX,
            double centerY,
            double centerZ,
            bool append,
            int mark)
        {
            if (doc == null || doc.Extension == null)
            {
                return false;
            }

            try
            {
                return doc.Extension.SelectByID2(
                    string.Empty,
                    "EDGE",
                    centerX,
                    centerY,
                    centerZ,
                    append,
                    mark,
                    null,
                    (int)swSelectOption_e.swSelectOptionDefault);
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
        /// Averages the start and end vertex points. For example, start (0,0,0) and end
        /// (0.02,0.01,0) give (0.01,0.005,0). For a straight edge this point lies on the edge. For
        /// a curved edge it is the midpoint of the chord between the vertices.
        /// </summary>
        private static bool TryGetEdgeCenter(Edge edge, out double centerX, out double centerY, out double centerZ)
        {
            centerX = 0.0;
            centerY = 0.0;
            centerZ = 0.0;
            if (edge == null)
            {
                return false;
            }

            var start = SafeGetEdgeVertexPoint(edge, true);
            var end = SafeGetEdgeVertexPoint(edge, false);
            // A length below 3 is how SafeGetEdgeVertexPoint reports a missing vertex or a failed
            // read, so this single check covers every failure.
            if (start.Length < 3 || end.Length < 3)
            {
                return false;
            }

            centerX = (start[0] + end[0]) / 2.0;
            centerY = (start[1] + end[1]) / 2.0;
            centerZ = (start[2] + end[2]) / 2.0;
            return true;
        }

        /// <summary>
        /// Reads one end vertex's coordinates and returns an empty array, never null, on failure.
        /// GetPoint may return either a double[] or an object[] of boxed values, and the latter is
        /// converted element by element with the invariant culture.
        /// </summary>
        private static double[] SafeGetEdgeVertexPoint(Edge edge, bool start)
        {
            try
            {
                var vertex = (start ? edge.GetStartVertex() : edge.GetEndVertex()) as Vertex;
                if (vertex == null)
                {
                    return new double[0];
                }

                var point = vertex.GetPoint();
                var values = point as double[];
                if (values != null)
                {
                    return values;
                }

                var objectValues = point as object[];
                if (objectValues == null)
                {
                    return new double[0];
                }

                var result = new double[objectValues.Length];
                for (var i = 0; i < objectValues.Length; i++)
                {
                    result[i] = Convert.ToDouble(objectValues[i], CultureInfo.InvariantCulture);
                }

                return result;
            }
            catch (COMException)
            {
                return new double[0];
            }
            catch (InvalidComObjectException)
            {
                return new double[0];
            }
            catch (InvalidOperationException)
            {
                return new double[0];
            }
        }

        /// <summary>
        /// Selects a body by name in this order: ID lookup as SOLIDBODY, then as SURFACEBODY, then
        /// the body of a feature with that name, then an alias lookup, and finally a name search
        /// over solid bodies followed by sheet bodies. The first success wins, and selectedName
        /// comes from whichever step succeeded.
        /// </summary>
        private static bool TrySelectMirrorBodyByName(ModelDoc2 doc, string bodyName, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            if (TrySelectById(doc, bodyName, "SOLIDBODY", append, mark) ||
                TrySelectById(doc, bodyName, "SURFACEBODY", append, mark))
            {
                selectedName = bodyName;
                return true;
            }

            if (TrySelectBodyOwnedByFeature(doc, bodyName, append, mark, out selectedName))
            {
                return true;
            }

            // The alias and name searches need a part document and a selection manager; other
            // documents stop here with false.
            var part = doc as PartDoc;
            var selectionManager = doc.SelectionManager as SelectionMgr;
            if (part == null || selectionManager == null)
            {
                return false;
            }

            if (TrySelectBodyAlias(part, selectionManager, bodyName, append, mark, out selectedName))
            {
                return true;
            }

            // Solid bodies are searched before sheet (surface) bodies, so a name shared by both
            // selects the solid.
            return TrySelectBodyByName(part, selectionManager, bodyName, append, mark, (int)swBodyType_e.swSolidBody, out selectedName) ||
                   TrySelectBodyByName(part, selectionManager, bodyName, append, mark, (int)swBodyType_e.swSheetBody, out selectedName);
        }

        /// <summary>
        /// Reads the name as a feature name and selects the body that feature yields. IGetBody2 is
        /// tried first, with GetBody as the fallback when it returns null. Any COM or
        /// invalid-object exception leaves the body null and the method returns false. With a body
        /// in hand, the body object is selected directly, and failing that, through the feature's
        /// faces; featureName is passed to both as the name to report.
        /// </summary>
        private static bool TrySelectBodyOwnedByFeature(ModelDoc2 doc, string featureName, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            var selectionManager = doc == null ? null : doc.SelectionManager as SelectionMgr;
            Feature feature;
            if (selectionManager == null || !TryFindFeatureByName(doc, featureName, out feature))
            {
                return false;
            }

            Body2 featureBody = null;
            try
            {
                featureBody = feature.IGetBody2();
                if (featureBody == null)
                {
                    featureBody = feature.GetBody() as Body2;
                }
            }
            catch (COMException)
            {
                featureBody = null;
            }
            catch (InvalidComObjectException)
            {
                featureBody = null;
            }
            catch (InvalidOperationException)
            {
                featureBody = null;
            }

            if (featureBody == null)
            {
                return false;
            }

            if (TrySelectBodyObject(featureBody, selectionManager, append, mark, featureName, out selectedName))
            {
                return true;
            }

            if (TrySelectBodyFromFeatureFaces(feature, selectionManager, append, mark, featureName, out selectedName))
            {
                return true;
            }

            return false;
        }
    }
}
