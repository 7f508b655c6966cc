// Small working replacement for the ACadSharp library (DWG/DXF reader), which no package registry here
// serves. Only what the agent uses: CadDocument (header version, layers, model-space entities), DxfReader
// for ASCII DXF read for real from its group-code/value pairs, and DwgReader, which refuses binary DWG.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace ACadSharp
{
    public class CadHeader
    {
        public string VersionString { get; set; }
    }

    public class CadDocument
    {
        public CadHeader Header { get; } = new CadHeader();
        public List<Layer> Layers { get; } = new List<Layer>();
        public List<Entity> Entities { get; } = new List<Entity>();
    }
}

namespace ACadSharp.Tables
{
    public class Layer
    {
        public string Name { get; set; }
    }
}

namespace ACadSharp.Entities
{
    public class Entity
    {
        public string ObjectName { get; set; }
        public Layer Layer { get; set; }
    }

    public class TextEntity : Entity
    {
        public string Value { get; set; }
    }

    public class MText : Entity
    {
        public string Value { get; set; }

        /// <summary>The text with MTEXT formatting codes removed (\P gives a line break, \S a^b; gives a/b).</summary>
        public string PlainText
        {
            get
            {
                return Regex.Replace(Value ?? string.Empty, @"\\([\\{}])|\\S([^^/#;]*)[\^/#]([^;]*);|\\[fFHWQTACcp][^;]*;|\\[LlOoKk]|\\P|\\~|[{}]", m =>
                    m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value + "/" + m.Groups[3].Value
                    : m.Value == "\\P" ? "\n" : m.Value == "\\~" ? " " : string.Empty);
            }
        }
    }
}

namespace ACadSharp.IO
{
    public static class DwgReader
    {
        public static CadDocument Read(string path)
        {
            // ACadSharp's DwgReader reads binary DWG; this stub throws NotSupportedException on
            // every call, so no CadDocument ever comes from a .dwg file.
            throw new NotSupportedException("binary DWG cannot be read by this DXF-only replacement reader; save " + Path.GetFileName(path) + " as DXF and analyze that.");
        }
    }

    public static class DxfReader
    {
        public static CadDocument Read(string path)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            // Binary DXF is refused here, while ACadSharp's DxfReader also reads binary DXF.
            if (lines.Length > 0 && lines[0].StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            {
                throw new NotSupportedException("binary DXF is not supported; save the drawing as ASCII DXF.");
            }

            var document = new CadDocument();
            var layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
            string section = null;
            string record = null;
            Entity entity = null;
            for (int index = 0; index + 1 < lines.Length; index += 2)
            {
                int code;
                if (!int.TryParse(lines[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                {
                    throw new InvalidDataException("invalid DXF group code at line " + (index + 1) + ".");
                }

                string value = lines[index + 1].TrimEnd('\r');
                if (code == 0)
                {
                    record = value.Trim();
                    entity = null;
                    if (record == "ENDSEC")
                    {
                        section = null;
                    }
                    else if (section == "ENTITIES" && record != "VERTEX" && record != "SEQEND" && record != "ATTRIB")
                    {
                        entity = record == "TEXT" ? new TextEntity() : record == "MTEXT" ? new MText() : new Entity();
                        entity.ObjectName = record;
                        entity.Layer = GetLayer(layers, "0");
                        document.Entities.Add(entity);
                    }

                    continue;
                }

                if (record == "SECTION" && code == 2)
                {
                    section = value.Trim();
                }
                else if (section == "HEADER" && code == 9)
                {
                    record = value.Trim();
                }
                else if (section == "HEADER" && record == "$ACADVER" && code == 1)
                {
                    document.Header.VersionString = value.Trim();
                }
                else if (section == "TABLES" && record == "LAYER" && code == 2)
                {
                    document.Layers.Add(GetLayer(layers, value.Trim()));
                }
                else if (entity != null)
                {
                    ReadEntityValue(document, layers, entity, code, value);
                }
            }

            return document;
        }

        private static void ReadEntityValue(CadDocument document, Dictionary<string, Layer> layers, Entity entity, int code, string value)
        {
            var text = entity as TextEntity;
            var mtext = entity as MText;
            if (code == 8)
            {
                entity.Layer = GetLayer(layers, value.Trim());
            }
            else if (code == 67 && value.Trim() == "1")
            {
                document.Entities.Remove(entity); // paper-space entity; the document lists model space
            }
            else if (text != null && code == 1)
            {
                text.Value = value;
            }
            else if (mtext != null && (code == 1 || code == 3))
            {
                mtext.Value += value;
            }
        }

        private static Layer GetLayer(Dictionary<string, Layer> layers, string name)
        {
            Layer layer;
            if (!layers.TryGetValue(name, out layer))
            {
                layer = new Layer { Name = name };
                layers.Add(name, layer);
            }

            return layer;
        }
    }
}
