/*
 * Reads a DWG or DXF drawing with ACadSharp and summarizes it into a CadDrawingAnalysis: the
 * header version, named layers, a per-type entity tally and the text held by single-line and
 * multi-line text entities. Analyze chooses the reader from the lowercased file extension and
 * hands the loaded document to Populate, which fills the result through its helpers. Exceptions
 * thrown while reading or summarizing are caught and reported through Message with Ok set to
 * false.
 */
using System;
using System.Globalization;
using System.IO;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Calmelia.Velbelix.Agent
{
    internal static class CadSharpDrawingAnalyzer
    {
        public static CadDrawingAnalysis Analyze(string filePath)
        {
            // FilePath and Format are set before any check, so even a failed result reports which
            // file and extension were asked for.
            var result = new CadDrawingAnalysis
            {
                FilePath = filePath,
                Format = GetFormat(filePath)
            };

            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    result.Message = "CAD file path is required.";
                    return result;
                }

                if (!File.Exists(filePath))
                {
                    result.Message = "CAD file was not found: " + filePath + ".";
                    return result;
                }

                CadDocument document;
                // The extension decides the reader: "Part.DWG" gives Format "dwg" and goes to
                // DwgReader, while a path with no extension gives an empty Format and falls to the
                // unsupported branch.
                if (string.Equals(result.Format, "dwg", StringComparison.OrdinalIgnoreCase))
                {
                    document = DwgReader.Read(filePath);
                }
                else if (string.Equals(result.Format, "dxf", StringComparison.OrdinalIgnoreCase))
                {
                    document = DxfReader.Read(filePath);
                }
                else
                {
                    result.Message = "Unsupported CAD file extension. Expected .dwg or .dxf.";
                    return result;
                }

                // Ok is set only after Populate returns without throwing; an exception from either
                // reader or from Populate goes to the catch below instead.
                Populate(document, result);
                result.Ok = true;
                result.Message = "CAD file read successfully.";
                return result;
            }
            catch (Exception exc)
            {
                result.Ok = false;
                result.Message = "ACadSharp failed to read CAD file: " + exc.Message;
                return result;
            }
        }

        private static void Populate(CadDocument document, CadDrawingAnalysis result)
        {
            if (document == null)
            {
                result.Message = "ACadSharp returned no CAD document.";
                return;
            }

            if (document.Header != null)
            {
                result.Version = document.Header.VersionString;
            }

            // Null entries and blank layer names are skipped, so Layers holds only non-blank
            // names.
            foreach (Layer layer in document.Layers)
            {
                if (layer != null && !string.IsNullOrWhiteSpace(layer.Name))
                {
                    result.Layers.Add(layer.Name);
                }
            }

            foreach (Entity entity in document.Entities)
            {
                if (entity == null)
                {
                    continue;
                }

                // Every non-null entity raises both the total and its per-type tally, whether or
                // not it carries text.
                result.EntityCount++;
                AddEntityCount(result, EntityName(entity));

                TextEntity text = entity as TextEntity;
                if (text != null && !string.IsNullOrWhiteSpace(text.Value))
                {
                    result.Texts.Add(new CadDrawingText
                    {
                        Value = text.Value,
                        LayerName = LayerName(entity)
                    });
                    // Once single-line text is recorded, the MText check below is skipped for this
                    // entity.
                    continue;
                }

                MText mtext = entity as MText;
                // PlainText is stored rather than the raw contents, and a blank result adds
                // nothing to Texts.
                if (mtext != null && !string.IsNullOrWhiteSpace(mtext.PlainText))
                {
                    result.Texts.Add(new CadDrawingText
                    {
                        Value = mtext.PlainText,
                        LayerName = LayerName(entity)
                    });
                }
            }
        }

        private static void AddEntityCount(CadDrawingAnalysis result, string entityName)
        {
            // Blank type names share one UNKNOWN bucket; for example, two LINE entities and one
            // blank-named entity leave LINE at 2 and UNKNOWN at 1.
            if (string.IsNullOrWhiteSpace(entityName))
            {
                entityName = "UNKNOWN";
            }

            int existing;
            if (!result.EntityCounts.TryGetValue(entityName, out existing))
            {
                existing = 0;
            }

            result.EntityCounts[entityName] = existing + 1;
        }

        private static string EntityName(Entity entity)
        {
            // Without an ObjectName the CLR type name is used in upper case, so an entity class
            // named Line counts as LINE.
            if (!string.IsNullOrWhiteSpace(entity.ObjectName))
            {
                return entity.ObjectName;
            }

            return entity.GetType().Name.ToUpperInvariant();
        }

        private static string LayerName(Entity entity)
        {
            // An entity without a layer reports an empty layer name rather than null.
            return entity.Layer == null ? string.Empty : entity.Layer.Name;
        }

        private static string GetFormat(string filePath)
        {
            string extension = Path.GetExtension(filePath ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(extension))
            {
                // Strips the leading dot and lowercases with the invariant culture, so ".DXF"
                // becomes "dxf"; null or extensionless paths give an empty string.
                return extension.TrimStart('.').ToLower(CultureInfo.InvariantCulture);
            }

            return string.Empty;
        }
    }
}
