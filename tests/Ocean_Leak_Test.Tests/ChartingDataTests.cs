using System.Diagnostics;
using System.IO;
using System.Threading;
using Ocean_Leak_Test.Source;
using Xunit;

namespace Ocean_Leak_Test.Tests
{
    public class ChartingDataTests
    {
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
            chart.PumpPressure();
            Thread.Sleep(300);
            Sample(chart, 40, 41, 42);
            chart.DistributePressure();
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
            Assert.Matches(@"^-[0-9,]+\.[0-9]{2} %$", chart.GetSlope());

            string name = Path.Combine(TempFolder.Make(), "trial");
            chart.WritePython(name);
            string script = File.ReadAllText(name + ".py");
            Assert.Contains("[40.000, 41.000, 42.000, 36.000, 35.900, 35.800]", script);
            Assert.Contains("title='Part 7 (FAIL)'", script);

            string empty = Path.Combine(TempFolder.Make(), "empty");
            new ChartingData().WritePython(empty);
            Assert.False(File.Exists(empty + ".py"));
        }
    }
}
