/*
 * Helpers behind the controller's SolidWorks session handling and sketch targeting. Session code
 * scans the running object table for SolidWorks registrations, ranks them (instances with an open
 * document first, then higher process id) and wraps each in a SolidWorksConnectionInfo snapshot.
 * GetApp and the active-document accessors go through EnsureSessionInternal and then read the
 * shared solidWorks field. Selection helpers wrap SelectByID2 so a COM failure becomes false, and
 * the throwing variants turn that false into InvalidOperationException. Because these helpers
 * replace or extend the document's current selection, callers must select targets just before the
 * operation that consumes them. The remaining static methods convert sketch input into API form
 * and map enums to the strings reported back as parameters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal sealed partial class SolidWorksController : ISolidWorksController
    {
        /// <summary>
        /// Flattens the points into one x,y,z triple per point, each coordinate passed through
        /// MmToMeters. When closed is set, one more triple repeating the first point is appended.
        /// For example, three points and closed produce 12 doubles, with the last three equal to
        /// the first three. Closed therefore needs at least one point, because points[0] is read
        /// again.
        /// </summary>
        private static double[] BuildSplinePointData(IList<SolidWorksSketchPoint> points, bool closed)
        {
            // Size is counted before filling, so the writes below must match it exactly: three per
            // point plus three for the closing copy.
            double[] data = new double[(points.Count + (closed ? 1 : 0)) * 3];
            int index = 0;
            for (int i = 0; i < points.Count; i++)
            {
                data[index++] = MmToMeters(points[i].X);
                data[index++] = MmToMeters(points[i].Y);
                data[index++] = MmToMeters(points[i].Z);
            }

            if (closed)
            {
                data[index++] = MmToMeters(points[0].X);
                data[index++] = MmToMeters(points[0].Y);
                // This is the last slot in the array, so index is not advanced.
                data[index] = MmToMeters(points[0].Z);
            }

            return data;
        }

        /// <summary>
        /// Marks a single segment, or every segment found in a possibly nested collection, as
        /// construction geometry. When construction is false or the input is null, nothing is done.
        /// </summary>
        private static void SetConstructionGeometry(object segmentOrSegments, bool construction)
        {
            if (!construction || segmentOrSegments == null)
            {
                return;
            }

            // A single segment is handled first, so a segment type that is also enumerable is
            // never walked as a collection.
            if (segmentOrSegments is SketchSegment)
            {
                ((ISketchSegment)segmentOrSegments).ConstructionGeometry = true;
                return;
            }

            // Values that are neither segments nor collections, such as a boolean result, are
            // ignored and do not cause an error.
            if (!(segmentOrSegments is System.Collections.IEnumerable))
            {
                return;
            }

            // A string is enumerable, but walking its characters would only recurse into
            // non-segment items, so it is stopped here.
            if (segmentOrSegments is string)
            {
                return;
            }

            // Each item goes through the same checks, so an array of segments is flattened and any
            // nested arrays are visited recursively.
            foreach (object item in (System.Collections.IEnumerable)segmentOrSegments)
            {
                SetConstructionGeometry(item, true);
            }
        }

        /// <summary>
        /// Reads the text format from the newly inserted sketch text, changes only the properties
        /// whose Has flag is set or whose font name is non-blank, and writes the format back.
        /// Properties that were not requested keep whatever value SolidWorks gave them.
        /// </summary>
        private static void ApplySketchTextFormat(SketchText sketchText, SolidWorksSketchTextParameters parameters)
        {
            if (!parameters.HasCustomTextFormat)
            {
                return;
            }

            // A null format means the text exists but cannot be styled, and the failure is
            // reported rather than left silent.
            TextFormat format = ((ISketchText)sketchText).IGetTextFormat();
            if (format == null)
            {
                throw new InvalidOperationException("SolidWorks inserted sketch text, but its text format could not be read.");
            }

            if (parameters.HasHeight)
            {
                ((ITextFormat)format).CharHeight = MmToMeters(parameters.HeightMillimeters);
            }
            // A blank or whitespace-only font name keeps the current typeface. Otherwise the name
            // is trimmed before it is applied.
            if (!string.IsNullOrWhiteSpace(parameters.FontName))
            {
                ((ITextFormat)format).TypeFaceName = parameters.FontName.Trim();
            }
            if (parameters.HasBold)
            {
                ((ITextFormat)format).Bold = parameters.Bold;
            }
            if (parameters.HasItalic)
            {
                ((ITextFormat)format).Italic = parameters.Italic;
            }
            if (parameters.HasUnderline)
            {
                ((ITextFormat)format).Underline = parameters.Underline;
            }
            // Rotation is given in degrees but written to Escapement after DegreesToRadians, so 90
            // is written as about 1.5708.
            if (parameters.HasRotation)
            {
                ((ITextFormat)format).Escapement = DegreesToRadians(parameters.RotationDegrees);
            }

            // Edits to the format object have no effect until it is written back. Passing false
            // asks SolidWorks to use this format rather than the document default.
            if (!((ISketchText)sketchText).ISetTextFormat(false, format))
            {
                throw new InvalidOperationException("SolidWorks inserted sketch text, but failed to apply the requested text format.");
            }
        }

        /// <summary>
        /// Selects each named segment in order. The first one follows appendToExisting and each
        /// later one always appends. For example, with appendToExisting false and names Line1 and
        /// Line2, Line1 replaces the selection and Line2 is added to it. An empty array selects
        /// nothing and does not throw.
        /// </summary>
        private static void SelectSketchSegmentNames(ModelDoc2 doc, string[] entityNames, int mark, bool appendToExisting)
        {
            for (int i = 0; i < entityNames.Length; i++)
            {
                bool append = appendToExisting || i > 0;
                // On the first name that fails it throws, and the segments already selected stay
                // selected.
                if (!TrySelectById(doc, entityNames[i], "SKETCHSEGMENT", append, mark))
                {
                    throw new InvalidOperationException("Unable to select sketch segment: " + entityNames[i]);
                }
            }
        }

        private static void SelectSketchEntityByName(ModelDoc2 doc, string entityName, bool append, int mark)
        {
            if (!TrySelectSketchEntityByName(doc, entityName, append, mark))
            {
                throw new InvalidOperationException("Unable to select sketch entity: " + entityName);
            }
        }

        /// <summary>
        /// Tries the name as a sketch segment first and as a sketch point only if that fails. A
        /// name that matches a segment never reaches the point lookup.
        /// </summary>
        private static bool TrySelectSketchEntityByName(ModelDoc2 doc, string entityName, bool append, int mark)
        {
            return TrySelectById(doc, entityName, "SKETCHSEGMENT", append, mark) ||
                   TrySelectById(doc, entityName, "SKETCHPOINT", append, mark);
        }

        private static void SelectSketchTextPathByName(ModelDoc2 doc, string entityName, SolidWorksSketchTextPathEntityType entityType)
        {
            if (!TrySelectSketchTextPathByName(doc, entityName, entityType))
            {
                throw new InvalidOperationException("Unable to select sketch text path entity: " + entityName);
            }
        }

        /// <summary>
        /// Always replaces the current selection and uses mark 1. An enum value that is not handled
        /// returns false, so the throwing wrapper reports it as an unselectable entity.
        /// </summary>
        private static bool TrySelectSketchTextPathByName(ModelDoc2 doc, string entityName, SolidWorksSketchTextPathEntityType entityType)
        {
            switch (entityType)
            {
                case SolidWorksSketchTextPathEntityType.Auto:
                    // Auto tries the selection types in a fixed order (sketch segment, external
                    // sketch segment, edge, reference curves, curve) and stops at the first that
                    // succeeds.
                    return TrySelectById(doc, entityName, "SKETCHSEGMENT", false, 1) ||
                           TrySelectById(doc, entityName, "EXTSKETCHSEGMENT", false, 1) ||
                           TrySelectById(doc, entityName, "EDGE", false, 1) ||
                           TrySelectById(doc, entityName, "REFERENCECURVES", false, 1) ||
                           TrySelectById(doc, entityName, "CURVE", false, 1);
                case SolidWorksSketchTextPathEntityType.SketchSegment:
                    return TrySelectById(doc, entityName, "SKETCHSEGMENT", false, 1);
                case SolidWorksSketchTextPathEntityType.ExternalSketchSegment:
                    return TrySelectById(doc, entityName, "EXTSKETCHSEGMENT", false, 1);
                case SolidWorksSketchTextPathEntityType.Edge:
                    return TrySelectById(doc, entityName, "EDGE", false, 1);
                case SolidWorksSketchTextPathEntityType.Curve:
                    // Curve covers both reference-curve and plain-curve selection types, in that
                    // order.
                    return TrySelectById(doc, entityName, "REFERENCECURVES", false, 1) ||
                           TrySelectById(doc, entityName, "CURVE", false, 1);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps each supported constraint to its SolidWorks constraint identifier string. Equal
        /// maps to the same-length identifier and Midpoint to the at-middle identifier. Any other
        /// value throws ArgumentException instead of producing a guessed identifier.
        /// </summary>
        private static string GetSketchConstraintId(SolidWorksSketchConstraintType type)
        {
            switch (type)
            {
                case SolidWorksSketchConstraintType.Coincident: return "sgCOINCIDENT";
                case SolidWorksSketchConstraintType.Parallel: return "sgPARALLEL";
                case SolidWorksSketchConstraintType.Perpendicular: return "sgPERPENDICULAR";
                case SolidWorksSketchConstraintType.Tangent: return "sgTANGENT";
                case SolidWorksSketchConstraintType.Concentric: return "sgCONCENTRIC";
                case SolidWorksSketchConstraintType.Horizontal: return "sgHORIZONTAL2D";
                case SolidWorksSketchConstraintType.Vertical: return "sgVERTICAL2D";
                case SolidWorksSketchConstraintType.Equal: return "sgSAMELENGTH";
                case SolidWorksSketchConstraintType.Symmetric: return "sgSYMMETRIC";
                case SolidWorksSketchConstraintType.Colinear: return "sgCOLINEAR";
                case SolidWorksSketchConstraintType.Midpoint: return "sgATMIDDLE";
                case SolidWorksSketchConstraintType.Fix: return "sgFIXED";
                default: throw new ArgumentException("Unsupported sketch constraint type.");
            }
        }

        /// <summary>
        /// Values other than the two named directions are reported as "unknown" rather than
        /// throwing.
        /// </summary>
        private static string ToParameterValue(SolidWorksSketchArcDirection direction)
        {
            return direction == SolidWorksSketchArcDirection.Counterclockwise
                ? "counterclockwise"
                : direction == SolidWorksSketchArcDirection.Clockwise ? "clockwise" : "unknown";
        }

        private static string ToParameterValue(SolidWorksSketchConstraintType type)
        {
            // The reported text is the enum member name in lower case, so renaming a member
            // changes the output. For example, Coincident becomes "coincident". Unlike the
            // explicit switches below, no underscores are inserted.
            return type.ToString().ToLowerInvariant();
        }

        private static string ToParameterValue(SolidWorksSketchDimensionType type)
        {
            return type.ToString().ToLowerInvariant();
        }

        private static string ToParameterValue(SolidWorksSketchTextAlignment alignment)
        {
            // An explicit switch keeps the reported strings in snake_case and independent of enum
            // member names. Any value not listed reports "unknown".
            switch (alignment)
            {
                case SolidWorksSketchTextAlignment.Left: return "left";
                case SolidWorksSketchTextAlignment.Center: return "center";
                case SolidWorksSketchTextAlignment.Right: return "right";
                case SolidWorksSketchTextAlignment.FullyJustified: return "fully_justified";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Gives the numeric alignment for the API. An unlisted value falls back to the same number
        /// as Left instead of failing.
        /// </summary>
        private static int TextAlignmentValue(SolidWorksSketchTextAlignment alignment)
        {
            switch (alignment)
            {
                case SolidWorksSketchTextAlignment.Left: return 0;
                case SolidWorksSketchTextAlignment.Center: return 1;
                case SolidWorksSketchTextAlignment.Right: return 2;
                case SolidWorksSketchTextAlignment.FullyJustified: return 3;
                default: return 0;
            }
        }

        private static string ToParameterValue(SolidWorksSketchOffsetSide side)
        {
            return side.ToString().ToLowerInvariant();
        }

        private static string ToParameterValue(SolidWorksSketchOffsetCorner corner)
        {
            return corner.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Extrude, revolve and sweep operations each report only "boss" or "cut", and anything
        /// else is reported as "unknown".
        /// </summary>
        private static string ToParameterValue(SolidWorksExtrudeOperation operation)
        {
            return operation == SolidWorksExtrudeOperation.Boss
                ? "boss" : operation == SolidWorksExtrudeOperation.Cut ? "cut" : "unknown";
        }

        private static string ToParameterValue(SolidWorksExtrudeEndCondition endCondition)
        {
            switch (endCondition)
            {
                case SolidWorksExtrudeEndCondition.Blind: return "blind";
                case SolidWorksExtrudeEndCondition.MidPlane: return "mid_plane";
                case SolidWorksExtrudeEndCondition.ThroughAll: return "through_all";
                case SolidWorksExtrudeEndCondition.UpToSurface: return "up_to_surface";
                case SolidWorksExtrudeEndCondition.UpToNext: return "up_to_next";
                default: return "unknown";
            }
        }

        private static string ToParameterValue(SolidWorksRevolveOperation operation)
        {
            return operation == SolidWorksRevolveOperation.Boss
                ? "boss" : operation == SolidWorksRevolveOperation.Cut ? "cut" : "unknown";
        }

        private static string ToParameterValue(SolidWorksRevolveDirection direction)
        {
            switch (direction)
            {
                case SolidWorksRevolveDirection.OneDirection: return "one_direction";
                case SolidWorksRevolveDirection.MidPlane: return "mid_plane";
                case SolidWorksRevolveDirection.TwoDirection: return "two_direction";
                default: return "unknown";
            }
        }

        private static string ToParameterValue(SolidWorksSweepProfileOperation operation)
        {
            return operation == SolidWorksSweepProfileOperation.Boss
                ? "boss" : operation == SolidWorksSweepProfileOperation.Cut ? "cut" : "unknown";
        }

        private static string ToParameterValue(SolidWorksMirrorFeatureScope scope)
        {
            switch (scope)
            {
                case SolidWorksMirrorFeatureScope.AllBodies: return "all_bodies";
                case SolidWorksMirrorFeatureScope.SelectedBodiesAuto: return "selected_bodies_auto";
                case SolidWorksMirrorFeatureScope.SelectedBodies: return "selected_bodies";
                default: return "unknown";
            }
        }

        private static string ToParameterValue(SolidWorksPatternFeatureScope scope)
        {
            switch (scope)
            {
                case SolidWorksPatternFeatureScope.AllBodies: return "all_bodies";
                case SolidWorksPatternFeatureScope.SelectedBodiesAuto: return "selected_bodies_auto";
                case SolidWorksPatternFeatureScope.SelectedBodies: return "selected_bodies";
                default: return "unknown";
            }
        }

        private static string ToParameterValue(SolidWorksHoleWizardType type)
        {
            switch (type)
            {
                case SolidWorksHoleWizardType.Simple: return "simple";
                case SolidWorksHoleWizardType.Clearance: return "clearance";
                case SolidWorksHoleWizardType.Counterbore: return "counterbore";
                case SolidWorksHoleWizardType.Countersink: return "countersink";
                case SolidWorksHoleWizardType.Tap: return "tap";
                case SolidWorksHoleWizardType.PipeTap: return "pipe_tap";
                case SolidWorksHoleWizardType.StraightSlot: return "straight_slot";
                case SolidWorksHoleWizardType.CounterboreSlot: return "counterbore_slot";
                case SolidWorksHoleWizardType.CountersinkSlot: return "countersink_slot";
                default: return "unknown";
            }
        }

        private static string ToParameterValue(SolidWorksHoleWizardEndCondition endCondition)
        {
            switch (endCondition)
            {
                case SolidWorksHoleWizardEndCondition.ThroughAll: return "through_all";
                case SolidWorksHoleWizardEndCondition.Blind: return "blind";
                case SolidWorksHoleWizardEndCondition.UpToNext: return "up_to_next";
                case SolidWorksHoleWizardEndCondition.UpToSelection: return "up_to_selection";
                case SolidWorksHoleWizardEndCondition.OffsetFromSurface: return "offset_from_surface";
                default: return "unknown";
            }
        }

        private static string ToParameterValue(SolidWorksChamferMode mode)
        {
            switch (mode)
            {
                case SolidWorksChamferMode.EqualDistance: return "equal_distance";
                case SolidWorksChamferMode.DistanceAngle: return "distance_angle";
                case SolidWorksChamferMode.DistanceDistance: return "distance_distance";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Makes text fit on one line for messages. "\r\n" is replaced before the single characters
        /// so that one line break becomes one space, not two. Text longer than 80 characters keeps
        /// its first 77 and gains "...", so a 100-character string becomes exactly 80. Null becomes
        /// an empty string.
        /// </summary>
        private static string DisplayTextSnippet(string value)
        {
            string normalized = (value ?? string.Empty).Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            return normalized.Length <= 80 ? normalized : normalized.Substring(0, 77) + "...";
        }

        /// <summary>
        /// allowLaunch is passed for both arguments of EnsureSessionInternal. After the call, the
        /// shared solidWorks field is read, and if it is still null the caller gets an exception
        /// rather than a null application.
        /// </summary>
        private SldWorks GetApp(bool allowLaunch)
        {
            EnsureSessionInternal(allowLaunch, allowLaunch);
            if (solidWorks == null)
            {
                throw new InvalidOperationException("Unable to ensure a SolidWorks session.");
            }
            return solidWorks;
        }

        /// <summary>
        /// Making the window visible can fail if the process has gone or the COM proxy is stale.
        /// Those cases report false instead of throwing.
        /// </summary>
        private static bool TryShowSolidWorks(SldWorks app)
        {
            try
            {
                app.Visible = true;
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
        /// Builds a snapshot of the attached instance: build numbers, process data, revision,
        /// executable path and the active document title. connection is assigned only after the
        /// whole initializer succeeds, so on a caught failure it stays null. Exception types other
        /// than the three caught here propagate to the caller.
        /// </summary>
        private static bool TryCreateConnectionInfo(
            SldWorks app,
            SolidWorksConnectionSource source,
            bool clearedStaleCachedInstance,
            out SolidWorksConnectionInfo connection)
        {
            connection = null;
            if (app == null)
            {
                return false;
            }

            try
            {
                string baseVersion = string.Empty;
                string currentVersion = string.Empty;
                string hotFixes = string.Empty;
                // GetBuildNumbers2 returns its three build strings through out parameters. The
                // locals are initialized first so they are definitely assigned.
                app.GetBuildNumbers2(out baseVersion, out currentVersion, out hotFixes);
                connection = new SolidWorksConnectionInfo
                {
                    Source = source,
                    ClearedStaleCachedInstance = clearedStaleCachedInstance,
                    ProcessId = app.GetProcessID(),
                    RunningProcessCount = GetRunningSolidWorksProcessCount(),
                    RunningProcessIds = GetRunningSolidWorksProcessIds(),
                    RevisionNumber = app.RevisionNumber(),
                    BaseVersion = baseVersion,
                    CurrentVersion = currentVersion,
                    HotFixes = hotFixes,
                    LatestSupportedFileVersion = app.GetLatestSupportedFileVersion(),
                    StartupCompleted = app.StartupProcessCompleted,
                    ExecutablePath = app.GetExecutablePath(),
                    ActiveDocumentTitle = GetActiveDocumentTitle(app)
                };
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
        /// The ranked candidate from the running object table is tried first. The ProgID lookup
        /// only runs when no SolidWorks registration could be bound from that table.
        /// </summary>
        private static SldWorks TryAttachToRunningSolidWorks()
        {
            SldWorks rotApp = TryAttachToPreferredRotSolidWorks();
            if (rotApp != null)
            {
                return rotApp;
            }

            try
            {
                return Marshal.GetActiveObject("SldWorks.Application") as SldWorks;
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            catch (NotImplementedException)
            {
                // Mono has no active-object table, so there is no running instance to attach to.
                return null;
            }
        }

        /// <summary>
        /// Returns true only when a ranked running instance exists, its snapshot can be built, it
        /// should replace currentConnection, and, if showApplication is set, it could be made
        /// visible. preferredApp can still be set when false is returned, so callers must go by the
        /// return value and not by a non-null out value.
        /// </summary>
        private static bool TryGetPreferredRunningSolidWorks(
            SolidWorksConnectionInfo currentConnection,
            bool clearedStaleCachedInstance,
            bool showApplication,
            out SldWorks preferredApp,
            out SolidWorksConnectionInfo preferredConnection)
        {
            preferredApp = TryAttachToPreferredRotSolidWorks();
            preferredConnection = null;
            if (preferredApp == null)
            {
                return false;
            }

            if (!TryCreateConnectionInfo(
                    preferredApp,
                    SolidWorksConnectionSource.AttachedToRunningInstance,
                    clearedStaleCachedInstance,
                    out preferredConnection))
            {
                return false;
            }

            if (!ShouldPreferConnection(preferredConnection, currentConnection))
            {
                return false;
            }

            return !showApplication || TryShowSolidWorks(preferredApp);
        }

        /// <summary>
        /// Decides whether the candidate should replace the current connection. A null candidate
        /// never wins, and any candidate beats a null current. The same process is never preferred
        /// over itself. Otherwise the candidate wins only when the current instance has no active
        /// document and the candidate has one.
        /// </summary>
        private static bool ShouldPreferConnection(
            SolidWorksConnectionInfo candidate,
            SolidWorksConnectionInfo current)
        {
            if (candidate == null || current == null)
            {
                return candidate != null;
            }

            if (candidate.ProcessId == current.ProcessId)
            {
                return false;
            }

            return string.IsNullOrWhiteSpace(current.ActiveDocumentTitle) &&
                   !string.IsNullOrWhiteSpace(candidate.ActiveDocumentTitle);
        }

        /// <summary>
        /// Sorts the candidates with CompareSolidWorksRotCandidates and returns the first, so the
        /// best-ranked instance is chosen. An empty scan gives null.
        /// </summary>
        private static SldWorks TryAttachToPreferredRotSolidWorks()
        {
            List<SolidWorksRotCandidate> candidates = GetSolidWorksRotCandidates();
            if (candidates.Count == 0)
            {
                return null;
            }

            candidates.Sort(CompareSolidWorksRotCandidates);
            return candidates[0].App;
        }

        /// <summary>
        /// Sort order for candidates. Instances with a non-blank active document title come first,
        /// then higher process ids. For example, pid 100 with a document, pid 200 without one and
        /// pid 300 with one sort as 300, 100, 200.
        /// </summary>
        private static int CompareSolidWorksRotCandidates(
            SolidWorksRotCandidate left,
            SolidWorksRotCandidate right)
        {
            bool leftHasDocument = !string.IsNullOrWhiteSpace(left.ActiveDocumentTitle);
            bool rightHasDocument = !string.IsNullOrWhiteSpace(right.ActiveDocumentTitle);
            if (leftHasDocument != rightHasDocument)
            {
                return leftHasDocument ? -1 : 1;
            }

            // The operands are swapped so the comparison is descending, and the newest-numbered
            // process sorts first.
            return right.ProcessId.CompareTo(left.ProcessId);
        }

        /// <summary>
        /// Walks every running-object-table entry and collects the SolidWorks application
        /// registrations that can be bound and described. Any failure during the walk returns the
        /// candidates gathered so far, which may be a partial list.
        /// </summary>
        private static List<SolidWorksRotCandidate> GetSolidWorksRotCandidates()
        {
            List<SolidWorksRotCandidate> candidates = new List<SolidWorksRotCandidate>();
            try
            {
                System.Runtime.InteropServices.ComTypes.IRunningObjectTable rot;
                // Zero is the success HRESULT. Any other result, or a null table, means no
                // candidates.
                if (GetRunningObjectTable(0, out rot) != 0 || rot == null)
                {
                    return candidates;
                }

                System.Runtime.InteropServices.ComTypes.IEnumMoniker enumerator;
                rot.EnumRunning(out enumerator);
                if (enumerator == null)
                {
                    return candidates;
                }

                System.Runtime.InteropServices.ComTypes.IBindCtx bindContext;
                // A bind context is needed to read the display names of monikers.
                if (CreateBindCtx(0, out bindContext) != 0 || bindContext == null)
                {
                    return candidates;
                }

                enumerator.Reset();
                System.Runtime.InteropServices.ComTypes.IMoniker[] monikers = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
                // One moniker is fetched per call. A result other than zero, including the
                // end-of-list result, ends the loop.
                while (enumerator.Next(1, monikers, IntPtr.Zero) == 0)
                {
                    AddSolidWorksRotCandidate(rot, bindContext, monikers[0], candidates);
                }
            }
            catch
            {
                return candidates;
            }

            return candidates;
        }

        /// <summary>
        /// Adds one candidate if the moniker names a SolidWorks application and its connection info
        /// can be read. All exceptions are swallowed, so one stale or unreachable entry does not
        /// stop the scan of the rest.
        /// </summary>
        private static void AddSolidWorksRotCandidate(
            System.Runtime.InteropServices.ComTypes.IRunningObjectTable rot,
            System.Runtime.InteropServices.ComTypes.IBindCtx bindContext,
            System.Runtime.InteropServices.ComTypes.IMoniker moniker,
            IList<SolidWorksRotCandidate> candidates)
        {
            if (moniker == null)
            {
                return;
            }

            try
            {
                string displayName;
                moniker.GetDisplayName(bindContext, null, out displayName);
                // The name is checked before GetObject, so objects that are not SolidWorks are
                // never bound.
                if (!IsSolidWorksApplicationRotName(displayName))
                {
                    return;
                }

                object rotObject;
                rot.GetObject(moniker, out rotObject);
                SldWorks app = rotObject as SldWorks;
                SolidWorksConnectionInfo connection;
                // false is passed for the stale-instance flag because this snapshot is used only
                // to rank candidates. Only the process id and document title are kept.
                if (app == null || !TryCreateConnectionInfo(
                        app,
                        SolidWorksConnectionSource.AttachedToRunningInstance,
                        false,
                        out connection))
                {
                    return;
                }

                candidates.Add(new SolidWorksRotCandidate
                {
                    App = app,
                    ProcessId = connection.ProcessId,
                    ActiveDocumentTitle = connection.ActiveDocumentTitle
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The comparison ignores case and needs the prefix at the start of the name. Null or blank
        /// names are rejected.
        /// </summary>
        private static bool IsSolidWorksApplicationRotName(string displayName)
        {
            return !string.IsNullOrWhiteSpace(displayName) &&
                   displayName.StartsWith("SolidWorks_PID_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the running SLDWORKS process ids as a comma-separated list. Ids are sorted as
        /// strings, so "1000" comes before "200". Each Process object is disposed even if reading
        /// its Id fails. Any failure in the whole lookup gives an empty string.
        /// </summary>
        private static string GetRunningSolidWorksProcessIds()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("SLDWORKS");
                List<string> ids = new List<string>();
                for (int i = 0; i < processes.Length; i++)
                {
                    try
                    {
                        ids.Add(processes[i].Id.ToString());
                    }
                    finally
                    {
                        processes[i].Dispose();
                    }
                }

                ids.Sort(StringComparer.Ordinal);
                return string.Join(", ", ids.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns how many SLDWORKS processes exist, disposing every Process object before
        /// returning. A failed lookup also gives 0, so it cannot be told apart from no running
        /// process.
        /// </summary>
        private static int GetRunningSolidWorksProcessCount()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("SLDWORKS");
                try
                {
                    return processes.Length;
                }
                finally
                {
                    for (int i = 0; i < processes.Length; i++)
                    {
                        processes[i].Dispose();
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Throwing form of GetActiveDocumentOrNull, for operations that cannot go on without an
        /// open document.
        /// </summary>
        private ModelDoc2 GetActiveDocument(bool allowLaunch)
        {
            ModelDoc2 doc = GetActiveDocumentOrNull(allowLaunch);
            if (doc == null)
            {
                throw new InvalidOperationException("There is no active SolidWorks document.");
            }
            return doc;
        }

        private ModelDoc2 GetActiveDocumentOrNull(bool allowLaunch)
        {
            SldWorks app = GetApp(allowLaunch);
            // The cast gives null both when nothing is open and when the active document is not a
            // ModelDoc2.
            return app.ActiveDoc as ModelDoc2;
        }

        /// <summary>
        /// Null is returned both for a missing application and for no active document. The ranking
        /// code treats null the same as a blank title.
        /// </summary>
        private static string GetActiveDocumentTitle(SldWorks app)
        {
            if (app == null)
            {
                return null;
            }

            ModelDoc2 doc = app.ActiveDoc as ModelDoc2;
            return doc == null ? null : doc.GetTitle();
        }

        private static bool TrySelectReferencePlaneByName(
            ModelDoc2 doc,
            string[] names,
            out string selectedName)
        {
            return TrySelectReferencePlaneByName(doc, names, false, 0, out selectedName);
        }

        /// <summary>
        /// Tries each name in array order as a PLANE and stops at the first success, reporting that
        /// name. selectedName stays empty when nothing matches, and also when the document, its
        /// extension or the array is null.
        /// </summary>
        private static bool TrySelectReferencePlaneByName(
            ModelDoc2 doc,
            string[] names,
            bool append,
            int mark,
            out string selectedName)
        {
            selectedName = string.Empty;
            if (doc == null || doc.Extension == null || names == null)
            {
                return false;
            }

            for (int i = 0; i < names.Length; i++)
            {
                if (TrySelectById(doc, names[i], "PLANE", append, mark))
                {
                    selectedName = names[i];
                    return true;
                }
            }

            return false;
        }

        private static bool TrySelectById(ModelDoc2 doc, string name)
        {
            return TrySelectById(doc, name, "PLANE");
        }

        private static bool TrySelectById(ModelDoc2 doc, string name, string selectionType)
        {
            return TrySelectById(doc, name, selectionType, false, 0);
        }

        /// <summary>
        /// Selects purely by name, with zero coordinates and no callout. append chooses between
        /// adding to and replacing the selection, and mark tags the selection for the operation
        /// that will consume it. The COM and interop failures caught here become false.
        /// </summary>
        private static bool TrySelectById(ModelDoc2 doc, string name, string selectionType, bool append, int mark)
        {
            if (doc == null || doc.Extension == null)
            {
                return false;
            }

            try
            {
                return doc.Extension.SelectByID2(name, selectionType, 0, 0, 0, append, mark, null, (int)swSelectOption_e.swSelectOptionDefault);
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
        /// Unlike the name-only overload, this passes the point's coordinates through MmToMeters. A
        /// blank name is sent as an empty string, so the coordinates alone locate the entity. A
        /// null point returns false before any selection is tried.
        /// </summary>
        private static bool TrySelectById(ModelDoc2 doc, string name, string selectionType, SolidWorksSketchPoint point, bool append, int mark)
        {
            if (doc == null || doc.Extension == null || point == null)
            {
                return false;
            }

            string selectionName = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
            try
            {
                return doc.Extension.SelectByID2(
                    selectionName,
                    selectionType,
                    MmToMeters(point.X),
                    MmToMeters(point.Y),
                    MmToMeters(point.Z),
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
        /// A target that parses as a reference plane is tried first by its candidate names and then
        /// by ordinal. Any other non-blank text is trimmed and tried once as a PLANE name. Null or
        /// whitespace gives false.
        /// </summary>
        private static bool TrySelectReferencePlaneTarget(
            ModelDoc2 doc,
            string targetName,
            out string selectedName)
        {
            selectedName = string.Empty;
            if (string.IsNullOrWhiteSpace(targetName))
            {
                return false;
            }

            SolidWorksReferencePlane plane;
            if (TryParseReferencePlane(targetName, out plane))
            {
                return TrySelectReferencePlaneByName(doc, GetReferencePlaneNameCandidates(plane), out selectedName) ||
                       TrySelectReferencePlaneByOrdinal(doc, plane, out selectedName);
            }

            string name = targetName.Trim();
            if (TrySelectById(doc, name, "PLANE"))
            {
                selectedName = name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Planes are tried before faces, so a name that resolves as a plane is never looked up as
        /// a face.
        /// </summary>
        private static bool TrySelectSketchTargetByName(
            ModelDoc2 doc,
            string targetName,
            out string selectedName)
        {
            if (TrySelectReferencePlaneTarget(doc, targetName, out selectedName))
            {
                return true;
            }
            return TrySelectSketchFaceTargetByName(doc, targetName, out selectedName);
        }

        /// <summary>
        /// Tries three ways of reading the name as a face: a direct FACE selection, a persistent
        /// selector of kind "face", and an owner-plus-index face selector. Each attempt counts only
        /// if the resulting selection contains a planar face.
        /// </summary>
        private static bool TrySelectSketchFaceTargetByName(
            ModelDoc2 doc,
            string targetName,
            out string selectedName)
        {
            selectedName = string.Empty;
            string name = (targetName ?? string.Empty).Trim();
            if (doc == null || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // A direct selection can succeed on a curved face. The planar check rejects that, and
            // the selection is cleared below.
            if (TrySelectById(doc, name, "FACE") &&
                CurrentSelectionHasPlanarFace(doc))
            {
                selectedName = name;
                return true;
            }

            // Clearing between attempts keeps a rejected or partial selection from being counted
            // by the next planar check.
            doc.ClearSelection2(true);
            SolidWorksPersistentSelector persistentTarget;
            string persistentSelectedName;
            if (SolidWorksPersistentSelector.TryParse(name, out persistentTarget) &&
                string.Equals(persistentTarget.Kind, "face", StringComparison.Ordinal) &&
                TrySelectMirrorFaceByName(doc, name, false, 0, out persistentSelectedName) &&
                CurrentSelectionHasPlanarFace(doc))
            {
                selectedName = persistentSelectedName;
                return true;
            }

            doc.ClearSelection2(true);
            string ownerName;
            int faceIndex;
            // Both the face-selector syntax and the generic "Face"-indexed name syntax produce an
            // owner name and face index for TrySelectFaceByIndex.
            if (TryParseFaceSelector(name, out ownerName, out faceIndex) ||
                TryParseIndexedSelectionName(name, "Face", out ownerName, out faceIndex))
            {
                string indexedSelectedName;
                if (TrySelectFaceByIndex(doc, ownerName, faceIndex, false, 0, out indexedSelectedName) &&
                    CurrentSelectionHasPlanarFace(doc))
                {
                    selectedName = indexedSelectedName;
                    return true;
                }
            }

            // After a full failure nothing stays selected, so a later attempt starts from an empty
            // selection.
            doc.ClearSelection2(true);
            return false;
        }

        /// <summary>
        /// Selection indices are 1-based, so the loop runs from 1 up to and including count.
        /// </summary>
        private static bool CurrentSelectionHasPlanarFace(ModelDoc2 doc)
        {
            SelectionMgr selectionManager = GetSelectionManager(doc);
            if (selectionManager == null)
            {
                return false;
            }

            int count = GetSelectedObjectCount(selectionManager);
            // Only entries of the face type are checked for planarity. Other selected types are
            // skipped, and a single planar face is enough to return true.
            for (int index = 1; index <= count; index++)
            {
                if (GetSelectedObjectType(selectionManager, index) == (int)swSelectType_e.swSelFACES &&
                    IsSelectedFacePlanar(selectionManager, index))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses whatever is already selected as the sketch target. Entries are scanned in selection
        /// order, and the first planar face or datum plane wins. Non-planar faces and other types
        /// are skipped. Each text passed to GetSelectionDisplayName is a fallback label for an
        /// entry with no usable name.
        /// </summary>
        private static bool TryGetCurrentSelectedSketchTarget(
            ModelDoc2 doc,
            out string selectedName)
        {
            selectedName = string.Empty;
            SelectionMgr selectionManager = GetSelectionManager(doc);
            if (selectionManager == null)
            {
                return false;
            }

            int count = GetSelectedObjectCount(selectionManager);
            // Selection indices start at 1, so the loop runs up to and including count.
            for (int index = 1; index <= count; index++)
            {
                int type = GetSelectedObjectType(selectionManager, index);
                if (type == (int)swSelectType_e.swSelFACES)
                {
                    if (IsSelectedFacePlanar(selectionManager, index))
                    {
                        selectedName = GetSelectionDisplayName(selectionManager, index, "current selected planar face");
                        return true;
                    }
                    continue;
                }

                if (type == (int)swSelectType_e.swSelDATUMPLANES)
                {
                    selectedName = GetSelectionDisplayName(selectionManager, index, "current selected reference plane");
                    return true;
                }
            }
            return false;
        }

    }
}
