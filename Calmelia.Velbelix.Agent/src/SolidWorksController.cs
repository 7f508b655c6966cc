/*
 * Drives a SolidWorks session over COM: it finds, attaches to or launches the application, keeps
 * the SldWorks object in one cached field, and exposes operations that read model state, export
 * and check STEP files, pick planes and draw sketch geometry in the active document. Most document
 * operations start from GetActiveDocument, and the 2D drawing methods also go through
 * GetActiveSketchManager before calling the API. Sizes come in as millimeters and degrees and are
 * converted to meters and radians just before each API call. The returned summaries report the
 * original millimeter values, formatted with the invariant culture.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Calmelia.Velbelix.Agent {
    internal sealed partial class SolidWorksController : ISolidWorksController {
        /// <summary>
        /// Cached application object shared by every call. EnsureSessionInternal sets it and resets
        /// it to null whenever the instance fails a check, so the next call searches again instead
        /// of reusing a dead COM reference.
        /// </summary>
        private SldWorks solidWorks;

        /// <summary>
        /// Win32 COM entry point that returns the running object table, where running COM servers
        /// register their monikers.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

        /// <summary>
        /// Win32 COM entry point that creates a bind context, which moniker lookups in the running
        /// object table need.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

        /// <summary>
        /// Public entry point. It always allows a new instance to be launched and always asks for
        /// the window to be shown.
        /// </summary>
        public SolidWorksConnectionInfo EnsureSolidWorksSession() {
            return EnsureSessionInternal(true, true);
        }

        /// <summary>
        /// Tries sources in a fixed order: the cached instance, then a running instance reached
        /// over COM, then a new instance. Each candidate must pass TryCreateConnectionInfo and,
        /// when showApplication is set, TryShowSolidWorks; otherwise it is dropped. A new instance
        /// is never started while a SolidWorks process exists that could not be attached, and never
        /// when allowLaunch is false. The returned info records which source was used and whether
        /// an earlier connection was discarded.
        /// </summary>
        private SolidWorksConnectionInfo EnsureSessionInternal(bool allowLaunch, bool showApplication) {
            // Becomes true once a cached or attached instance has been discarded, so later
            // connection info can report that the session was re-established.
            bool recreated = false;

            if (solidWorks != null) {
                SolidWorksConnectionInfo info;
                if (TryCreateConnectionInfo(
                        solidWorks,
                        SolidWorksConnectionSource.ReusedCachedInstance,
                        false,
                        out info)) {
                    // The short-circuit means that, when showApplication is false,
                    // TryShowSolidWorks is never called and a usable instance is accepted as is.
                    if (!showApplication || TryShowSolidWorks(solidWorks)) {
                        SldWorks preferredApp;
                        SolidWorksConnectionInfo preferredInfo;
                        // Even a working cached instance may be replaced. If
                        // TryGetPreferredRunningSolidWorks returns another running instance, both
                        // the cache and the returned info switch to it.
                        if (TryGetPreferredRunningSolidWorks(
                                info,
                                recreated,
                                showApplication,
                                out preferredApp,
                                out preferredInfo)) {
                            solidWorks = preferredApp;
                            return preferredInfo;
                        }

                        return info;
                    }
                }

                // Reached when the cached instance fails the connection or show check; clearing it
                // makes the attach path below run.
                solidWorks = null;
                recreated = true;
            }

            // Second source: an instance that is already running. The field is overwritten here,
            // so a failed attach leaves it null.
            solidWorks = TryAttachToRunningSolidWorks();
            if (solidWorks != null) {
                SolidWorksConnectionInfo info;
                if (TryCreateConnectionInfo(
                        solidWorks,
                        SolidWorksConnectionSource.AttachedToRunningInstance,
                        recreated,
                        out info)) {
                    if (!showApplication || TryShowSolidWorks(solidWorks)) {
                        return info;
                    }
                }

                solidWorks = null;
                recreated = true;
            }

            // A non-empty process list at this point means SolidWorks is running but could not be
            // attached. The method throws instead of launching, so a second instance is never
            // started next to an unattached one.
            string runningProcessIds = GetRunningSolidWorksProcessIds();
            if (!string.IsNullOrWhiteSpace(runningProcessIds)) {
                throw new InvalidOperationException(
                    "SolidWorks is already running, but 示例科技 CAD 智能体 could not attach to SldWorks.Application through COM. Running SolidWorks process IDs: " +
                    runningProcessIds +
                    ". Start SolidWorks and 示例科技 CAD 智能体 with the same administrator permission level, then run ensure_solidworks_session again. 示例科技 CAD 智能体 will not start another SolidWorks instance while an unattached process is already running.");
            }

            // Callers that pass allowLaunch false stop here with an error rather than starting
            // SolidWorks.
            if (!allowLaunch) {
                throw new InvalidOperationException(
                    "No running SolidWorks session was found. Run ensure_solidworks_session first, then try this tool again.");
            }

            // Creating the COM class starts a new SolidWorks process.
            solidWorks = new SldWorksClass();
            SolidWorksConnectionInfo startedInfo;
            // Showing is attempted before the connection check. If either step fails, the field is
            // cleared before the throw so a half-started instance is not cached.
            if ((showApplication && !TryShowSolidWorks(solidWorks)) ||
                !TryCreateConnectionInfo(
                    solidWorks,
                    SolidWorksConnectionSource.StartedNewInstance,
                    recreated,
                    out startedInfo)) {
                solidWorks = null;
                throw new InvalidOperationException("示例科技 CAD 智能体 started SolidWorks, but the COM connection did not become usable.");
            }

            return startedInfo;
        }

        /// <summary>
        /// Exceptions from GetActiveDocument propagate to the caller, unlike ReadCurrentSelection
        /// below.
        /// </summary>
        public SolidWorksArchitectureSnapshot ReadCurrentArchitecture() {
            return SolidWorksArchitectureReader.Read(GetActiveDocument(false));
        }

        /// <summary>
        /// Never throws. Any failure, including one from the reader itself, becomes an error
        /// snapshot carrying the exception message.
        /// </summary>
        public SolidWorksSelectionSnapshot ReadCurrentSelection() {
            try {
                return SolidWorksSelectionReader.Read(GetActiveDocumentOrNull(false));
            } catch (Exception ex) {
                return SolidWorksSelectionReader.Error(ex.Message);
            }
        }

        /// <summary>
        /// A null parameter object is replaced with defaults. The model is rebuilt before export so
        /// the STEP file reflects current geometry, and the verifier then reads the exported file
        /// from the resolved path.
        /// </summary>
        public SolidWorksStepVerificationResult VerifyCurrentModelStep(SolidWorksStepVerificationParameters parameters) {
            if (parameters == null) {
                parameters = new SolidWorksStepVerificationParameters();
            }

            ModelDoc2 doc = GetActiveDocument(false);
            doc.ForceRebuild3(false);
            string stepFilePath = ResolveStepExportPath(parameters.StepFilePath, doc);
            ExportStep(doc, stepFilePath, parameters.Overwrite);
            return SolidWorksStepVerifier.Verify(parameters, stepFilePath);
        }

        /// <summary>
        /// Goes through GetApp(true) instead of the active document, because no document needs to
        /// exist yet. The window is made visible before the part is created.
        /// </summary>
        public void NewPart() {
            SldWorks app = GetApp(true);
            app.Visible = true;
            app.NewPart();
        }

        /// <summary>
        /// Name lookup is tried first with several candidate names. The ordinal lookup runs only if
        /// no name matches, and its matched name is returned instead.
        /// </summary>
        public string SelectReferencePlane(SolidWorksReferencePlane plane) {
            ModelDoc2 doc = GetActiveDocument(false);

            string selectedName;
            if (TrySelectReferencePlaneByName(doc, GetReferencePlaneNameCandidates(plane), out selectedName) ||
                TrySelectReferencePlaneByOrdinal(doc, plane, out selectedName)) {
                return selectedName;
            }

            throw new InvalidOperationException("Unable to select the " + GetReferencePlaneLabel(plane) + " reference plane in the active document.");
        }

        /// <summary>
        /// With an empty targetName the current selection is used as the sketch plane. Otherwise
        /// the selection is cleared first, so that only the named plane or face is selected when
        /// the sketch opens.
        /// </summary>
        public string CreateSketch(string targetName) {
            ModelDoc2 doc = GetActiveDocument(false);
            string selectedTargetName;

            if (string.IsNullOrWhiteSpace(targetName)) {
                if (!TryGetCurrentSelectedSketchTarget(doc, out selectedTargetName)) {
                    throw new InvalidOperationException(
                        "No reference plane or face is currently selected. Select a planar face or reference plane in SolidWorks, or provide targetName.");
                }
            } else {
                string normalizedTargetName = targetName.Trim();
                doc.ClearSelection2(true);
                if (!TrySelectSketchTargetByName(doc, normalizedTargetName, out selectedTargetName)) {
                    throw new InvalidOperationException(
                        "Unable to select sketch target as a reference plane or face: " +
                        normalizedTargetName);
                }
            }

            SketchManager sketchManager = doc.SketchManager;
            if (sketchManager == null) {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            // InsertSketch(true) is the same call ExitSketch uses to leave edit mode. Here, with a
            // plane or face selected, it opens a sketch on that target.
            sketchManager.InsertSketch(true);
            doc.GraphicsRedraw2();
            return selectedTargetName;
        }

        /// <summary>
        /// Creates a closed or open 3D spline in its own 3D sketch. The sketch is entered, filled,
        /// optionally renamed, then exited and rebuilt. If spline creation fails, the catch block
        /// leaves the 3D sketch before rethrowing, so the document is not left in sketch mode.
        /// </summary>
        public string Create3DSplinePath(SolidWorks3DSplinePathParameters parameters) {
            Validate3DSplinePathParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = doc.SketchManager;
            if (sketchManager == null) {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            // Refuses to start if any sketch is open, because Insert3DSketch(true) here must enter
            // a new sketch and not toggle an existing one.
            if (sketchManager.ActiveSketch != null) {
                throw new InvalidOperationException("Exit the active sketch before creating a 3D spline path.");
            }

            doc.ClearSelection2(true);
            sketchManager.Insert3DSketch(true);
            // The Sketch object is captured while the sketch is active; TryGetSketchFeature uses
            // it later to find the feature to rename.
            Sketch activeSketch = sketchManager.ActiveSketch;
            if (activeSketch == null) {
                throw new InvalidOperationException("SolidWorks failed to enter 3D sketch mode.");
            }

            try {
                SketchSegment splineSegment = (SketchSegment)sketchManager.CreateSpline(
                    BuildSplinePointData(parameters.Points, parameters.Closed));
                if (splineSegment == null) {
                    throw new InvalidOperationException("SolidWorks failed to create the 3D spline path.");
                }

                SetConstructionGeometry(splineSegment, parameters.Construction);
            } catch {
                if (sketchManager.ActiveSketch != null) {
                    sketchManager.Insert3DSketch(true);
                }

                throw;
            }

            // Stays empty when the feature cannot be found. The summary then prints "-" instead of
            // a name.
            string createdSketchName = string.Empty;
            Feature sketchFeature;
            if (TryGetSketchFeature(doc, activeSketch, out sketchFeature)) {
                if (!string.IsNullOrWhiteSpace(parameters.SketchName)) {
                    ((IFeature)sketchFeature).Name = parameters.SketchName.Trim();
                }

                createdSketchName = GetFeatureName(sketchFeature);
            }

            // Leaves the 3D sketch only after renaming, then rebuilds. A failed rebuild is
            // reported as an error even though the sketch already exists.
            sketchManager.Insert3DSketch(true);
            if (!doc.ForceRebuild3(false)) {
                throw new InvalidOperationException("Created 3D spline path, but the active document rebuild failed.");
            }

            doc.GraphicsRedraw2();
            // The reported length comes from PolylineLength over the input points in millimeters,
            // with the closing segment counted when closed is set, so it approximates the spline
            // length.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "3D spline path sketch created: {0}; points={1}; approximateLength={2:0.###} mm; closed={3}.",
                string.IsNullOrWhiteSpace(createdSketchName) ? "-" : createdSketchName,
                parameters.Points.Count,
                PolylineLength(parameters.Points, parameters.Closed),
                parameters.Closed);
        }

        /// <summary>
        /// Creates an offset reference plane from a named plane or planar face. The offset must be
        /// positive, and its direction is set only by reverse.
        /// </summary>
        public string ReferencePlaneFeature(
            string referenceName,
            double offsetDistanceMillimeters,
            bool reverse,
            string featureName) {
            if (string.IsNullOrWhiteSpace(referenceName)) {
                throw new ArgumentException("referenceName is required.", "referenceName");
            }

            // Zero and negative offsets are rejected before the document is touched.
            RequirePositive(offsetDistanceMillimeters, "offsetDistance");

            ModelDoc2 doc = GetActiveDocument(false);
            string normalizedReferenceName = referenceName.Trim();
            // Clears the selection so that the plane feature is built only from the named source.
            doc.ClearSelection2(true);

            string selectedReferenceName;
            if (!TrySelectSketchTargetByName(doc, normalizedReferenceName, out selectedReferenceName)) {
                throw new InvalidOperationException(
                    "Unable to select reference plane source as a reference plane or planar face: " +
                    normalizedReferenceName);
            }

            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null) {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // The first-constraint flags are a bit set. Reverse only adds a second flag on top of
            // the base flag, so the other option bits stay the same.
            int firstConstraint = 1 << 3;
            // Worked values: without reverse the flag word is 8; with reverse it is 8 | 256 = 264.
            if (reverse) {
                firstConstraint |= 1 << 8;
            }

            // The offset is passed in meters, the SolidWorks API length unit. The remaining
            // arguments pass no second or third constraint.
            Feature referencePlaneFeature = featureManager.InsertRefPlane(
                firstConstraint,
                MmToMeters(offsetDistanceMillimeters),
                0,
                0.0,
                0,
                0.0) as Feature;
            if (referencePlaneFeature == null) {
                throw new InvalidOperationException(
                    "SolidWorks failed to create the reference plane feature. Verify the source is a planar face or reference plane.");
            }

            // The name is read again after renaming, so the summary shows the name SolidWorks
            // actually kept.
            string createdFeatureName = GetFeatureName(referencePlaneFeature);
            if (!string.IsNullOrWhiteSpace(featureName)) {
                referencePlaneFeature.Name = featureName.Trim();
                createdFeatureName = GetFeatureName(referencePlaneFeature);
            }

            doc.GraphicsRedraw2();
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Reference plane feature created: {0}; from '{1}'; offsetDistance={2} mm; reverse={3}.",
                string.IsNullOrWhiteSpace(createdFeatureName) ? "-" : createdFeatureName,
                selectedReferenceName,
                offsetDistanceMillimeters.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                reverse);
        }

        /// <summary>
        /// Selects an existing sketch feature by name and reopens it for editing with the same
        /// InsertSketch(true) call CreateSketch uses.
        /// </summary>
        public string EditSketch(string sketchName) {
            if (string.IsNullOrWhiteSpace(sketchName)) {
                throw new ArgumentException("sketchName is required.", "sketchName");
            }

            ModelDoc2 doc = GetActiveDocument(false);
            string normalizedSketchName = sketchName.Trim();
            doc.ClearSelection2(true);

            string selectedSketchName;
            if (!TrySelectSketchFeatureByName(doc, normalizedSketchName, out selectedSketchName)) {
                throw new InvalidOperationException("Sketch was not found or could not be selected: " + normalizedSketchName);
            }

            SketchManager sketchManager = doc.SketchManager;
            if (sketchManager == null) {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            sketchManager.InsertSketch(true);
            doc.GraphicsRedraw2();
            return selectedSketchName;
        }

        /// <summary>
        /// Requires an active sketch. That makes InsertSketch(true) leave edit mode here and not
        /// open a new sketch.
        /// </summary>
        public string ExitSketch() {
            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = doc.SketchManager;
            if (sketchManager == null) {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            if (sketchManager.ActiveSketch == null) {
                throw new InvalidOperationException("There is no active sketch edit session to exit.");
            }

            sketchManager.InsertSketch(true);
            // A failed rebuild throws even though the sketch is already closed at this point.
            if (!doc.ForceRebuild3(false)) {
                throw new InvalidOperationException("Exited sketch edit mode, but the active document rebuild failed.");
            }

            doc.GraphicsRedraw2();
            return "Exited sketch edit mode and rebuilt the active document.";
        }

        /// <summary>
        /// Each millimeter coordinate is converted separately. The reported length is computed from
        /// the inputs in millimeters; for example, (0,0,0) to (3,4,0) reports 5.
        /// </summary>
        public string SketchLine(SolidWorksSketchLineParameters parameters) {
            ValidateSketchLineParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);

            SketchSegment segment = (SketchSegment)sketchManager.CreateLine(
                MmToMeters(parameters.Start.X),
                MmToMeters(parameters.Start.Y),
                MmToMeters(parameters.Start.Z),
                MmToMeters(parameters.End.X),
                MmToMeters(parameters.End.Y),
                MmToMeters(parameters.End.Z));

            if (segment == null) {
                throw new InvalidOperationException("SolidWorks failed to create the sketch line.");
            }

            SetConstructionGeometry(segment, parameters.Construction);
            doc.GraphicsRedraw2();
            double length = Distance(parameters.Start, parameters.End);
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sketch line created from ({0}, {1}, {2}) to ({3}, {4}, {5}); length={6:0.###} mm.",
                parameters.Start.X,
                parameters.Start.Y,
                parameters.Start.Z,
                parameters.End.X,
                parameters.End.Y,
                parameters.End.Z,
                length);
        }

        /// <summary>
        /// Unlike the other segment methods, no construction flag is applied here; the centerline
        /// is created as returned.
        /// </summary>
        public string SketchCenterline(SolidWorksSketchLineParameters parameters) {
            ValidateSketchLineParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);

            SketchSegment centerline = sketchManager.CreateCenterLine(
                MmToMeters(parameters.Start.X),
                MmToMeters(parameters.Start.Y),
                MmToMeters(parameters.Start.Z),
                MmToMeters(parameters.End.X),
                MmToMeters(parameters.End.Y),
                MmToMeters(parameters.End.Z));

            if (centerline == null) {
                throw new InvalidOperationException("SolidWorks failed to create the sketch centerline.");
            }

            doc.GraphicsRedraw2();
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sketch centerline created from ({0}, {1}, {2}) to ({3}, {4}, {5}).",
                parameters.Start.X,
                parameters.Start.Y,
                parameters.Start.Z,
                parameters.End.X,
                parameters.End.Y,
                parameters.End.Z);
        }

        /// <summary>
        /// Worked values: a radius of 10 mm reports an area of 314.159 mm^2 and a circumference of
        /// 62.832 mm.
        /// </summary>
        public string SketchCircle(SolidWorksSketchCircleParameters parameters) {
            ValidateSketchCircleParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);

            SketchSegment circle = (SketchSegment)sketchManager.CreateCircleByRadius(
                MmToMeters(parameters.Center.X),
                MmToMeters(parameters.Center.Y),
                MmToMeters(parameters.Center.Z),
                MmToMeters(parameters.RadiusMillimeters));

            if (circle == null) {
                throw new InvalidOperationException("SolidWorks failed to create the sketch circle.");
            }

            SetConstructionGeometry(circle, parameters.Construction);
            doc.GraphicsRedraw2();
            double area = Math.PI * parameters.RadiusMillimeters * parameters.RadiusMillimeters;
            double circumference = 2.0 * Math.PI * parameters.RadiusMillimeters;
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sketch circle created at ({0}, {1}, {2}) with radius={3:0.###} mm; area={4:0.###} mm^2; circumference={5:0.###} mm.",
                parameters.Center.X,
                parameters.Center.Y,
                parameters.Center.Z,
                parameters.RadiusMillimeters,
                area,
                circumference);
        }

        public string SketchArc(SolidWorksSketchArcParameters parameters) {
            ValidateSketchArcParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);

            // Clockwise maps to -1 and every other direction to 1, the sign convention passed to
            // CreateArc.
            short arcDirection = (short)(parameters.Direction == SolidWorksSketchArcDirection.Clockwise ? -1 : 1);
            SketchSegment arc = (SketchSegment)sketchManager.CreateArc(
                MmToMeters(parameters.Center.X),
                MmToMeters(parameters.Center.Y),
                MmToMeters(parameters.Center.Z),
                MmToMeters(parameters.Start.X),
                MmToMeters(parameters.Start.Y),
                MmToMeters(parameters.Start.Z),
                MmToMeters(parameters.End.X),
                MmToMeters(parameters.End.Y),
                MmToMeters(parameters.End.Z),
                arcDirection);

            if (arc == null) {
                throw new InvalidOperationException("SolidWorks failed to create the sketch arc.");
            }

            SetConstructionGeometry(arc, parameters.Construction);
            doc.GraphicsRedraw2();
            // The reported radius is the center-to-start distance; the end point's distance from
            // the center is not used here.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sketch arc created with center ({0}, {1}, {2}), radius={3:0.###} mm, direction={4}.",
                parameters.Center.X,
                parameters.Center.Y,
                parameters.Center.Z,
                Distance(parameters.Center, parameters.Start),
                ToParameterValue(parameters.Direction));
        }

        /// <summary>
        /// Two input modes. In centered mode Corner1 is the center and Corner2's X and Y are the
        /// full width and height, not a point. In corner mode the two corners are opposite points.
        /// </summary>
        public string SketchRectangle(SolidWorksSketchRectangleParameters parameters) {
            ValidateSketchRectangleParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);

            double width;
            double height;
            object rectangle;
            if (parameters.Centered) {
                // Worked example: Corner1 (5,5) with Corner2 (20,-10) gives width 20 and height
                // 10, so the corner passed to CreateCenterRectangle is (15,10). Z is always taken
                // from Corner1.
                width = Math.Abs(parameters.Corner2.X);
                height = Math.Abs(parameters.Corner2.Y);
                SolidWorksSketchPoint corner2PointMillimeters = new SolidWorksSketchPoint(
                    parameters.Corner1.X + width / 2.0,
                    parameters.Corner1.Y + height / 2.0,
                    parameters.Corner1.Z);

                rectangle = sketchManager.CreateCenterRectangle(
                    MmToMeters(parameters.Corner1.X),
                    MmToMeters(parameters.Corner1.Y),
                    MmToMeters(parameters.Corner1.Z),
                    MmToMeters(corner2PointMillimeters.X),
                    MmToMeters(corner2PointMillimeters.Y),
                    MmToMeters(corner2PointMillimeters.Z));
            } else {
                width = Math.Abs(parameters.Corner2.X - parameters.Corner1.X);
                height = Math.Abs(parameters.Corner2.Y - parameters.Corner1.Y);
                rectangle = sketchManager.CreateCornerRectangle(
                    MmToMeters(parameters.Corner1.X),
                    MmToMeters(parameters.Corner1.Y),
                    MmToMeters(parameters.Corner1.Z),
                    MmToMeters(parameters.Corner2.X),
                    MmToMeters(parameters.Corner2.Y),
                    MmToMeters(parameters.Corner2.Z));
            }

            if (rectangle == null) {
                throw new InvalidOperationException("SolidWorks failed to create the sketch rectangle.");
            }

            // CreateCenterRectangle and CreateCornerRectangle both return a plain object, so
            // SetConstructionGeometry receives it untyped.
            SetConstructionGeometry(rectangle, parameters.Construction);
            doc.GraphicsRedraw2();
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sketch rectangle created; width={0:0.###} mm; height={1:0.###} mm; area={2:0.###} mm^2; perimeter={3:0.###} mm.",
                width,
                height,
                width * height,
                2.0 * (width + height));
        }

        public string SketchPolygon(SolidWorksSketchPolygonParameters parameters) {
            ValidateSketchPolygonParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);

            // The second point passed to CreatePolygon sets the size and rotation. It lies at the
            // radius in the rotated direction; for example, center (0,0), radius 10 and 90 degrees
            // give about (0,10). Z stays at the center's Z.
            double rotationRadians = DegreesToRadians(parameters.RotationDegrees);
            double pointOffsetX = parameters.Center.X + parameters.RadiusMillimeters * Math.Cos(rotationRadians);
            double pointOffsetY = parameters.Center.Y + parameters.RadiusMillimeters * Math.Sin(rotationRadians);

            object polygon = sketchManager.CreatePolygon(
                MmToMeters(parameters.Center.X),
                MmToMeters(parameters.Center.Y),
                MmToMeters(parameters.Center.Z),
                MmToMeters(pointOffsetX),
                MmToMeters(pointOffsetY),
                MmToMeters(parameters.Center.Z),
                parameters.Sides,
                parameters.Inscribed);

            if (polygon == null) {
                throw new InvalidOperationException("SolidWorks failed to create the sketch polygon.");
            }

            SetConstructionGeometry(polygon, parameters.Construction);
            doc.GraphicsRedraw2();
            // Side length and apothem are derived from the radius passed to CreatePolygon. With
            // the inscribed flag the radius is the apothem, otherwise it reaches a vertex. For
            // example, vertex radius 10 with 6 sides gives side 10, apothem about 8.66, area about
            // 259.808 and perimeter 60. Sides must be non-zero here, or PI / Sides divides by
            // zero.
            double circumradius = parameters.Inscribed
                ? parameters.RadiusMillimeters / Math.Cos(Math.PI / parameters.Sides)
                : parameters.RadiusMillimeters;
            double sideLength = 2.0 * circumradius * Math.Sin(Math.PI / parameters.Sides);
            double apothem = circumradius * Math.Cos(Math.PI / parameters.Sides);
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sketch polygon created; sides={0}; radius={1:0.###} mm; sideLength={2:0.###} mm; area={3:0.###} mm^2; perimeter={4:0.###} mm.",
                parameters.Sides,
                parameters.RadiusMillimeters,
                sideLength,
                0.5 * parameters.Sides * sideLength * apothem,
                parameters.Sides * sideLength);
        }

        /// <summary>
        /// Uses the BuildSplinePointData overload that takes the whole parameter object, unlike
        /// Create3DSplinePath, which passes the points and closed flag.
        /// </summary>
        public string SketchSpline(SolidWorksSketchSplineParameters parameters) {
            ValidateSketchSplineParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);

            double[] pointData = BuildSplinePointData(parameters);
            SketchSegment spline = (SketchSegment)sketchManager.CreateSpline(pointData);
            if (spline == null) {
                throw new InvalidOperationException("SolidWorks failed to create the sketch spline.");
            }

            SetConstructionGeometry(spline, parameters.Construction);
            doc.GraphicsRedraw2();
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sketch spline created through {0} points; approximateLength={1:0.###} mm; closed={2}.",
                parameters.Points.Count,
                PolylineLength(parameters.Points, parameters.Closed),
                parameters.Closed);
        }

        /// <summary>
        /// Major and minor axis lengths are full lengths and are halved into semi-axes. The minor
        /// axis point is placed a quarter turn counterclockwise from the major axis. For example,
        /// center (0,0), angle 0, major 20 and minor 10 give points (10,0) and about (0,5).
        /// </summary>
        public string SketchEllipse(SolidWorksSketchEllipseParameters parameters) {
            ValidateSketchEllipseParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            SketchManager sketchManager = GetActiveSketchManager(doc);

            double angleRadians = DegreesToRadians(parameters.MajorAxisAngleDegrees);
            double majorSemiAxis = parameters.MajorAxisLengthMillimeters / 2.0;
            double minorSemiAxis = parameters.MinorAxisLengthMillimeters / 2.0;

            double majorPointX = parameters.Center.X + majorSemiAxis * Math.Cos(angleRadians);
            double majorPointY = parameters.Center.Y + majorSemiAxis * Math.Sin(angleRadians);
            double minorPointX = parameters.Center.X + minorSemiAxis * Math.Cos(angleRadians + Math.PI / 2.0);
            double minorPointY = parameters.Center.Y + minorSemiAxis * Math.Sin(angleRadians + Math.PI / 2.0);

            SketchSegment ellipse = (SketchSegment)sketchManager.CreateEllipse(
                MmToMeters(parameters.Center.X),
                MmToMeters(parameters.Center.Y),
                MmToMeters(parameters.Center.Z),
                MmToMeters(majorPointX),
                MmToMeters(majorPointY),
                MmToMeters(parameters.Center.Z),
                MmToMeters(minorPointX),
                MmToMeters(minorPointY),
                MmToMeters(parameters.Center.Z));

            if (ellipse == null) {
                throw new InvalidOperationException("SolidWorks failed to create the sketch ellipse.");
            }

            SetConstructionGeometry(ellipse, parameters.Construction);
            doc.GraphicsRedraw2();
            double area = Math.PI * majorSemiAxis * minorSemiAxis;
            // Perimeter uses Ramanujan's second approximation. For semi-axes 10 and 5, h = 25/225
            // ≈ 0.111 and the perimeter ≈ 48.442 mm. For equal semi-axes h is 0 and the result is
            // the exact circle circumference.
            double h = Math.Pow(majorSemiAxis - minorSemiAxis, 2.0) / Math.Pow(majorSemiAxis + minorSemiAxis, 2.0);
            double perimeter = Math.PI * (majorSemiAxis + minorSemiAxis) * (1.0 + 3.0 * h / (10.0 + Math.Sqrt(4.0 - 3.0 * h)));
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sketch ellipse created at ({0}, {1}, {2}); majorAxis={3:0.###} mm; minorAxis={4:0.###} mm; area={5:0.###} mm^2; perimeter={6:0.###} mm.",
                parameters.Center.X,
                parameters.Center.Y,
                parameters.Center.Z,
                parameters.MajorAxisLengthMillimeters,
                parameters.MinorAxisLengthMillimeters,
                area,
                perimeter);
        }

        /// <summary>
        /// Inserts text at a point, optionally along a named path entity, and then applies the
        /// remaining formatting through ApplySketchTextFormat.
        /// </summary>
        public string SketchText(SolidWorksSketchTextParameters parameters) {
            ValidateSketchTextParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            // Only the checks inside GetActiveSketchManager are needed; the text is inserted
            // through the document, not the sketch manager.
            GetActiveSketchManager(doc);
            // The selection is cleared so that only the path entity, when one is named, is
            // selected while IInsertSketchText runs. It is cleared again afterwards.
            doc.ClearSelection2(true);

            bool selectedPath = !string.IsNullOrWhiteSpace(parameters.PathEntity);
            if (selectedPath) {
                SelectSketchTextPathByName(doc, parameters.PathEntity, parameters.PathEntityType);
            }

            // The boolean options are passed as 1 or 0 integers. Width and spacing percentages are
            // passed through unchanged.
            SketchText sketchText = (SketchText)doc.IInsertSketchText(
                MmToMeters(parameters.Position.X),
                MmToMeters(parameters.Position.Y),
                MmToMeters(parameters.Position.Z),
                parameters.Text,
                TextAlignmentValue(parameters.Alignment),
                parameters.FlipDirection ? 1 : 0,
                parameters.HorizontalMirror ? 1 : 0,
                parameters.WidthFactorPercent,
                parameters.CharacterSpacingPercent);

            if (sketchText == null) {
                throw new InvalidOperationException("SolidWorks failed to insert the sketch text.");
            }

            ApplySketchTextFormat(sketchText, parameters);
            doc.ClearSelection2(true);
            doc.GraphicsRedraw2();
            // When no height is given, the summary reads "document default" instead of a number.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Sketch text inserted at ({0}, {1}, {2}); text='{3}'; height={4}; path={5}; alignment={6}.",
                parameters.Position.X,
                parameters.Position.Y,
                parameters.Position.Z,
                DisplayTextSnippet(parameters.Text),
                parameters.HasHeight
                    ? parameters.HeightMillimeters.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " mm"
                    : "document default",
                selectedPath ? parameters.PathEntity : "-",
                ToParameterValue(parameters.Alignment));
        }

        /// <summary>
        /// The constraint applies to whatever is selected, so entities are selected in order.
        /// Entity1 replaces the selection, and Entity2 and Entity3 are appended. Entity3 is checked
        /// independently, so it can be selected even when Entity2 is empty.
        /// </summary>
        public string AddSketchConstraint(SolidWorksSketchConstraintParameters parameters) {
            ValidateSketchConstraintParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            GetActiveSketchManager(doc);
            doc.ClearSelection2(true);
            SelectSketchEntityByName(doc, parameters.Entity1, false, 0);
            if (!string.IsNullOrWhiteSpace(parameters.Entity2)) {
                SelectSketchEntityByName(doc, parameters.Entity2, true, 0);
            }

            if (!string.IsNullOrWhiteSpace(parameters.Entity3)) {
                SelectSketchEntityByName(doc, parameters.Entity3, true, 0);
            }

            // The constraint type is mapped to a SolidWorks constraint id, which is applied to the
            // current selection.
            doc.SketchAddConstraints(GetSketchConstraintId(parameters.Type));
            doc.GraphicsRedraw2();
            return "Sketch constraint added: " + ToParameterValue(parameters.Type) + ".";
        }
    }
}
