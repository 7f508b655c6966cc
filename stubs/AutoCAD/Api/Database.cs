// Stand-in for AutoCAD's .NET API, namespace Autodesk.AutoCAD.DatabaseServices: an in-memory drawing
// database (symbol tables, blocks, layouts, transactions, purge) that saves as DXF text. Objects are
// changed in place: a transaction hands out the objects themselves and Commit keeps nothing apart.
// Opening an object for write needs the document locked (Document.LockDocument), as in AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public enum DwgVersion { Current = 33, Newest = 33 }

    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, Yards = 10 }

    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18,
        LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50,
        LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100,
        LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211
    }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() { return Value.ToString("X"); }
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject target) { Target = target; }
        internal DBObject Target { get; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Target == null;
        public bool IsValid => Target != null && !Target.IsErased;
        public Handle Handle => Target == null ? default(Handle) : Target.Handle;
        public Database Database => Target?.Database;
        public RXClass ObjectClass => Target == null ? null : new RXClass("AcDb" + Target.GetType().Name, Target.DxfName);
        public bool Equals(ObjectId other) { return ReferenceEquals(Target, other.Target); }
        public override bool Equals(object obj) { return obj is ObjectId && Equals((ObjectId)obj); }
        public override int GetHashCode() { return Target == null ? 0 : Target.GetHashCode(); }
        public static bool operator ==(ObjectId a, ObjectId b) { return a.Equals(b); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !a.Equals(b); }
    }

    public sealed class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public sealed class DBObjectCollection : List<DBObject>
    {
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public abstract class DBObject : IDisposable
    {
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased { get; private set; }
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        /// <summary>
        /// AutoCAD requires the object to be open for write; this stub checks only the document
        /// lock, and the erased object stays in its table or block, hidden from enumerations.
        /// </summary>
        public void Erase()
        {
            Database?.CheckWrite();
            IsErased = true;
        }

        /// <summary>
        /// Only the lock is checked; there is no open state to change.
        /// </summary>
        public void UpgradeOpen() { Database?.CheckWrite(); }

        public virtual object Clone()
        {
            DBObject copy = (DBObject)MemberwiseClone();
            copy.Database = null;
            copy.Handle = default(Handle);
            copy.OwnerId = ObjectId.Null;
            copy.IsErased = false;
            return copy;
        }

        public void Dispose() { }
    }

    public sealed class Transaction : IDisposable
    {
        private readonly Database database;

        internal Transaction(Database database) { this.database = database; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            if (id.IsNull || id.Database != database)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "object is not in this drawing");
            }
            if (mode == OpenMode.ForWrite)
            {
                database.CheckWrite();
            }
            // AutoCAD refuses an erased object here unless it is asked to open erased objects;
            // this stub returns erased targets too.
            return id.Target;
        }

        /// <summary>
        /// In AutoCAD a transaction tracks new objects and, if disposed uncommitted, undoes its
        /// changes; here these three do nothing, so every change stays whether or not Commit is
        /// called.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Dispose() { }
    }

    public class TransactionManager
    {
        private readonly Database database;
        internal TransactionManager(Database database) { this.database = database; }
        public Transaction StartTransaction() { return new Transaction(database); }
    }

    public sealed class Database : IDisposable
    {
        private long nextHandle = 1;

        /// <summary>
        /// Both flags are ignored: every Database gets the default tables, layouts and current
        /// layer, whereas AutoCAD with buildDefaultDrawing false builds no default drawing.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Register(new BlockTable()).ObjectId;
            LayerTableId = Register(new LayerTable()).ObjectId;
            LinetypeTableId = Register(new LinetypeTable()).ObjectId;
            TextStyleTableId = Register(new TextStyleTable()).ObjectId;
            DimStyleTableId = Register(new DimStyleTable()).ObjectId;
            LayoutDictionaryId = Register(new DBDictionary()).ObjectId;
            Insunits = UnitsValue.Millimeters;
            Table<LinetypeTable>(LinetypeTableId).AddRecord(new LinetypeTableRecord { Name = "ByBlock" });
            Table<LinetypeTable>(LinetypeTableId).AddRecord(new LinetypeTableRecord { Name = "ByLayer" });
            ObjectId continuous = Table<LinetypeTable>(LinetypeTableId).AddRecord(new LinetypeTableRecord { Name = "Continuous" });
            // DASHED and CENTER are extra here; AutoCAD's default database holds only ByBlock,
            // ByLayer and Continuous.
            Table<LinetypeTable>(LinetypeTableId).AddRecord(new LinetypeTableRecord { Name = "DASHED" });
            Table<LinetypeTable>(LinetypeTableId).AddRecord(new LinetypeTableRecord { Name = "CENTER" });
            Clayer = Table<LayerTable>(LayerTableId).AddRecord(new LayerTableRecord { Name = "0", LinetypeObjectId = continuous });
            Textstyle = Table<TextStyleTable>(TextStyleTableId).AddRecord(new TextStyleTableRecord { Name = "Standard" });
            Dimstyle = Table<DimStyleTable>(DimStyleTableId).AddRecord(new DimStyleTableRecord { Name = "ISO-25" });
            BlockTable blocks = Table<BlockTable>(BlockTableId);
            ObjectId modelSpace = blocks.AddRecord(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            ObjectId paperSpace = blocks.AddRecord(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            CurrentLayout = AddLayout("Model", modelSpace);
            AddLayout("Layout1", paperSpace);
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public UnitsValue Insunits { get; set; }
        public string Filename { get; internal set; } = string.Empty;
        public TransactionManager TransactionManager { get; }

        /// <summary>Stand-in only: how many document locks are held (Document.LockDocument).</summary>
        internal int LockCount { get; set; }
        internal ObjectId CurrentLayout { get; set; }

        internal void CheckWrite()
        {
            if (LockCount <= 0)
            {
                throw new Runtime.Exception(ErrorStatus.LockViolation, "the document is not locked");
            }
        }

        internal T Register<T>(T obj) where T : DBObject
        {
            obj.Database = this;
            obj.Handle = new Handle(nextHandle++);
            return obj;
        }

        internal T Table<T>(ObjectId id) where T : DBObject { return (T)id.Target; }

        internal ObjectId AddLayout(string name, ObjectId blockId)
        {
            DBDictionary layouts = (DBDictionary)LayoutDictionaryId.Target;
            BlockTableRecord block = (BlockTableRecord)blockId.Target;
            Layout layout = Register(new Layout(name == "Model") { LayoutName = name, TabOrder = layouts.Count, BlockTableRecordId = blockId });
            block.LayoutId = layout.ObjectId;
            layouts.Add(name, layout.ObjectId);
            return layout.ObjectId;
        }

        internal IEnumerable<Entity> AllEntities()
        {
            return Table<BlockTable>(BlockTableId).Records.OfType<BlockTableRecord>().SelectMany(b => b.Entities);
        }

        /// <summary>Keeps in ids only the objects that nothing in the drawing refers to.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            HashSet<string> layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "0", "Defpoints", ((LayerTableRecord)Clayer.Target).Name };
            HashSet<string> linetypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ByBlock", "ByLayer", "Continuous" };
            HashSet<ObjectId> used = new HashSet<ObjectId> { Textstyle, Dimstyle };
            foreach (Entity entity in AllEntities())
            {
                layers.Add(entity.Layer);
                linetypes.Add(entity.Linetype);
                if (entity is BlockReference reference) used.Add(reference.BlockTableRecord);
                if (entity is DBText text) used.Add(text.TextStyleId);
                if (entity is MText mtext) used.Add(mtext.TextStyleId);
                if (entity is Dimension dimension) used.Add(dimension.DimensionStyle);
            }
            foreach (LayerTableRecord layer in Table<LayerTable>(LayerTableId).Records)
            {
                used.Add(layer.LinetypeObjectId);
            }
            ids.RemoveAll(id =>
                used.Contains(id) ||
                (id.Target is LayerTableRecord layer && layers.Contains(layer.Name)) ||
                (id.Target is LinetypeTableRecord linetype && linetypes.Contains(linetype.Name)) ||
                (id.Target is BlockTableRecord block && (block.IsLayout || block.Name.StartsWith("*"))));
        }

        /// <summary>Writes the drawing as DXF text (header, layers, blocks, model space).</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            // AutoCAD's SaveAs writes DWG in the given version; here the version is ignored and
            // the file is DXF text marked AC1032 whatever its extension, without linetype, style
            // or layout tables or paper space.
            List<string> lines = new List<string>();
            Action<int, object> g = (code, value) =>
            {
                lines.Add(code.ToString(CultureInfo.InvariantCulture));
                lines.Add(Convert.ToString(value is double d ? (object)d.ToString("R", CultureInfo.InvariantCulture) : value, CultureInfo.InvariantCulture));
            };
            g(0, "SECTION"); g(2, "HEADER");
            g(9, "$ACADVER"); g(1, "AC1032");
            g(9, "$INSUNITS"); g(70, (int)Insunits);
            g(9, "$CLAYER"); g(8, ((LayerTableRecord)Clayer.Target).Name);
            g(0, "ENDSEC"); g(0, "SECTION"); g(2, "TABLES"); g(0, "TABLE"); g(2, "LAYER");
            foreach (LayerTableRecord layer in Table<LayerTable>(LayerTableId).Records)
            {
                g(0, "LAYER"); g(5, layer.Handle); g(2, layer.Name);
                g(70, (layer.IsFrozen ? 1 : 0) | (layer.IsLocked ? 4 : 0));
                g(62, layer.IsOff ? -layer.Color.ColorIndex : layer.Color.ColorIndex);
                g(6, layer.LinetypeObjectId.IsNull ? "Continuous" : ((SymbolTableRecord)layer.LinetypeObjectId.Target).Name);
            }
            g(0, "ENDTAB"); g(0, "ENDSEC"); g(0, "SECTION"); g(2, "BLOCKS");
            foreach (BlockTableRecord block in Table<BlockTable>(BlockTableId).Records.OfType<BlockTableRecord>().Where(b => !b.IsLayout))
            {
                g(0, "BLOCK"); g(5, block.Handle); g(8, "0"); g(2, block.Name); g(70, 0);
                g(10, block.Origin.X); g(20, block.Origin.Y); g(30, 0.0);
                foreach (Entity entity in block.Entities) entity.WriteDxf(g);
                g(0, "ENDBLK"); g(8, "0");
            }
            g(0, "ENDSEC"); g(0, "SECTION"); g(2, "ENTITIES");
            foreach (Entity entity in ((BlockTableRecord)Table<BlockTable>(BlockTableId)[BlockTableRecord.ModelSpace].Target).Entities)
            {
                entity.WriteDxf(g);
            }
            g(0, "ENDSEC"); g(0, "EOF");
            File.WriteAllLines(fileName, lines);
            Filename = fileName;
        }

        /// <summary>Reads back what SaveAs writes: units, current layer, layers and model-space lines, circles, arcs, polylines and text.</summary>
        internal void ReadDxf(string fileName)
        {
            string[] lines = File.ReadAllLines(fileName);
            List<KeyValuePair<int, string>> pairs = new List<KeyValuePair<int, string>>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code;
                if (!int.TryParse(lines[i].Trim(), out code)) throw new Runtime.Exception(ErrorStatus.InvalidInput, fileName + " is not a DXF text drawing");
                pairs.Add(new KeyValuePair<int, string>(code, lines[i + 1].Trim()));
            }
            string currentLayer = "0", section = string.Empty;
            LockCount++;
            BlockTableRecord modelSpace = (BlockTableRecord)Table<BlockTable>(BlockTableId)[BlockTableRecord.ModelSpace].Target;
            for (int i = 0; i < pairs.Count; i++)
            {
                if (pairs[i].Key == 2 && i > 0 && pairs[i - 1].Value == "SECTION") section = pairs[i].Value;
                if (pairs[i].Key != 0 && pairs[i].Key != 9) continue;
                Dictionary<int, string> g = new Dictionary<int, string>();
                List<double[]> vertices = new List<double[]>();
                for (int j = i + 1; j < pairs.Count && pairs[j].Key != 0 && pairs[j].Key != 9; j++)
                {
                    if (pairs[j].Key == 20 && pairs[i].Value == "LWPOLYLINE") vertices.Add(new[] { D(g, 10), double.Parse(pairs[j].Value, CultureInfo.InvariantCulture), 0 });
                    if (pairs[j].Key == 42 && vertices.Count > 0) vertices[vertices.Count - 1][2] = double.Parse(pairs[j].Value, CultureInfo.InvariantCulture);
                    g[pairs[j].Key] = pairs[j].Value;
                }
                if (pairs[i].Value == "$INSUNITS") Insunits = (UnitsValue)int.Parse(g[70]);
                if (pairs[i].Value == "$CLAYER") currentLayer = g[8];
                if (pairs[i].Value == "LAYER" && g.ContainsKey(2))
                {
                    LayerTable layers = Table<LayerTable>(LayerTableId);
                    if (!layers.Has(g[2])) layers.AddRecord(new LayerTableRecord { Name = g[2] });
                    LayerTableRecord layer = (LayerTableRecord)layers[g[2]].Target;
                    int color = (int)D(g, 62), flags = (int)D(g, 70);
                    layer.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)Math.Abs(color));
                    layer.IsOff = color < 0; layer.IsFrozen = (flags & 1) != 0; layer.IsLocked = (flags & 4) != 0;
                }
                if (section != "ENTITIES") continue;
                Func<int, Point3d> p = code => new Point3d(D(g, code), D(g, code + 10), D(g, code + 20));
                Entity entity = null;
                switch (pairs[i].Value)
                {
                    case "LINE": entity = new Line(p(10), p(11)); break;
                    case "CIRCLE": entity = new Circle(p(10), Vector3d.ZAxis, D(g, 40)); break;
                    case "ARC": entity = new Arc(p(10), D(g, 40), D(g, 50) * Math.PI / 180, D(g, 51) * Math.PI / 180); break;
                    case "TEXT": entity = new DBText { Position = p(10), Height = D(g, 40), TextString = g[1], Rotation = D(g, 50) * Math.PI / 180, TextStyleId = Textstyle }; break;
                    case "MTEXT": entity = new MText { Location = p(10), TextHeight = D(g, 40), Width = D(g, 41), Attachment = (AttachmentPoint)(int)D(g, 71), Contents = g[1], Rotation = D(g, 50) * Math.PI / 180, TextStyleId = Textstyle }; break;
                    case "LWPOLYLINE":
                        Polyline polyline = new Polyline { Closed = D(g, 70) == 1 };
                        vertices.ForEach(v => polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(v[0], v[1]), v[2], 0, 0));
                        entity = polyline;
                        break;
                }
                if (entity == null) continue;
                entity.Layer = g.ContainsKey(8) ? g[8] : "0";
                entity.ColorIndex = g.ContainsKey(62) ? (int)D(g, 62) : 256;
                if (g.ContainsKey(6)) entity.Linetype = g[6];
                if (g.ContainsKey(370)) entity.LineWeight = (LineWeight)(int)D(g, 370);
                modelSpace.AppendEntity(entity);
            }
            LockCount--;
            if (Table<LayerTable>(LayerTableId).Has(currentLayer)) Clayer = Table<LayerTable>(LayerTableId)[currentLayer];
        }

        private static double D(Dictionary<int, string> g, int code)
        {
            return g.ContainsKey(code) ? double.Parse(g[code], CultureInfo.InvariantCulture) : 0;
        }

        public void Dispose() { }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        internal IEnumerable<SymbolTableRecord> Records => records.Where(r => !r.IsErased);

        public bool Has(string key) { return Find(key) != null; }

        public ObjectId this[string key]
        {
            get
            {
                SymbolTableRecord record = Find(key);
                if (record == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);
                return record.ObjectId;
            }
        }

        public ObjectId Add(SymbolTableRecord value)
        {
            Database.CheckWrite();
            return AddRecord(value);
        }

        internal ObjectId AddRecord(SymbolTableRecord value)
        {
            if (string.IsNullOrWhiteSpace(value.Name)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "a name is required");
            if (Has(value.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, value.Name);
            Database.Register(value).OwnerId = ObjectId;
            records.Add(value);
            return value.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() { return Records.Select(r => r.ObjectId).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private SymbolTableRecord Find(string key)
        {
            return Records.FirstOrDefault(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class BlockTable : SymbolTable { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public ObjectId LinetypeObjectId { get; set; }
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord { }

    public sealed class TextStyleTableRecord : SymbolTableRecord { }

    public sealed class DimStyleTableRecord : SymbolTableRecord { }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<Entity> entities = new List<Entity>();

        public Point3d Origin { get; set; }
        public ObjectId LayoutId { get; internal set; }
        public bool IsLayout => !LayoutId.IsNull;
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        /// <summary>
        /// Always false here; external references are not modelled.
        /// </summary>
        public bool IsFromExternalReference => false;
        internal IEnumerable<Entity> Entities => entities.Where(e => !e.IsErased);

        public ObjectId AppendEntity(Entity entity)
        {
            Database.CheckWrite();
            Database.Register(entity).OwnerId = ObjectId;
            entities.Add(entity);
            return entity.ObjectId;
        }

        /// <summary>
        /// Both flags are ignored: the result is every live BlockReference in any block of the
        /// drawing that refers to this record.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            return new ObjectIdCollection(Database.AllEntities().OfType<BlockReference>().Where(r => r.BlockTableRecord == ObjectId).Select(r => r.ObjectId).ToArray());
        }

        public IEnumerator<ObjectId> GetEnumerator() { return Entities.Select(e => e.ObjectId).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();
        public int Count => entries.Count;
        public bool Contains(string entryName) { return entries.Any(e => string.Equals(e.Key, entryName, StringComparison.OrdinalIgnoreCase)); }
        public ObjectId GetAt(string entryName) { return entries.First(e => string.Equals(e.Key, entryName, StringComparison.OrdinalIgnoreCase)).Value; }
        internal void Add(string key, ObjectId value) { entries.Add(new DBDictionaryEntry(key, value)); }
        public IEnumerator<DBDictionaryEntry> GetEnumerator() { return entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
