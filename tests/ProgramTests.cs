/*
 * Runs Gen3DLUT end to end as a separate dotnet process: each test writes a measurement CSV into
 * its own temp folder, runs the program with command-line switches, then parses the target CSV it
 * writes and checks its console text. Run starts the process and collects its standard output.
 * Write and Rows create input files and read output files in the temp folder. AssertRow compares
 * the leading columns of a row.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Gen3DLUT.Tests
{
    /// <summary>
    /// Each test runs the built Gen3DLUT.dll as its own process in a fresh temp folder, as a user
    /// would, then reads the files and console text it leaves.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        // The last row is the panel white; its Y of 400 scales every target.
        const string Sample = "0,0,0,0.2,0.2,0.3\n255,0,0,185.3,94.6,6.2\n255,255,255,408.2,400,468.1\n";
        /// <summary>
        /// xUnit constructs the class anew for each test, so every test gets an empty folder of its
        /// own.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("gen3dlut").FullName;

        /// <summary>
        /// Recursive delete also removes every file the program wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        string Run(params string[] args)
        {
            // Setting the working directory to the temp folder makes the program's relative file
            // names resolve there.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Gen3DLUT.dll"));
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Output is read to the end before waiting, so a full pipe buffer cannot stall the
            // child process.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        void Write(string name, string text) => File.WriteAllText(Path.Combine(dir, name), text);

        /// <summary>
        /// Invariant culture keeps "380.2" parsing the same on any machine locale.
        /// </summary>
        double[][] Rows(string name) => File.ReadAllLines(Path.Combine(dir, name))
            .Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            .ToArray();

        /// <summary>
        /// Only the first want.Length columns are compared, so a row can be checked on its RGB
        /// alone. Rounding to six places absorbs float error in products such as 400 * 95.05 / 100.
        /// </summary>
        static void AssertRow(double[] row, params double[] want) =>
            Assert.Equal(want.Select(v => Math.Round(v, 6)), row.Take(want.Length).Select(v => Math.Round(v, 6)));

        [Fact]
        public void Mod0WritesTheSrgbGridRedFastestScaledToTheWhitesY()
        {
            Write("lut3d_measure_sample_sRGB.csv", Sample);
            string output = Run("-MOD", "0");

            double[][] rows = Rows("lut3d_target_data_sRGB.csv");
            // 125 is 5 levels per channel cubed.
            Assert.Equal(125, rows.Length);
            // Index 1 is red's second level, 5 is green's and 25 is blue's, so red varies fastest,
            // then green, then blue. The levels step by 64 and end at 255.
            AssertRow(rows[1], 64, 0, 0);
            AssertRow(rows[4], 255, 0, 0);
            AssertRow(rows[5], 0, 64, 0);
            AssertRow(rows[25], 0, 0, 64);
            // The expected X is 400 * 95.05 / 100 = 380.2 and the expected Z is 400 * 108.9 / 100
            // = 435.6.
            AssertRow(rows[124], 255, 255, 255, 400 * 95.05 / 100, 400, 400 * 108.9 / 100);
            Assert.Contains(" -->Elapsed time: ", output);
        }

        [Fact]
        public void WithoutModTheGridIsWritten()
        {
            Write("lut3d_measure_sample_sRGB.csv", Sample);
            Run();

            Assert.Equal(125, Rows("lut3d_target_data_sRGB.csv").Length);
        }

        [Fact]
        public void LutSize1WritesThe9x9x9GridOnStepsOf32()
        {
            Write("lut3d_measure_sample_sRGB.csv", Sample);
            Run("-MOD", "0", "-LUTSize", "1");

            double[][] rows = Rows("lut3d_target_data_sRGB.csv");
            Assert.Equal(729, rows.Length);
            // Levels 0 to 224 step by 32, and 255 is added as the top level, giving 9 levels and
            // 9^3 = 729 rows.
            Assert.Equal(new double[] { 0, 32, 64, 96, 128, 160, 192, 224, 255 }, rows.Select(r => r[0]).Distinct());
            AssertRow(rows[728], 255, 255, 255);
        }

        [Theory]
        [InlineData("1", "DCIP3", 0.4866, 0.2290, 0.0000)]
        [InlineData("2", "AdobeRGB", 0.57667, 0.29738, 0.02703)]
        public void GamutPicksItsOwnConverterForTheRedPrimary(string gamut, string name, double x, double y, double z)
        {
            Write("lut3d_measure_sample_" + name + ".csv", Sample);
            Run("-MOD", "0", "-Gamut", gamut);

            // Row 4 is (255, 0, 0). Its XYZ should be that gamut's red primary times the white's Y
            // of 400.
            AssertRow(Rows("lut3d_target_data_" + name + ".csv")[4], 255, 0, 0, 400 * x, 400 * y, 400 * z);
        }

        [Theory]
        [InlineData("2", 49, 0, 0, 255, 255, 255, 255)]
        [InlineData("3", 212, 255, 0, 0, 49, 38, 33)]
        public void ChipModesWriteEveryChip(string mod, int count, int r0, int g0, int b0, int rN, int gN, int bN)
        {
            Write("lut3d_measure_sample_sRGB.csv", Sample);
            Run("-MOD", mod);

            double[][] rows = Rows("lut3d_target_data_sRGB.csv");
            Assert.Equal(count, rows.Length);
            AssertRow(rows[0], r0, g0, b0);
            AssertRow(rows[count - 1], rN, gN, bN);
        }

        [Fact]
        public void DbvthSuffixesBothFileNames()
        {
            Write("lut3d_measure_sample_sRGB_DBVTH7.csv", Sample);
            Run("-MOD", "0", "-DBVTH", "7");

            Assert.Equal(125, Rows("lut3d_target_data_sRGB_DBVTH7.csv").Length);
        }

        [Fact]
        public void MeasurementSplitBySemicolonsIsRead()
        {
            Write("lut3d_measure_sample_sRGB.csv", Sample.Replace(',', ';'));
            Run("-MOD", "0");

            AssertRow(Rows("lut3d_target_data_sRGB.csv")[124], 255, 255, 255, 380.2, 400);
        }

        [Fact]
        public void IfnNamesTheMeasurementFile()
        {
            Write("lut3d_measure_sample_sRGB.csv", Sample);
            // Only the white row contains ",400,", so its Y becomes 250. The default file stays in
            // place, so a Y of 250 proves panel.csv was read.
            Write("panel.csv", Sample.Replace(",400,", ",250,"));
            Run("-MOD", "0", "-IFN", "panel.csv");

            AssertRow(Rows("lut3d_target_data_sRGB.csv")[124], 255, 255, 255, 250 * 95.05 / 100, 250);
        }

        [Fact]
        public void NoMeasurementFileWritesNothing()
        {
            string output = Run("-MOD", "0");

            Assert.Contains(" -->The sample data file doesn't exist. Please measure the panel at first.", output);
            // An empty folder means the program wrote no output file.
            Assert.Empty(Directory.GetFiles(dir));
        }

        // rows is how many rows of a 5x5x5 target file go into FILE (none: no FILE); badRow
        // replaces its second row.
        [Theory]
        [InlineData(125, null, null)]
        [InlineData(125, "65,0,0,1,1,1", " -->Error occurs in the target data file: (64 ,0 ,0)")]
        [InlineData(124, null, " -->The num of target colors is wrong!")]
        [InlineData(0, null, " -->The target data file doesn't exist.")]
        public void GamutFromFileChecksAndLoadsTheTargetFile(int rows, string badRow, string error)
        {
            Write("lut3d_measure_sample_sRGB.csv", Sample);
            Write("lut3d_measure_sample_GamutFromFile.csv", Sample);
            // This first run produces a valid 125-row target that the test then trims or corrupts.
            Run("-MOD", "0");
            string[] target = File.ReadAllLines(Path.Combine(dir, "lut3d_target_data_sRGB.csv")).Take(rows).ToArray();
            if (badRow != null)
                target[1] = badRow;
            if (rows > 0)
                File.WriteAllLines(Path.Combine(dir, "t.csv"), target);

            // Gamut -1 takes the target file name from the next argument.
            string output = Run("-Gamut", "-1", "t.csv");

            if (error == null)
            {
                Assert.Contains(" -->Loading target data from t.csv", output);
                Assert.DoesNotContain("Exit!", output);
                // A loaded target is not written back under the GamutFromFile name.
                Assert.False(File.Exists(Path.Combine(dir, "lut3d_target_data_GamutFromFile.csv")));
            }
            else
                Assert.Contains(error, output);
        }
    }
}
