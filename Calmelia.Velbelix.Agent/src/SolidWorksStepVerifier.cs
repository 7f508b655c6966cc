/*
 * Runs an external verifier program on a STEP file, copies the numbers from the JSON object it
 * prints onto a result, and turns each limit the caller asked for into a named pass/fail check.
 * Verify first resolves the verifier path and calls RunVerifier to get the parsed report. It then
 * fills the result by reflection and calls AddCount and AddLimit, which append to result.Checks.
 * The final verdict needs both the verifier's own ok flag and every appended check to pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Runs the external STEP verifier on a file. The verifier prints one JSON object whose keys
    /// name the measured fields of SolidWorksStepVerificationResult ("ok" and "message" aside);
    /// the requested limits are then applied as checks.
    /// </summary>
    internal static class SolidWorksStepVerifier
    {
        public static SolidWorksStepVerificationResult Verify(SolidWorksStepVerificationParameters parameters, string stepFilePath)
        {
            // A null parameter object is replaced by a default one, so the rest of the method
            // never has to test for null.
            parameters = parameters ?? new SolidWorksStepVerificationParameters();
            // The verifier is looked for in three places in turn: the trimmed path from the
            // parameters, then the VELBELIX_STEP_VERIFIER_PATH environment variable, then
            // step-verifier.exe in the application base directory.
            string verifierPath = !string.IsNullOrWhiteSpace(parameters.VerifierPath) ? parameters.VerifierPath.Trim()
                : Environment.GetEnvironmentVariable("VELBELIX_STEP_VERIFIER_PATH");
            if (string.IsNullOrWhiteSpace(verifierPath))
            {
                verifierPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "step-verifier.exe");
            }

            var result = new SolidWorksStepVerificationResult { StepFilePath = stepFilePath, VerifierPath = verifierPath };
            Dictionary<string, object> report;
            try
            {
                report = RunVerifier(verifierPath, stepFilePath);
            }
            catch (Exception e)
            {
                // Any failure to find or start the verifier, or to parse its output, ends here.
                // The result then carries this message but no measured values and no checks, and
                // this method does not set Passed.
                result.VerifierMessage = "The STEP verifier could not be run: " + e.Message;
                return result;
            }

            foreach (KeyValuePair<string, object> entry in report)
            {
                // Each report key is matched to a public property of the result, ignoring case, so
                // "faceCount" fills FaceCount. Keys with no matching property are skipped.
                var property = typeof(SolidWorksStepVerificationResult).GetProperty(entry.Key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                // GetUnderlyingType returns null for any property that is not Nullable<T>, so such
                // properties are skipped. That includes the string VerifierMessage, which is
                // filled separately below.
                Type type = property == null ? null : Nullable.GetUnderlyingType(property.PropertyType);
                if (type != null && entry.Value != null)
                {
                    // Convert.ChangeType turns the deserialized JSON number into the property's
                    // underlying type, for example a whole number into a double for a size. A JSON
                    // null leaves the property null.
                    property.SetValue(result, Convert.ChangeType(entry.Value, type, CultureInfo.InvariantCulture));
                }
            }

            object message;
            result.VerifierMessage = report.TryGetValue("message", out message) ? Convert.ToString(message, CultureInfo.InvariantCulture) : null;
            // Each requested count adds one check, and each requested range adds one or two. A
            // quantity the verifier did not report still gets its check, and that check fails.
            AddCount(result, "solidCount", parameters.HasExpectedSolidCount, parameters.ExpectedSolidCount, result.SolidCount);
            AddCount(result, "faceCount", parameters.HasExpectedFaceCount, parameters.ExpectedFaceCount, result.FaceCount);
            AddCount(result, "edgeCount", parameters.HasExpectedEdgeCount, parameters.ExpectedEdgeCount, result.EdgeCount);
            AddCount(result, "vertexCount", parameters.HasExpectedVertexCount, parameters.ExpectedVertexCount, result.VertexCount);
            AddCount(result, "planarFaceCount", parameters.HasExpectedPlanarFaceCount, parameters.ExpectedPlanarFaceCount, result.PlanarFaceCount);
            AddLimit(result, "boundingBoxSizeX", parameters.HasMinBoundingBoxSizeXMillimeters, parameters.MinBoundingBoxSizeXMillimeters, parameters.HasMaxBoundingBoxSizeXMillimeters, parameters.MaxBoundingBoxSizeXMillimeters, result.BoundingBoxSizeXMillimeters);
            AddLimit(result, "boundingBoxSizeY", parameters.HasMinBoundingBoxSizeYMillimeters, parameters.MinBoundingBoxSizeYMillimeters, parameters.HasMaxBoundingBoxSizeYMillimeters, parameters.MaxBoundingBoxSizeYMillimeters, result.BoundingBoxSizeYMillimeters);
            AddLimit(result, "boundingBoxSizeZ", parameters.HasMinBoundingBoxSizeZMillimeters, parameters.MinBoundingBoxSizeZMillimeters, parameters.HasMaxBoundingBoxSizeZMillimeters, parameters.MaxBoundingBoxSizeZMillimeters, result.BoundingBoxSizeZMillimeters);
            AddLimit(result, "volume", parameters.HasMinVolumeCubicMillimeters, parameters.MinVolumeCubicMillimeters, parameters.HasMaxVolumeCubicMillimeters, parameters.MaxVolumeCubicMillimeters, result.VolumeCubicMillimeters);

            object ok;
            // Only a JSON boolean true counts as ok; a missing key, the string "true" or any other
            // value fails the run. TrueForAll is true on an empty list, so with no requested
            // checks the verdict rests on the verifier's ok flag alone.
            result.Passed = report.TryGetValue("ok", out ok) && true.Equals(ok) && result.Checks.TrueForAll(check => check.Passed);
            return result;
        }

        private static Dictionary<string, object> RunVerifier(string verifierPath, string stepFilePath)
        {
            if (!File.Exists(verifierPath))
            {
                throw new FileNotFoundException("Verifier not found: " + verifierPath);
            }

            // The STEP path is wrapped in quotes so that a path containing spaces reaches the
            // verifier as a single argument.
            var startInfo = new ProcessStartInfo(verifierPath, "\"" + stepFilePath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Standard output is read to its end before waiting. Otherwise a verifier that
                // writes more than the pipe buffer holds could block while this side waits for it
                // to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Output that is not valid JSON makes JavaScriptSerializer throw, and Verify
                // catches that and reports it as a verifier failure.
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output);
            }
        }

        private static void AddCount(SolidWorksStepVerificationResult result, string name, bool hasExpected, int expectedValue, int? actual)
        {
            if (hasExpected)
            {
                // A missing actual value compares unequal to any expected count, so the check
                // fails. Its detail then reads, for example, "expected 6, got not reported".
                result.Checks.Add(new SolidWorksStepVerificationCheck
                {
                    Name = name,
                    Passed = actual == expectedValue,
                    Detail = "expected " + expectedValue.ToString(CultureInfo.InvariantCulture) + ", got " + (actual.HasValue ? actual.Value.ToString(CultureInfo.InvariantCulture) : "not reported")
                });
            }
        }

        private static void AddLimit(SolidWorksStepVerificationResult result, string name, bool hasMin, double min, bool hasMax, double max, double? actual)
        {
            // The format gives at most three decimals and no trailing zeros, so 12.34567 shows as
            // 12.346 and 40.0 shows as 40.
            string value = actual.HasValue ? actual.Value.ToString("0.###", CultureInfo.InvariantCulture) : "not reported";
            if (hasMin)
            {
                // A lifted comparison on a null actual is false, so an unreported value fails both
                // the minimum and the maximum check. With min 10 and actual 12.5 this check
                // passes, with detail "minimum 10, got 12.5".
                result.Checks.Add(new SolidWorksStepVerificationCheck { Name = "min " + name, Passed = actual >= min, Detail = "minimum " + min.ToString("0.###", CultureInfo.InvariantCulture) + ", got " + value });
            }

            if (hasMax)
            {
                result.Checks.Add(new SolidWorksStepVerificationCheck { Name = "max " + name, Passed = actual <= max, Detail = "maximum " + max.ToString("0.###", CultureInfo.InvariantCulture) + ", got " + value });
            }
        }
    }
}
