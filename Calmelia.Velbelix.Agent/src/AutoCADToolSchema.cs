/*
 * Helpers that wrap AutoCAD tools as function-call definitions and describe 2D points inside tool
 * parameter schemas.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal static class AutoCADToolSchema
    {
        /// <summary>
        /// Wraps the tool as {type: "function", function: {name, description, parameters}}.
        /// </summary>
        public static Dictionary<string, object> Function(IAutoCADTool tool)
        {
            return new Dictionary<string, object>
            {
                { "type", "function" },
                { "function", new Dictionary<string, object>
                    {
                        { "name", tool.Name },
                        { "description", tool.Description },
                        { "parameters", tool.Parameters }
                    }
                }
            };
        }

        /// <summary>
        /// Both coordinate descriptions are prefixed with the caller's text, for example "Copy
        /// offset vector. X coordinate in drawing units."
        /// </summary>
        public static Dictionary<string, object> Point(string description)
        {
            return ToolSchema.Object(new Dictionary<string, object>
            {
                { "x", ToolSchema.Number(description + " X coordinate in drawing units.") },
                { "y", ToolSchema.Number(description + " Y coordinate in drawing units.") }
            }, "x", "y");
        }
    }
}
