// Plain stand-in for SolidWorks and its interop assemblies: the STEP (ISO-10303-21) export of Extension.SaveAs.
// Each body is written as a MANIFOLD_SOLID_BREP of its bounding box (6 planar faces, 12 edges, 8 vertices), in mm.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SolidWorks.Interop.sldworks
{
    internal static class Step
    {
        internal static string Write(string fileName, List<BodyImpl> bodies)
        {
            var data = new StringBuilder();
            int id = 0;
            int Add(string entity)
            {
                data.Append('#').Append(++id).Append('=').Append(entity).Append(";\n");
                return id;
            }

            string Num(double v) => (v * 1000).ToString("0.0#########", CultureInfo.InvariantCulture);
            string Refs(IEnumerable<int> ids) => "(" + string.Join(",", ids.Select(i => "#" + i)) + ")";
            int Direction(double[] d) => Add("DIRECTION('',(" + string.Join(",", d.Select(c => c.ToString("0.0", CultureInfo.InvariantCulture))) + "))");

            int context = Add("APPLICATION_CONTEXT('core data for automotive mechanical design processes')");
            // The application protocol and the FILE_SCHEMA in the header are always AP214
            // (automotive_design) here, and Write takes no export options, whereas SolidWorks
            // writes AP203 or AP214 according to its STEP export setting.
            Add("APPLICATION_PROTOCOL_DEFINITION('international standard','automotive_design',2000,#" + context + ")");
            int product = Add("PRODUCT('" + fileName + "','" + fileName + "','',(#" + Add("PRODUCT_CONTEXT('',#" + context + ",'mechanical')") + "))");
            int formation = Add("PRODUCT_DEFINITION_FORMATION('','',#" + product + ")");
            int definition = Add("PRODUCT_DEFINITION('design','',#" + formation + ",#" + Add("PRODUCT_DEFINITION_CONTEXT('part definition',#" + context + ",'design')") + ")");
            int shape = Add("PRODUCT_DEFINITION_SHAPE('','',#" + definition + ")");
            int length = Add("(LENGTH_UNIT()NAMED_UNIT(*)SI_UNIT(.MILLI.,.METRE.))");
            int angle = Add("(NAMED_UNIT(*)PLANE_ANGLE_UNIT()SI_UNIT($,.RADIAN.))");
            int solidAngle = Add("(NAMED_UNIT(*)SI_UNIT($,.STERADIAN.)SOLID_ANGLE_UNIT())");
            int uncertainty = Add("UNCERTAINTY_MEASURE_WITH_UNIT(LENGTH_MEASURE(1.E-05),#" + length + ",'distance_accuracy_value','')");
            int representationContext = Add("(GEOMETRIC_REPRESENTATION_CONTEXT(3)GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT((#" + uncertainty + "))GLOBAL_UNIT_ASSIGNED_CONTEXT((#"
                + length + ",#" + angle + ",#" + solidAngle + "))REPRESENTATION_CONTEXT('',''))");
            var items = new List<int> { Add("AXIS2_PLACEMENT_3D('',#" + Add("CARTESIAN_POINT('',(0.,0.,0.))") + ",#" + Direction(new double[] { 0, 0, 1 }) + ",#" + Direction(new double[] { 1, 0, 0 }) + ")") };

            foreach (var body in bodies.Where(b => b.Min != null))
            {
                var corners = V.Corners(body.Min, body.Max).ToArray();
                var points = corners.Select(p => Add("CARTESIAN_POINT('',(" + Num(p[0]) + "," + Num(p[1]) + "," + Num(p[2]) + "))")).ToArray();
                var vertices = points.Select(p => Add("VERTEX_POINT('',#" + p + ")")).ToArray();
                var edges = new Dictionary<(int, int), int>();
                for (int a = 0; a < 3; a++)
                {
                    double[] axis = new double[3];
                    axis[a] = 1;
                    for (int i = 0; i < 8; i++)
                    {
                        if ((i & (1 << a)) == 0)
                        {
                            int j = i | (1 << a);
                            int line = Add("LINE('',#" + points[i] + ",#" + Add("VECTOR('',#" + Direction(axis) + "," + Num(corners[j][a] - corners[i][a]) + ")") + ")");
                            edges[(i, j)] = Add("EDGE_CURVE('',#" + vertices[i] + ",#" + vertices[j] + ",#" + line + ",.T.)");
                        }
                    }
                }

                var faces = new List<int>();
                for (int a = 0; a < 3; a++)
                {
                    int b = (a + 1) % 3, c = (a + 2) % 3;
                    for (int side = 0; side < 2; side++)
                    {
                        var cycle = new[] { 0, 1 << b, (1 << b) | (1 << c), 1 << c }.Select(k => k | (side << a)).ToArray();
                        if (side == 0)
                        {
                            cycle = cycle.Reverse().ToArray();
                        }

                        var oriented = Enumerable.Range(0, 4).Select(k =>
                        {
                            int from = cycle[k], to = cycle[(k + 1) % 4];
                            bool forward = from < to;
                            return Add("ORIENTED_EDGE('',*,*,#" + edges[forward ? (from, to) : (to, from)] + "," + (forward ? ".T." : ".F.") + ")");
                        }).ToList();
                        int bound = Add("FACE_OUTER_BOUND('',#" + Add("EDGE_LOOP('',(" + string.Join(",", oriented.Select(o => "#" + o)) + "))") + ",.T.)");
                        double[] normal = new double[3], reference = new double[3];
                        normal[a] = side == 0 ? -1 : 1;
                        reference[b] = 1;
                        int placement = Add("AXIS2_PLACEMENT_3D('',#" + points[cycle[0]] + ",#" + Direction(normal) + ",#" + Direction(reference) + ")");
                        faces.Add(Add("ADVANCED_FACE('',(#" + bound + "),#" + Add("PLANE('',#" + placement + ")") + ",.T.)"));
                    }
                }

                items.Add(Add("MANIFOLD_SOLID_BREP('" + body.Name + "',#" + Add("CLOSED_SHELL(''," + Refs(faces) + ")") + ")"));
            }

            int representation = Add("ADVANCED_BREP_SHAPE_REPRESENTATION(''," + Refs(items) + ",#" + representationContext + ")");
            Add("SHAPE_DEFINITION_REPRESENTATION(#" + shape + ",#" + representation + ")");
            return "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('SolidWorks stand-in export'),'2;1');\nFILE_NAME('" + fileName + "','"
                + System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
                + "',(''),(''),'SolidWorks stand-in','SolidWorks stand-in','');\nFILE_SCHEMA(('AUTOMOTIVE_DESIGN { 1 0 10303 214 1 1 1 1 }'));\nENDSEC;\nDATA;\n"
                + data + "ENDSEC;\nEND-ISO-10303-21;\n";
        }
    }
}
