/*
 * Builds a structured snapshot of an open SolidWorks model: its identity, configurations, custom
 * properties, mass properties, feature tree with sketches, and dimensions, plus bodies for parts,
 * a component tree for assemblies or drawing views for drawings. Read is the only entry point. It
 * fills one SolidWorksArchitectureSnapshot in a fixed order and hands its lists down to private
 * readers that append to them. Most SolidWorks property reads go through the Safe* wrappers, so a
 * failed read leaves an empty string, false, zero, null or an empty array in place of the value.
 * Large collections are capped by the constants below, while the separate count fields keep the
 * full size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Stateless static reader. Every method works only on its arguments and the snapshot being
    /// built, so separate calls share nothing.
    /// </summary>
    internal static class SolidWorksArchitectureReader
    {
        /// <summary>
        /// Caps on how many items are turned into detail entries per sketch, per document and per
        /// body. The matching count fields still hold the full totals, so a consumer can tell when
        /// a list was cut short.
        /// </summary>
        private const int MaxSketchSegmentsPerSketch = 40;
        private const int MaxDimensions = 120;
        private const int MaxSelectableFacesPerBody = 500;
        private const int MaxSelectableEdgesPerBody = 500;

        /// <summary>
        /// Collects everything into a new snapshot and returns it. A null doc throws
        /// ArgumentNullException. Any other document type leaves the body, component and
        /// drawing-view lists empty and their counts at their default.
        /// </summary>
        public static SolidWorksArchitectureSnapshot Read(ModelDoc2 doc)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            // ActiveConfiguration is set here, before ReadConfigurations and ReadCustomProperties
            // run, because both of them read it from the snapshot.
            var snapshot = new SolidWorksArchitectureSnapshot
            {
                Title = doc.GetTitle(),
                Path = doc.GetPathName(),
                DocumentType = GetDocumentTypeName(doc.GetType()),
                ActiveConfiguration = GetActiveConfigurationName(doc),
                MaterialName = GetMaterialName(doc)
            };

            ReadConfigurations(doc, snapshot);
            ReadCustomProperties(doc, snapshot);
            snapshot.MassProperties = ReadMassProperties(doc);
            // The feature walk also fills Sketches, so SketchCount can only be taken after it.
            // FeatureCount counts sub-features at every depth, not just the top level.
            ReadFeatureTree(doc, snapshot.Features, snapshot.Sketches);
            snapshot.FeatureCount = CountFeatures(snapshot.Features);
            snapshot.SketchCount = snapshot.Sketches.Count;
            ReadDimensions(doc, snapshot.Dimensions);
            snapshot.DimensionCount = snapshot.Dimensions.Count;

            // Only one of the three type-specific readers runs, chosen by the document type code.
            if (doc.GetType() == (int)swDocumentTypes_e.swDocPART)
            {
                ReadBodies(doc, snapshot.Bodies);
                snapshot.BodyCount = snapshot.Bodies.Count;
            }
            else if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                ReadAssemblyTree(doc, snapshot.Components);
                snapshot.ComponentCount = CountComponents(snapshot.Components);
            }
            else if (doc.GetType() == (int)swDocumentTypes_e.swDocDRAWING)
            {
                ReadDrawingViews(doc, snapshot.DrawingViews);
                snapshot.DrawingViewCount = snapshot.DrawingViews.Count;
            }

            return snapshot;
        }

        /// <summary>
        /// Walks the top-level feature chain in document order and appends one node per feature,
        /// each with its sub-feature subtree already built.
        /// </summary>
        private static void ReadFeatureTree(ModelDoc2 doc, IList<SolidWorksFeatureNode> target, IList<SolidWorksSketchInfo> sketches)
        {
            var feature = doc.FirstFeature() as Feature;
            while (feature != null)
            {
                target.Add(ReadFeatureNode(feature, sketches));
                feature = feature.GetNextFeature() as Feature;
            }
        }

        /// <summary>
        /// Builds a node and recurses depth-first into sub-features. Every feature visited at any
        /// depth is also offered to ReadSketchFromFeature, so sketches nested under other features
        /// still reach the flat sketch list.
        /// </summary>
        private static SolidWorksFeatureNode ReadFeatureNode(Feature feature, IList<SolidWorksSketchInfo> sketches)
        {
            var node = new SolidWorksFeatureNode
            {
                Name = SafeString(() => feature.Name),
                TypeName = SafeString(() => feature.GetTypeName2()),
                IsSuppressed = SafeBool(() => feature.IsSuppressed())
            };

            ReadSketchFromFeature(feature, sketches);
            var child = feature.GetFirstSubFeature() as Feature;
            while (child != null)
            {
                node.SubFeatures.Add(ReadFeatureNode(child, sketches));
                child = child.GetNextSubFeature() as Feature;
            }

            return node;
        }

        /// <summary>
        /// Adds one entry to sketches only when the feature's specific object is a Sketch. Other
        /// features return without adding anything.
        /// </summary>
        private static void ReadSketchFromFeature(Feature feature, IList<SolidWorksSketchInfo> sketches)
        {
            var sketch = SafeObject(() => feature.GetSpecificFeature2()) as Sketch;
            if (sketch == null)
            {
                return;
            }

            var info = new SolidWorksSketchInfo
            {
                FeatureName = SafeString(() => feature.Name),
                FeatureTypeName = SafeString(() => feature.GetTypeName2())
            };

            var segments = SafeObjectArray(() => sketch.GetSketchSegments());
            // SegmentCount keeps the full array length even though only the first
            // MaxSketchSegmentsPerSketch entries are detailed. For example, 55 segments give
            // SegmentCount 55 and at most 40 entries in Segments. Fewer entries result if some of
            // the array elements are not SketchSegment.
            info.SegmentCount = segments == null ? 0 : segments.Length;
            if (segments != null)
            {
                var count = Math.Min(segments.Length, MaxSketchSegmentsPerSketch);
                for (var i = 0; i < count; i++)
                {
                    var segment = segments[i] as SketchSegment;
                    if (segment == null)
                    {
                        continue;
                    }

                    info.Segments.Add(new SolidWorksSketchSegmentInfo
                    {
                        Name = SafeString(() => segment.GetName()),
                        Type = SafeInt(() => segment.GetType()),
                        LengthMillimeters = MetersToMillimeters(SafeDouble(() => segment.GetLength())),
                        ConstructionGeometry = SafeBool(() => segment.ConstructionGeometry)
                    });
                }
            }

            // Sketch points are only counted, never listed.
            var points = SafeObjectArray(() => sketch.GetSketchPoints2());
            info.PointCount = points == null ? 0 : points.Length;
            sketches.Add(info);
        }

        /// <summary>
        /// Adds one entry per configuration name, in the order the document returns the names. A
        /// null names array adds nothing.
        /// </summary>
        private static void ReadConfigurations(ModelDoc2 doc, SolidWorksArchitectureSnapshot snapshot)
        {
            var values = SafeObjectArray(() => doc.GetConfigurationNames());
            if (values == null)
            {
                return;
            }

            for (var i = 0; i < values.Length; i++)
            {
                var name = Convert.ToString(values[i]);
                // A name that cannot be resolved to a Configuration still gets an entry, with an
                // empty Description and NeedsRebuild false.
                var config = SafeObject(() => doc.GetConfigurationByName(name)) as Configuration;
                var item = new SolidWorksConfigurationInfo
                {
                    Name = name,
                    IsActive = string.Equals(name, snapshot.ActiveConfiguration, StringComparison.OrdinalIgnoreCase),
                    Description = config == null ? string.Empty : SafeString(() => config.Description),
                    NeedsRebuild = config != null && SafeBool(() => config.NeedsRebuild)
                };
                snapshot.Configurations.Add(item);
            }
        }

        /// <summary>
        /// Reads two scopes. The manager for the empty name goes into CustomProperties labelled
        /// "Document". The manager for the active configuration goes into
        /// ConfigurationCustomProperties, labelled with that configuration's name. The second read
        /// is skipped when no active name was found.
        /// </summary>
        private static void ReadCustomProperties(ModelDoc2 doc, SolidWorksArchitectureSnapshot snapshot)
        {
            if (doc.Extension != null)
            {
                ReadCustomPropertyScope(doc.Extension.get_CustomPropertyManager(string.Empty), "Document", snapshot.CustomProperties);
                if (!string.IsNullOrWhiteSpace(snapshot.ActiveConfiguration))
                {
                    ReadCustomPropertyScope(doc.Extension.get_CustomPropertyManager(snapshot.ActiveConfiguration), snapshot.ActiveConfiguration, snapshot.ConfigurationCustomProperties);
                }
            }
        }

        /// <summary>
        /// Appends one entry per property name. A null manager or a null names array adds nothing.
        /// </summary>
        private static void ReadCustomPropertyScope(CustomPropertyManager manager, string scope, IList<SolidWorksCustomPropertyInfo> target)
        {
            if (manager == null)
            {
                return;
            }

            var names = SafeObjectArray(() => manager.GetNames());
            if (names == null)
            {
                return;
            }

            for (var i = 0; i < names.Length; i++)
            {
                var name = Convert.ToString(names[i]);
                var rawValue = string.Empty;
                var resolvedValue = string.Empty;
                var wasResolved = false;
                try
                {
                    // The name is passed together with false, and three values come back.
                    manager.Get5(name, false, out rawValue, out resolvedValue, out wasResolved);
                }
                catch
                {
                    // On failure the three values are reset, so whatever part of the out values
                    // was written before the exception is not stored.
                    rawValue = string.Empty;
                    resolvedValue = string.Empty;
                    wasResolved = false;
                }

                target.Add(new SolidWorksCustomPropertyInfo
                {
                    Scope = scope,
                    Name = name,
                    TypeName = SafeString(() => manager.GetType(name)),
                    RawValue = rawValue,
                    ResolvedValue = resolvedValue,
                    WasResolved = wasResolved
                });
            }
        }

        /// <summary>
        /// Returns null when there is no extension object or no mass property object can be
        /// created. Otherwise the values stay in SI units (kg, m³, m², m), unlike the millimeter
        /// fields elsewhere.
        /// </summary>
        private static SolidWorksMassPropertyInfo ReadMassProperties(ModelDoc2 doc)
        {
            if (doc.Extension == null)
            {
                return null;
            }

            var mass = SafeObject(() => doc.Extension.CreateMassProperty()) as MassProperty;
            if (mass == null)
            {
                return null;
            }

            // SafeDoubleArray returns an empty array rather than null, so the length checks below
            // give 0 for any missing coordinate.
            var center = SafeDoubleArray(() => mass.CenterOfMass);
            return new SolidWorksMassPropertyInfo
            {
                MassKilograms = SafeDouble(() => mass.Mass),
                VolumeCubicMeters = SafeDouble(() => mass.Volume),
                SurfaceAreaSquareMeters = SafeDouble(() => mass.SurfaceArea),
                CenterOfMassXMeters = center.Length > 0 ? center[0] : 0,
                CenterOfMassYMeters = center.Length > 1 ? center[1] : 0,
                CenterOfMassZMeters = center.Length > 2 ? center[2] : 0
            };
        }

        /// <summary>
        /// Lists every body of a part. Each body is read with its properties, then its faces, then
        /// its edges. Elements that are not Body2 are skipped.
        /// </summary>
        private static void ReadBodies(ModelDoc2 doc, IList<SolidWorksBodyInfo> target)
        {
            var part = doc as PartDoc;
            if (part == null)
            {
                return;
            }

            var bodies = SafeObjectArray(() => part.GetBodies2((int)swBodyType_e.swAllBodies, true));
            if (bodies == null)
            {
                return;
            }

            for (var i = 0; i < bodies.Length; i++)
            {
                var body = bodies[i] as Body2;
                if (body == null)
                {
                    continue;
                }

                // The body's mass property array is indexed directly: entry 3 is taken as volume,
                // 4 as surface area and 5 as mass. Any index past the end of the array yields 0.
                var massProperties = SafeDoubleArray(() => body.GetMassProperties(1));
                var item = new SolidWorksBodyInfo
                {
                    Name = SafeString(() => body.Name),
                    Type = SafeInt(() => body.GetType()),
                    Visible = SafeBool(() => body.Visible),
                    MassKilograms = massProperties.Length > 5 ? massProperties[5] : 0,
                    VolumeCubicMeters = massProperties.Length > 3 ? massProperties[3] : 0,
                    SurfaceAreaSquareMeters = massProperties.Length > 4 ? massProperties[4] : 0,
                    FaceCount = SafeInt(() => body.GetFaceCount())
                };

                ReadBodyFaces(doc, body, item);
                ReadBodyEdges(doc, body, item);
                target.Add(item);
            }
        }

        /// <summary>
        /// Adds up to MaxSelectableFacesPerBody faces, each with a selector, its feature name, its
        /// area in mm² and a bounding-box center and size.
        /// </summary>
        private static void ReadBodyFaces(ModelDoc2 doc, Body2 body, SolidWorksBodyInfo bodyInfo)
        {
            if (body == null || bodyInfo == null)
            {
                return;
            }

            var values = SafeObjectArray(() => body.GetFaces());
            if (values == null)
            {
                return;
            }

            var count = Math.Min(values.Length, MaxSelectableFacesPerBody);
            for (var i = 0; i < count; i++)
            {
                var face = values[i] as Face2;
                if (face == null)
                {
                    continue;
                }

                var info = new SolidWorksFaceInfo
                {
                    Selector = SolidWorksPersistentSelectionService.CreateFaceSelector(doc, face, bodyInfo.Name, i + 1),
                    Index = i + 1,
                    FaceId = SafeInt(() => face.GetFaceId()),
                    FeatureName = GetFaceFeatureName(face),
                    AreaSquareMillimeters = SquareMetersToSquareMillimeters(SafeDouble(() => face.GetArea()))
                };
                ApplyFaceBoxInfo(face, info);
                bodyInfo.Faces.Add(info);
            }
        }

        /// <summary>
        /// Derives a center and a size from the box array, read as minimum x, y, z followed by
        /// maximum x, y, z. With fewer than six values, the face info keeps its center and size
        /// fields unchanged.
        /// </summary>
        private static void ApplyFaceBoxInfo(Face2 face, SolidWorksFaceInfo faceInfo)
        {
            if (face == null || faceInfo == null)
            {
                return;
            }

            var box = SafeDoubleArray(() => face.GetBox());
            if (box.Length >= 6)
            {
                var xMin = MetersToMillimeters(box[0]);
                var yMin = MetersToMillimeters(box[1]);
                var zMin = MetersToMillimeters(box[2]);
                var xMax = MetersToMillimeters(box[3]);
                var yMax = MetersToMillimeters(box[4]);
                var zMax = MetersToMillimeters(box[5]);
                // Example: an x range of 0.01 to 0.05 m becomes 10 to 50 mm, which gives CenterX
                // 30 and SizeX 40. Math.Abs keeps sizes non-negative even if a minimum exceeds its
                // maximum.
                faceInfo.CenterXMillimeters = (xMin + xMax) / 2.0;
                faceInfo.CenterYMillimeters = (yMin + yMax) / 2.0;
                faceInfo.CenterZMillimeters = (zMin + zMax) / 2.0;
                faceInfo.SizeXMillimeters = Math.Abs(xMax - xMin);
                faceInfo.SizeYMillimeters = Math.Abs(yMax - yMin);
                faceInfo.SizeZMillimeters = Math.Abs(zMax - zMin);
            }
        }

        /// <summary>
        /// Formats "face:&lt;body&gt;:&lt;index&gt;", with "*" for a blank body name. For example,
        /// body "Boss" and index 3 give "face:Boss:3".
        /// </summary>
        private static string BuildFaceSelector(string bodyName, int index)
        {
            return string.Format(CultureInfo.InvariantCulture, "face:{0}:{1}", string.IsNullOrWhiteSpace(bodyName) ? "*" : bodyName, index);
        }

        /// <summary>
        /// Like ReadBodyFaces, but EdgeCount is set from the full edge array before the
        /// MaxSelectableEdgesPerBody cap is applied.
        /// </summary>
        private static void ReadBodyEdges(ModelDoc2 doc, Body2 body, SolidWorksBodyInfo bodyInfo)
        {
            if (body == null || bodyInfo == null)
            {
                return;
            }

            var values = SafeObjectArray(() => body.GetEdges());
            if (values == null)
            {
                return;
            }

            bodyInfo.EdgeCount = values.Length;
            var count = Math.Min(values.Length, MaxSelectableEdgesPerBody);
            for (var i = 0; i < count; i++)
            {
                var edge = values[i] as Edge;
                if (edge == null)
                {
                    continue;
                }

                var info = new SolidWorksEdgeInfo
                {
                    Selector = SolidWorksPersistentSelectionService.CreateEdgeSelector(doc, edge, bodyInfo.Name, i + 1),
                    Index = i + 1
                };
                ApplyEdgeVertexInfo(edge, info);
                bodyInfo.Edges.Add(info);
            }
        }

        /// <summary>
        /// Fills length, center and size for an edge. It first tries the geometry signature from
        /// SolidWorksPersistentSelectionService; if that fails, it falls back to the edge's start
        /// and end vertices.
        /// </summary>
        private static void ApplyEdgeVertexInfo(Edge edge, SolidWorksEdgeInfo edgeInfo)
        {
            if (edge == null || edgeInfo == null)
            {
                return;
            }

            SolidWorksGeometrySignature signature;
            if (SolidWorksPersistentSelectionService.TryCreateEdgeSignature(edge, out signature))
            {
                // Signature values are read by position: 0 is length, 1 to 3 are the center x, y,
                // z, and 4 to 6 are the sizes x, y, z. All of them are stored as given, without
                // unit conversion here.
                var values = signature.Values;
                edgeInfo.LengthMillimeters = values[0];
                edgeInfo.CenterXMillimeters = values[1];
                edgeInfo.CenterYMillimeters = values[2];
                edgeInfo.CenterZMillimeters = values[3];
                edgeInfo.SizeXMillimeters = values[4];
                edgeInfo.SizeYMillimeters = values[5];
                edgeInfo.SizeZMillimeters = values[6];
                return;
            }

            var start = SafeObject(() => edge.GetStartVertex()) as Vertex;
            var end = SafeObject(() => edge.GetEndVertex()) as Vertex;
            var startPoint = start == null ? new double[0] : SafeDoubleArray(() => start.GetPoint());
            var endPoint = end == null ? new double[0] : SafeDoubleArray(() => end.GetPoint());
            // The fallback needs both endpoints with at least three coordinates each. Otherwise
            // every measurement field stays as it was.
            if (startPoint.Length >= 3 && endPoint.Length >= 3)
            {
                var x1 = MetersToMillimeters(startPoint[0]);
                var y1 = MetersToMillimeters(startPoint[1]);
                var z1 = MetersToMillimeters(startPoint[2]);
                var x2 = MetersToMillimeters(endPoint[0]);
                var y2 = MetersToMillimeters(endPoint[1]);
                var z2 = MetersToMillimeters(endPoint[2]);
                edgeInfo.CenterXMillimeters = (x1 + x2) / 2.0;
                edgeInfo.CenterYMillimeters = (y1 + y2) / 2.0;
                edgeInfo.CenterZMillimeters = (z1 + z2) / 2.0;
                edgeInfo.SizeXMillimeters = Math.Abs(x2 - x1);
                edgeInfo.SizeYMillimeters = Math.Abs(y2 - y1);
                edgeInfo.SizeZMillimeters = Math.Abs(z2 - z1);
                // Length here is the straight distance between the endpoints. For example, start
                // (0, 0, 0) m and end (0.03, 0.04, 0) m give sizes 30, 40 and 0 mm and a length of
                // 50 mm.
                edgeInfo.LengthMillimeters = Math.Sqrt(
                    (edgeInfo.SizeXMillimeters * edgeInfo.SizeXMillimeters) +
                    (edgeInfo.SizeYMillimeters * edgeInfo.SizeYMillimeters) +
                    (edgeInfo.SizeZMillimeters * edgeInfo.SizeZMillimeters));
            }
        }

        /// <summary>
        /// Formats "edge:&lt;body&gt;:&lt;index&gt;", with "*" for a blank body name, in the same
        /// pattern as BuildFaceSelector.
        /// </summary>
        private static string BuildEdgeSelector(string bodyName, int index)
        {
            return string.Format(CultureInfo.InvariantCulture, "edge:{0}:{1}", string.IsNullOrWhiteSpace(bodyName) ? "*" : bodyName, index);
        }

        /// <summary>
        /// Uses the face's owning feature and falls back to its seed feature. Returns an empty
        /// string when neither can be read as a Feature.
        /// </summary>
        private static string GetFaceFeatureName(Face2 face)
        {
            var feature = SafeObject(() => face.GetFeature()) as Feature;
            if (feature == null)
            {
                feature = SafeObject(() => face.GetSeedFeature()) as Feature;
            }

            return feature == null ? string.Empty : SafeString(() => feature.Name);
        }

        /// <summary>
        /// Walks the document's annotation chain and keeps only display dimensions that resolve to
        /// a Dimension. It stops at the end of the chain or once MaxDimensions entries have been
        /// added, so annotations that are not dimensions do not count toward the cap.
        /// </summary>
        private static void ReadDimensions(ModelDoc2 doc, IList<SolidWorksDimensionInfo> target)
        {
            var annotation = SafeObject(() => doc.GetFirstAnnotation2()) as Annotation;
            while (annotation != null && target.Count < MaxDimensions)
            {
                var type = SafeInt(() => annotation.GetType());
                if (type == (int)swAnnotationType_e.swDisplayDimension)
                {
                    var displayDimension = SafeObject(() => annotation.GetSpecificAnnotation()) as DisplayDimension;
                    // Only the first dimension of each display dimension, index 0, is read.
                    var dimension = displayDimension == null ? null : SafeObject(() => displayDimension.GetDimension2(0)) as Dimension;
                    if (dimension != null)
                    {
                        // SystemValue is stored both as read, in meters, and scaled to
                        // millimeters. For example, 0.025 is stored as 25 mm.
                        var value = SafeDouble(() => dimension.SystemValue);
                        target.Add(new SolidWorksDimensionInfo
                        {
                            Name = SafeString(() => dimension.Name),
                            FullName = SafeString(() => dimension.FullName),
                            DisplayName = displayDimension == null ? string.Empty : SafeString(() => displayDimension.GetNameForSelection()),
                            Type = SafeInt(() => dimension.GetType()),
                            SystemValueMeters = value,
                            ValueMillimeters = MetersToMillimeters(value)
                        });
                    }
                }

                // A failed read of the next annotation yields null, which ends the loop.
                annotation = SafeObject(() => annotation.GetNext3()) as Annotation;
            }
        }

        /// <summary>
        /// Starts from the root component of the active configuration. The root itself is not
        /// added; its children become the top level of target. Without an active configuration or a
        /// root component, nothing is added.
        /// </summary>
        private static void ReadAssemblyTree(ModelDoc2 doc, IList<SolidWorksComponentNode> target)
        {
            var config = doc.ConfigurationManager == null ? null : doc.ConfigurationManager.ActiveConfiguration;
            if (config == null)
            {
                return;
            }

            var rootComponent = config.GetRootComponent3(true);
            if (rootComponent == null)
            {
                return;
            }

            AddComponentChildren(rootComponent.GetChildren() as object[], target);
        }

        /// <summary>
        /// Depth-first walk. Each component's node is added before its children are read into that
        /// node's Children list. Elements that are not Component2 are skipped together with their
        /// whole subtree.
        /// </summary>
        private static void AddComponentChildren(object[] components, IList<SolidWorksComponentNode> target)
        {
            if (components == null)
            {
                return;
            }

            for (var i = 0; i < components.Length; i++)
            {
                var component = components[i] as Component2;
                if (component == null)
                {
                    continue;
                }

                var node = ReadComponentNode(component);
                target.Add(node);
                AddComponentChildren(component.GetChildren() as object[], node.Children);
            }
        }

        private static SolidWorksComponentNode ReadComponentNode(Component2 component)
        {
            return new SolidWorksComponentNode
            {
                Name = SafeString(() => component.Name2),
                Path = SafeString(() => component.GetPathName()),
                ReferencedConfiguration = SafeString(() => component.ReferencedConfiguration),
                IsSuppressed = SafeBool(() => component.GetSuppression() == (int)swComponentSuppressionState_e.swComponentSuppressed),
                IsHidden = SafeBool(() => component.Visible == (int)swComponentVisibilityState_e.swComponentHidden)
            };
        }

        /// <summary>
        /// Adds one node per view in the chain from GetFirstView, the first view included. A
        /// document that is not a DrawingDoc adds nothing.
        /// </summary>
        private static void ReadDrawingViews(ModelDoc2 doc, IList<SolidWorksDrawingViewNode> target)
        {
            var drawing = doc as DrawingDoc;
            if (drawing == null)
            {
                return;
            }

            var view = drawing.GetFirstView() as View;
            while (view != null)
            {
                // The referenced document is read through SafeModelDoc. When it is null, the title
                // and path are stored as empty strings.
                var referencedDoc = SafeModelDoc(() => view.ReferencedDocument);
                target.Add(new SolidWorksDrawingViewNode
                {
                    Name = SafeString(() => view.GetName2()),
                    ReferencedConfiguration = SafeString(() => view.ReferencedConfiguration),
                    ReferencedDocumentTitle = referencedDoc == null ? string.Empty : referencedDoc.GetTitle(),
                    ReferencedDocumentPath = referencedDoc == null ? string.Empty : referencedDoc.GetPathName()
                });
                view = view.GetNextView() as View;
            }
        }

        /// <summary>
        /// Returns the active configuration's name, or an empty string when there is no
        /// configuration manager, no active configuration or the read throws.
        /// </summary>
        private static string GetActiveConfigurationName(ModelDoc2 doc)
        {
            return SafeString(delegate
            {
                var config = doc.ConfigurationManager == null ? null : doc.ConfigurationManager.ActiveConfiguration;
                return config == null ? string.Empty : config.Name;
            });
        }

        /// <summary>
        /// For parts, asks for the material of the active configuration. When a database name comes
        /// back, it is appended in parentheses, so material "M" from database "D" gives "M (D)".
        /// Other document types use MaterialIdName.
        /// </summary>
        private static string GetMaterialName(ModelDoc2 doc)
        {
            if (doc.GetType() == (int)swDocumentTypes_e.swDocPART)
            {
                var part = doc as PartDoc;
                if (part != null)
                {
                    var database = string.Empty;
                    var name = SafeString(() => part.GetMaterialPropertyName2(GetActiveConfigurationName(doc), out database));
                    return string.IsNullOrWhiteSpace(database) ? name : name + " (" + database + ")";
                }
            }

            return SafeString(() => doc.MaterialIdName);
        }

        /// <summary>
        /// Maps the three known type codes to labels. Any other code gives "Unknown (n)", with n
        /// being the code.
        /// </summary>
        private static string GetDocumentTypeName(int documentType)
        {
            switch (documentType)
            {
                case (int)swDocumentTypes_e.swDocPART:
                    return "Part";
                case (int)swDocumentTypes_e.swDocASSEMBLY:
                    return "Assembly";
                case (int)swDocumentTypes_e.swDocDRAWING:
                    return "Drawing";
                default:
                    return string.Format("Unknown ({0})", documentType);
            }
        }

        /// <summary>
        /// Counts every node at every depth. For example, two top-level features, one holding three
        /// sub-features, give 5.
        /// </summary>
        private static int CountFeatures(IList<SolidWorksFeatureNode> features)
        {
            var count = 0;
            for (var i = 0; i < features.Count; i++)
            {
                count++;
                count += CountFeatures(features[i].SubFeatures);
            }

            return count;
        }

        /// <summary>
        /// Same recursive count as CountFeatures, applied to component Children.
        /// </summary>
        private static int CountComponents(IList<SolidWorksComponentNode> components)
        {
            var count = 0;
            for (var i = 0; i < components.Count; i++)
            {
                count++;
                count += CountComponents(components[i].Children);
            }

            return count;
        }

        private static double MetersToMillimeters(double value)
        {
            return value * 1000.0;
        }

        private static double SquareMetersToSquareMillimeters(double value)
        {
            return value * 1000000.0;
        }

        /// <summary>
        /// The Safe* helpers run a read and turn any exception into a fixed fallback. SafeString
        /// also turns null into an empty string.
        /// </summary>
        private static string SafeString(Func<string> read)
        {
            try
            {
                return read() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool SafeBool(Func<bool> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return false;
            }
        }

        private static int SafeInt(Func<int> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return 0;
            }
        }

        private static double SafeDouble(Func<double> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return 0;
            }
        }

        private static object SafeObject(Func<object> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the read fails, returns null or returns something other than an object
        /// array.
        /// </summary>
        private static object[] SafeObjectArray(Func<object> read)
        {
            var value = SafeObject(read);
            if (value == null)
            {
                return null;
            }

            return value as object[];
        }

        private static double[] SafeDoubleArray(Func<object> read)
        {
            var value = SafeObject(read);
            if (value == null)
            {
                return new double[0];
            }

            var typed = value as double[];
            if (typed != null)
            {
                return typed;
            }

            var arr = value as object[];
            if (arr == null)
            {
                return new double[0];
            }

            var result = new double[arr.Length];
            for (var i = 0; i < arr.Length; i++)
            {
                result[i] = Convert.ToDouble(arr[i]);
            }

            return result;
        }

        /// <summary>
        /// Same pattern as SafeObject, but typed as ModelDoc2 so callers can use the document's
        /// members without casting.
        /// </summary>
        private static ModelDoc2 SafeModelDoc(Func<ModelDoc2> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }
    }
}
