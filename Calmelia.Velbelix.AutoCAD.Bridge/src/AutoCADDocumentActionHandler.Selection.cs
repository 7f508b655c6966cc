/*
 * Implements AutoCAD actions built around a stored selection of object ids, and actions that add
 * new model-space entities. GetSelection and SelectEntities replace the shared selection field.
 * The edit, copy, transform, explode, join, offset and delete actions read it through
 * LiveSelection and SelectedEntities, which drop ids from other drawings and refuse an empty set.
 * New entities pass through Created or Append, which add them to model space and register them
 * with the handler's transaction. Explode and join replace the selection with their results, and
 * delete clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Calmelia.Velbelix.AutoCAD.Bridge
{
    /// <summary>
    /// Selection, edits of the stored selection, and drawing and annotation in model space.
    /// </summary>
    internal sealed partial class AutoCADDocumentActionHandler
    {
        /// <summary>
        /// Maps the friendly entityType names to DXF class names. "polyline" maps only to
        /// lightweight polylines, and a type not listed here is used upper-cased as a raw DXF name,
        /// so "spline" matches SPLINE.
        /// </summary>
        private static readonly Dictionary<string, string> EntityTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "line", "LINE" }, { "circle", "CIRCLE" }, { "arc", "ARC" }, { "polyline", "LWPOLYLINE" }, { "text", "TEXT" },
            { "mtext", "MTEXT" }, { "block", "INSERT" }, { "dimension", "DIMENSION" }, { "hatch", "HATCH" }
        };

        private string GetSelection(Dictionary<string, object> parameters)
        {
            // SelectImplied reads the selection the user already made in the editor. A prompt that
            // does not return OK stores an empty array instead of keeping the previous selection.
            PromptSelectionResult result = document.Editor.SelectImplied();
            selection = result.Status == PromptStatus.OK ? result.Value.GetObjectIds() : new ObjectId[0];
            return selection.Length == 0 ? "Nothing is selected in AutoCAD; the current selection is empty." :
                "Stored the AutoCAD selection: " + selection.Length + " entities (" + CountByType(selection) + ").";
        }

        private string SelectEntities(Dictionary<string, object> parameters)
        {
            string layer = Text(parameters, "layerName"), type = Text(parameters, "entityType"), block = Text(parameters, "blockName");
            // The DXF filter is chosen in this order: entityType through the table above, then
            // entityType upper-cased, then INSERT when only blockName is given, and otherwise no
            // filter. For example, blockName "BOLT" alone gives INSERT and then matches references
            // named BOLT.
            string dxfName = type.Length == 0 ? (block.Length == 0 ? string.Empty : "INSERT") : EntityTypes.ContainsKey(type) ? EntityTypes[type] : type.ToUpperInvariant();
            // The filters combine with AND, and an empty filter matches everything. With no
            // parameters, every model-space entity is selected on every layer.
            selection = Entities(ModelSpace(OpenMode.ForRead)).Where(entity =>
                (layer.Length == 0 || string.Equals(entity.Layer, layer, StringComparison.OrdinalIgnoreCase)) &&
                (dxfName.Length == 0 || entity.ObjectId.ObjectClass.DxfName == dxfName) &&
                (block.Length == 0 || (entity is BlockReference && string.Equals(((BlockReference)entity).Name, block, StringComparison.OrdinalIgnoreCase))))
                .Select(entity => entity.ObjectId).ToArray();
            return selection.Length == 0 ? "No entities match; the current selection is empty." :
                "Selected " + selection.Length + " entities (" + CountByType(selection) + ").";
        }

        private string InspectSelection(Dictionary<string, object> parameters)
        {
            ObjectId[] live = LiveSelection();
            // maxItems is clamped to 1..100 with a default of 20, so 0 lists one entity and 500
            // lists one hundred. The header line still reports the full live count.
            int maxItems = Math.Max(1, Math.Min(100, (int)Number(parameters, "maxItems", 20)));
            List<string> lines = new List<string> { "Selection: " + live.Length + " entities" + (live.Length > maxItems ? ", showing " + maxItems : string.Empty) + "." };
            foreach (Entity entity in live.Take(maxItems).Select(id => Open<Entity>(id)))
            {
                Curve curve = entity as Curve;
                // For curves, the length is the distance from the start parameter to the end
                // parameter. This one expression serves lines, arcs, polylines and other curve
                // types alike.
                lines.Add(entity.Handle + " " + entity.ObjectId.ObjectClass.DxfName + " | layer " + entity.Layer + " | colour " + entity.Color +
                    " | linetype " + entity.Linetype + " | lineweight " + entity.LineWeight +
                    (curve == null ? string.Empty : " | length " + Number(curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam))) +
                    " | " + Describe(entity));
            }

            return string.Join(Environment.NewLine, lines);
        }

        private string SetSelectionLayer(Dictionary<string, object> parameters)
        {
            string name = Required(parameters, "layerName");
            // The layer is prepared before it is assigned, so entities never point at a layer
            // missing from the drawing.
            Layer(name, true);
            return Edit(entity => entity.Layer = name, "Moved {0} entities to layer " + name + ".");
        }

        private string SetSelectionColor(Dictionary<string, object> parameters)
        {
            int colorIndex = (int)Number(parameters, "colorIndex");
            // The range check runs before any entity is touched, so an out-of-range index leaves
            // the selection unchanged.
            if (colorIndex < 0 || colorIndex > 256)
            {
                throw new ArgumentException("colorIndex must be between 0 (ByBlock) and 256 (ByLayer).");
            }

            return Edit(entity => entity.ColorIndex = colorIndex, "Set colour " + colorIndex + " on {0} entities.");
        }

        private string SetSelectionLineWeight(Dictionary<string, object> parameters)
        {
            int weight = (int)Number(parameters, "lineWeight");
            // Only members of the LineWeight enum pass, so a value such as 27 is rejected before
            // anything changes. The message lists only the non-negative members, after the special
            // negative values.
            if (!Enum.IsDefined(typeof(LineWeight), weight))
            {
                throw new ArgumentException("Invalid lineweight " + weight + ". Use -1 (ByLayer), -2 (ByBlock), -3 (default) or one of " +
                    string.Join(", ", Enum.GetValues(typeof(LineWeight)).Cast<int>().Where(v => v >= 0)) + " (hundredths of a millimetre).");
            }

            return Edit(entity => entity.LineWeight = (LineWeight)weight, "Set lineweight " + (LineWeight)weight + " on {0} entities.");
        }

        private string SetSelectionLinetype(Dictionary<string, object> parameters)
        {
            string name = Required(parameters, "linetypeName");
            LinetypeTable linetypes = Open<LinetypeTable>(database.LinetypeTableId);
            if (!linetypes.Has(name))
            {
                throw new ArgumentException("Linetype '" + name + "' is not loaded in this drawing.");
            }

            // The stored name is read back from the table record, so the entities carry the
            // record's own spelling of the linetype.
            string loaded = Open<LinetypeTableRecord>(linetypes[name]).Name;
            return Edit(entity => entity.Linetype = loaded, "Set linetype " + loaded + " on {0} entities.");
        }

        private string MoveSelection(Dictionary<string, object> parameters)
        {
            Point3d delta = Point(parameters, "delta");
            // delta is read as a point and turned into the vector from the origin to it, so a
            // delta of (10,0,0) moves every entity 10 units along x.
            return Edit(entity => entity.TransformBy(Matrix3d.Displacement(Point3d.Origin.GetVectorTo(delta))), "Moved {0} entities by " + Format(delta) + ".");
        }

        private string CopySelection(Dictionary<string, object> parameters)
        {
            Point3d delta = Point(parameters, "delta");
            // The copies are not added to the selection, so the stored selection still names the
            // originals.
            return "Copied " + Copies(Matrix3d.Displacement(Point3d.Origin.GetVectorTo(delta))) + " by " + Format(delta) + ".";
        }

        private string MirrorSelection(Dictionary<string, object> parameters)
        {
            Point3d first = Point(parameters, "firstPoint"), second = Point(parameters, "secondPoint");
            // Equal points define no mirror line, so the request is refused before anything
            // changes.
            if (first.IsEqualTo(second))
            {
                throw new ArgumentException("The mirror line needs two different points.");
            }

            Matrix3d mirror = Matrix3d.Mirroring(new Line3d(first, second));
            // eraseOriginals defaults to false. When it is true, the originals are mirrored in
            // place rather than copied and erased, so their handles stay the same.
            return Flag(parameters, "eraseOriginals", false) ?
                Edit(entity => entity.TransformBy(mirror), "Mirrored {0} entities; the originals were replaced.") :
                "Mirrored " + Copies(mirror) + "; the originals were kept.";
        }

        private string RotateSelection(Dictionary<string, object> parameters)
        {
            Point3d basePoint = Point(parameters, "basePoint");
            double degrees = Number(parameters, "rotationDegrees");
            // Rotation is about the z axis through basePoint, and degrees are converted to
            // radians. For example, 90 becomes π/2, a counter-clockwise turn when seen from above.
            return Edit(entity => entity.TransformBy(Matrix3d.Rotation(degrees * Math.PI / 180, Vector3d.ZAxis, basePoint)),
                "Rotated {0} entities by " + Number(degrees) + " degrees about " + Format(basePoint) + ".");
        }

        private string ScaleSelection(Dictionary<string, object> parameters)
        {
            Point3d basePoint = Point(parameters, "basePoint");
            double scale = Number(parameters, "scale");
            // Zero and negative factors are refused before any entity is scaled.
            if (scale <= 0)
            {
                throw new ArgumentException("The scale factor must be greater than zero.");
            }

            return Edit(entity => entity.TransformBy(Matrix3d.Scaling(scale, basePoint)), "Scaled {0} entities by " + Number(scale) + " about " + Format(basePoint) + ".");
        }

        private string ExplodeSelection(Dictionary<string, object> parameters)
        {
            // Here eraseOriginals defaults to true, unlike in MirrorSelection.
            bool erase = Flag(parameters, "eraseOriginals", true);
            List<Entity> entities = SelectedEntities();
            List<ObjectId> parts = new List<ObjectId>();
            int exploded = 0;
            foreach (Entity entity in entities)
            {
                DBObjectCollection pieces = new DBObjectCollection();
                // An entity whose Explode throws an AutoCAD exception is skipped and left in the
                // drawing. It is not part of the new selection.
                try
                {
                    entity.Explode(pieces);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    continue;
                }

                // Each piece is added to model space on the layer it came out with, because Append
                // receives null for the layer.
                parts.AddRange(pieces.Cast<Entity>().Select(piece => Append(piece, null)));
                exploded++;
                if (erase)
                {
                    // Only entities that actually exploded are erased.
                    entity.Erase();
                }
            }

            if (exploded == 0)
            {
                // When nothing exploded, nothing was appended or erased, and the stored selection
                // is left as it was.
                throw new InvalidOperationException("None of the " + entities.Count + " selected entities can be exploded.");
            }

            // For example, one block holding four lines plus one entity whose Explode throws
            // reports "Exploded 1 of 2 entities into 4", and the four pieces become the selection.
            selection = parts.ToArray();
            return "Exploded " + exploded + " of " + entities.Count + " entities into " + parts.Count + " (" + CountByType(parts) + ")" +
                (erase ? "; the originals were erased" : string.Empty) + ". The pieces are now the current selection.";
        }

        private string JoinCurves(Dictionary<string, object> parameters)
        {
            bool erase = Flag(parameters, "eraseJoined", true);
            // Entities in the selection that are not curves are ignored, and at least two curves
            // must remain.
            List<Curve> curves = SelectedEntities().OfType<Curve>().ToList();
            if (curves.Count < 2)
            {
                throw new InvalidOperationException("Joining needs at least two selected curves.");
            }

            // JoinEntities needs a polyline to join onto. When the first curve is not a polyline,
            // a two-vertex polyline copying its ends is built and added to the drawing first.
            Polyline primary = curves[0] as Polyline;
            if (primary == null)
            {
                primary = new Polyline();
                // For an arc, the start bulge is tan(totalAngle/4), so a 180° arc gets bulge 1.
                // Any other curve becomes a straight segment, and only X and Y are kept.
                primary.AddVertexAt(0, new Point2d(curves[0].StartPoint.X, curves[0].StartPoint.Y), curves[0] is Arc ? Math.Tan(((Arc)curves[0]).TotalAngle / 4) : 0, 0, 0);
                primary.AddVertexAt(1, new Point2d(curves[0].EndPoint.X, curves[0].EndPoint.Y), 0, 0, 0);
                primary.SetPropertiesFrom(curves[0]);
                Append(primary, null);
            }

            Curve[] others = curves.Skip(1).ToArray();
            // JoinEntities returns the indexes, within others, of the curves it merged. Curves
            // that meet no end of the polyline are left as they are.
            int[] joined = primary.JoinEntities(others);
            if (joined.Length == 0)
            {
                throw new InvalidOperationException("None of the other selected curves meets an end of the first one.");
            }

            if (erase)
            {
                // The joined curves are erased, and so is the first curve when it was replaced by
                // a new polyline. A first curve that was already a polyline is kept, because it is
                // the result.
                foreach (Curve curve in joined.Select(i => others[i]).Concat(curves[0] == primary ? new Curve[0] : new[] { curves[0] }))
                {
                    curve.Erase();
                }
            }

            selection = new[] { primary.ObjectId };
            // The count adds one for the first curve, so three selected curves with two joined
            // report "Joined 3 curves".
            return "Joined " + (joined.Length + 1) + " curves into polyline " + primary.Handle + " (" + primary.NumberOfVertices + " vertices, " +
                (primary.Closed ? "closed" : "open") + ", length " + Number(primary.Length) + ")" + (erase ? "; the joined originals were erased." : ".");
        }

        private string OffsetCurve(Dictionary<string, object> parameters)
        {
            double distance = Number(parameters, "distance");
            string layer = Text(parameters, "layerName");
            List<string> handles = new List<string>();
            foreach (Curve curve in SelectedEntities().OfType<Curve>())
            {
                // One source curve may yield several offset curves, and the sign of distance
                // decides the side. Each result copies the source's properties, and a given
                // layerName then moves it to that layer; the selection itself is not changed.
                foreach (Entity offset in curve.GetOffsetCurves(distance).Cast<Entity>())
                {
                    offset.SetPropertiesFrom(curve);
                    handles.Add(Append(offset, layer.Length == 0 ? null : layer).Handle.ToString());
                }
            }

            if (handles.Count == 0)
            {
                throw new InvalidOperationException("The selection holds no curve to offset.");
            }

            return "Offset by " + Number(distance) + ": created " + handles.Count + " curves (" + string.Join(", ", handles) + ").";
        }

        private string DeleteSelection(Dictionary<string, object> parameters)
        {
            string message = Edit(entity => entity.Erase(), "Deleted {0} entities.");
            // After the erase, the selection is cleared, so later actions start from an empty
            // selection instead of erased ids.
            selection = new ObjectId[0];
            return message;
        }

        private string DrawLine(Dictionary<string, object> parameters)
        {
            return Created("line", new Line(Point(parameters, "start"), Point(parameters, "end")), parameters);
        }

        private string DrawCircle(Dictionary<string, object> parameters)
        {
            double radius = Number(parameters, "radius");
            if (radius <= 0)
            {
                throw new ArgumentException("The radius must be greater than zero.");
            }

            return Created("circle", new Circle(Point(parameters, "center"), Vector3d.ZAxis, radius), parameters);
        }

        /// <summary>The arc through three points, running from start through pointOnArc to end.</summary>
        private string DrawArc(Dictionary<string, object> parameters)
        {
            Point3d a = Point(parameters, "start"), b = Point(parameters, "pointOnArc"), c = Point(parameters, "end");
            // d is four times the signed area of the triangle a, b, c in the XY plane. It is zero
            // for collinear points, and its sign gives the turning direction a→b→c.
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            // The tolerance grows with the distances between the points, so the collinearity test
            // keeps the same meaning at any drawing scale.
            if (Math.Abs(d) < 1e-9 * Math.Max(1, a.DistanceTo(c) * a.DistanceTo(b)))
            {
                throw new ArgumentException("The three arc points are collinear; no arc passes through them.");
            }

            double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, c2 = c.X * c.X + c.Y * c.Y;
            // This is the circumcentre formula, and it always puts the centre at z = 0. Example:
            // a=(1,0), b=(0,1), c=(-1,0) gives d=4 and a2=b2=c2=1, so the centre is (0,0) and the
            // radius is 1.
            Point3d center = new Point3d((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d, (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d, 0);
            // In that example, start is atan2(0,1)=0 and end is atan2(0,-1)=π. Since d>0, the arc
            // runs counter-clockwise from 0 to π and passes through (0,1).
            double start = Math.Atan2(a.Y - center.Y, a.X - center.X), end = Math.Atan2(c.Y - center.Y, c.X - center.X);
            // Counter-clockwise from start to end when pointOnArc lies on that sweep (d > 0), else the other way.
            Arc arc = d > 0 ? new Arc(center, center.DistanceTo(a), start, end) : new Arc(center, center.DistanceTo(a), end, start);
            return Created("arc", arc, parameters);
        }

        private string DrawPolyline(Dictionary<string, object> parameters)
        {
            object value;
            parameters.TryGetValue("points", out value);
            // points must arrive as an array; any other value counts as no points and is refused.
            object[] points = value as object[] ?? new object[0];
            if (points.Length < 2)
            {
                throw new ArgumentException("A polyline needs at least two points.");
            }

            // closed defaults to false, and NewPolyline keeps only the X and Y of each point.
            return Created("polyline", NewPolyline(points.Select(p => ToPoint(p, "points")), Flag(parameters, "closed", false)), parameters);
        }

        private string DrawRectangle(Dictionary<string, object> parameters)
        {
            Point3d first = Point(parameters, "firstCorner"), opposite = Point(parameters, "oppositeCorner");
            // Corners that share an x or a y would make a rectangle of zero width or zero height.
            if (first.X == opposite.X || first.Y == opposite.Y)
            {
                throw new ArgumentException("The rectangle's corners must differ in both x and y.");
            }

            // Corners are laid out in order around the rectangle. For example, (0,0) and (10,5)
            // give (0,0), (10,0), (10,5), (0,5), closed.
            return Created("rectangle", NewPolyline(new[] { first, new Point3d(opposite.X, first.Y, 0), opposite, new Point3d(first.X, opposite.Y, 0) }, true), parameters);
        }

        private string AddAlignedDimension(Dictionary<string, object> parameters)
        {
            // The dimension uses the drawing's current dimension style. Its measurement is read
            // after Created has added it to model space.
            AlignedDimension dimension = new AlignedDimension(Point(parameters, "firstPoint"), Point(parameters, "secondPoint"),
                Point(parameters, "dimensionLinePoint"), Text(parameters, "dimensionText"), database.Dimstyle);
            return Created("aligned dimension", dimension, parameters) + " Measurement: " + Number(dimension.Measurement) + ".";
        }

        private string InsertBlock(Dictionary<string, object> parameters)
        {
            string name = Required(parameters, "blockName");
            BlockTable blocks = Open<BlockTable>(database.BlockTableId);
            // Layout records such as model space are refused too; they are block table records,
            // but they are not blocks to insert.
            if (!blocks.Has(name) || Open<BlockTableRecord>(blocks[name]).IsLayout)
            {
                throw new ArgumentException("Block '" + name + "' is not defined in this drawing.");
            }

            BlockReference reference = new BlockReference(Point(parameters, "insertionPoint"), blocks[name])
            {
                ScaleFactors = new Scale3d(Number(parameters, "scale", 1)),
                Rotation = Number(parameters, "rotationDegrees", 0) * Math.PI / 180
            };
            return Created("block reference of " + name, reference, parameters);
        }

        private string AddHatch(Dictionary<string, object> parameters)
        {
            Dictionary<string, HatchPatternType> types = new Dictionary<string, HatchPatternType>(StringComparer.OrdinalIgnoreCase)
            {
                { "predefined", HatchPatternType.PreDefined }, { "custom", HatchPatternType.CustomDefined }, { "user", HatchPatternType.UserDefined }
            };
            object value;
            parameters.TryGetValue("boundaryPoints", out value);
            List<Point3d> boundary = (value as object[] ?? new object[0]).Select(p => ToPoint(p, "boundaryPoints")).ToList();
            if (boundary.Count < 3)
            {
                throw new ArgumentException("A hatch boundary needs at least three points.");
            }

            string typeName = Text(parameters, "patternType"), pattern = Text(parameters, "patternName");
            HatchPatternType type;
            // An empty patternType means predefined, and names match ignoring case.
            if (!types.TryGetValue(typeName.Length == 0 ? "predefined" : typeName, out type))
            {
                throw new ArgumentException("Unsupported patternType '" + typeName + "'. Use predefined, custom or user.");
            }

            Hatch hatch = new Hatch();
            // The hatch is appended before its pattern and boundary are set, so those are applied
            // to an entity already in model space.
            string message = Created("hatch", hatch, parameters);
            hatch.PatternScale = Number(parameters, "patternScale", 1);
            hatch.PatternAngle = Number(parameters, "angleDegrees", 0) * Math.PI / 180;
            // With no patternName, the SOLID pattern is used.
            hatch.SetHatchPattern(type, pattern.Length == 0 ? "SOLID" : pattern);
            Point2dCollection vertices = new Point2dCollection();
            DoubleCollection bulges = new DoubleCollection();
            // The first point is repeated at the end to close the loop, so three points give four
            // vertices. Every bulge is 0, so the boundary is straight-sided.
            foreach (Point3d point in boundary.Concat(new[] { boundary[0] }))
            {
                vertices.Add(new Point2d(point.X, point.Y));
                bulges.Add(0);
            }

            hatch.AppendLoop(HatchLoopTypes.External | HatchLoopTypes.Polyline, vertices, bulges);
            hatch.EvaluateHatch(true);
            return message + " Pattern " + hatch.PatternName + ", area " + Number(hatch.Area) + ".";
        }

        private string DrawText(Dictionary<string, object> parameters)
        {
            double height = Number(parameters, "height");
            if (height <= 0)
            {
                throw new ArgumentException("The text height must be greater than zero.");
            }

            return Created("text", new DBText
            {
                Position = Point(parameters, "insertionPoint"), TextString = Required(parameters, "text"), Height = height,
                Rotation = Number(parameters, "rotationDegrees", 0) * Math.PI / 180, TextStyleId = database.Textstyle
            }, parameters);
        }

        private string AddMText(Dictionary<string, object> parameters)
        {
            double height = Number(parameters, "height");
            if (height <= 0)
            {
                throw new ArgumentException("The text height must be greater than zero.");
            }

            // Underscores are dropped so that top_left parses as TopLeft. An empty attachment also
            // means TopLeft.
            string attachment = Text(parameters, "attachment").Replace("_", string.Empty);
            AttachmentPoint point;
            // IsDefined is checked as well because Enum.TryParse also accepts numeric strings that
            // name no member.
            if (!Enum.TryParse(attachment.Length == 0 ? "TopLeft" : attachment, true, out point) || !Enum.IsDefined(typeof(AttachmentPoint), point))
            {
                throw new ArgumentException("Unsupported attachment '" + Text(parameters, "attachment") + "'. Use top_left, top_center, top_right, middle_left, middle_center, middle_right, bottom_left, bottom_center or bottom_right.");
            }

            return Created("mtext", new MText
            {
                Location = Point(parameters, "insertionPoint"), Contents = Required(parameters, "text"), TextHeight = height,
                Width = Number(parameters, "width", 0), Rotation = Number(parameters, "rotationDegrees", 0) * Math.PI / 180,
                Attachment = point, TextStyleId = database.Textstyle
            }, parameters);
        }

        /// <summary>The stored selection's entities that still exist in the active drawing.</summary>
        private ObjectId[] LiveSelection()
        {
            // Ids that are no longer valid or that belong to another drawing are left out; the
            // stored field itself is not changed.
            return selection.Where(id => id.IsValid && id.Database == database).ToArray();
        }

        /// <summary>The stored selection opened for write; an empty selection is refused.</summary>
        private List<Entity> SelectedEntities()
        {
            ObjectId[] live = LiveSelection();
            if (live.Length == 0)
            {
                throw new InvalidOperationException("The current selection is empty; run get_autocad_selection or select_entities first.");
            }

            // Every live entity is opened for write, so callers may modify or erase them directly.
            return live.Select(id => Open<Entity>(id, OpenMode.ForWrite)).ToList();
        }

        private string Edit(Action<Entity> change, string message)
        {
            List<Entity> entities = SelectedEntities();
            entities.ForEach(change);
            // message is a format string whose {0} becomes the number of entities changed.
            return string.Format(message, entities.Count);
        }

        /// <summary>Adds a transformed copy of each selected entity; returns "count entities (handles)".</summary>
        private string Copies(Matrix3d transform)
        {
            // Each copy keeps its source's layer, because Append receives null for the layer.
            List<string> handles = SelectedEntities().Select(entity => Append(entity.GetTransformedCopy(transform), null).Handle.ToString()).ToList();
            return handles.Count + " entities (new " + string.Join(", ", handles) + ")";
        }

        /// <summary>Adds an entity to model space; a layer name puts it there (created if missing), null keeps its own.</summary>
        private ObjectId Append(Entity entity, string layer)
        {
            if (layer != null)
            {
                Layer(layer, true);
                entity.Layer = layer;
            }

            ObjectId id = ModelSpace(OpenMode.ForWrite).AppendEntity(entity);
            // Registering the new entity with the handler's transaction ties it to the same commit
            // or rollback as the rest of the action.
            transaction.AddNewlyCreatedDBObject(entity, true);
            return id;
        }

        /// <summary>Adds a new entity on the named layer, or the current one for "", and names its handle.</summary>
        private string Created(string what, Entity entity, Dictionary<string, object> parameters)
        {
            // Database defaults, such as the current layer and colour, are applied first. A given
            // layerName then overrides the layer.
            entity.SetDatabaseDefaults(database);
            string layer = Text(parameters, "layerName");
            ObjectId id = Append(entity, layer.Length == 0 ? null : layer);
            return "Created " + what + " " + id.Handle + " on layer " + entity.Layer + ".";
        }

        private static Polyline NewPolyline(IEnumerable<Point3d> points, bool closed)
        {
            Polyline polyline = new Polyline();
            foreach (Point3d point in points)
            {
                // Each vertex is appended at the end with zero bulge and zero width, keeping only
                // X and Y.
                polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(point.X, point.Y), 0, 0, 0);
            }

            polyline.Closed = closed;
            return polyline;
        }

        private static string Describe(Entity entity)
        {
            if (entity is Line line) return "from " + Format(line.StartPoint) + " to " + Format(line.EndPoint);
            if (entity is Circle circle) return "centre " + Format(circle.Center) + " radius " + Number(circle.Radius);
            if (entity is Arc arc) return "centre " + Format(arc.Center) + " radius " + Number(arc.Radius) + " from " + Format(arc.StartPoint) + " to " + Format(arc.EndPoint);
            if (entity is Polyline polyline) return polyline.NumberOfVertices + " vertices " + string.Join(" ", Enumerable.Range(0, polyline.NumberOfVertices).Select(i => Format(polyline.GetPoint3dAt(i)))) + (polyline.Closed ? " closed" : " open");
            if (entity is DBText text) return "text \"" + text.TextString + "\" at " + Format(text.Position) + " height " + Number(text.Height);
            if (entity is MText mtext) return "mtext \"" + mtext.Contents + "\" at " + Format(mtext.Location) + " height " + Number(mtext.TextHeight) + " " + mtext.Attachment;
            // Only the X scale is shown, and the rotation is converted back to degrees.
            if (entity is BlockReference reference) return "block " + reference.Name + " at " + Format(reference.Position) + " scale " + Number(reference.ScaleFactors.X) + " rotation " + Number(reference.Rotation * 180 / Math.PI);
            // This branch covers every Dimension subclass alike, and the text is shown only when
            // it is non-empty.
            if (entity is Dimension dimension) return "measurement " + Number(dimension.Measurement) + (dimension.DimensionText.Length == 0 ? string.Empty : " text \"" + dimension.DimensionText + "\"");
            if (entity is Hatch hatch) return "pattern " + hatch.PatternName + " area " + Number(hatch.Area);
            // Any other entity type gives an empty description, so its inspection line ends with a
            // bare separator.
            return string.Empty;
        }
    }
}
