/*
 * Collects timed pressure samples during a leak test and exports them as a JSON file or as a
 * Python script that plots them with plotly. Sample times are seconds since PumpPressure, so that
 * method must be called first: AddData drops every sample until it has run. The phase methods
 * DistributePressure, HoldPressure and MeasureLeakage each change which tracking AddData does on
 * later samples. HoldPressure (or a later peak) sets the start point of the slope, and
 * MeasureLeakage sets its end point. CalculateSlope reads those two points. WritePython records
 * the script path that Launch and RunPython then use to start python.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace Ocean_Leak_Test.Source
{
    /// <summary>
    /// One sample: seconds since PumpPressure and the pressure value. As a struct it is copied on
    /// read, so the slope fields are assigned member by member.
    /// </summary>
    struct PlotUnit
    {
        public double Seconds { get; set; }
        public double Value { get; set; }
    }
    class ChartingData
    {
        public string Title { get; set; }
        readonly string labelX = "time (s)";
        readonly string labelY = "pressure (kPA)";
        /// <summary>
        /// Stays false until PumpPressure runs; AddData ignores samples while it is false.
        /// </summary>
        bool ready;
        List<PlotUnit> plotData;
        /// <summary>
        /// Chooses which extra tracking AddData does for each new sample.
        /// </summary>
        State dataState;
        /// <summary>
        /// Path of the last script written by WritePython; RunPython passes it to python.
        /// </summary>
        string currentFile;
        double edge;

        public DateTime timePumpPressure { get; private set; }
        public DateTime timeDistributePressure { get; private set; }
        public DateTime timeHoldPressure { get; private set; }
        public DateTime timeMeasureLeakage { get; private set; }

        public double PressureP1 { get; set; }
        public double PressureP2 { get; set; }
        public double PressureLeakage { get; set; }
        /// <summary>
        /// Reads the value stored in SlopeX1. That is the sample captured by HoldPressure, or a
        /// later peak during hold when testMethod is 1.
        /// </summary>
        public double PressureHighest { 
            get{
                return SlopeX1.Value;
            }
        }
        public double PressureEdgeLow{ get; set; }
        public double TestPressure { get; set; }
        public bool Pass { get; set; }

        /// <summary>
        /// SlopeX1 is the start point of the leak slope and SlopeX2 its end point, captured at
        /// MeasureLeakage.
        /// </summary>
        PlotUnit SlopeX1, SlopeX2, EdgeLow;

        public ChartingData()
        {
            ready=false;
            plotData = new List<PlotUnit>();
            dataState = State.Idle;
            edge = 0;
            SlopeX1=new PlotUnit();
            SlopeX2=new PlotUnit();
            EdgeLow=new PlotUnit();
            TestPressure = 0;
        }

        /// <summary>
        /// Copies the newest sample into the slope start point. Last() throws
        /// InvalidOperationException on an empty list; callers only reach this with samples
        /// present.
        /// </summary>
        public void SetHighestPressure()
        {
            SlopeX1.Seconds = plotData.Last().Seconds;
            SlopeX1.Value = plotData.Last().Value;
        }

        public double CalculateSlope()
        {
            // The divisor is the time between the two sample points, so both X1 and X2 must
            // have been set (HoldPressure and MeasureLeakage) before this is called. With no
            // time between them, the result is infinity or NaN.
            double result = this.PressureLeakage / (SlopeX2.Seconds - SlopeX1.Seconds);
            // The sign is forced negative so a positive leakage still reads as a falling slope.
            // For example, leakage 0.5 from 10 s to 35 s gives 0.02, which becomes -0.02 and
            // then -20 after scaling.
            if (result > 0)
            {
                result *= -1;
            }
            result *= 1000;
            return result;
        }
        /// <summary>
        /// N2 follows the current culture; a slope of -20 gives "-20.00 %".
        /// </summary>
        public string GetSlope()
        {
            return CalculateSlope().ToString("N2") + " %";
        }

        /// <summary>
        /// Marks time zero for every sample and phase mark. A second call moves zero but keeps the
        /// samples already stored.
        /// </summary>
        public void PumpPressure()
        {
            dataState = State.PumpPressure;
            ready = true;

            this.timePumpPressure = DateTime.Now;
        }

        /// <summary>
        /// Seeds the low edge from the newest sample only when more than two samples exist.
        /// Otherwise PressureEdgeLow keeps its earlier value, which is 0 on a fresh instance.
        /// </summary>
        public void DistributePressure()
        {
            dataState = State.DistributePressure;
            this.timeDistributePressure = DateTime.Now;

            if(plotData.Count > 2)
            {
                PressureEdgeLow = plotData.Last().Value;
            }
        }

        /// <summary>
        /// Takes the newest sample as the slope start when more than two samples exist.
        /// </summary>
        public void HoldPressure()
        {
            dataState = State.HoldPressure;
            this.timeHoldPressure = DateTime.Now;

            if (plotData.Count > 2)
            {
                SetHighestPressure();
            }
        }

        /// <summary>
        /// A positive value is appended as the final sample, unless PumpPressure never ran.
        /// PressureP2 takes the value even when it is 0. The slope end is the last stored sample,
        /// and Last() throws if there are none.
        /// </summary>
        public void MeasureLeakage(double value = 0)
        {
            PressureP2 = value;
            dataState = State.MeasureLeakage;

            if(value > 0)
            {
                AddData(value);
            }

            this.timeMeasureLeakage = DateTime.Now;

            SlopeX2.Seconds = plotData.Last().Seconds;
            SlopeX2.Value = plotData.Last().Value;
        }

        /// <summary>
        /// Formats a phase mark as seconds since PumpPressure with three decimals; a hold at
        /// 12.3456 s gives "12.346". A phase never entered keeps DateTime's default and yields a
        /// large negative number.
        /// </summary>
        string TimeToDataX(DateTime time)
        {
            return (time - timePumpPressure).TotalSeconds.ToString("F3", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The time is taken when AddData is called, not when the reading was made.
        /// </summary>
        public void AddData(double value)
        {
            if (!ready) return;

            TimeSpan time = (DateTime.Now - timePumpPressure);
            PlotUnit data = new PlotUnit()
            {
                Seconds = time.TotalSeconds,
                Value = value
            };

            plotData.Add(data);

            // During distribute, the low edge falls only on a drop of more than 1 from the
            // previous sample. For example, previous 50.0, value 48.5 and edge 49.0 give a drop of
            // 1.5, so the edge becomes 48.5.
            if (dataState == State.DistributePressure)
            {
                if (value < PressureEdgeLow)
                {
                    PlotUnit previous = plotData[plotData.Count - 2];
                    if (previous.Value - value > 1 && value < PressureEdgeLow)
                    {
                        PressureEdgeLow = value;
                    }
                }
            }
            else if (dataState == State.HoldPressure && value > this.PressureHighest && CommonParameter.testMethod==1)
            {
                // During hold, and only when testMethod is 1, each new peak replaces the slope
                // start.
                SetHighestPressure();
            }
        }

        /// <summary>
        /// Builds the JSON text by hand. With no samples, both arrays are written empty.
        /// </summary>
        public void WriteJSON(string filename)
        {
            int length = plotData.Count;

            string[] data_X = new string[length];
            string[] data_Y = new string[length];

            for (int i = 0; i < length; i++)
            {
                // Numbers are written with a dot and no group separators, for example 1234.500,
                // whatever the current culture, so the JSON array and the Python literals hold.
                data_X[i] = plotData[i].Seconds.ToString("F3", CultureInfo.InvariantCulture);
                data_Y[i] = plotData[i].Value.ToString("F3", CultureInfo.InvariantCulture);
            }

            string strTime = string.Join(", ", data_X);
            string strValue = string.Join(", ", data_Y);

            string newLine = Environment.NewLine;
            string content = "{" + newLine;
            content += string.Format("    \"time (t)\": [{0}],{1}", strTime, newLine);
            content += string.Format("    \"pressure (P)\": [{0}],{1}", strValue, newLine);
            content += newLine;
            // The pump mark is the time origin, so it is written as 0.
            content += string.Format("    \"timePumpPressure\": {0},{1}", 0, newLine);
            content += string.Format("    \"timeDistributePressure\": {0},{1}", TimeToDataX(timeDistributePressure), newLine);
            content += string.Format("    \"timeHoldPressure\": {0},{1}", TimeToDataX(timeHoldPressure), newLine);
            content += string.Format("    \"timeMeasureLeakage\": {0},{1}", TimeToDataX(timeMeasureLeakage), newLine);
            content += newLine;
            // Invariant culture keeps a dot as the decimal mark in these numbers too.
            content += string.Format(CultureInfo.InvariantCulture, "    \"PressureP1\": {0},{1}", PressureP1, newLine);
            content += string.Format(CultureInfo.InvariantCulture, "    \"PressureP2\": {0},{1}", PressureP2, newLine);
            content += string.Format(CultureInfo.InvariantCulture, "    \"PressureLeakage\": {0},{1}", PressureLeakage, newLine);
            content += string.Format(CultureInfo.InvariantCulture, "    \"PressureHighest\": {0},{1}", PressureHighest, newLine);
            // The last entry has no trailing comma, which keeps the object valid JSON.
            content += string.Format(CultureInfo.InvariantCulture, "    \"PressureEdgeLow\": {0}{1}", PressureEdgeLow, newLine);
            content += "}";

            File.WriteAllText(filename, content);
        }

        /// <summary>
        /// Appends ".py" to the given name and writes nothing when there are no samples, so Launch
        /// has no new script to run.
        /// </summary>
        public void WritePython(string filename, bool launch=false)
        {
            filename += ".py";

            int length = plotData.Count;
            if (length == 0) return;

            string[] data_X = new string[length];
            string[] data_Y = new string[length];

            for (int i = 0; i < length; i++)
            {
                data_X[i] = plotData[i].Seconds.ToString("F3", CultureInfo.InvariantCulture);
                data_Y[i] = plotData[i].Value.ToString("F3", CultureInfo.InvariantCulture);
            }

            string strTime = string.Join(", ", data_X);
            string strValue = string.Join(", ", data_Y);

            // Floor for the vertical markers: the lower of the first sample and the low edge,
            // halved when positive. For example, a first sample of 5.0 and an edge of 3.2 give
            // 3.2, which becomes 1.6.
            double floor = plotData.First().Value;
            if (PressureEdgeLow < floor) floor = PressureEdgeLow;

            if (floor > 0)
            {
                floor /= 2;
            }

            string result = Pass ? "PASS" : "FAIL";
            string title = string.Format("{0} ({1})", Title, result);
            // Escapes backslashes and quotes and flattens line breaks, so the title fits in a
            // single-quoted Python literal.
            title = title.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", " ").Replace("\n", " ");
            string file = Path.GetFileNameWithoutExtension(filename);

            // The script prints the pressures and the result. It then plots the trace and draws
            // red vertical lines at the four phase marks, from floor up to the rounded maximum
            // plus 3. It saves an HTML file named after the script.
            string[] lines = {
                "#! python3",
                "import numpy as np",
                "import plotly.express as px",
                "import plotly.offline as pf",
                "",
                "",
                string.Format("data_x = np.array([{0}])", strTime),
                string.Format("data_y = np.array([{0}])", strValue),
                "",
                string.Format("t_pump = {0}", 0),
                string.Format("t_distribute = {0}", TimeToDataX(timeDistributePressure)),
                string.Format("t_hold = {0}", TimeToDataX(timeHoldPressure)),
                string.Format("t_measure = {0}", TimeToDataX(timeMeasureLeakage)),
                "",
                string.Format("print(\"PressureP1 = {0}\")", PressureP1),
                string.Format("print(\"PressureP2 = {0}\")", PressureP2),
                string.Format("print(\"PressureLeakage = {0}\")", PressureLeakage),
                string.Format("print(\"PressureEdgeLow = {0}\")", PressureEdgeLow),
                string.Format("print(\"PressureHighest = {0}\")", PressureHighest),
                "",
                "print(\"\")",

                string.Format("print(\"Result = {0}\")", result),

                "",
                "print(\"\")",

                "print(\"Generating Chart ... please wait!\")",
                "",
                
                string.Format(CultureInfo.InvariantCulture, "floor = {0:F3}", floor),
                "ceiling = round(np.amax(data_y)) + 3",
                "fig = px.line(x= data_x, y= data_y, labels={'x': 'time', 'y': 'Pressure'}, title='"+title+"')",
                "def AddV(x_pos):",
                "    fig.add_shape(",
                "            type= 'line',",
                "            yref= 'y', y0= floor, y1= ceiling,",
                "            xref= 'x', x0= x_pos, x1= x_pos,",
                "            line=dict(",
                "                color= 'red'",
                "            )",
                "        )",

                "",
                "AddV(t_pump)",
                "AddV(t_distribute)",
                "AddV(t_hold)",
                "AddV(t_measure)",

                string.Format("pf.plot(fig, filename='{0}')", file+".html")
             };
            // Recorded before writing, so Launch runs this script.
            currentFile = filename;
            File.WriteAllLines(filename, lines);

            if (launch)
            {
                this.Launch();
            }
        }

        /// <summary>
        /// Python is started off the caller's thread; RunPython logs a failed start.
        /// </summary>
        public async void Launch()
        {
            // Launch returns as soon as the work is queued; callers cannot await it.
            await Task.Run(() =>
            {
                this.RunPython();
            });
        }

        /// <summary>
        /// The working directory is the script's folder, so the relative HTML name in the script
        /// lands next to it.
        /// </summary>
        private void RunPython()
        {
            string folder = Path.GetDirectoryName(currentFile);

            Process cmd = new Process();
            ProcessStartInfo info = new ProcessStartInfo();

            // This relies on "python" being resolvable on PATH. The process is started and not
            // waited on; its handle is released once it has started.
            info.FileName = "python";
            info.UseShellExecute = false;
            info.WorkingDirectory = folder;
            info.CreateNoWindow = false;
            info.RedirectStandardOutput = false;
            info.RedirectStandardError = false;
            info.RedirectStandardInput = false;
            // Quotes the path so folders with spaces pass as one argument.
            info.Arguments = "\""+currentFile+"\"";

            cmd.StartInfo = info;
            try
            {
                cmd.Start();
            }
            catch (Win32Exception e)
            {
                // Without python the script stays in its folder and no chart is shown.
                Debug.Log("Cannot start python :", e.Message);
            }
            cmd.Dispose();
        }
    }
}
