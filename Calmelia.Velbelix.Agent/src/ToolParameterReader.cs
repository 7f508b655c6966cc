/*
 * Reads typed tool arguments out of a string-keyed dictionary of loosely typed values. Every
 * reader first applies the same presence test: a null dictionary, a missing key or a null value
 * all count as absent. On an absent value, required readers throw an ArgumentException that names
 * the key, and optional readers return their default. Numbers, booleans and strings are converted
 * with the invariant culture, so results do not depend on the machine's locale. Conversion errors
 * from Convert propagate to the caller unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calmelia.Velbelix.Agent
{
    internal static class ToolParameterReader
    {
        /// <summary>
        /// Any non-null value is accepted and stringified, so a number 3 becomes "3". An empty or
        /// whitespace string is returned as is, unlike in the defaulted overload.
        /// </summary>
        public static string GetString(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                throw new ArgumentException(key + " is required.");
            }

            return Convert.ToString(data[key], CultureInfo.InvariantCulture);
        }

        public static string GetString(Dictionary<string, object> data, string key, string defaultValue)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                return defaultValue;
            }

            string value = Convert.ToString(data[key], CultureInfo.InvariantCulture);
            // Blank text counts as absent here, so "  " yields defaultValue.
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        public static double GetDouble(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                throw new ArgumentException(key + " is required.");
            }

            // With the invariant culture, "2.5" reads as 2.5 on any locale. Text that cannot be
            // parsed throws FormatException.
            return Convert.ToDouble(data[key], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The default applies only to an absent value; a present value that cannot be converted
        /// still throws.
        /// </summary>
        public static double GetDouble(Dictionary<string, object> data, string key, double defaultValue)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                return defaultValue;
            }

            return Convert.ToDouble(data[key], CultureInfo.InvariantCulture);
        }

        public static bool GetBoolean(Dictionary<string, object> data, string key, bool defaultValue = false)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                return defaultValue;
            }

            // Strings must be "true" or "false" in any letter case, or a FormatException is
            // thrown; a nonzero number gives true.
            return Convert.ToBoolean(data[key], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A present value is converted, never defaulted. A double rounds half to even (2.5 gives
        /// 2, 3.5 gives 4). The string "2.5" throws FormatException, and values outside the Int32
        /// range throw OverflowException.
        /// </summary>
        public static int GetInteger(Dictionary<string, object> data, string key, int defaultValue)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                return defaultValue;
            }

            return Convert.ToInt32(data[key], CultureInfo.InvariantCulture);
        }

        public static int GetInteger(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                throw new ArgumentException(key + " is required.");
            }

            return Convert.ToInt32(data[key], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Error messages for nested values carry the "parameters." prefix. Only a
        /// Dictionary&lt;string, object&gt; is accepted; any other type is reported as not an
        /// object.
        /// </summary>
        public static Dictionary<string, object> GetRequiredObject(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                throw new ArgumentException("parameters." + key + " is required.");
            }

            Dictionary<string, object> value = data[key] as Dictionary<string, object>;
            if (value == null)
            {
                throw new ArgumentException("parameters." + key + " must be an object.");
            }

            return value;
        }

        /// <summary>
        /// An absent value returns defaultValue, which is null unless given. A present value that
        /// is not a dictionary still throws.
        /// </summary>
        public static Dictionary<string, object> GetObject(Dictionary<string, object> data, string key, Dictionary<string, object> defaultValue = null)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                return defaultValue;
            }

            Dictionary<string, object> value = data[key] as Dictionary<string, object>;
            if (value == null)
            {
                throw new ArgumentException("parameters." + key + " must be an object.");
            }

            return value;
        }

        public static object[] GetRequiredArray(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                throw new ArgumentException("parameters." + key + " is required.");
            }

            // Only an object[] passes this cast; a list of any other type fails the cast and gets
            // the same "at least one item" error as an empty array.
            object[] value = data[key] as object[];
            if (value == null || value.Length == 0)
            {
                throw new ArgumentException("parameters." + key + " must contain at least one item.");
            }

            return value;
        }

        /// <summary>
        /// Each element is stringified, so numbers are accepted. A null or blank element fails with
        /// its index, e.g. "parameters.names[2] must be a non-empty string."
        /// </summary>
        public static string[] GetRequiredStringArray(Dictionary<string, object> data, string key)
        {
            object[] values = GetRequiredArray(data, key);
            string[] result = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = Convert.ToString(values[i], CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(result[i]))
                {
                    throw new ArgumentException(string.Format("parameters.{0}[{1}] must be a non-empty string.", key, i));
                }
            }

            return result;
        }
    }
}
