/*
 * Holds an unchangeable description of a face or edge: its kind (face or edge), a lowercase
 * geometry kind and a list of finite numbers. Face and Edge build instances through Create, which
 * checks the numbers. TryParse rebuilds an instance from the pipe-separated text that Serialize
 * writes, applying the same finiteness rule but returning false instead of throwing. The matcher
 * compares these fields value by value, so stored and newly computed signatures must use the same
 * value order.
 */
using System;
using System.Globalization;
using System.Text;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksGeometrySignature
    {
        /// <summary>
        /// The array is copied on construction and copied again by Values, so neither the caller's
        /// array nor a returned one can change a signature.
        /// </summary>
        private readonly double[] values;

        private SolidWorksGeometrySignature(string kind, string geometryKind, double[] values)
        {
            Kind = kind;
            // The geometry kind is trimmed and lowercased, and a blank one becomes other, so
            // "Plane " and "plane" compare equal in the ordinal matcher.
            GeometryKind = string.IsNullOrWhiteSpace(geometryKind) ? "other" : geometryKind.Trim().ToLowerInvariant();
            this.values = (double[])values.Clone();
        }

        public string Kind { get; private set; }

        public string GeometryKind { get; private set; }

        public double[] Values
        {
            get { return (double[])values.Clone(); }
        }

        public static SolidWorksGeometrySignature Face(string geometryKind, double[] values)
        {
            return Create("face", geometryKind, values);
        }

        public static SolidWorksGeometrySignature Edge(string geometryKind, double[] values)
        {
            return Create("edge", geometryKind, values);
        }

        /// <summary>
        /// Writes the kind, the geometry kind and each value, separated by |, with numbers in
        /// invariant culture and round-trip format. Face("Plane", {200, 5}) gives face|plane|200|5,
        /// and TryParse of that text rebuilds the same values.
        /// </summary>
        public string Serialize()
        {
            var builder = new StringBuilder();
            builder.Append(Kind);
            builder.Append('|');
            builder.Append(GeometryKind);
            for (var i = 0; i < values.Length; i++)
            {
                builder.Append('|');
                builder.Append(values[i].ToString("R", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Needs at least a kind, a geometry kind and one value. The kind is trimmed and lowercased
        /// and must be face or edge. Every value must parse as a finite invariant-culture number.
        /// Any failure returns false and leaves signature null. For example, "Edge| Line |5" gives
        /// kind edge, geometry kind line and values {5}.
        /// </summary>
        public static bool TryParse(string value, out SolidWorksGeometrySignature signature)
        {
            signature = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var parts = value.Split('|');
            if (parts.Length < 3)
            {
                return false;
            }

            var kind = parts[0].Trim().ToLowerInvariant();
            if (!string.Equals(kind, "face", StringComparison.Ordinal) &&
                !string.Equals(kind, "edge", StringComparison.Ordinal))
            {
                return false;
            }

            var parsedValues = new double[parts.Length - 2];
            for (var i = 2; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValues[i - 2]) ||
                    double.IsNaN(parsedValues[i - 2]) ||
                    double.IsInfinity(parsedValues[i - 2]))
                {
                    return false;
                }
            }

            signature = new SolidWorksGeometrySignature(kind, parts[1], parsedValues);
            return true;
        }

        /// <summary>
        /// Throws ArgumentException for a null or empty array and for any NaN or infinite value.
        /// The selection service catches that exception and reports false.
        /// </summary>
        private static SolidWorksGeometrySignature Create(string kind, string geometryKind, double[] values)
        {
            if (values == null || values.Length == 0)
            {
                throw new ArgumentException("Geometry signature values are required.", "values");
            }

            for (var i = 0; i < values.Length; i++)
            {
                if (double.IsNaN(values[i]) || double.IsInfinity(values[i]))
                {
                    throw new ArgumentException("Geometry signature values must be finite.", "values");
                }
            }

            return new SolidWorksGeometrySignature(kind, geometryKind, values);
        }
    }
}
