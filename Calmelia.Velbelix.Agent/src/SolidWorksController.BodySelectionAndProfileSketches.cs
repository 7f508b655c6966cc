/*
 * Turns user-supplied names into SolidWorks selections for body, mirror, linear pattern,
 * edge/face/vertex feature and extrude operations, and builds closed profile sketches for gears,
 * annular wedges and rounded polygons. Each name is trimmed and tried against a fixed sequence of
 * lookups until one succeeds. The low-level Try helpers catch COM failures and report false, while
 * the Prepare, Select and Create methods throw with the offending name. The shared state is the
 * document's selection list: these methods clear it, select the first item without append and the
 * rest with append, and tag roles with marks. Sketch builders enter sketch mode, draw, exit,
 * rebuild and then reselect the new sketch.
 */
using System;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal sealed partial class SolidWorksController : ISolidWorksController
    {
        /// <summary>
        /// Selects the body that owns a feature's faces, walking the faces in the order returned
        /// and stopping at the first whose body selects. A feature with no faces, or whose faces
        /// all fail, yields false with selectedName left empty. Entries that are not Face2 are
        /// skipped rather than ending the search.
        /// </summary>
        private static bool TrySelectBodyFromFeatureFaces(Feature feature, SelectionMgr selectionManager, bool append, int mark, string fallbackName, out string selectedName)
        {
            selectedName = string.Empty;
            object[] faces = SafeGetFeatureFaces(feature);
            if (faces == null)
            {
                return false;
            }

            for (int i = 0; i < faces.Length; i++)
            {
                Face2 face = faces[i] as Face2;
                if (face == null)
                {
                    continue;
                }

                // A face may report no body. Only a non-null body is offered for selection, and a
                // failed selection moves on to the next face.
                Body2 body = SafeGetFaceBody(face);
                if (body != null && TrySelectBodyObject(body, selectionManager, append, mark, fallbackName, out selectedName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts the generic names "solid body" and "surface body" in any case, with or without
        /// spaces or underscores, and maps them to a body type. For example " Solid_Body " trims,
        /// lowercases and strips to "solidbody" and chooses swSolidBody, while "Surface Bodies"
        /// becomes "surfacebodies" and chooses swSheetBody. Any other name returns false, so the
        /// caller can try it as a real body name instead.
        /// </summary>
        private static bool TrySelectBodyAlias(PartDoc part, SelectionMgr selectionManager, string bodyName, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            string normalizedName = (bodyName ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", string.Empty);
            int bodyType;
            if (normalizedName == "solidbody" || normalizedName == "solidbodies" || normalizedName == "solidbody1")
            {
                bodyType = (int)swBodyType_e.swSolidBody;
            }
            else if (normalizedName == "surfacebody" || normalizedName == "surfacebodies" || normalizedName == "surfacebody1")
            {
                bodyType = (int)swBodyType_e.swSheetBody;
            }
            else
            {
                return false;
            }

            // The alias is honoured only when exactly one body of that type exists. With zero or
            // two solid bodies the generic name is ambiguous, and false is returned.
            object[] bodies = SafeGetBodies(part, bodyType);
            if (bodies == null || bodies.Length != 1)
            {
                return false;
            }

            Body2 body = bodies[0] as Body2;
            // The caller's unnormalized bodyName becomes the reported label if the body has no
            // usable name of its own.
            return TrySelectBodyObject(body, selectionManager, append, mark, bodyName, out selectedName);
        }

        /// <summary>
        /// Selects one body with the given mark. It prefers Body2.Select2 with a SelectData that
        /// carries the mark, and falls back to Body2.Select when no SelectData could be created or
        /// Select2 returns false. COM, released-object and invalid-operation errors all become
        /// false, so callers can treat any failure as a signal to try the next candidate.
        /// </summary>
        private static bool TrySelectBodyObject(Body2 body, SelectionMgr selectionManager, bool append, int mark, string fallbackName, out string selectedName)
        {
            selectedName = string.Empty;
            if (body == null || selectionManager == null)
            {
                return false;
            }

            // The mark travels on SelectData for Select2, whereas the fallback Select takes it as
            // a direct argument.
            SelectData selectData = selectionManager.CreateSelectData();
            if (selectData != null)
            {
                selectData.Mark = mark;
            }

            try
            {
                if ((selectData != null && body.Select2(append, selectData)) || body.Select(append, mark))
                {
                    // The reported name comes from the body when it has a non-blank one, otherwise
                    // from fallbackName.
                    selectedName = GetBodyDisplayName(body, fallbackName);
                    return true;
                }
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

            return false;
        }

        /// <summary>
        /// Scans bodies of bodyType and selects the first one whose name or selection id matches.
        /// The true argument to GetBodies2 limits the scan to visible bodies, so hidden bodies are
        /// never matched. If a matching body fails to select, later matches are still tried.
        /// </summary>
        private static bool TrySelectBodyByName(PartDoc part, SelectionMgr selectionManager, string bodyName, bool append, int mark, int bodyType, out string selectedName)
        {
            selectedName = string.Empty;
            object[] bodies;
            try
            {
                bodies = part.GetBodies2(bodyType, true) as object[];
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

            if (bodies == null)
            {
                return false;
            }

            for (int i = 0; i < bodies.Length; i++)
            {
                Body2 body = bodies[i] as Body2;
                if (!IsBodyNamed(body, bodyName))
                {
                    continue;
                }

                if (TrySelectBodyObject(body, selectionManager, append, mark, bodyName, out selectedName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares case-insensitively against both the body's Name and its selection id, so either
        /// identifier may be supplied. Blank names never match, and any COM error while reading
        /// either property counts as no match.
        /// </summary>
        private static bool IsBodyNamed(Body2 body, string bodyName)
        {
            if (body == null || string.IsNullOrWhiteSpace(bodyName))
            {
                return false;
            }

            try
            {
                return string.Equals(body.Name, bodyName, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(body.GetSelectionId(), bodyName, StringComparison.OrdinalIgnoreCase);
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
        /// Returns body.Name when it is non-blank. A null body, a blank name or a COM failure while
        /// reading the name all give fallbackName, which may itself be empty.
        /// </summary>
        private static string GetBodyDisplayName(Body2 body, string fallbackName)
        {
            try
            {
                return body != null && !string.IsNullOrWhiteSpace(body.Name) ? body.Name : fallbackName;
            }
            catch (COMException)
            {
                return fallbackName;
            }
            catch (InvalidComObjectException)
            {
                return fallbackName;
            }
            catch (InvalidOperationException)
            {
                return fallbackName;
            }
        }

        /// <summary>
        /// Selects the mirror plane with mark 2, trying each route in turn: a recognised
        /// reference-plane keyword by candidate names, then TrySelectReferencePlaneByOrdinal, then
        /// the raw text as a PLANE id, then as a FACE id. The plane routes return the name
        /// SolidWorks actually selected, while the id routes return the trimmed input. If every
        /// route fails, an InvalidOperationException names the input.
        /// </summary>
        private static string SelectMirrorPlane(ModelDoc2 doc, string mirrorPlane, bool append)
        {
            string normalized = mirrorPlane.Trim();
            SolidWorksReferencePlane plane;
            if (TryParseReferencePlane(normalized, out plane))
            {
                string selectedName;
                if (TrySelectReferencePlaneByName(doc, GetReferencePlaneNameCandidates(plane), append, 2, out selectedName) ||
                    TrySelectReferencePlaneByOrdinal(doc, plane, append, 2, out selectedName))
                {
                    return selectedName;
                }
            }

            // Also reached when the text parses as a plane keyword but neither plane lookup
            // selected anything.
            if (TrySelectById(doc, normalized, "PLANE", append, 2) || TrySelectById(doc, normalized, "FACE", append, 2))
            {
                return normalized;
            }

            throw new InvalidOperationException("Mirror plane or planar face was not found or could not be selected: " + normalized);
        }

        /// <summary>
        /// Summarises the mirror selection kinds with body taking precedence. Any body gives
        /// "body", feature plus face gives "feature_face" and face alone gives "face". Everything
        /// else, including all flags false, gives "feature".
        /// </summary>
        private static string GetMirrorSelectionTypeLabel(bool hasBody, bool hasFeature, bool hasFace)
        {
            if (hasBody)
            {
                return "body";
            }

            if (hasFeature && hasFace)
            {
                return "feature_face";
            }

            if (hasFace)
            {
                return "face";
            }

            return "feature";
        }

        /// <summary>
        /// Builds the complete selection for a linear pattern. It clears the document selection,
        /// then selects each seed with mark 4, the first replacing and the rest appended. Direction
        /// 1 is appended with mark 1 and, if present, direction 2 with mark 2, so the marks keep
        /// the roles apart within one selection list. Returns the resolved names, whether bodies
        /// are patterned, and a kind label.
        /// </summary>
        private static SolidWorksLinearPatternSelection PrepareLinearPatternFeatureSelection(ModelDoc2 doc, SolidWorksLinearPatternFeatureParameters parameters)
        {
            doc.ClearSelection2(true);
            string[] selectionNames = new string[parameters.SelectionNames.Length];
            bool hasBodySelection = false;
            bool hasNonBodySelection = false;
            bool hasFeatureSelection = false;
            bool hasFaceSelection = false;
            for (int i = 0; i < parameters.SelectionNames.Length; i++)
            {
                string selectedName;
                SolidWorksPatternResolvedSelectionType resolvedType;
                // A seed that cannot be selected aborts the whole call, leaving the seeds before
                // it selected.
                if (!TrySelectPatternSeedEntity(doc, parameters.SelectionNames[i], parameters.SelectionType, i > 0, 4, out selectedName, out resolvedType))
                {
                    throw new InvalidOperationException("Unable to select linear pattern seed object: " + parameters.SelectionNames[i] + ". Try setting selectionType to feature, face, or body explicitly.");
                }

                // Stores the name SolidWorks reported, which may differ from the requested text.
                selectionNames[i] = selectedName;
                // Flags accumulate across seeds. For example, one seed resolving as Feature and
                // another as Face sets hasFeatureSelection and hasFaceSelection, which gives the
                // label feature_face and PatternsBodies false.
                hasBodySelection = hasBodySelection || resolvedType == SolidWorksPatternResolvedSelectionType.Body;
                hasFeatureSelection = hasFeatureSelection || resolvedType == SolidWorksPatternResolvedSelectionType.Feature;
                hasFaceSelection = hasFaceSelection || resolvedType == SolidWorksPatternResolvedSelectionType.Face;
                hasNonBodySelection = hasNonBodySelection || resolvedType != SolidWorksPatternResolvedSelectionType.Body;
            }

            // Checked only after every seed is selected, so a body seed mixed with a face seed
            // throws ArgumentException while all the seeds are still selected.
            if (hasBodySelection && hasNonBodySelection)
            {
                throw new ArgumentException("linear_pattern_feature cannot mix body selections with feature or face selections in one call.");
            }

            // Directions are always appended, so the seeds selected above are kept.
            string direction1Name = SelectLinearPatternDirectionReference(doc, parameters.Direction1.ReferenceName, true, 1, "direction1.referenceName");
            // A missing Direction2 is reported as an empty name, and nothing extra is selected.
            string direction2Name = parameters.Direction2 == null ? string.Empty : SelectLinearPatternDirectionReference(doc, parameters.Direction2.ReferenceName, true, 2, "direction2.referenceName");

            return new SolidWorksLinearPatternSelection
            {
                SelectionNames = selectionNames,
                Direction1Name = direction1Name,
                Direction2Name = direction2Name,
                PatternsBodies = hasBodySelection,
                SelectionTypeLabel = GetPatternSelectionTypeLabel(hasBodySelection, hasFeatureSelection, hasFaceSelection)
            };
        }

        /// <summary>
        /// Resolves one seed name in a fixed order: feature, then face, then body. Auto tries all
        /// three routes, while an explicit type tries only its own. resolvedType reports which
        /// route succeeded, and its Feature default carries no meaning when false is returned. A
        /// null document or blank name returns false before any selection is attempted.
        /// </summary>
        private static bool TrySelectPatternSeedEntity(ModelDoc2 doc, string selectionName, SolidWorksPatternSeedSelectionType selectionType, bool append, int mark, out string selectedName, out SolidWorksPatternResolvedSelectionType resolvedType)
        {
            selectedName = string.Empty;
            resolvedType = SolidWorksPatternResolvedSelectionType.Feature;
            if (doc == null || string.IsNullOrWhiteSpace(selectionName))
            {
                return false;
            }

            string normalized = selectionName.Trim();
            if (selectionType == SolidWorksPatternSeedSelectionType.Feature || selectionType == SolidWorksPatternSeedSelectionType.Auto)
            {
                if (TrySelectFeatureByName(doc, normalized, append, mark, out selectedName))
                {
                    resolvedType = SolidWorksPatternResolvedSelectionType.Feature;
                    return true;
                }
            }

            if (selectionType == SolidWorksPatternSeedSelectionType.Face || selectionType == SolidWorksPatternSeedSelectionType.Auto)
            {
                // Face lookup goes through TrySelectMirrorFaceByName, the same helper used below
                // for face directions and face feature entities.
                if (TrySelectMirrorFaceByName(doc, normalized, append, mark, out selectedName))
                {
                    resolvedType = SolidWorksPatternResolvedSelectionType.Face;
                    return true;
                }
            }

            if (selectionType == SolidWorksPatternSeedSelectionType.Body || selectionType == SolidWorksPatternSeedSelectionType.Auto)
            {
                if (TrySelectMirrorBodyByName(doc, normalized, append, mark, out selectedName))
                {
                    resolvedType = SolidWorksPatternResolvedSelectionType.Body;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Selects a direction reference using the caller's mark and append flag. It first tries
        /// the text as a recognised reference-plane keyword, then walks selectionTypes in order.
        /// For EDGE and FACE, the named-lookup helpers run before the generic id select for that
        /// same type, and every other type uses only the id select. The first success wins and
        /// returns either the resolved name or the trimmed input. If none succeeds, the exception
        /// names parameterName so the caller sees which direction failed.
        /// </summary>
        private static string SelectLinearPatternDirectionReference(ModelDoc2 doc, string referenceName, bool append, int mark, string parameterName)
        {
            string normalized = referenceName.Trim();
            SolidWorksReferencePlane plane;
            string selectedName;
            if (TryParseReferencePlane(normalized, out plane))
            {
                if (TrySelectReferencePlaneByName(doc, GetReferencePlaneNameCandidates(plane), append, mark, out selectedName) ||
                    TrySelectReferencePlaneByOrdinal(doc, plane, append, mark, out selectedName))
                {
                    return selectedName;
                }
            }

            // Order matters: an id that selects as an axis is taken as the axis before EDGE, PLANE
            // or FACE are ever tried.
            string[] selectionTypes = new string[] { "AXIS", "EDGE", "SKETCHSEGMENT", "EXTSKETCHSEGMENT", "DIMENSION", "PLANE", "FACE", "REFERENCECURVES", "CURVE" };
            for (int i = 0; i < selectionTypes.Length; i++)
            {
                if (string.Equals(selectionTypes[i], "EDGE", StringComparison.OrdinalIgnoreCase) && TrySelectEdgeByName(doc, normalized, append, mark, out selectedName))
                {
                    return selectedName;
                }

                if (string.Equals(selectionTypes[i], "FACE", StringComparison.OrdinalIgnoreCase) && TrySelectMirrorFaceByName(doc, normalized, append, mark, out selectedName))
                {
                    return selectedName;
                }

                if (TrySelectById(doc, normalized, selectionTypes[i], append, mark))
                {
                    return normalized;
                }
            }

            throw new InvalidOperationException("Linear pattern direction reference was not found or could not be selected for " + parameterName + ": " + normalized);
        }

        /// <summary>
        /// Uses the same precedence as GetMirrorSelectionTypeLabel, applied to pattern seeds.
        /// </summary>
        private static string GetPatternSelectionTypeLabel(bool hasBody, bool hasFeature, bool hasFace)
        {
            if (hasBody)
            {
                return "body";
            }

            if (hasFeature && hasFace)
            {
                return "feature_face";
            }

            if (hasFace)
            {
                return "face";
            }

            return "feature";
        }

        /// <summary>
        /// Clears the selection and selects every named entity with mark 1, the first replacing and
        /// the rest appended, then returns the resolved names in input order. The first name that
        /// fails throws with a hint to use auto, and entities selected before it stay selected. An
        /// empty array just clears the selection and returns an empty array.
        /// </summary>
        private static string[] SelectFeatureEntities(ModelDoc2 doc, string[] selectionNames, SolidWorksFeatureSelectionType selectionType, string operationLabel)
        {
            doc.ClearSelection2(true);
            string[] selectedNames = new string[selectionNames.Length];
            for (int i = 0; i < selectionNames.Length; i++)
            {
                bool append = i > 0;
                string selectedName;
                if (!TrySelectFeatureEntity(doc, selectionNames[i], selectionType, append, 1, out selectedName))
                {
                    throw new InvalidOperationException("Unable to select " + operationLabel + " entity: " + selectionNames[i] + ". Try selectionType=auto if the name is not an edge.");
                }

                selectedNames[i] = selectedName;
            }

            return selectedNames;
        }

        /// <summary>
        /// Tries each selection type from GetFeatureSelectionTypes in order, with up to three
        /// routes per type. These are a scanned edge lookup when the name parses as an edge
        /// selector, the named face lookup for FACE, and the generic id select. With Auto the order
        /// is EDGE, FACE, VERTEX, so an edge-selector name is scanned, then tried by id as EDGE,
        /// before any face route runs. The id route reports the trimmed input as the selected name.
        /// </summary>
        private static bool TrySelectFeatureEntity(ModelDoc2 doc, string selectionName, SolidWorksFeatureSelectionType selectionType, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            if (doc == null || string.IsNullOrWhiteSpace(selectionName))
            {
                return false;
            }

            string normalized = selectionName.Trim();
            string[] selectionTypes = GetFeatureSelectionTypes(selectionType);
            for (int i = 0; i < selectionTypes.Length; i++)
            {
                if (ShouldUseScannedEdgeFeatureSelection(normalized, selectionTypes[i]) && TrySelectEdgeByName(doc, normalized, append, mark, out selectedName))
                {
                    return true;
                }

                if (string.Equals(selectionTypes[i], "FACE", StringComparison.OrdinalIgnoreCase) && TrySelectMirrorFaceByName(doc, normalized, append, mark, out selectedName))
                {
                    return true;
                }

                if (TrySelectById(doc, normalized, selectionTypes[i], append, mark))
                {
                    selectedName = normalized;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reports whether any type the enum expands to would take the scanned edge route. Only
        /// EDGE can qualify, so Face and Vertex give false, while Edge and Auto reduce to the
        /// string check on the name. An unsupported enum value throws ArgumentException from
        /// GetFeatureSelectionTypes.
        /// </summary>
        internal static bool ShouldUseScannedEdgeFeatureSelection(string selectionName, SolidWorksFeatureSelectionType selectionType)
        {
            string[] selectionTypes = GetFeatureSelectionTypes(selectionType);
            for (int i = 0; i < selectionTypes.Length; i++)
            {
                if (ShouldUseScannedEdgeFeatureSelection(selectionName, selectionTypes[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether a name is an edge selector that needs scanning. A name that parses as a
        /// persistent selector is judged only by its Kind, compared case-sensitively to "edge", and
        /// never falls through to the other parsers. Otherwise, either the edge selector form or an
        /// indexed name parsed with the "Edge" label qualifies. The parsed body name and index are
        /// discarded here.
        /// </summary>
        private static bool ShouldUseScannedEdgeFeatureSelection(string selectionName, string selectionType)
        {
            if (!string.Equals(selectionType, "EDGE", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            SolidWorksPersistentSelector persistentSelector;
            if (SolidWorksPersistentSelector.TryParse(selectionName, out persistentSelector))
            {
                return string.Equals(persistentSelector.Kind, "edge", StringComparison.Ordinal);
            }

            string bodyName;
            int edgeIndex;
            return TryParseEdgeSelector(selectionName, out bodyName, out edgeIndex) ||
                TryParseIndexedSelectionName(selectionName, "Edge", out bodyName, out edgeIndex);
        }

        /// <summary>
        /// Maps the enum to the SolidWorks selection type strings that are tried in order. Auto
        /// expands to EDGE, FACE, VERTEX, so a name matching several kinds resolves as an edge
        /// first. A new array is returned on each call.
        /// </summary>
        private static string[] GetFeatureSelectionTypes(SolidWorksFeatureSelectionType selectionType)
        {
            switch (selectionType)
            {
                case SolidWorksFeatureSelectionType.Edge:
                    return new string[] { "EDGE" };
                case SolidWorksFeatureSelectionType.Face:
                    return new string[] { "FACE" };
                case SolidWorksFeatureSelectionType.Vertex:
                    return new string[] { "VERTEX" };
                case SolidWorksFeatureSelectionType.Auto:
                    return new string[] { "EDGE", "FACE", "VERTEX" };
                default:
                    throw new ArgumentException("Unsupported feature selection type.");
            }
        }

        /// <summary>
        /// Selects a sketch segment, trying SelectByMark first and Select2 only if that returns
        /// false. A null segment, or a COM or released-object error, gives false.
        /// </summary>
        private static bool TrySelectSketchSegment(SketchSegment segment, bool append, int mark)
        {
            if (segment == null)
            {
                return false;
            }

            try
            {
                return segment.SelectByMark(append, mark) || segment.Select2(append, mark);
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
        /// Returns the segment's name, or an empty string for a null segment or a failed read, so
        /// callers cannot tell those two cases apart.
        /// </summary>
        private static string GetSketchSegmentName(SketchSegment segment)
        {
            try
            {
                return segment == null ? string.Empty : segment.GetName();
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
        /// Returns the length from GetLength, or 0 for a null segment or a failed read, so a result
        /// of 0 does not separate a zero-length segment from an error.
        /// </summary>
        private static double GetSketchSegmentLength(SketchSegment segment)
        {
            try
            {
                return segment == null ? 0 : segment.GetLength();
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
        /// Builds the selection an extrude will consume and returns a description of it.
        /// CurrentSketch delegates to ExitAndSelectCurrentSketchForExtrude, and SketchName clears
        /// the selection and selects the named sketch with mark 0. CurrentSelection touches nothing
        /// and relies on whatever is already selected. An optional end reference is then selected
        /// and added to the description, so sketch "Sketch2" with end reference "Top Plane" gives
        /// "Sketch2 to Top Plane".
        /// </summary>
        private static string PrepareExtrudeSelection(ModelDoc2 doc, SolidWorksExtrudeFeatureParameters parameters)
        {
            string selected;
            switch (parameters.Target)
            {
                case SolidWorksExtrudeTarget.CurrentSketch:
                    selected = ExitAndSelectCurrentSketchForExtrude(doc);
                    break;
                case SolidWorksExtrudeTarget.SketchName:
                    doc.ClearSelection2(true);
                    // Passing append false after an explicit clear makes the sketch the only
                    // selection.
                    if (!TrySelectSketchFeatureByName(doc, parameters.SketchName.Trim(), false, 0, out selected))
                    {
                        throw new InvalidOperationException("Sketch was not found or could not be selected: " + parameters.SketchName.Trim());
                    }
                    break;
                case SolidWorksExtrudeTarget.CurrentSelection:
                    // Only a description is produced here, and the user's existing selection is
                    // used unchanged.
                    selected = "current SolidWorks selection";
                    break;
                default:
                    throw new ArgumentException("Unsupported extrude target.");
            }

            // A null or blank EndReferenceName skips this step and leaves the description as it
            // is.
            if (!string.IsNullOrWhiteSpace(parameters.EndReferenceName))
            {
                string endReferenceSelected;
                if (!TrySelectExtrudeEndReferenceByName(doc, parameters.EndReferenceName.Trim(), out endReferenceSelected))
                {
                    throw new InvalidOperationException("Extrude end reference was not found or could not be selected: " + parameters.EndReferenceName.Trim());
                }

                selected = selected + " to " + endReferenceSelected;
            }

            return selected;
        }

        /// <summary>
        /// Creates a closed involute gear profile sketch on a plane or planar face and leaves only
        /// that sketch selected for a following extrusion. The steps run in order: select the
        /// target (default "front"), toggle into sketch mode with InsertSketch(true), draw, and
        /// read the sketch's feature name while the sketch is still active. It then toggles out
        /// with a second InsertSketch(true), rebuilds, and clears and reselects the sketch by name
        /// with mark 0.
        /// </summary>
        private static string CreateInvoluteSpurGearSketch(
            ModelDoc2 doc,
            SolidWorksInvoluteSpurGearFeatureParameters parameters,
            InvoluteSpurGearGeometryResult geometry)
        {
            string targetName = string.IsNullOrWhiteSpace(parameters.TargetName)
                ? "front"
                : parameters.TargetName.Trim();
            // The target must be the only selection so that InsertSketch opens the sketch on it.
            doc.ClearSelection2(true);
            string selectedName;
            if (!TrySelectSketchTargetByName(doc, targetName, out selectedName))
            {
                throw new InvalidOperationException("Unable to select involute spur gear sketch target as a reference plane or planar face: " + targetName);
            }

            SketchManager sketchManager = doc.SketchManager;
            if (sketchManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            // InsertSketch(true) toggles sketch mode, and this call enters it. A null ActiveSketch
            // afterwards means no sketch was opened, so nothing is drawn.
            sketchManager.InsertSketch(true);
            Sketch activeSketch = sketchManager.ActiveSketch;
            if (activeSketch == null)
            {
                throw new InvalidOperationException("SolidWorks did not enter sketch edit mode for the involute spur gear.");
            }

            DrawInvoluteSpurGearProfile(sketchManager, parameters.Center, geometry);
            // The bore is optional, and its radius is half the bore diameter: a 12 mm bore gives a
            // 6 mm circle at the gear centre. Every length goes through MmToMeters because the
            // SolidWorks sketch API works in metres.
            if (parameters.HasBoreDiameter &&
                sketchManager.CreateCircleByRadius(
                    MmToMeters(parameters.Center.X),
                    MmToMeters(parameters.Center.Y),
                    MmToMeters(parameters.Center.Z),
                    MmToMeters(parameters.BoreDiameterMillimeters / 2.0)) == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the involute spur gear center bore sketch circle.");
            }

            string createdSketchName;
            // A failed name lookup is not fatal yet. The sketch is still closed and the model
            // rebuilt before the missing name throws, so the document is not left in sketch edit
            // mode.
            if (!TryGetSketchFeatureName(doc, activeSketch, out createdSketchName))
            {
                createdSketchName = string.Empty;
            }

            // This second toggle leaves sketch mode and commits the sketch.
            sketchManager.InsertSketch(true);
            if (!doc.ForceRebuild3(false))
            {
                throw new InvalidOperationException("Created involute spur gear sketch, but the active document rebuild failed.");
            }

            if (string.IsNullOrWhiteSpace(createdSketchName))
            {
                throw new InvalidOperationException("velbelix could not resolve the generated involute spur gear sketch name for extrusion.");
            }

            // Clearing first means the extrusion sees only the sketch, not the plane or face
            // chosen as the target.
            doc.ClearSelection2(true);
            string sketchSelectionName;
            if (!TrySelectSketchFeatureByName(doc, createdSketchName, false, 0, out sketchSelectionName))
            {
                throw new InvalidOperationException("Created the involute spur gear sketch, but velbelix could not reselect it for extrusion: " + createdSketchName);
            }

            // The result joins the sketch name and the target name, for example "Sketch3 on Front
            // Plane".
            return sketchSelectionName + " on " + selectedName;
        }

        /// <summary>
        /// Runs the same select, sketch, draw, exit, rebuild and reselect sequence as the involute
        /// builder. Here the profile and any bore come entirely from DrawSimplifiedSpurGearProfile,
        /// so no extra circle is drawn in this method.
        /// </summary>
        private static string CreateSimplifiedSpurGearSketch(
            ModelDoc2 doc,
            SolidWorksSimplifiedSpurGearFeatureParameters parameters)
        {
            string targetName = string.IsNullOrWhiteSpace(parameters.TargetName)
                ? "front"
                : parameters.TargetName.Trim();
            doc.ClearSelection2(true);
            string selectedName;
            if (!TrySelectSketchTargetByName(doc, targetName, out selectedName))
            {
                throw new InvalidOperationException("Unable to select simplified spur gear sketch target as a reference plane or planar face: " + targetName);
            }

            SketchManager sketchManager = doc.SketchManager;
            if (sketchManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            sketchManager.InsertSketch(true);
            Sketch activeSketch = sketchManager.ActiveSketch;
            if (activeSketch == null)
            {
                throw new InvalidOperationException("SolidWorks did not enter sketch edit mode for the simplified spur gear.");
            }

            DrawSimplifiedSpurGearProfile(sketchManager, parameters);

            string createdSketchName;
            if (!TryGetSketchFeatureName(doc, activeSketch, out createdSketchName))
            {
                createdSketchName = string.Empty;
            }

            sketchManager.InsertSketch(true);
            if (!doc.ForceRebuild3(false))
            {
                throw new InvalidOperationException("Created simplified spur gear sketch, but the active document rebuild failed.");
            }

            if (string.IsNullOrWhiteSpace(createdSketchName))
            {
                throw new InvalidOperationException("velbelix could not resolve the generated simplified spur gear sketch name for extrusion.");
            }

            doc.ClearSelection2(true);
            string sketchSelectionName;
            if (!TrySelectSketchFeatureByName(doc, createdSketchName, false, 0, out sketchSelectionName))
            {
                throw new InvalidOperationException("Created the simplified spur gear sketch, but velbelix could not reselect it for extrusion: " + createdSketchName);
            }

            return sketchSelectionName + " on " + selectedName;
        }

        /// <summary>
        /// Runs the same sequence for an annular wedge profile drawn by DrawAnnularWedgeProfile.
        /// Its error messages name the annular wedge, so a failure can be traced to this builder.
        /// </summary>
        private static string CreateAnnularWedgeSketch(
            ModelDoc2 doc,
            SolidWorksAnnularWedgeFeatureParameters parameters)
        {
            string targetName = string.IsNullOrWhiteSpace(parameters.TargetName)
                ? "front"
                : parameters.TargetName.Trim();
            doc.ClearSelection2(true);
            string selectedName;
            if (!TrySelectSketchTargetByName(doc, targetName, out selectedName))
            {
                throw new InvalidOperationException("Unable to select annular wedge sketch target as a reference plane or planar face: " + targetName);
            }

            SketchManager sketchManager = doc.SketchManager;
            if (sketchManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            sketchManager.InsertSketch(true);
            Sketch activeSketch = sketchManager.ActiveSketch;
            if (activeSketch == null)
            {
                throw new InvalidOperationException("SolidWorks did not enter sketch edit mode for the annular wedge.");
            }

            DrawAnnularWedgeProfile(sketchManager, parameters);

            string createdSketchName;
            if (!TryGetSketchFeatureName(doc, activeSketch, out createdSketchName))
            {
                createdSketchName = string.Empty;
            }

            sketchManager.InsertSketch(true);
            if (!doc.ForceRebuild3(false))
            {
                throw new InvalidOperationException("Created annular wedge sketch, but the active document rebuild failed.");
            }

            if (string.IsNullOrWhiteSpace(createdSketchName))
            {
                throw new InvalidOperationException("velbelix could not resolve the generated annular wedge sketch name for extrusion.");
            }

            doc.ClearSelection2(true);
            string sketchSelectionName;
            if (!TrySelectSketchFeatureByName(doc, createdSketchName, false, 0, out sketchSelectionName))
            {
                throw new InvalidOperationException("Created the annular wedge sketch, but velbelix could not reselect it for extrusion: " + createdSketchName);
            }

            return sketchSelectionName + " on " + selectedName;
        }

        /// <summary>
        /// Thin adapter that passes the cutout's vertices, corner radius and target to the shared
        /// rounded polygon builder, along with a description used in every error message.
        /// </summary>
        private static string CreateRoundedPolygonCutoutSketch(
            ModelDoc2 doc,
            SolidWorksRoundedPolygonCutoutFeatureParameters parameters)
        {
            return CreateRoundedPolygonSketch(doc, parameters.Vertices, parameters.CornerRadiusMillimeters, parameters.TargetName, "rounded polygon cutout");
        }

        /// <summary>
        /// Shared rounded polygon sketch builder. The description is spliced into each exception,
        /// so a caller gets messages naming its own shape, such as "Unable to select rounded
        /// polygon cutout sketch target...". A blank targetName defaults to "front", as in the gear
        /// builders.
        /// </summary>
        private static string CreateRoundedPolygonSketch(
            ModelDoc2 doc,
            System.Collections.Generic.IList<SolidWorksSketchPoint> vertices,
            double cornerRadiusMillimeters,
            string targetName,
            string description)
        {
            targetName = string.IsNullOrWhiteSpace(targetName)
                ? "front"
                : targetName.Trim();
            doc.ClearSelection2(true);
            string selectedName;
            if (!TrySelectSketchTargetByName(doc, targetName, out selectedName))
            {
                throw new InvalidOperationException("Unable to select " + description + " sketch target as a reference plane or planar face: " + targetName);
            }

            SketchManager sketchManager = doc.SketchManager;
            if (sketchManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            sketchManager.InsertSketch(true);
            Sketch activeSketch = sketchManager.ActiveSketch;
            if (activeSketch == null)
            {
                throw new InvalidOperationException("SolidWorks did not enter sketch edit mode for the " + description + ".");
            }

            // No vertex count or corner radius checks happen in this method; both values pass
            // straight to DrawRoundedPolygonProfile.
            DrawRoundedPolygonProfile(sketchManager, vertices, cornerRadiusMillimeters);

            string createdSketchName;
            if (!TryGetSketchFeatureName(doc, activeSketch, out createdSketchName))
            {
                createdSketchName = string.Empty;
            }

            sketchManager.InsertSketch(true);
            if (!doc.ForceRebuild3(false))
            {
                throw new InvalidOperationException("Created " + description + " sketch, but the active document rebuild failed.");
            }

            if (string.IsNullOrWhiteSpace(createdSketchName))
            {
                throw new InvalidOperationException("velbelix could not resolve the generated " + description + " sketch name for extrusion.");
            }

            doc.ClearSelection2(true);
            string sketchSelectionName;
            if (!TrySelectSketchFeatureByName(doc, createdSketchName, false, 0, out sketchSelectionName))
            {
                throw new InvalidOperationException("Created the " + description + " sketch, but velbelix could not reselect it for extrusion: " + createdSketchName);
            }

            return sketchSelectionName + " on " + selectedName;
        }

        /// <summary>
        /// Draws a simplified gear as a closed polyline tooth boundary between two radii, plus
        /// circles. Sketch settings are switched for bulk creation: AddToDB true so points go
        /// straight into the sketch without inference snapping, DisplayWhenAdded false to skip
        /// per-entity redraws, and AutoSolve false to defer solving. The previous values are
        /// restored in finally, even when a creation step throws.
        /// </summary>
        private static void DrawSimplifiedSpurGearProfile(SketchManager sketchManager, SolidWorksSimplifiedSpurGearFeatureParameters parameters)
        {
            bool oldAddToDb = sketchManager.AddToDB;
            bool oldDisplayWhenAdded = sketchManager.DisplayWhenAdded;
            bool oldAutoSolve = sketchManager.AutoSolve;

            sketchManager.AddToDB = true;
            sketchManager.DisplayWhenAdded = false;
            sketchManager.AutoSolve = false;

            try
            {
                // An internal ring is an outside circle enclosing an inward-toothed boundary. For
                // example, a RingOutsideDiameterMillimeters of 120 gives a 60 mm radius circle
                // around the tooth boundary.
                if (parameters.Kind == SolidWorksSimplifiedSpurGearKind.InternalRing)
                {
                    if (sketchManager.CreateCircleByRadius(
                            MmToMeters(parameters.Center.X),
                            MmToMeters(parameters.Center.Y),
                            MmToMeters(parameters.Center.Z),
                            MmToMeters(parameters.RingOutsideDiameterMillimeters / 2.0)) == null)
                    {
                        throw new InvalidOperationException("SolidWorks failed to create the simplified ring gear outside circle.");
                    }

                    // Teeth run between half the internal root diameter and half the internal tip
                    // diameter, because both arguments are radii: a 100 mm root diameter passes
                    // 50.
                    DrawClosedPolyline(
                        sketchManager,
                        BuildSimplifiedGearBoundaryPoints(
                            parameters.Center,
                            parameters.Teeth,
                            parameters.RingInternalRootDiameterMillimeters / 2.0,
                            parameters.RingInternalTipDiameterMillimeters / 2.0,
                            parameters.RotationDegrees),
                        "simplified internal ring gear tooth boundary");
                }
                else
                {
                    // External teeth run between the root radius and the outside radius, each half
                    // of its diameter.
                    DrawClosedPolyline(
                        sketchManager,
                        BuildSimplifiedGearBoundaryPoints(
                            parameters.Center,
                            parameters.Teeth,
                            parameters.ExternalRootDiameterMillimeters / 2.0,
                            parameters.ExternalOutsideDiameterMillimeters / 2.0,
                            parameters.RotationDegrees),
                        "simplified external spur gear tooth boundary");

                    // Only external gears get a bore circle in this method, because the ring
                    // branch never reads HasBoreDiameter.
                    if (parameters.HasBoreDiameter &&
                        sketchManager.CreateCircleByRadius(
                            MmToMeters(parameters.Center.X),
                            MmToMeters(parameters.Center.Y),
                            MmToMeters(parameters.Center.Z),
                            MmToMeters(parameters.BoreDiameterMillimeters / 2.0)) == null)
                    {
                        throw new InvalidOperationException("SolidWorks failed to create the simplified spur gear center bore sketch circle.");
                    }
                }
            }
            finally
            {
                // Restoring here keeps the caller's sketch manager settings unchanged, whether
                // drawing succeeded or threw.
                sketchManager.AutoSolve = oldAutoSolve;
                sketchManager.DisplayWhenAdded = oldDisplayWhenAdded;
                sketchManager.AddToDB = oldAddToDb;
            }
        }
    }
}
