/*
 * Checks the text report of the analyze_drawing_file action. Each test writes its input into its
 * own temp folder, runs the action through a newly built AutoCADAgent, and compares the message
 * after normalizing line endings to "\n".
 */
using System;
using System.Collections.Generic;
using System.IO;
using Calmelia.Velbelix.Agent;
using Xunit;

namespace Calmelia.Velbelix.Tests
{
    public class DrawingFileAnalysisTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "velbelix-dxf-" + Guid.NewGuid().ToString("N"));

        public DrawingFileAnalysisTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Only the result's Message is compared; a fresh agent is built for every call.
        /// </summary>
        private static string Analyze(string filePath)
        {
            var agent = new AutoCADAgent(new AutoCADBridgeController(new AutoCADBridgeClient(new NamedPipeAutoCADBridgeTransport())));
            return agent.ExecuteAction("analyze_drawing_file", new Dictionary<string, object> { { "filePath", filePath } }).Message;
        }

        [Fact]
        public void DxfReportsVersionLayersEntityCountsAndPlainTexts()
        {
            string path = Path.Combine(folder, "plan.dxf");
            // Three LINEs, a CIRCLE, a TEXT and an MTEXT make six entities, yet five are expected.
            // The third LINE carries group 67 = 1, which marks it as paper space in DXF, so it is
            // left out of the counts and LINE=2. Entity types are expected in alphabetical order,
            // while layers keep their table order. The MTEXT has its formatting codes stripped:
            // the group 3 chunk comes before group 1, \P and \~ become spaces, and \S1^2; becomes
            // "1/2", giving "Kitchen Area 1/2 m 2".
            File.WriteAllLines(path, new[]
            {
                "0", "SECTION", "2", "HEADER", "9", "$ACADVER", "1", "AC1027", "9", "$INSUNITS", "70", "4", "0", "ENDSEC",
                "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER", "70", "2",
                "0", "LAYER", "2", "0", "70", "0", "0", "LAYER", "2", "Walls", "70", "0", "0", "LAYER", "2", "Notes", "70", "0",
                "0", "ENDTAB", "0", "ENDSEC",
                "0", "SECTION", "2", "ENTITIES",
                "0", "LINE", "8", "Walls", "10", "0", "20", "0", "11", "5", "21", "0",
                "0", "LINE", "8", "Walls", "10", "5", "20", "0", "11", "5", "21", "4",
                "0", "LINE", "67", "1", "8", "Walls", "10", "0", "20", "0", "11", "1", "21", "1",
                "0", "CIRCLE", "8", "Walls", "10", "2", "20", "2", "40", "1",
                "0", "TEXT", "8", "Notes", "10", "1", "20", "1", "40", "0.25", "1", "Room 101",
                "0", "MTEXT", "8", "Notes", "10", "1", "20", "3", "40", "0.25", "3", "{\\fArial|b1;Kitchen}\\PArea ", "1", "\\S1^2; m\\~2",
                "0", "ENDSEC", "0", "EOF"
            });

            Assert.Equal(
                "CAD file read successfully.\nfile=" + path + "\nformat=dxf\nversion=AC1027\nentities=5\nlayers=0, Walls, Notes\n" +
                "entityTypes=CIRCLE=1, LINE=2, MTEXT=1, TEXT=1\ntextSamples=\n- Room 101\n- Kitchen Area 1/2 m 2",
                Analyze(path).Replace("\r\n", "\n"));
        }

        [Theory]
        [InlineData("plan.dwg", "ACadSharp failed to read CAD file: binary DWG cannot be read by this DXF-only replacement reader; save plan.dwg as DXF and analyze that.")]
        [InlineData("missing.dxf", "CAD file was not found: {0}.")]
        public void DwgAndMissingFilesAreRefused(string name, string message)
        {
            string path = Path.Combine(folder, name);
            // Only the .dwg case writes a file; missing.dxf is never created, so its path does not
            // exist. The {0} in the expected text is filled with that path, and either message
            // must be followed by a file= line.
            if (name.EndsWith(".dwg", StringComparison.Ordinal))
            {
                File.WriteAllText(path, "AC1032\0\0\0\0\0");
            }

            string output = Analyze(path);
            Assert.StartsWith(string.Format(message, path) + "\nfile=" + path, output.Replace("\r\n", "\n"));
        }
    }
}
