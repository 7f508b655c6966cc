// Stand-in for the OCCT-based step-verifier.exe: reads a STEP (ISO-10303-21) file and prints, as
// one JSON object on standard output, what it can count or measure from the file's entities:
// solids, faces, edges, vertices, planar faces and the bounding box of the vertices, in millimeters.
// No geometric kernel: volume and face areas are not reported. Exit code 0 when the file was read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calmelia.Velbelix.StepVerifier
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                string text = File.ReadAllText(args[0]);
                int data = text.IndexOf("DATA;", StringComparison.Ordinal);
                if (!text.TrimStart().StartsWith("ISO-10303-21;", StringComparison.Ordinal) || data < 0)
                {
                    throw new InvalidDataException("not an ISO-10303-21 STEP file with a DATA section");
                }

                // Entity instances "#id=TYPE(args);", the type of a complex instance "(A()B())" left empty.
                var entities = new Dictionary<string, KeyValuePair<string, string>>();
                foreach (Match match in Regex.Matches(text.Substring(data), @"(#\d+)\s*=\s*([A-Z0-9_]*)\s*\(((?:'[^']*'|[^;'])*)\)\s*;"))
                {
                    entities[match.Groups[1].Value] = new KeyValuePair<string, string>(match.Groups[2].Value, match.Groups[3].Value);
                }

                Func<string, int> count = type => entities.Values.Count(e => e.Key == type);
                int faces = count("ADVANCED_FACE") + count("FACE_SURFACE");
                int planar = entities.Values.Count(e => (e.Key == "ADVANCED_FACE" || e.Key == "FACE_SURFACE")
                    && IsType(entities, Regex.Matches(e.Value, @"#\d+").Cast<Match>().Last().Value, "PLANE"));
                var points = entities.Values.Where(e => e.Key == "VERTEX_POINT")
                    .Select(e => Regex.Match(e.Value, @"#\d+").Value).Where(entities.ContainsKey)
                    .Select(id => Coordinates(entities[id].Value)).ToList();

                // Lengths are written in the file's unit: metres, millimetres or inches.
                double scale = Regex.IsMatch(text, @"SI_UNIT\s*\(\s*\.MILLI\.\s*,\s*\.METRE\.") ? 1.0
                    : Regex.IsMatch(text, @"SI_UNIT\s*\(\s*\$\s*,\s*\.METRE\.") ? 1000.0
                    : Regex.IsMatch(text, @"'INCH'", RegexOptions.IgnoreCase) ? 25.4 : 1.0;
                var fields = new List<string>
                {
                    "\"ok\":true",
                    "\"solidCount\":" + (count("MANIFOLD_SOLID_BREP") + count("BREP_WITH_VOIDS")),
                    "\"faceCount\":" + faces,
                    "\"edgeCount\":" + count("EDGE_CURVE"),
                    "\"vertexCount\":" + count("VERTEX_POINT"),
                    "\"planarFaceCount\":" + planar
                };
                if (points.Count > 0)
                {
                    string[] axes = { "X", "Y", "Z" };
                    for (int axis = 0; axis < 3; axis++)
                    {
                        double min = points.Min(p => p[axis]) * scale;
                        double max = points.Max(p => p[axis]) * scale;
                        fields.Add(Field("boundingBoxMin" + axes[axis], min));
                        fields.Add(Field("boundingBoxMax" + axes[axis], max));
                        fields.Add(Field("boundingBoxSize" + axes[axis], max - min));
                        fields.Add(Field("center" + axes[axis], (min + max) / 2));
                    }
                }

                Console.WriteLine("{" + string.Join(",", fields) + "}");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("{\"ok\":false,\"message\":\"" + e.Message.Replace("\\", "\\\\").Replace("\"", "'") + "\"}");
                return 1;
            }
        }

        private static bool IsType(Dictionary<string, KeyValuePair<string, string>> entities, string id, string type)
        {
            return entities.ContainsKey(id) && entities[id].Key == type;
        }

        private static double[] Coordinates(string arguments)
        {
            string list = arguments.Substring(arguments.IndexOf('(') + 1).TrimEnd(')', ' ');
            return list.Split(',').Select(v => double.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
        }

        private static string Field(string name, double value)
        {
            return "\"" + name + "Millimeters\":" + value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
