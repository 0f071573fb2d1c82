/*
 * Edits the leak-test settings of four cavities and runs a leak test on one chosen cavity through
 * the board and pressure controller. ShareConfig fills the form from the shared Configuration, and
 * Ok writes it back between SetBuffer and SaveBuffer. SetTask must run first: it wires pressure
 * polls to UpdatePressure and board inputs to CheckButton, and it sets testEnable. A test click
 * reads one cavity's six fields into parameter, then a worker thread steps TestLoop through the
 * TestState sequence, waiting in GoToState. testActive is shared with StopTest and CheckButton, so
 * a stop can end the run at any step.
 */
using Microsoft.Win32;
using Ocean_Leak_Test.Source;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Ocean_Leak_Test
{
    /// <summary>
    /// Interaction logic for TestParameter.xaml
    /// </summary>
    public partial class TestParameter : Window

    {
        /// <summary>
        /// Matches a whole text of digits with at most one dot after at least one digit. For
        /// example "12.5" and "12." match, while ".5" and "" do not; txt_KeyUp uses this to decide
        /// whether to copy a value.
        /// </summary>
        private static readonly Regex _doubleFormat = new Regex(@"^[0-9]+\.?[0-9]*$");
        /// <summary>
        /// Tests only the typed text: it matches when that text starts with a digit or a dot, so
        /// any other single key is rejected in txt_PreviewInput.
        /// </summary>
        private static readonly Regex _numberDot = new Regex(@"^[0-9.]+");

        private Source.delegateSetParameter delegateSetParameter;
        /// <summary>
        /// One InputText per cavity, with index 0 to 3 for cavities 1 to 4. GenerateTextBoxes
        /// builds it in the constructor before anything else reads it.
        /// </summary>
        private List<InputText> inputTexts;
        /// <summary>
        /// The order follows the six fields: test pressure, pump pressure, threshold, pump
        /// duration, fill duration and test duration. SetParameter and Button_Click index it in
        /// that order.
        /// </summary>
        private CheckBox[] chkBoxes;
        private List<Serial> serials;

        private Source.Configuration config;
        private TaskArduino taskArduino;
        private TaskPressure taskPressure;
        /// <summary>
        /// testEnable gates Test_Click. testActive keeps the TestAsync loop and the GoToState waits
        /// running, and StopTest clears it. taskOk records that SetTask has run.
        /// </summary>
        private bool testEnable;
        private bool testActive;
        private bool taskOk;
        private Thread threadTest;
        /// <summary>
        /// 1-based cavity number taken from the clicked button. SetValve and CylinderPress use it
        /// as it is, and inputTexts uses cavity-1.
        /// </summary>
        private int cavity;
        private TestState testState;
        private DispatcherTimer dispatcherTimer;
        private DateTime startTime;
        private Source.Parameter parameter;
        private double pressureP1;  // before test
        private double pressureP2;  // after test
        private double pressureLeak;    // P1 - P2
        /// <summary>
        /// A new chart is made for each run in TestAsync; UpdatePressure adds samples to it only
        /// while testActive is true.
        /// </summary>
        private Source.ChartingData chart;

        public TestParameter()
        {
            InitializeComponent();
            GenerateTextBoxes();

            // All six copy boxes start ticked until ShareConfig sets them from the configuration.
            chkF1.IsChecked = true;
            chkF2.IsChecked = true;
            chkF3.IsChecked = true;
            chkF4.IsChecked = true;
            chkF5.IsChecked = true;
            chkF6.IsChecked = true;
            chkBoxes = new CheckBox[] { chkF1, chkF2, chkF3, chkF4, chkF5, chkF6 };

            // The 15 ms tick only refreshes the elapsed-time text between StartTimer and
            // StopTimer.
            dispatcherTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(15)
            };
            dispatcherTimer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Closing stops a running test, drops the pressure controller, releases all four cylinders
        /// and closes all four valves; this needs SetTask to have run first, since taskPressure and
        /// taskArduino are used here without a check.
        /// </summary>
        private void WinClose(object sender, CancelEventArgs e)
        {
            StopTest();
            taskPressure.SetControllerState(0);
            CylinderRelease(1);
            CylinderRelease(2);
            CylinderRelease(3);
            CylinderRelease(4);
            SetValve(1, 0);
            SetValve(2, 0);
            SetValve(3, 0);
            SetValve(4, 0);
        }

        /// <summary>
        /// Builds a 4 by 6 block of text boxes. Cavity i goes to column (i+1)*2, giving columns 2,
        /// 4, 6 and 8, and the six fields go to the odd rows 1 to 11.
        /// </summary>
        private void GenerateTextBoxes()
        {
            inputTexts = new List<InputText>();
            for (int i = 0; i < 4; i++)
            {
                InputText input = new InputText
                {
                    txtTestPressure = NewTextBox((i + 1) * 2, 1),
                    txtPumpPressure = NewTextBox((i + 1) * 2, 3),
                    txtTestThreshold = NewTextBox((i + 1) * 2, 5),
                    txtPumpDuration = NewTextBox((i + 1) * 2, 7),
                    txtFillDuration = NewTextBox((i + 1) * 2, 9),
                    txtTestDuration = NewTextBox((i + 1) * 2, 11)
                };
                inputTexts.Add(input);
            }
            // Only cavity 1's boxes get the input filter and the key handler; cavities 2 to 4 take
            // its text when the matching copy box is ticked.
            inputTexts[0].txtTestPressure.PreviewTextInput += txt_PreviewInput;
            inputTexts[0].txtPumpPressure.PreviewTextInput += txt_PreviewInput;
            inputTexts[0].txtTestThreshold.PreviewTextInput += txt_PreviewInput;
            inputTexts[0].txtPumpDuration.PreviewTextInput += txt_PreviewInput;
            inputTexts[0].txtFillDuration.PreviewTextInput += txt_PreviewInput;
            inputTexts[0].txtTestDuration.PreviewTextInput += txt_PreviewInput;
            inputTexts[0].txtTestPressure.KeyUp += txt_KeyUp;
            inputTexts[0].txtPumpPressure.KeyUp += txt_KeyUp;
            inputTexts[0].txtTestThreshold.KeyUp += txt_KeyUp;
            inputTexts[0].txtPumpDuration.KeyUp += txt_KeyUp;
            inputTexts[0].txtFillDuration.KeyUp += txt_KeyUp;
            inputTexts[0].txtTestDuration.KeyUp += txt_KeyUp;
        }

        /// <summary>
        /// The box is added to mainGrid and then placed by the attached Grid column and row.
        /// </summary>
        private TextBox NewTextBox(int x, int y)
        {
            TextBox txt = new TextBox();
            mainGrid.Children.Add(txt);
            txt.SetValue(Grid.ColumnProperty, x);
            txt.SetValue(Grid.RowProperty, y);
            return txt;
        }

        private void ApplySetting()
        {
            SetParameter();
        }

        /// <summary>
        /// Copies the four stored parameter sets into the text boxes and the stored flags into the
        /// check boxes. config must already be set, as ShareConfig does before calling this.
        /// </summary>
        private void SetParameter()
        {
            Source.Parameter[] parameters = new Source.Parameter[]
            { config.Parameter1, config.Parameter2, config.Parameter3, config.Parameter4 };
            for (int i = 0; i < 4; i++)
            {
                inputTexts[i].txtPumpPressure.Text = parameters[i].PumpPressure.ToString();
                inputTexts[i].txtTestPressure.Text = parameters[i].TestPressure.ToString();
                inputTexts[i].txtPumpDuration.Text = parameters[i].PumpDuration.ToString();
                inputTexts[i].txtTestDuration.Text = parameters[i].TestDuration.ToString();
                inputTexts[i].txtFillDuration.Text = parameters[i].FillDuration.ToString();
                inputTexts[i].txtTestThreshold.Text = parameters[i].TestThreshold.ToString();
            }
            chkBoxes[0].IsChecked = config.ConstantTestPressure;
            chkBoxes[1].IsChecked = config.ConstantPumpPressure;
            chkBoxes[2].IsChecked = config.ConstantTestThreshold;
            chkBoxes[3].IsChecked = config.ConstantPumpDuration;
            chkBoxes[4].IsChecked = config.ConstantFillDuration;
            chkBoxes[5].IsChecked = config.ConstantTestDuration;

            chkTest1.IsChecked = config.TestCavity1;
            chkTest2.IsChecked = config.TestCavity2;
            chkTest3.IsChecked = config.TestCavity3;
            chkTest4.IsChecked = config.TestCavity4;
            chkOnebyOne.IsChecked = config.OneByOne;
        }

        public void SetTransferMethod(Source.delegateSetParameter setParameter)
        {
            delegateSetParameter = setParameter;
        }

        /// <summary>
        /// Stores the configuration and fills the form from it right away.
        /// </summary>
        public void ShareConfig(ref Source.Configuration conf)
        {
            config = conf;
            ApplySetting();
        }

        /// <summary>
        /// After this, pressure polls call UpdatePressure, board inputs call CheckButton, and tests can
        /// start.
        /// </summary>
        public void SetTask(ref TaskArduino taskArduino, ref TaskPressure taskPressure)
        {
            this.taskArduino = taskArduino;
            this.taskPressure = taskPressure;
            taskPressure.AddPollDelegate(UpdatePressure);
            taskArduino.AddEventInput(CheckButton);
            taskOk = true;
            testEnable = true;
        }

        /// <summary>
        /// Runs on each board input event. Stop only ends a running test. Emergency stop also
        /// clears testEnable and returns early, so this call does not enable tests again. Otherwise
        /// tests are enabled once SetTask has run and no test is active.
        /// </summary>
        private void CheckButton()
        {
            if (taskArduino.GetStop())
            {
                StopTest();
            }
            if (taskArduino.GetEStop())
            {
                EmergencyStop();
                return;
            }
            testEnable = taskOk && !testActive;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button caption picks the action. Ok parses all 24 fields, writes them and every
            // flag into config, then closes. Cancel closes without saving.
            string type = ((Button)sender).Content.ToString();
            if (type == "Ok")
            {
                List<Source.Parameter> ps = new List<Source.Parameter>();
                try
                {
                    // All four cavities are parsed before any value is stored, so a bad field in
                    // cavity 4 leaves config untouched.
                    for (int i = 0; i < 4; i++)
                    {
                        Source.Parameter p = new Source.Parameter
                        {
                            PumpPressure = Convert.ToDouble(inputTexts[i].txtPumpPressure.Text),
                            TestPressure = Convert.ToDouble(inputTexts[i].txtTestPressure.Text),
                            PumpDuration = Convert.ToDouble(inputTexts[i].txtPumpDuration.Text),
                            TestDuration = Convert.ToDouble(inputTexts[i].txtTestDuration.Text),
                            FillDuration = Convert.ToDouble(inputTexts[i].txtFillDuration.Text),
                            TestThreshold = Convert.ToDouble(inputTexts[i].txtTestThreshold.Text)
                        };
                        ps.Add(p);
                    }
                }
                catch (FormatException)
                {
                    // Nothing is saved and the window stays open for the field to be mended.
                    MessageBox.Show("Every field needs a number.", "Invalid Parameter", MessageBoxButton.OK);
                    return;
                }

                // Every new setting is written between SetBuffer and SaveBuffer; keep any added
                // setting inside that pair.
                config.SetBuffer();
                config.Parameter1 = ps[0];
                config.Parameter2 = ps[1];
                config.Parameter3 = ps[2];
                config.Parameter4 = ps[3];
                // An indeterminate check state (null) counts as unticked.
                config.ConstantTestPressure = chkBoxes[0].IsChecked.HasValue && chkBoxes[0].IsChecked.Value;
                config.ConstantPumpPressure = chkBoxes[1].IsChecked.HasValue && chkBoxes[1].IsChecked.Value;
                config.ConstantTestThreshold = chkBoxes[2].IsChecked.HasValue && chkBoxes[2].IsChecked.Value;
                config.ConstantPumpDuration = chkBoxes[3].IsChecked.HasValue && chkBoxes[3].IsChecked.Value;
                config.ConstantFillDuration = chkBoxes[4].IsChecked.HasValue && chkBoxes[4].IsChecked.Value;
                config.ConstantTestDuration = chkBoxes[5].IsChecked.HasValue && chkBoxes[5].IsChecked.Value;

                config.TestCavity1 = chkTest1.IsChecked.HasValue && chkTest1.IsChecked.Value;
                config.TestCavity2 = chkTest2.IsChecked.HasValue && chkTest2.IsChecked.Value;
                config.TestCavity3 = chkTest3.IsChecked.HasValue && chkTest3.IsChecked.Value;
                config.TestCavity4 = chkTest4.IsChecked.HasValue && chkTest4.IsChecked.Value;
                config.OneByOne = chkOnebyOne.IsChecked.HasValue && chkOnebyOne.IsChecked.Value;
                config.SaveBuffer();
                Close();
            }
            else if (type == "Cancel")
            {
                Close();
            }
        }

        private void Test_Click(object sender, RoutedEventArgs e)
        {
            if (!testEnable)
            {
                return;
            }
            // Tag carries the 1-based cavity number, which selects the row of fields as cavity-1.
            cavity = Convert.ToInt32(((Button)sender).Tag);

            try
            {
                // Only the clicked cavity's six fields are read. An empty or non-numeric field
                // raises FormatException, and no test starts.
                parameter = new Source.Parameter
                {
                    PumpPressure = Convert.ToDouble(inputTexts[cavity-1].txtPumpPressure.Text),
                    TestPressure = Convert.ToDouble(inputTexts[cavity-1].txtTestPressure.Text),
                    TestThreshold = Convert.ToDouble(inputTexts[cavity-1].txtTestThreshold.Text),
                    PumpDuration = Convert.ToDouble(inputTexts[cavity-1].txtPumpDuration.Text),
                    FillDuration = Convert.ToDouble(inputTexts[cavity-1].txtFillDuration.Text),
                    TestDuration = Convert.ToDouble(inputTexts[cavity-1].txtTestDuration.Text)
                };
            }
            catch (FormatException)
            {
                MessageBox.Show("Every field needs a number.", "Invalid Parameter", MessageBoxButton.OK);
                return;
            }
            // Old results are cleared before the run. Writing the boxes directly works here
            // because this handler runs on the UI thread.
            txtLeakrate.Text = "";
            txtP1.Text = "";
            txtP2.Text = "";

            Console.WriteLine("pd: " + parameter.PumpDuration.ToString());
            Console.WriteLine("fd: " + parameter.FillDuration.ToString());
            Console.WriteLine("td: " + parameter.TestDuration.ToString());

            SetText(lblPass, "");

            // The run leaves the UI thread so the blocking waits in GoToState do not freeze the
            // window; UI updates go through SetText. testEnable is cleared here, on the UI thread,
            // so a second click cannot start a second run.
            testEnable = false;
            threadTest = new Thread(TestCavity);
            threadTest.Start();
        }

        /// <summary>
        /// Runs on threadTest and passes the whole run to a pool thread through Task.Run, so the
        /// state loop runs off the UI thread.
        /// </summary>
        private async void TestCavity()
        {
            await Task.Run(() => { TestAsync(); });
        }

        /// <summary>
        /// testEnable guards against a second run; Test_Click clears it and it is restored only
        /// when the state loop ends, unless the emergency stop is still active.
        /// </summary>
        private void TestAsync()
        {
            // Each run gets a new chart titled by cavity, such as "Test 3". ReleasePressure later
            // passes this title to CommonParameter.SubData when writing the data.
            chart = new ChartingData();
            chart.Title = "Test " + cavity.ToString();
            // Every run starts from Initialize. testActive is set before the loop, so a StopTest
            // from any thread ends the run at the next check.
            testState = TestState.Initialize;
            testActive = true;
            while (testActive)
            {
                // The state name is shown before each step runs.
                SetText(txtState, testState.ToString());
                TestLoop();
            }
            // A stop can end the loop in any state, so the timer stops and the controller,
            // cylinders and valves are switched off as on closing.
            dispatcherTimer.Stop();
            WinClose(null, null);
            testEnable = !taskArduino.GetEStop();
        }

        /// <summary>
        /// Runs one step per call, and GoToState moves testState on after that step's wait. The
        /// normal order is Initialize, PumpPressure, StopPumpPressure, DistributeToChamber,
        /// HoldPressure, MeasureLeakage, ReleasePressure and FinalStep; FinalStep clears
        /// testActive.
        /// </summary>
        private void TestLoop()
        {
            switch (testState)
            {
                // All clamps are released and all four valves set to 1, then 500 ms pass before
                // pumping.
                case TestState.Initialize:
                    CylinderRelease(1);
                    CylinderRelease(2);
                    CylinderRelease(3);
                    CylinderRelease(4);
                    SetValve(1, 1);
                    SetValve(2, 1);
                    SetValve(3, 1);
                    SetValve(4, 1);
                    GoToState(TestState.PumpPressure, 500);
                    break;
                // The valves close first, then the clicked cavity's clamp is pressed. If the press
                // fails, StopTest ends the run while testState stays at PumpPressure.
                case TestState.PumpPressure:
                    SetValve(1, 0);
                    SetValve(2, 0);
                    SetValve(3, 0);
                    SetValve(4, 0);
                    if (!CylinderPress(cavity))
                    {
                        StopTest();
                        break;
                    }
                    // Elapsed time counts from a successful clamp. The controller is set to the
                    // pump pressure and switched on for PumpDuration seconds; for example, 2.5
                    // means a 2500 ms wait.
                    StartTimer();
                    taskPressure.SetPressure(parameter.PumpPressure);
                    taskPressure.SetControllerState(1);
                    chart.PumpPressure();
                    GoToState(TestState.StopPumpPressure, parameter.PumpDuration);
                    break;
                case TestState.StopPumpPressure:
                    // The controller is switched off, then 100 ms pass before the cavity valve
                    // opens.
                    taskPressure.SetControllerState(0);
                    GoToState(TestState.DistributeToChamber, 100);
                    break;
                case TestState.DistributeToChamber:
                    // Opening this cavity's valve lets the pumped pressure fill the chamber for
                    // FillDuration seconds.
                    SetValve(cavity, 1);    // open valve
                    chart.DistributePressure();
                    GoToState(TestState.HoldPressure, parameter.FillDuration);
                    break;
                case TestState.HoldPressure:
                    // P1 is read once the fill time has passed. The chart then marks the start of
                    // the hold, which lasts TestDuration seconds.
                    pressureP1 = GetPressure();
                    SetText(txtP1, pressureP1.ToString("N3"));
                    chart.PressureP1 = pressureP1;
                    chart.HoldPressure();
                    GoToState(TestState.MeasureLeakage, parameter.TestDuration);
                    break;
                case TestState.MeasureLeakage:
                    // The leak is P1 minus P2; for example, P1 2.000 and P2 1.950 give 0.050. The
                    // figures in brackets are read back from chart and shown beside the measured
                    // ones.
                    pressureP2 = GetPressure();
                    pressureLeak = pressureP1 - pressureP2;
                    chart.MeasureLeakage(pressureP2);
                    chart.PressureLeakage = pressureLeak;
                    SetText(txtP1, string.Format("{0:N3} ({1:N3})", pressureP1, chart.PressureP1));
                    SetText(txtP2, pressureP2.ToString("N3"));
                    SetText(txtLeakrate, string.Format("{0:N3} ({1:N3})", pressureLeak, chart.PressureLeakage));
                    // With no delay, the next call moves straight to the release step.
                    GoToState(TestState.ReleasePressure);
                    break;
                case TestState.ReleasePressure:
                    // The timer stops and the pass or fail result is set on the chart before the
                    // chart writes its data.
                    StopTimer();
                    EvaluateTest(pressureLeak);
                    chart.WritePython(CommonParameter.SubData(chart.Title), true);
                    // The clamps are released, then 300 ms pass before FinalStep closes the valve.
                    CylinderRelease(1);
                    CylinderRelease(2);
                    CylinderRelease(3);
                    CylinderRelease(4);
                    GoToState(TestState.FinalStep, 300);
                    break;
                case TestState.FinalStep:
                    // Only the tested cavity's valve is closed. Clearing testActive ends the loop
                    // in TestAsync.
                    SetValve(cavity, 0);
                    testActive = false;
                    break;
            }
        }

        /// <summary>
        /// Blocks the calling thread for delay_ms, checking every 50 ms, then sets the new state.
        /// The wait ends early when testActive is cleared, so a stop takes effect within about 50
        /// ms; the state still changes, but the loop in TestAsync then exits. For example, a 500 ms
        /// wait ends on the first check at or after the deadline, so it can run up to about 50 ms
        /// late.
        /// </summary>
        private void GoToState(TestState state, int delay_ms = 0)
        {
            DateTime start = DateTime.Now;
            if (delay_ms > 0)
            {
                Console.WriteLine(testState.ToString() + "============" + delay_ms.ToString());
                Console.WriteLine("start : " + start.ToString("mm:ss.fff"));
                // start is reused as the deadline: the current time plus the delay in ticks, at
                // 10,000 ticks per millisecond.
                start = new DateTime(DateTime.Now.Ticks + (delay_ms * TimeSpan.TicksPerMillisecond));
                Console.WriteLine("end : " + start.ToString("mm:ss.fff"));
            }
            if (delay_ms > 0)
            {
                while (testActive)
                {
                    Thread.Sleep(50);
                    if (DateTime.Now >= start)
                    {
                        Console.WriteLine("realy end :" + DateTime.Now.ToString("mm:ss.fff"));
                        break;
                    }
                }
            }
            testState = state;
        }

        /// <summary>
        /// Converts seconds to milliseconds and drops the fraction, so 1.2345 s gives 1234 ms.
        /// </summary>
        private void GoToState(TestState state, double delay_s)
        {
            GoToState(state, (int)(delay_s * 1000));
        }

        /// <summary>
        /// A pass needs a leak below TestThreshold and a P2 still at or above TestPressure; for
        /// example, threshold 0.1, test pressure 1.9, leak 0.05 and P2 1.95 pass. A P2 below
        /// chart.PressureEdgeLow then turns the result into a fail. The result goes to lblPass and
        /// chart.Pass.
        /// </summary>
        private bool EvaluateTest(double leakRate)
        {
            bool pass = true;
            if (leakRate < parameter.TestThreshold && pressureP2 >= parameter.TestPressure)
            {
                pass = true;
                SetText(lblPass, "PASS");
            }
            else
            {
                pass = false;
                SetText(lblPass, "FAIL");
            }
            if (pressureP2 < chart.PressureEdgeLow)
            {
                pass = false;
                SetText(lblPass, "FAIL, see low edge on chart");
            }
            chart.Pass = pass;
            return pass;
        }

        /// <summary>
        /// Only clears the flag. The worker stops at its next loop or wait check, and TestAsync
        /// switches the hardware off after its loop ends.
        /// </summary>
        public void StopTest()
        {
            testActive = false;
        }

        /// <summary>
        /// testEnable is cleared before stopping, so CheckButton and TestAsync leave tests disabled
        /// while the emergency stop is on.
        /// </summary>
        private void EmergencyStop()
        {
            testEnable = false;
            StopTest();
        }

        /// <summary>
        /// Valves are on relays 5 to 8, so cavity 1 maps to relay 5 and cavity 4 to relay 8. A
        /// value of 1 opens a valve and 0 closes it.
        /// </summary>
        private void SetValve(int cavity, int value)
        {
            taskArduino.SetRelay(4 + cavity, value);
        }

        /// <summary>
        /// The clamp is not pressed if the light curtain is active at the start and is released
        /// if, when waiting, the sensor does not respond within 2000 ms; both return false.
        /// </summary>
        private bool CylinderPress(int cavity, bool wait = true)
        {
            bool stop = false;
            if (taskArduino.GetCurtain())
            {
                return false;
            }
            // Relays 1 to 4 drive the clamps of cavities 1 to 4.
            taskArduino.SetRelay(cavity, 1);
            if (wait)
            {
                if (!taskArduino.WaitSensor(cavity, 2000, false))
                {
                    stop = true;
                }
            }
            else
            {
                // Without a wait there is only a 10 ms pause, and the press counts as done.
                Thread.Sleep(10);
            }
            if (stop)
            {
                CylinderRelease(cavity);
            }
            return !stop;
        }

        private void CylinderRelease(int cavity)
        {
            taskArduino.SetRelay(cavity, 0);
        }


        /// <summary>
        /// startTime is the reference point for both Timer_Tick and StopTimer.
        /// </summary>
        public void StartTimer()
        {
            startTime = DateTime.Now;
            dispatcherTimer.Start();
        }

        public string StopTimer()
        {
            dispatcherTimer.Stop();
            // The final elapsed time is shown and also returned, in the same format as the tick
            // updates.
            TimeSpan totalSpan = new TimeSpan(DateTime.Now.Ticks - startTime.Ticks);

            string s = ConvertTime(totalSpan);
            SetText(txtTime, s);
            return s;
        }

        /// <summary>
        /// Formats whole seconds plus hundredths, so 75.4567 s gives "75.45 s". TotalSeconds keeps
        /// minutes from wrapping, and "ff" takes the first two digits of the fraction without
        /// rounding.
        /// </summary>
        private string ConvertTime(TimeSpan timeSpan)
        {
            return ((int)timeSpan.TotalSeconds).ToString() + "." + timeSpan.ToString("ff") + " s";
        }

        /// <summary>
        /// The DispatcherTimer calls this on the UI thread every 15 ms while it runs.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            TimeSpan totalSpan = new TimeSpan(DateTime.Now.Ticks - startTime.Ticks);
            SetText(txtTime, ConvertTime(totalSpan));
        }

        private delegate void DelegateSetData(Control element, object data);

        /// <summary>
        /// A call from a worker thread goes through Dispatcher.Invoke and waits for the UI thread.
        /// On the UI thread, a TextBox gets its Text and a Label gets its Content from
        /// data.ToString(); other control types are ignored.
        /// </summary>
        public void SetText(Control element, object data)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new DelegateSetData(SetText), new object[] { element, data });
                return;
            }
            else
            {
                if (element is TextBox)
                {
                    ((TextBox)element).Text = data.ToString();
                    return;
                }
                if (element is Label)
                {
                    ((Label)element).Content = data.ToString();
                    return;
                }
            }
        }

        /// <summary>
        /// Called by pressure polls and by GetPressure. It shows six decimals and adds the sample
        /// to the chart only during a test.
        /// </summary>
        private void UpdatePressure(double value)
        {
            SetText(txtPressure, value.ToString("N6"));
            if (testActive)
            {
                chart.AddData(value);
            }
        }

        /// <summary>
        /// Takes a direct reading for P1 and P2, which is shown and charted the same way as a
        /// polled one.
        /// </summary>
        private double GetPressure()
        {
            double value = taskPressure.GetReading();
            UpdatePressure(value);
            return value;
        }

        /// <summary>
        /// Each copy box, chkF1 to chkF6, ties one field of cavities 2 to 4 to cavity 1, in the
        /// same order as chkBoxes. Ticking it disables those boxes and copies cavity 1's text into
        /// them. Unticking enables them again and keeps whatever text they hold.
        /// </summary>
        private void CheckBox_Change(object sender, RoutedEventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            string type = chk.Name;
            bool check = chk.IsChecked.HasValue && chk.IsChecked.Value;
            if (type == "chkF1")
            {
                for (int i = 1; i < 4; i++)
                {
                    inputTexts[i].txtTestPressure.IsEnabled = !check;
                    if (check)
                    {
                        inputTexts[i].txtTestPressure.Text = inputTexts[0].txtTestPressure.Text;
                    }
                }
            }
            if (type == "chkF2")
            {
                for (int i = 1; i < 4; i++)
                {
                    inputTexts[i].txtPumpPressure.IsEnabled = !check;
                    if (check)
                    {
                        inputTexts[i].txtPumpPressure.Text = inputTexts[0].txtPumpPressure.Text;
                    }
                }
            }
            if (type == "chkF3")
            {
                for (int i = 1; i < 4; i++)
                {
                    inputTexts[i].txtTestThreshold.IsEnabled = !check;
                    if (check)
                    {
                        inputTexts[i].txtTestThreshold.Text = inputTexts[0].txtTestThreshold.Text;
                    }
                }
            }
            if (type == "chkF4")
            {
                for (int i = 1; i < 4; i++)
                {
                    inputTexts[i].txtPumpDuration.IsEnabled = !check;
                    if (check)
                    {
                        inputTexts[i].txtPumpDuration.Text = inputTexts[0].txtPumpDuration.Text;
                    }
                }
            }
            if (type == "chkF5")
            {
                for (int i = 1; i < 4; i++)
                {
                    inputTexts[i].txtFillDuration.IsEnabled = !check;
                    if (check)
                    {
                        inputTexts[i].txtFillDuration.Text = inputTexts[0].txtFillDuration.Text;
                    }
                }
            }
            if (type == "chkF6")
            {
                for (int i = 1; i < 4; i++)
                {
                    inputTexts[i].txtTestDuration.IsEnabled = !check;
                    if (check)
                    {
                        inputTexts[i].txtTestDuration.Text = inputTexts[0].txtTestDuration.Text;
                    }
                }
            }
        }

        /// <summary>
        /// Rejects a second dot, and rejects any typed text that does not start with a digit or a
        /// dot.
        /// </summary>
        private void txt_PreviewInput(object sender, TextCompositionEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            if ((e.Text == ".") && (txt.Text.Contains(".")))
            {
                e.Handled = true;
                return;
            }
            e.Handled = !_numberDot.IsMatch(e.Text);
        }

        /// <summary>
        /// After a key is released in a cavity 1 box, the value is copied to the same field of
        /// cavities 2 to 4 if it matches _doubleFormat and that field's copy box is ticked. Empty
        /// text or a leading dot does not match, so the other boxes keep their values.
        /// </summary>
        private void txt_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            string text = txt.Text;
            Match match = _doubleFormat.Match(text);
            if (match.Success)
            {
                if (txt == inputTexts[0].txtTestPressure)
                {
                    if (chkF1.IsChecked.HasValue && chkF1.IsChecked.Value)
                    {
                        for (int i = 1; i < 4; i++)
                        {
                            inputTexts[i].txtTestPressure.Text = text;
                        }
                    }
                }
                if (txt == inputTexts[0].txtPumpPressure)
                {
                    if (chkF2.IsChecked.HasValue && chkF2.IsChecked.Value)
                    {
                        for (int i = 1; i < 4; i++)
                        {
                            inputTexts[i].txtPumpPressure.Text = text;
                        }
                    }
                }
                if (txt == inputTexts[0].txtTestThreshold)
                {
                    if (chkF3.IsChecked.HasValue && chkF3.IsChecked.Value)
                    {
                        for (int i = 1; i < 4; i++)
                        {
                            inputTexts[i].txtTestThreshold.Text = text;
                        }
                    }
                }
                if (txt == inputTexts[0].txtPumpDuration)
                {
                    if (chkF4.IsChecked.HasValue && chkF4.IsChecked.Value)
                    {
                        for (int i = 1; i < 4; i++)
                        {
                            inputTexts[i].txtPumpDuration.Text = text;
                        }
                    }
                }
                if (txt == inputTexts[0].txtFillDuration)
                {
                    if (chkF5.IsChecked.HasValue && chkF5.IsChecked.Value)
                    {
                        for (int i = 1; i < 4; i++)
                        {
                            inputTexts[i].txtFillDuration.Text = text;
                        }
                    }
                }
                if (txt == inputTexts[0].txtTestDuration)
                {
                    if (chkF6.IsChecked.HasValue && chkF6.IsChecked.Value)
                    {
                        for (int i = 1; i < 4; i++)
                        {
                            inputTexts[i].txtTestDuration.Text = text;
                        }
                    }
                }
            }
            e.Handled = !match.Success;
            return;
        }
    }
}
