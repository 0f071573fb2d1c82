/*
 * Drives a ChartingData through its recorded phases, from pump and distribute to hold and leakage,
 * and checks the slope it derives and the Python chart script and JSON it writes. One test runs
 * under the German culture, where the decimal mark is a comma, to check the files still use dots.
 * Another test hides Python from PATH to check that launching the chart doesn't throw.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Ocean_Leak_Test.Source;
using Xunit;

namespace Ocean_Leak_Test.Tests
{
    public class ChartingDataTests
    {
        /// <summary>
        /// Sleeps 10 ms before each sample so consecutive samples get distinct, increasing
        /// timestamps.
        /// </summary>
        private static void Sample(ChartingData chart, params double[] values)
        {
            foreach (double value in values)
            {
                Thread.Sleep(10);
                chart.AddData(value);
            }
        }

        [Fact]
        public void RecordedTestGivesAFallingSlopeAndAChartScript()
        {
            ChartingData chart = new ChartingData { Title = "Part 7" };
            // Pumping begins here; the 300 ms pause puts the first samples well after the start.
            chart.PumpPressure();
            Thread.Sleep(300);
            Sample(chart, 40, 41, 42);
            chart.DistributePressure();
            // Times roughly the hold span, from just before the first hold sample to just after
            // the last.
            Stopwatch hold = Stopwatch.StartNew();
            Sample(chart, 36);
            chart.HoldPressure();
            Sample(chart, 35.9);
            chart.MeasureLeakage(35.8);
            hold.Stop();
            chart.PressureLeakage = 0.2;
            chart.Pass = false;

            // The leakage is spread over the time between the first and last hold samples only.
            Assert.True(chart.CalculateSlope() < -0.2 / hold.Elapsed.TotalSeconds * 1000);
            // The slope text is negative, may carry comma group separators, has two decimals and
            // ends in " %".
            Assert.Matches(@"^-[0-9,]+\.[0-9]{2} %$", chart.GetSlope());

            string name = Path.Combine(TempFolder.Make(), "trial");
            chart.WritePython(name);
            string script = File.ReadAllText(name + ".py");
            // Samples from every phase appear in order, each with three decimals.
            Assert.Contains("[40.000, 41.000, 42.000, 36.000, 35.900, 35.800]", script);
            // Setting Pass to false adds "(FAIL)" to the chart title.
            Assert.Contains("title='Part 7 (FAIL)'", script);

            string empty = Path.Combine(TempFolder.Make(), "empty");
            // A chart with no samples writes no script file at all.
            new ChartingData().WritePython(empty);
            Assert.False(File.Exists(empty + ".py"));
        }

        [Fact]
        public void ChartScriptKeepsPlainNumbersInAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The culture is swapped for the test and restored in the finally block, so later
            // tests see the original culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                ChartingData chart = new ChartingData { Title = "Part 8" };
                chart.PumpPressure();
                Sample(chart, 1234.5, 36.25);
                chart.DistributePressure();
                chart.HoldPressure();
                chart.MeasureLeakage(36.125);

                string name = Path.Combine(TempFolder.Make(), "trial");
                chart.WritePython(name);
                string script = File.ReadAllText(name + ".py");
                // Under de-DE, 1234.5 would print as "1234,500"; the script must still hold
                // "1234.500".
                Assert.Contains("data_y = np.array([1234.500, 36.250, 36.125])", script);
                Assert.Matches(@"t_hold = [0-9]+\.[0-9]{3}\r?\n", script);
                Assert.Matches(@"floor = [0-9]+\.[0-9]{3}\r?\n", script);

                chart.WriteJSON(name + ".json");
                string json = File.ReadAllText(name + ".json");
                Assert.Contains("\"pressure (P)\": [1234.500, 36.250, 36.125],", json);
                Assert.Contains("\"PressureP2\": 36.125,", json);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ChartLaunchWithoutPythonKeepsTheProgramRunning()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is pointed at an empty folder, so no Python interpreter can be found.
            Environment.SetEnvironmentVariable("PATH", TempFolder.Make());
            try
            {
                ChartingData chart = new ChartingData { Title = "Part 9" };
                chart.PumpPressure();
                Sample(chart, 40, 36);
                chart.MeasureLeakage(35.9);

                string name = Path.Combine(TempFolder.Make(), "trial");
                // The true argument also launches the script; a missing interpreter must not throw
                // out of WritePython.
                chart.WritePython(name, true);
                // Gives the launch attempt time to run before the script file is checked.
                Thread.Sleep(1000);
                Assert.True(File.Exists(name + ".py"));
            }
            finally
            {
                // PATH is restored even when an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
