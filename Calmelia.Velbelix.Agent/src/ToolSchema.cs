/*
 * Builds JSON-Schema-style dictionaries that describe tools for a JSON serializer. Function wraps
 * a tool's name, description and parameter schema in a "type": "function" declaration. The
 * remaining builders compose that parameter schema: Object holds named property schemas built by
 * Array, String, StringEnum, Boolean, Number and Integer. Each call returns a new dictionary.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal static class ToolSchema
    {
        /// <summary>
        /// tool.Parameters is inserted as given, so it is expected to already be a schema such as
        /// Object returns.
        /// </summary>
        public static Dictionary<string, object> Function(ISolidWorksTool tool)
        {
            return new Dictionary<string, object>
            {
                { "type", "function" },
                {
                    "function",
                    new Dictionary<string, object>
                    {
                        { "name", tool.Name },
                        { "description", tool.Description },
                        { "parameters", tool.Parameters }
                    }
                }
            };
        }

        /// <summary>
        /// Because Object always sets additionalProperties to false, this schema describes a tool
        /// that takes no arguments and allows none.
        /// </summary>
        public static Dictionary<string, object> EmptyObject()
        {
            return Object(new Dictionary<string, object>());
        }

        /// <summary>
        /// With no required names, required is an empty array and every property is optional.
        /// additionalProperties false excludes any key not listed in properties.
        /// </summary>
        public static Dictionary<string, object> Object(Dictionary<string, object> properties, params string[] required)
        {
            return new Dictionary<string, object>
            {
                { "type", "object" },
                { "properties", properties },
                { "required", required },
                { "additionalProperties", false }
            };
        }

        public static Dictionary<string, object> Array(string description, Dictionary<string, object> itemSchema)
        {
            return new Dictionary<string, object>
            {
                { "type", "array" },
                { "description", description },
                { "items", itemSchema }
            };
        }

        public static Dictionary<string, object> String(string description)
        {
            return new Dictionary<string, object>
            {
                { "type", "string" },
                { "description", description }
            };
        }

        public static Dictionary<string, object> StringEnum(string description, params string[] values)
        {
            // StringEnum("unit", "mm", "inch") gives type string, the description, and enum ["mm",
            // "inch"].
            Dictionary<string, object> schema = String(description);
            schema.Add("enum", values);
            return schema;
        }

        public static Dictionary<string, object> Boolean(string description)
        {
            return new Dictionary<string, object>
            {
                { "type", "boolean" },
                { "description", description }
            };
        }

        public static Dictionary<string, object> Number(string description, double? minimum = null)
        {
            Dictionary<string, object> schema = new Dictionary<string, object>
            {
                { "type", "number" },
                { "description", description }
            };
            if (minimum.HasValue)
            {
                // The bound is exclusive: Number("size", 0) rules out 0 itself but allows 0.001.
                // Integer's minimum, by contrast, is inclusive.
                schema.Add("exclusiveMinimum", minimum.Value);
            }

            return schema;
        }

        public static Dictionary<string, object> Integer(string description, int? minimum = null, int? maximum = null)
        {
            Dictionary<string, object> schema = new Dictionary<string, object>
            {
                { "type", "integer" },
                { "description", description }
            };
            // Both bounds are inclusive: Integer("count", 1, 10) allows 1 through 10. Either bound
            // is emitted only when given.
            if (minimum.HasValue)
            {
                schema.Add("minimum", minimum.Value);
            }
            if (maximum.HasValue)
            {
                schema.Add("maximum", maximum.Value);
            }

            return schema;
        }
    }
}
