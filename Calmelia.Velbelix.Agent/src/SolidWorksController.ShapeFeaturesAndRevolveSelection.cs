/*
 * Builds extruded solids from generated sketches (involute and simplified spur gears, annular
 * wedges, rounded polygons and rounded polygon cutouts), applies fillets and chamfers to named
 * entities, and prepares the selection set that revolve and mirror features need. Every
 * extrude-style method follows one path: validate, take the active document, draw the profile
 * sketch, hand an extrude parameter object to the shared CreateStandardExtrudeFeature helper,
 * optionally rename the feature, redraw, and return a summary built with the invariant culture.
 * The revolve helpers dispatch on the target kind, pick an axis (named, or the longest
 * construction line), then select the sketch first and append the axis. STEP helpers resolve a
 * .step/.stp path and save the document through SaveAs, checking the written file afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace Calmelia.Velbelix.Agent
{
    internal sealed partial class SolidWorksController : ISolidWorksController
    {
        public string InvoluteSpurGearFeature(SolidWorksInvoluteSpurGearFeatureParameters parameters)
        {
            // The gear geometry is computed once up front; it feeds the sketch and also supplies
            // the spline, arc and line counts and the summary text reported at the end.
            InvoluteSpurGearGeometryResult geometry = InvoluteSpurGearGeometry.Build(parameters);
            ModelDoc2 doc = GetActiveDocument(false);
            // The sketch is drawn before the feature manager is checked, so if that check throws,
            // the profile sketch already exists in the document.
            string targetDisplayName = CreateInvoluteSpurGearSketch(doc, parameters, geometry);

            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // Gear blanks are always a blind boss whose depth is the face width, and Merge is
            // fixed to true here, unlike the simplified gear, which passes the caller's Merge flag
            // through.
            SolidWorksExtrudeFeatureParameters extrudeParameters = new SolidWorksExtrudeFeatureParameters
            {
                Operation = SolidWorksExtrudeOperation.Boss,
                EndCondition = SolidWorksExtrudeEndCondition.Blind,
                DepthMillimeters = parameters.FaceWidthMillimeters,
                HasDepth = true,
                Merge = true
            };

            // The shared helper signals failure by returning null, which is turned into an
            // exception naming the likely causes: the profile or the target plane.
            Feature feature = CreateStandardExtrudeFeature(featureManager, extrudeParameters);
            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the involute spur gear feature. Verify the generated gear profile and target plane.");
            }

            // The name is read back from the feature after renaming rather than echoing the
            // requested text, so the summary shows what the document actually holds.
            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            // Redraw so the new body shows in the graphics area before control returns.
            doc.GraphicsRedraw2();
            // The invariant culture keeps decimal points as periods whatever the machine locale;
            // the 0.### pattern rounds to three places, so a module of 1.23456 prints as 1.235 and
            // 2.5 prints as 2.5. A missing bore prints as "-".
            return string.Format(
                CultureInfo.InvariantCulture,
                "Involute spur gear feature created from {0}; teeth={1}; module={2:0.###} mm; faceWidth={3:0.###} mm; pressureAngle={4:0.###} deg; backlash={5:0.###} mm; profileShift={6:0.###}; boreDiameter={7}; {8}; splines={9}; arcs={10}; lines={11}; featureName={12}.",
                targetDisplayName,
                parameters.Teeth,
                parameters.ModuleMillimeters,
                parameters.FaceWidthMillimeters,
                parameters.PressureAngleDegrees,
                parameters.BacklashMillimeters,
                parameters.ProfileShiftCoefficient,
                parameters.HasBoreDiameter ? parameters.BoreDiameterMillimeters.ToString("0.###", CultureInfo.InvariantCulture) + " mm" : "-",
                InvoluteSpurGearGeometry.FormatSummary(geometry),
                geometry.SketchSplineCount,
                geometry.SketchArcCount,
                geometry.SketchLineCount,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        public string SimplifiedSpurGearFeature(SolidWorksSimplifiedSpurGearFeatureParameters parameters)
        {
            // Unlike the involute path, parameters are checked explicitly here before any document
            // access or sketching happens.
            ValidateSimplifiedSpurGearFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            string targetDisplayName = CreateSimplifiedSpurGearSketch(doc, parameters);

            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // Same blind boss as the involute gear, but Merge comes from the caller, so the gear
            // can be kept as a separate body.
            SolidWorksExtrudeFeatureParameters extrudeParameters = new SolidWorksExtrudeFeatureParameters
            {
                Operation = SolidWorksExtrudeOperation.Boss,
                EndCondition = SolidWorksExtrudeEndCondition.Blind,
                DepthMillimeters = parameters.FaceWidthMillimeters,
                HasDepth = true,
                Merge = parameters.Merge
            };

            Feature feature = CreateStandardExtrudeFeature(featureManager, extrudeParameters);
            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the simplified spur gear feature. Verify the generated gear profile and target plane.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            // Kind maps to "internal_ring" only for the internal ring gear; every other kind is
            // reported as "external". Pitch diameter prints as "-" when not supplied.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Simplified spur gear feature created from {0}; kind={1}; teeth={2}; faceWidth={3:0.###} mm; pitchDiameter={4}; {5}; merge={6}; featureName={7}.",
                targetDisplayName,
                parameters.Kind == SolidWorksSimplifiedSpurGearKind.InternalRing ? "internal_ring" : "external",
                parameters.Teeth,
                parameters.FaceWidthMillimeters,
                parameters.HasPitchDiameter ? parameters.PitchDiameterMillimeters.ToString("0.###", CultureInfo.InvariantCulture) + " mm" : "-",
                SimplifiedSpurGearDiameterSummary(parameters),
                parameters.Merge,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        public string AnnularWedgeFeature(SolidWorksAnnularWedgeFeatureParameters parameters)
        {
            // Validation runs first so bad radii or angles fail before a sketch is left behind in
            // the document.
            ValidateAnnularWedgeFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            string targetDisplayName = CreateAnnularWedgeSketch(doc, parameters);

            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // The wedge is a blind boss whose depth comes straight from DepthMillimeters; the
            // sector shape itself lives entirely in the sketch built above.
            SolidWorksExtrudeFeatureParameters extrudeParameters = new SolidWorksExtrudeFeatureParameters
            {
                Operation = SolidWorksExtrudeOperation.Boss,
                EndCondition = SolidWorksExtrudeEndCondition.Blind,
                DepthMillimeters = parameters.DepthMillimeters,
                HasDepth = true,
                Merge = parameters.Merge
            };

            Feature feature = CreateStandardExtrudeFeature(featureManager, extrudeParameters);
            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the annular wedge feature. Verify the generated sector profile and target plane.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            return string.Format(
                CultureInfo.InvariantCulture,
                "Annular wedge feature created from {0}; innerRadius={1:0.###} mm; outerRadius={2:0.###} mm; centerAngle={3:0.###} deg; angleWidth={4:0.###} deg; depth={5:0.###} mm; arcSegments={6}; merge={7}; featureName={8}.",
                targetDisplayName,
                parameters.InnerRadiusMillimeters,
                parameters.OuterRadiusMillimeters,
                parameters.CenterAngleDegrees,
                parameters.AngleWidthDegrees,
                parameters.DepthMillimeters,
                parameters.ArcSegments,
                parameters.Merge,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        public string RoundedPolygonCutoutFeature(SolidWorksRoundedPolygonCutoutFeatureParameters parameters)
        {
            // The cutout is validated before sketching, like the other shape features.
            ValidateRoundedPolygonCutoutFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            string targetDisplayName = CreateRoundedPolygonCutoutSketch(doc, parameters);

            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // The operation is always a cut and Merge is forced false; end condition, depth, depth
            // presence and direction come from the caller, so a through-all style end condition
            // can run with HasDepth false.
            SolidWorksExtrudeFeatureParameters extrudeParameters = new SolidWorksExtrudeFeatureParameters
            {
                Operation = SolidWorksExtrudeOperation.Cut,
                EndCondition = parameters.EndCondition,
                DepthMillimeters = parameters.DepthMillimeters,
                HasDepth = parameters.HasDepth,
                Reverse = parameters.Reverse,
                Merge = false
            };

            Feature feature = CreateStandardExtrudeFeature(featureManager, extrudeParameters);
            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the rounded polygon cutout feature. Verify the generated rounded polygon profile and target plane.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            // Depth is shown through OptionalMillimeterDisplay, so a cut without a depth still
            // yields a readable summary; the vertex count is read from the caller's list.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Rounded polygon cutout feature created from {0}; vertices={1}; cornerRadius={2:0.###} mm; endCondition={3}; depth={4}; reverse={5}; featureName={6}.",
                targetDisplayName,
                parameters.Vertices.Count,
                parameters.CornerRadiusMillimeters,
                ToParameterValue(parameters.EndCondition),
                OptionalMillimeterDisplay(parameters.HasDepth, parameters.DepthMillimeters),
                parameters.Reverse,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        public string RoundedPolygonFeature(SolidWorksRoundedPolygonFeatureParameters parameters)
        {
            ValidateRoundedPolygonFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            // The shared rounded polygon sketch helper takes the vertices, corner radius and
            // target name directly, plus a label for this feature kind.
            string targetDisplayName = CreateRoundedPolygonSketch(doc, parameters.Vertices, parameters.CornerRadiusMillimeters, parameters.TargetName, "rounded polygon feature");

            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // Unlike the cutout, the operation (boss or cut) and Merge both come from the caller,
            // so one method serves both cases.
            SolidWorksExtrudeFeatureParameters extrudeParameters = new SolidWorksExtrudeFeatureParameters
            {
                Operation = parameters.Operation,
                EndCondition = parameters.EndCondition,
                DepthMillimeters = parameters.DepthMillimeters,
                HasDepth = parameters.HasDepth,
                Reverse = parameters.Reverse,
                Merge = parameters.Merge
            };

            Feature feature = CreateStandardExtrudeFeature(featureManager, extrudeParameters);
            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the rounded polygon feature. Verify the generated rounded polygon profile and target plane.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            return string.Format(
                CultureInfo.InvariantCulture,
                "Rounded polygon feature created from {0}; operation={1}; vertices={2}; cornerRadius={3:0.###} mm; endCondition={4}; depth={5}; reverse={6}; merge={7}; featureName={8}.",
                targetDisplayName,
                ToParameterValue(parameters.Operation),
                parameters.Vertices.Count,
                parameters.CornerRadiusMillimeters,
                ToParameterValue(parameters.EndCondition),
                OptionalMillimeterDisplay(parameters.HasDepth, parameters.DepthMillimeters),
                parameters.Reverse,
                parameters.Merge,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        public string FilletFeature(SolidWorksFilletFeatureParameters parameters)
        {
            // Validation precedes selection so the document selection is not disturbed by a
            // request that would be rejected anyway.
            ValidateFilletFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            // FeatureFillet works on the entities currently selected in the document, so the named
            // edges or faces must be selected before the call below; the returned names feed the
            // summary.
            string[] selectedNames = SelectFeatureEntities(doc, parameters.SelectionNames, parameters.SelectionType, "fillet");
            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // The API works in meters, so the radius is converted: 2 mm becomes 0.002. Only a
            // single radius is supplied; the remaining numeric arguments are zero and the array
            // arguments null.
            Feature feature = featureManager.FeatureFillet(
                ToSolidWorksFilletOptions(parameters),
                MmToMeters(parameters.RadiusMillimeters),
                0,
                0,
                null,
                null,
                null) as Feature;

            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the fillet feature. Verify the selected edges or faces and radius.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            return string.Format(
                CultureInfo.InvariantCulture,
                "Fillet feature created on {0}; radius={1:0.###} mm; tangentPropagation={2}; keepFeatures={3}; featureName={4}.",
                string.Join(", ", selectedNames),
                parameters.RadiusMillimeters,
                parameters.TangentPropagation,
                parameters.KeepFeatures,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        public string ChamferFeature(SolidWorksChamferFeatureParameters parameters)
        {
            // Validation runs before selecting anything so an invalid size or mode leaves the
            // selection untouched.
            ValidateChamferFeatureParameters(parameters);

            ModelDoc2 doc = GetActiveDocument(false);
            // As with fillets, the chamfer applies to the current selection, so the named edges or
            // vertices are selected first.
            string[] selectedNames = SelectFeatureEntities(doc, parameters.SelectionNames, parameters.SelectionType, "chamfer");
            FeatureManager featureManager = doc.FeatureManager;
            if (featureManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document feature manager.");
            }

            // Every length goes through MmToMeters and the angle through DegreesToRadians, so 1.5
            // mm becomes 0.0015 and 45 degrees about 0.7854. The mode-dependent helpers supply the
            // angle, the other distance and the second distance, while the primary distance fills
            // the width and the first and third vertex distances.
            Feature feature = featureManager.InsertFeatureChamfer(
                ToSolidWorksChamferOptions(parameters),
                ToSolidWorksChamferType(parameters),
                MmToMeters(parameters.DistanceMillimeters),
                DegreesToRadians(GetChamferAngle(parameters)),
                MmToMeters(GetChamferOtherDistance(parameters)),
                MmToMeters(parameters.DistanceMillimeters),
                MmToMeters(GetChamferSecondDistance(parameters)),
                MmToMeters(parameters.DistanceMillimeters));

            if (feature == null)
            {
                throw new InvalidOperationException("SolidWorks failed to create the chamfer feature. Verify the selected edges or vertices and chamfer size.");
            }

            string featureName = GetFeatureName(feature);
            if (!string.IsNullOrWhiteSpace(parameters.FeatureName))
            {
                feature.Name = parameters.FeatureName.Trim();
                featureName = GetFeatureName(feature);
            }

            doc.GraphicsRedraw2();
            // The second distance and angle are shown through display helpers because which of
            // them applies depends on the chamfer mode.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Chamfer feature created on {0}; mode={1}; distance={2:0.###} mm; distance2={3}; angle={4}; tangentPropagation={5}; keepFeatures={6}; featureName={7}.",
                string.Join(", ", selectedNames),
                ToParameterValue(parameters.Mode),
                parameters.DistanceMillimeters,
                ChamferSecondDistanceDisplayText(parameters),
                ChamferAngleDisplayText(parameters),
                parameters.TangentPropagation,
                parameters.KeepFeatures,
                string.IsNullOrWhiteSpace(featureName) ? "-" : featureName);
        }

        private static SolidWorksRevolveSelection PrepareRevolveSelection(ModelDoc2 doc, SolidWorksRevolveFeatureParameters parameters)
        {
            // Each target kind leaves the document with the profile selected first and the axis
            // appended; an unknown target value throws instead of guessing.
            switch (parameters.Target)
            {
                case SolidWorksRevolveTarget.CurrentSketch:
                    return PrepareCurrentSketchRevolveSelection(doc, parameters);
                case SolidWorksRevolveTarget.SketchName:
                    return PrepareNamedSketchRevolveSelection(doc, parameters);
                case SolidWorksRevolveTarget.CurrentSelection:
                    return PrepareCurrentSelectionRevolveSelection(doc, parameters);
                default:
                    throw new ArgumentException("Unsupported revolve target.");
            }
        }

        private static string ResolveStepExportPath(string requestedPath, ModelDoc2 doc)
        {
            // A null path is treated as empty, and surrounding whitespace is trimmed before the
            // blank check.
            string path = (requestedPath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                // A null document or blank title falls back to "model"; the title goes through
                // MakeSafeFileName so characters not allowed in file names cannot break the
                // generated path.
                string baseName = MakeSafeFileName(doc == null ? "model" : doc.GetTitle());
                if (string.IsNullOrWhiteSpace(baseName))
                {
                    baseName = "model";
                }
                // Example: a document titled "Bracket" gives a file like "Bracket-<32 hex
                // digits>.step" under the temp folder's velbelix-step-verification subfolder.
                path = Path.Combine(Path.GetTempPath(), "velbelix-step-verification", baseName + "-" + Guid.NewGuid().ToString("N") + ".step");
            }

            // GetFullPath resolves a relative path against the process working directory, so the
            // returned path is absolute whether it was generated or supplied.
            path = Path.GetFullPath(path);
            string extension = Path.GetExtension(path);
            // The extension check ignores case, so "part.STP" is accepted, while "part.step.txt"
            // or a path with no extension is rejected.
            if (!string.Equals(extension, ".step", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".stp", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("stepFilePath must end with .step or .stp.");
            }

            return path;
        }

        private static void ExportStep(ModelDoc2 doc, string filePath, bool overwrite)
        {
            // Missing parent folders are created first, so a fresh path such as the generated temp
            // subfolder can be written on first use.
            string directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // An existing file is deleted before saving when overwrite is allowed, so the size
            // check after SaveAs looks at the newly written file rather than a stale one.
            if (File.Exists(filePath))
            {
                if (!overwrite)
                {
                    throw new IOException("STEP file already exists. Set overwrite=true to replace it: " + filePath);
                }

                File.Delete(filePath);
            }

            int errors = 0;
            int warnings = 0;
            // SaveAs chooses the STEP translator from the .step or .stp extension; the silent
            // option keeps dialogs from blocking the call. Errors and warnings are filled as bit
            // flags.
            bool saved = doc.Extension.SaveAs(
                filePath,
                (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                null,
                ref errors,
                ref warnings);

            // Success needs three things: SaveAs returned true, the file exists, and it is
            // non-empty; otherwise the error and warning codes are put in the message.
            FileInfo info = File.Exists(filePath) ? new FileInfo(filePath) : null;
            if (!saved || info == null || info.Length == 0)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "SolidWorks STEP export failed. errors={0}, warnings={1}, path={2}",
                    errors,
                    warnings,
                    filePath));
            }
        }

        private static string MakeSafeFileName(string value)
        {
            // Blank input gives "model"; any other value is trimmed first.
            string safe = string.IsNullOrWhiteSpace(value) ? "model" : value.Trim();
            char[] invalid = Path.GetInvalidFileNameChars();
            // Each character that the platform reports as invalid in a file name is replaced by an
            // underscore, so on Windows "A/B:C" becomes "A_B_C". The result keeps its length, so
            // non-blank input stays non-blank.
            for (int i = 0; i < invalid.Length; i++)
            {
                safe = safe.Replace(invalid[i], '_');
            }
            return safe;
        }

        private static SolidWorksRevolveSelection PrepareCurrentSketchRevolveSelection(ModelDoc2 doc, SolidWorksRevolveFeatureParameters parameters)
        {
            SketchManager sketchManager = doc == null ? null : doc.SketchManager;
            if (sketchManager == null)
            {
                throw new InvalidOperationException("Unable to access the active document sketch manager.");
            }

            // current_sketch requires a sketch that is open for editing; a closed sketch must use
            // the named-sketch target instead.
            Sketch activeSketch = sketchManager.ActiveSketch;
            if (activeSketch == null)
            {
                throw new InvalidOperationException("There is no active sketch. Create or edit a sketch before using current_sketch.");
            }

            string sketchFeatureName;
            // The feature name is captured while the sketch is still active, because after leaving
            // edit mode the sketch can only be reselected through its feature name.
            if (!TryGetSketchFeatureName(doc, activeSketch, out sketchFeatureName) || string.IsNullOrWhiteSpace(sketchFeatureName))
            {
                throw new InvalidOperationException("eldenix CAD 智能体 could not resolve the active sketch feature name for revolve.");
            }

            // The auto axis is resolved from the live sketch before edit mode is left; it returns
            // null when the caller gave an axis name.
            SolidWorksRevolveAxisCandidate axisCandidate = ResolveAutoRevolveAxis(activeSketch, parameters);

            // InsertSketch(true) leaves sketch edit mode, and the rebuild then turns the sketch
            // into a finished feature that the revolve can consume; a failed rebuild stops here.
            sketchManager.InsertSketch(true);
            if (!doc.ForceRebuild3(false))
            {
                throw new InvalidOperationException("Exited sketch edit mode, but the active document rebuild failed.");
            }

            // Selection is cleared so that the sketch is the first item and no leftover entities
            // leak into the revolve.
            doc.ClearSelection2(true);

            string targetDisplayName;
            // The sketch is selected with append false and mark 0, replacing any selection; the
            // axis is appended afterwards, so this order must hold.
            if (!TrySelectSketchFeatureByName(doc, sketchFeatureName, false, 0, out targetDisplayName))
            {
                throw new InvalidOperationException("Exited the current sketch, but eldenix CAD 智能体 could not reselect it for revolve: " + sketchFeatureName);
            }

            // The axis is appended with mark 16 to the sketch selection. AxisWasAutoSelected is
            // true only when no axis name was given and a construction line was picked.
            string axisDisplayName = SelectRevolveAxis(doc, parameters, axisCandidate, true);
            return new SolidWorksRevolveSelection
            {
                TargetDisplayName = targetDisplayName,
                AxisDisplayName = axisDisplayName,
                AxisWasAutoSelected = axisCandidate != null
            };
        }

        private static SolidWorksRevolveSelection PrepareNamedSketchRevolveSelection(ModelDoc2 doc, SolidWorksRevolveFeatureParameters parameters)
        {
            Sketch sketch;
            string featureName;
            // The named sketch is read without entering edit mode; its segments are needed only to
            // find an automatic axis.
            if (!TryGetSketchByFeatureName(doc, parameters.SketchName.Trim(), out sketch, out featureName))
            {
                throw new InvalidOperationException("Sketch was not found or could not be read for revolve: " + parameters.SketchName.Trim());
            }

            SolidWorksRevolveAxisCandidate axisCandidate = ResolveAutoRevolveAxis(sketch, parameters);

            // Clearing first makes the named sketch the only selected item before the axis is
            // appended.
            doc.ClearSelection2(true);

            string targetDisplayName;
            if (!TrySelectSketchFeatureByName(doc, featureName, false, 0, out targetDisplayName))
            {
                throw new InvalidOperationException("Sketch was not found or could not be selected for revolve: " + featureName);
            }

            string axisDisplayName = SelectRevolveAxis(doc, parameters, axisCandidate, true);
            return new SolidWorksRevolveSelection
            {
                TargetDisplayName = targetDisplayName,
                AxisDisplayName = axisDisplayName,
                AxisWasAutoSelected = axisCandidate != null
            };
        }

        private static SolidWorksRevolveSelection PrepareCurrentSelectionRevolveSelection(ModelDoc2 doc, SolidWorksRevolveFeatureParameters parameters)
        {
            // The user's existing selection is kept as-is: nothing is cleared, no sketch is
            // selected, and no automatic axis is searched for.
            string axisDisplayName = string.Empty;
            if (!string.IsNullOrWhiteSpace(parameters.AxisName))
            {
                // An explicit axis name is appended to whatever is already selected; without one,
                // the axis is expected to be in the current selection already.
                axisDisplayName = SelectRevolveAxis(doc, parameters, null, true);
            }

            // Both labels fall back to "current SolidWorks selection" because the actual entities
            // are not known here.
            return new SolidWorksRevolveSelection
            {
                TargetDisplayName = "current SolidWorks selection",
                AxisDisplayName = string.IsNullOrWhiteSpace(axisDisplayName) ? "current SolidWorks selection" : axisDisplayName,
                AxisWasAutoSelected = false
            };
        }

        private static SolidWorksRevolveAxisCandidate ResolveAutoRevolveAxis(Sketch sketch, SolidWorksRevolveFeatureParameters parameters)
        {
            // An explicit axis name disables auto-detection entirely; null tells the callers to
            // select by name instead.
            if (!string.IsNullOrWhiteSpace(parameters.AxisName))
            {
                return null;
            }

            List<SolidWorksRevolveAxisCandidate> candidates = GetAutoRevolveAxisCandidates(sketch);
            // No construction line is a hard error rather than a silent fallback, since a revolve
            // needs an axis.
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("No construction centerline was found in the revolve sketch. Draw a sketch_centerline or pass axisName.");
            }

            // Sorting puts the longest line first. If the two longest differ by less than 1e-6 m
            // (0.001 mm), the choice is ambiguous and the call fails with the candidate names;
            // lengths 0.05 and 0.03 pick the 0.05 line, while 0.05 and 0.05 throw.
            candidates.Sort(CompareRevolveAxisCandidates);
            if (candidates.Count > 1 && Math.Abs(candidates[0].LengthMeters - candidates[1].LengthMeters) < 0.000001)
            {
                throw new InvalidOperationException("Multiple construction centerline candidates have the same length. Specify axisName. Candidates: " + JoinRevolveAxisCandidateNames(candidates));
            }

            return candidates[0];
        }

        private static List<SolidWorksRevolveAxisCandidate> GetAutoRevolveAxisCandidates(Sketch sketch)
        {
            List<SolidWorksRevolveAxisCandidate> candidates = new List<SolidWorksRevolveAxisCandidate>();
            object[] segments;
            try
            {
                // A null sketch or any COM failure while reading segments yields an empty list,
                // which the caller reports as "no construction centerline found".
                segments = sketch == null ? null : sketch.GetSketchSegments() as object[];
            }
            catch (COMException)
            {
                segments = null;
            }
            catch (InvalidComObjectException)
            {
                segments = null;
            }
            catch (InvalidOperationException)
            {
                segments = null;
            }

            if (segments == null)
            {
                return candidates;
            }

            for (int i = 0; i < segments.Length; i++)
            {
                // Entries that are not sketch segments come out of the cast as null and are
                // rejected by the candidate test.
                SketchSegment segment = segments[i] as SketchSegment;
                if (!IsAutoRevolveAxisCandidate(segment))
                {
                    continue;
                }

                // The segment object is kept so it can be selected directly later; the name is
                // kept as a fallback for selection by ID and for messages.
                candidates.Add(new SolidWorksRevolveAxisCandidate
                {
                    Segment = segment,
                    Name = GetSketchSegmentName(segment),
                    LengthMeters = GetSketchSegmentLength(segment)
                });
            }

            return candidates;
        }

        private static bool IsAutoRevolveAxisCandidate(SketchSegment segment)
        {
            try
            {
                // Only straight construction lines qualify; solid lines, arcs and construction
                // arcs are skipped.
                return segment != null &&
                    segment.GetType() == (int)swSketchSegments_e.swSketchLINE &&
                    segment.ConstructionGeometry;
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

        private static int CompareRevolveAxisCandidates(SolidWorksRevolveAxisCandidate left, SolidWorksRevolveAxisCandidate right)
        {
            // Right is compared with left to sort by descending length; equal lengths fall back to
            // a case-insensitive name order so the sort is repeatable.
            int lengthCompare = right.LengthMeters.CompareTo(left.LengthMeters);
            if (lengthCompare != 0)
            {
                return lengthCompare;
            }

            return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static string JoinRevolveAxisCandidateNames(IList<SolidWorksRevolveAxisCandidate> candidates)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < candidates.Count; i++)
            {
                // Unnamed candidates appear as "(unnamed)" so the error message still shows how
                // many tied.
                names.Add(string.IsNullOrWhiteSpace(candidates[i].Name) ? "(unnamed)" : candidates[i].Name);
            }
            return string.Join(", ", names.ToArray());
        }

        private static string SelectRevolveAxis(ModelDoc2 doc, SolidWorksRevolveFeatureParameters parameters, SolidWorksRevolveAxisCandidate axisCandidate, bool append)
        {
            // An explicit axis name always wins over any automatic candidate; a failed selection
            // throws rather than revolving about the wrong axis.
            if (!string.IsNullOrWhiteSpace(parameters.AxisName))
            {
                string selectedName;
                if (!TrySelectNamedRevolveAxis(doc, parameters.AxisName.Trim(), parameters.AxisType, append, 16, out selectedName))
                {
                    throw new InvalidOperationException("Revolve axis was not found or could not be selected: " + parameters.AxisName.Trim());
                }

                return selectedName;
            }

            // No name and no candidate happens only on the current-selection path, where an empty
            // label means nothing was selected here.
            if (axisCandidate == null)
            {
                return string.Empty;
            }

            // The stored segment object is selected directly first; if that fails and the line has
            // a name, selecting by ID as a sketch segment is tried.
            if (TrySelectSketchSegment(axisCandidate.Segment, append, 16) ||
                (!string.IsNullOrWhiteSpace(axisCandidate.Name) && TrySelectById(doc, axisCandidate.Name, "SKETCHSEGMENT", append, 16)))
            {
                // An unnamed but selected line is reported as "auto construction centerline".
                return string.IsNullOrWhiteSpace(axisCandidate.Name) ? "auto construction centerline" : axisCandidate.Name;
            }

            throw new InvalidOperationException("eldenix CAD 智能体 found an automatic revolve axis but could not select it. Specify axisName explicitly.");
        }

        private static bool TrySelectNamedRevolveAxis(ModelDoc2 doc, string axisName, SolidWorksRevolveAxisType axisType, bool append, int mark, out string selectedName)
        {
            selectedName = string.Empty;
            // A null document or blank name fails quietly; the caller turns false into an error
            // naming the axis.
            if (doc == null || string.IsNullOrWhiteSpace(axisName))
            {
                return false;
            }

            string[] selectionTypes = GetRevolveAxisSelectionTypes(axisType);
            // Types are tried in order and the first successful selection wins; the reported name
            // is the requested name, not one read back from the document.
            for (int i = 0; i < selectionTypes.Length; i++)
            {
                if (TrySelectById(doc, axisName, selectionTypes[i], append, mark))
                {
                    selectedName = axisName;
                    return true;
                }
            }

            return false;
        }

        private static string[] GetRevolveAxisSelectionTypes(SolidWorksRevolveAxisType axisType)
        {
            switch (axisType)
            {
                case SolidWorksRevolveAxisType.SketchSegment:
                    return new string[] { "SKETCHSEGMENT" };
                case SolidWorksRevolveAxisType.ReferenceAxis:
                    return new string[] { "AXIS" };
                case SolidWorksRevolveAxisType.Edge:
                    return new string[] { "EDGE" };
                case SolidWorksRevolveAxisType.Auto:
                    // Auto tries sketch segment, then reference axis, then edge, so a sketch line
                    // and an axis that share a name resolve to the sketch line.
                    return new string[] { "SKETCHSEGMENT", "AXIS", "EDGE" };
                default:
                    throw new ArgumentException("Unsupported revolve axis type.");
            }
        }

        private static SolidWorksMirrorSelection PrepareMirrorFeatureSelection(ModelDoc2 doc, SolidWorksMirrorFeatureParameters parameters)
        {
            // Starting from an empty selection keeps earlier selections out of the mirror set.
            doc.ClearSelection2(true);

            string[] selectedNames = new string[parameters.SelectionNames.Length];
            bool selectionContainsBody = false;
            bool selectionContainsNonBody = false;
            bool selectionContainsFeature = false;
            bool selectionContainsFace = false;

            for (int i = 0; i < parameters.SelectionNames.Length; i++)
            {
                string selectedName;
                SolidWorksMirrorResolvedSelectionType selectionType;
                // The first entity replaces the selection (append false when i is 0) and later
                // ones are appended; any name that cannot be selected aborts the whole call.
                if (!TrySelectMirrorEntity(doc, parameters.SelectionNames[i], parameters.SelectionType, i > 0, out selectedName, out selectionType))
                {
                    throw new InvalidOperationException("Unable to select mirror object: " + parameters.SelectionNames[i] + ". Try setting selectionType to feature, face, or body explicitly.");
                }

                selectedNames[i] = selectedName;
                // Each flag records whether any item resolved to that kind, so face and feature
                // selections may both be true together.
                selectionContainsBody = selectionContainsBody || selectionType == SolidWorksMirrorResolvedSelectionType.Body;
                selectionContainsFeature = selectionContainsFeature || selectionType == SolidWorksMirrorResolvedSelectionType.Feature;
                selectionContainsFace = selectionContainsFace || selectionType == SolidWorksMirrorResolvedSelectionType.Face;
                selectionContainsNonBody = selectionContainsNonBody || selectionType != SolidWorksMirrorResolvedSelectionType.Body;
            }

            // Bodies cannot be mixed with features or faces in one call; this is checked after all
            // items are selected, so the selection stays as built when it throws.
            if (selectionContainsBody && selectionContainsNonBody)
            {
                throw new ArgumentException("mirror_feature cannot mix body selections with feature or face selections in one call.");
            }

            // The mirror plane is appended after all entities, so it is always the last selected
            // item.
            string mirrorPlaneName = SelectMirrorPlane(doc, parameters.MirrorPlane, true);
            return new SolidWorksMirrorSelection
            {
                SelectionNames = selectedNames,
                MirrorPlaneName = mirrorPlaneName,
                MirrorsBodies = selectionContainsBody,
                SelectionTypeLabel = GetMirrorSelectionTypeLabel(selectionContainsBody, selectionContainsFeature, selectionContainsFace)
            };
        }
    }
}
