/*
 * Runs a four-cavity pressure leak test station. It connects the pressure, relay/sensor and NFC
 * tasks, opens the settings and debug windows, and runs each test on two background threads. The
 * loading side (LoadingMethod, LoadingUnit, StartCavity) presses cylinders, asks the operator to
 * scan an ID and moves each cavity through Idle, Scan, ReadyWait and Ready in cavityState. The
 * test thread (TestMethod looping TestLoop) takes Ready cavities through pump, fill, hold and
 * measure states, saves a report and sets the cavity back to Idle. Both threads share cavityState,
 * currentLoadingCavity, resetLoading, testActive, tryToStop and waitUserCavity without locks.
 * SetUiMethod must run before ActivateTask or any test call, because nearly every step writes
 * through uiMethod.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Ocean_Leak_Test.Source
{
    /// <summary>
    /// One instance owns the hardware tasks, the setting and debug windows, and the test state
    /// machine. The public Show methods either bring an existing window forward or create a new
    /// one.
    /// </summary>
    public class ApplicationTask
    {
        //dependency
        private Configuration config;
        /// <summary>
        /// Hardware task wrappers: taskArduino drives relays and reads buttons and sensors,
        /// taskPressure sets and reads pressure, and taskNFC reads tag IDs.
        /// </summary>
        private TaskArduino taskArduino;
        private TaskPressure taskPressure;
        private TaskNFC taskNFC;
        private TesterSetting testerSetting;
        private DebugComControl comControl;
        private DebugComPressure comPressure;
        private DebugReport debugReport;
        private DebugNFCReader debugNFC;
        private DebugProcess debugProcess;
        /// <summary>
        /// Public window references. DebugProcess and the loop test read testParameter and
        /// dataManager from outside this class.
        /// </summary>
        public TestParameter testParameter;
        public DataManager dataManager;
        /// <summary>
        /// eStopActive becomes true when the warning window is opened and false in CloseEStop.
        /// CheckButton uses it so that the warning closes and testing is re-enabled once, when the
        /// e-stop input clears.
        /// </summary>
        private EmergencyWarning EStopWarning;
        private bool eStopActive;

        //members
        private string[] cavityID = new string[] { "id1", "id2", "id3", "id4" };
        /// <summary>
        /// threadLoading runs LoadingMethod once per test. threadTest runs TestMethod and is
        /// started from StartCavity.
        /// </summary>
        private Thread threadTest;
        private Thread threadLoading;
        /// <summary>
        /// Gate checked by Launch. EmergencyStop clears it, and it stays cleared until the e-stop
        /// input releases and CheckButton re-enables it.
        /// </summary>
        private bool testEnable;
        /// <summary>
        /// True from Launch until a stop, cancel or stop request ends the test. The TestMethod loop
        /// and the GoToState delays both end when it turns false.
        /// </summary>
        private bool testActive;
        /// <summary>
        /// Launch sets it when a new test begins. The next start press and StopTest clear it.
        /// </summary>
        private bool idleWaiting;
        private bool cancelTest;
        /// <summary>
        /// Set by TestMethod while its loop runs and cleared by ResetTest. StartCavity creates a
        /// new test thread only while it is false.
        /// </summary>
        private bool functionTestLoop;
        /// <summary>
        /// Stop request polled by TestMethod, GoToState, StartCavity and LoadingUnit. Launch and
        /// ResetTest clear it, and StopTest and CancelTest set it.
        /// </summary>
        private bool tryToStop;
        /// <summary>
        /// Set when ChangeCavity finds no Ready cavity, at which point timeEnd is stamped once. The
        /// StartCavity state clears it again.
        /// </summary>
        private bool endTestWait;
        /// <summary>
        /// Loop-test state from StartLoopTest. FinalStep compares testLoopCount with testLoopTotal
        /// to decide whether to relaunch.
        /// </summary>
        private bool testLoopActive;
        private int testLoopCount;
        private int testLoopTotal;
        private List<string> ports;
        /// <summary>
        /// Static, so every instance writes to the same UI callbacks.
        /// </summary>
        private static UiMethod uiMethod;
        private DateTime timeStart;
        private DateTime timeEnd;
        /// <summary>
        /// ResetTest sets this to now plus CommonParameter.holdStart seconds. Launch ignores any
        /// start before that time, so a start press right after a stop or a finished test is
        /// dropped.
        /// </summary>
        private DateTime timeHoldStart;
        private string currentID;
        private string lastValidId;
        private TestReport reportData;

        /// <summary>
        /// Active parameter set. SetParameter copies it into the pressure and millisecond duration
        /// fields below.
        /// </summary>
        private Parameter parameter;
        private ProcessState currentState;
        /// <summary>
        /// Indexed by cavity number minus one. The loading side writes Scan, ReadyWait and Ready,
        /// the test thread writes Testing and Idle, and LoadingMethod resets all four to Idle.
        /// </summary>
        private CavityState[] cavityState;
        private TestCount testCount;
        /// <summary>
        /// Cavity currently in the test state machine, from 1 to 4. ResetTest sets it to 0, so the
        /// next ChangeCavity starts at 1.
        /// </summary>
        private int currentTestCavity;
        /// <summary>
        /// Next cavity to load, from 1 to 4, wrapping back to 1 after 4.
        /// </summary>
        private int currentLoadingCavity;
        /// <summary>
        /// Set when loading cannot proceed because the target cavity or its pair is still busy.
        /// FinalStep then calls LoadingUnit again for the cavity that just finished.
        /// </summary>
        private bool resetLoading;
        /// <summary>
        /// Snapshot of the config cavity enables, taken at each Launch. Loading and testing read
        /// only this copy.
        /// </summary>
        private bool[] testCavityEnable;
        /// <summary>
        /// Report text for the cavity under test. WriteReport adds to it and the StartCavity state
        /// empties it.
        /// </summary>
        private string currentReport;

        //parameter
        private double pressureInit;
        /// <summary>
        /// P1 is read after filling, P2 after the test duration, and P3 is the leak figure derived
        /// from them.
        /// </summary>
        private double pressureP1;
        private double pressureP2;
        private double pressureP3;
        private double pressureThreshold;
        /// <summary>
        /// Minimum P2 a part needs in order to pass. pressureThreshold is the leak limit it must
        /// stay under.
        /// </summary>
        private double pressureTest;
        /// <summary>
        /// Millisecond durations derived by SetParameter, used as GoToState delays.
        /// </summary>
        private int pumpDuration;
        private int fillDuration;
        private int testDuration;
        /// <summary>
        /// Tester info read from the UI at Launch. NewTestReport copies the operator fields from
        /// it.
        /// </summary>
        private Info testInfo;
        private bool enableMES;
        private bool debugControlActive;
        /// <summary>
        /// True while the loading side waits for a start press after asking for a scan. StartCavity
        /// does nothing unless it is set.
        /// </summary>
        private bool waitUserCavity;
        /// <summary>
        /// Set when a one-by-one cylinder press fails. The retry then skips reading the ID again,
        /// because the earlier attempt already stored it.
        /// </summary>
        private bool cavityInterrupt;
        private bool nfcScanBusy;
        /// <summary>
        /// Copied from !config.OneByOne at Launch. When true, cavities 1–2 and 3–4 load and clamp
        /// as pairs.
        /// </summary>
        private bool twoByTwo;

        /// <summary>
        /// Created for each cavity in InitializeCavity. UpdateReading feeds it every pressure poll,
        /// so readings go to the latest cavity's chart.
        /// </summary>
        private ChartingData chartingData;

        public bool TestActive
        {
            get { return testActive; }
        }

        /// <summary>
        /// Captured from Application.Current when the object is constructed. The e-stop window
        /// methods use it to move themselves onto the UI thread.
        /// </summary>
        private readonly Dispatcher Dispatcher = System.Windows.Application.Current.Dispatcher;

        /// <summary>
        /// Defaults are assigned first. InitConfig then either keeps them, writing them into
        /// config.Parameter1 when no config file exists, or replaces them with the saved
        /// Parameter1. With no file, SetParameter yields durations of 1000, 5000 and 1700 ms.
        /// </summary>
        public ApplicationTask()
        {
            Debug.SetLogDirectory("Logs");
            taskArduino = new TaskArduino();
            taskPressure = new TaskPressure();
            taskNFC = new TaskNFC();
            ports = TaskSerial.ScanPort();
            dataManager = new DataManager();            

            //default parameter
            parameter.PumpPressure = 42;
            parameter.TestPressure = 35;
            parameter.PumpDuration = 1.0;
            parameter.TestDuration = 5.0;
            parameter.FillDuration = 1.7;
            parameter.TestThreshold = .08;
            // Runs after the defaults, so an existing config file takes precedence over them.
            InitConfig();
            SetParameter(parameter);

            // Starting state for TestLoop. All four cavityState entries start at the enum's
            // default value until LoadingMethod sets them to Idle.
            currentState = ProcessState.ChangeCavity;
            cavityState = new CavityState[4];
            enableMES = config.EnableMES;
            nfcScanBusy = false;
            idleWaiting = false;
            functionTestLoop = false;
            EnableTest();
            Debug.Log("Software ready");
        }

        /// <summary>
        /// Checks the e-stop input once the UI exists, opening the warning and disabling tests if
        /// it is already pressed.
        /// </summary>
        public void UiLoaded()
        {
            if (taskArduino.GetEStop())
            {
                ShowEStopWarning();
                EmergencyStop();
            }
            else
            {
                CloseEStop();
                EnableTest();
            }
        }

        public void Terminate()
        {
            // The test is stopped first, since its reset opens the valves that are closed below.
            StopTest();
            // Releases every cylinder relay and drives every valve relay to 0 before the device
            // tasks are shut down.
            CylinderRelease(1);
            CylinderRelease(2);
            CylinderRelease(3);
            CylinderRelease(4);
            SetValve(1, 0);
            SetValve(2, 0);
            SetValve(3, 0);
            SetValve(4, 0);
            // Data manager, pressure polling, NFC and logging are stopped in that order, after the
            // outputs are set.
            dataManager.Terminate();
            taskPressure.StopReading();
            taskNFC.Stop();
            Debug.EndDebug();

            // IsWindowOpen searches the application's window list by type, so only windows still
            // open are closed through their fields.
            if (IsWindowOpen<TesterSetting>())
            {
                testerSetting.Close();
            }
            if (IsWindowOpen<TestParameter>())
            {
                testParameter.Close();
            }
            if (IsWindowOpen<DebugComControl>())
            {
                comControl.Close();
            }
            if (IsWindowOpen<DebugProcess>())
            {
                debugProcess.Close();
            }
        }

        /// <summary>
        /// The pressure task gets its baudrate before Activate. Status indexes are 1 for pressure,
        /// 0 for the relay board and 2 for NFC.
        /// </summary>
        public void ActivateTask()
        {
            //pressure
            int baudrate = config.BaudratePace5000;
            // Activate's result is shown directly as that port's connection status.
            taskPressure.ChangeBaudrate(baudrate);
            uiMethod.f_setComStatus(1,
                taskPressure.Activate(config.PortPace5000));
            // The port settles for 50 ms before polling starts.
            Task.Delay(50).Wait();
            // Each reading goes to the UI pressure display and to UpdateReading, which adds it to
            // the current chart.
            taskPressure.StartReading();
            taskPressure.AddPollDelegate(uiMethod.f_SetPressure);
            taskPressure.AddPollDelegate(UpdateReading);

            //arduino
            uiMethod.f_setComStatus(0,
                taskArduino.Activate(config.PortArduino));
            // Pause after opening the relay board port before the input and receive callbacks are
            // attached.
            Task.Delay(100).Wait();
            // Button and e-stop input events call CheckButton, which is how tests are started and
            // stopped from the hardware.
            taskArduino.AddEventInput(CheckButton);
            taskArduino.SetRxDelegate(UpdateRx);

            // NFC
            taskNFC.SetRxDelegate(SetNfcId);
            // The receive delegate is set before Activate and StartScan, so the first tag read
            // already reaches SetNfcId.
            uiMethod.f_setComStatus(2, taskNFC.Activate());
            taskNFC.StartScan();

            // Tests are enabled, then all cylinders are released and all valve relays driven to 0
            // as the starting output state.
            testEnable = true;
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
        /// Checks whether the config file exists before reading CommonParameter.Config, because
        /// that decides whether the defaults or the saved Parameter1 win.
        /// </summary>
        private void InitConfig()
        {
            string path = CommonParameter.FilePathConfig;
            bool configMissing = false;

            if (!System.IO.File.Exists(path))
            {
                configMissing = true;
            }
            config = CommonParameter.Config;

            if (configMissing)
            {
                config.Parameter1 = parameter;
            }
            else
            {
                parameter = config.Parameter1;
            }

            enableMES = config.EnableMES;
        }

        public string GetPassword()
        {
            return config.Password;
        }

        /// <summary>
        /// Replaces the stored counts with a fresh TestCount in config, then shows it.
        /// </summary>
        public void ResetCount()
        {
            testCount = new TestCount();
            config.TestCount = testCount;
            uiMethod.f_SetCount(testCount.Pass, testCount.Fail, testCount.Total, testCount.Yields);
        }

        /// <summary>
        /// CheckIdStatus gives the earlier result for this ID: zero counts as new, negative as a
        /// fail already counted, positive as a pass already counted. Example: an ID with status -1
        /// that now passes adds one Pass and removes one Fail. A passing ID with a positive status
        /// changes nothing.
        /// </summary>
        private void SetCountByResult()
        {
            int idStatus = dataManager.CheckIdStatus(reportData.NFC_ID);
            // Without MES, an unscanned part named "No ID - Cavity n" is always counted as a new
            // part.
            if (!enableMES && reportData.NFC_ID.StartsWith("No ID"))
            {
                idStatus = 0;
            }

            // The branches keep each ID counted once under its latest result.
            if (reportData.Pass)
            {
                if (idStatus <= 0)
                {
                    testCount.Pass++;
                }
                if (idStatus < 0)
                {
                    testCount.Fail--;
                }
            }
            else
            {
                if (idStatus >= 0)
                {
                    testCount.Fail++;
                }
                if (idStatus > 0)
                {
                    testCount.Pass--;
                }
            }
            uiMethod.f_SetCount(testCount.Pass, testCount.Fail, testCount.Total, testCount.Yields);
        }

        /// <summary>
        /// Must follow the constructor, because it reads the counts from the loaded config and
        /// shows them straight away.
        /// </summary>
        public void SetUiMethod(ref UiMethod method)
        {
            uiMethod = method;
            testCount = config.TestCount;
            uiMethod.f_SetCount(testCount.Pass, testCount.Fail, testCount.Total, testCount.Yields);
        }

        public void SetSerialInfoUI(TaskSerial.DelegateReceivedEvent func)
        {
            taskArduino.SetRxDelegate(func);
        }

        /// <summary>
        /// With an empty name, any open window of type T counts. Otherwise a window of that type
        /// must have a matching Name.
        /// </summary>
        private static bool IsWindowOpen<T>(string name = "") where T : Window
        {
            return string.IsNullOrEmpty(name)
                ? System.Windows.Application.Current.Windows.OfType<T>().Any()
                : System.Windows.Application.Current.Windows.OfType<T>().Any(w => w.Name.Equals(name));
        }

        #region Interaction UI command

        /// <summary>
        /// Refused while a test is active. A minimised window is restored and focused rather than
        /// opened twice.
        /// </summary>
        public void ShowSetting()
        {
            if (testActive) { return; }
            if (IsWindowOpen<TesterSetting>())
            {
                if (testerSetting.WindowState == WindowState.Minimized)
                {
                    testerSetting.WindowState = WindowState.Normal;
                }
                testerSetting.Activate();
            }
            else
            {
                // The new window reports changes through ChangeSetting and gets the config object
                // by reference.
                testerSetting = new TesterSetting();
                testerSetting.SetChangeSetting(ChangeSetting);
                testerSetting.SetMES(enableMES);
                testerSetting.ShareConfig(ref config);
                try
                {
                testerSetting.Show();
                }
                catch (Exception ex)
                {
                    Debug.Log("cannot show comcontrol");
                    Debug.Log(ex.Message);
                }
            }
        }

        /// <summary>
        /// Refused during a test. The window is shown first, then given the relay and pressure
        /// tasks by reference.
        /// </summary>
        public void ShowDebugComControl()
        {
            if (testActive) { return; }
            if (IsWindowOpen<DebugComControl>())
            {
                if (comControl.WindowState == WindowState.Minimized)
                {
                    comControl.WindowState = WindowState.Normal;
                }
                comControl.Activate();
            }
            else
            {
                comControl = new DebugComControl();
                comControl.DefaultPressure = parameter.PumpPressure;
                // DefaultPressure is taken from the active parameter set at the moment the window
                // is opened.
                comControl.Show();
                comControl.SetTaskArduino(ref taskArduino);
                comControl.SetTaskPressure(ref taskPressure);
            }
        }

        /// <summary>
        /// Unlike the settings, com control and parameter windows, this window also opens during a
        /// test.
        /// </summary>
        public void ShowDebugComPressure()
        {
            if (IsWindowOpen<DebugComPressure>())
            {
                if (comPressure.WindowState == WindowState.Minimized)
                {
                    comPressure.WindowState = WindowState.Normal;
                }
                comPressure.Activate();
            }
            else
            {
                comPressure = new DebugComPressure();
                comPressure.SetTask(ref taskPressure);
                comPressure.Show();
            }
        }

        public void ShowDebugReport()
        {
            if (IsWindowOpen<DebugReport>())
            {
                if (debugReport.WindowState == WindowState.Minimized)
                {
                    debugReport.WindowState = WindowState.Normal;
                }
                debugReport.Activate();
            }
            else
            {
                debugReport = new DebugReport();
                debugReport.Show();
            }
        }

        public void ShowNFCReader()
        {
            if (IsWindowOpen<DebugNFCReader>())
            {
                if (debugNFC.WindowState == WindowState.Minimized)
                {
                    debugNFC.WindowState = WindowState.Normal;
                }
                debugNFC.Activate();
            }
            else
            {
                debugNFC = new DebugNFCReader();
                debugNFC.SetTask(ref taskNFC);
                debugNFC.Show();
            }
        }

        public void ShowDebugProcess()
        {
            if (IsWindowOpen<DebugProcess>())
            {
                if (debugProcess.WindowState == WindowState.Minimized)
                {
                    debugProcess.WindowState = WindowState.Normal;
                }
                debugProcess.Activate();
            }
            else
            {
                // DebugProcess receives this object. While the field is non-null, TestMethod
                // reports states to it and FinalStep can run loop tests through it.
                debugProcess = new DebugProcess(this);
                debugProcess.Show();
            }
        }

        /// <summary>
        /// Parameterless delegate used to re-invoke the e-stop methods through the Dispatcher.
        /// </summary>
        private delegate void DelegateVoid();

        /// <summary>
        /// Called from input handlers on non-UI threads. It re-runs itself synchronously on the UI
        /// thread, and opens at most one warning window.
        /// </summary>
        public void ShowEStopWarning()
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until the UI thread has run the method.
                Dispatcher.Invoke(new DelegateVoid(ShowEStopWarning));
                return;
            }
            if (!IsWindowOpen<EmergencyWarning>())
            {
                eStopActive = true;
                EStopWarning = new EmergencyWarning();
                EStopWarning.Warning = "EMERGENCY STOP";
                EStopWarning.Message = "Release the emergency stop to continue.";
                EStopWarning.Show();
            }
        }

        /// <summary>
        /// Marshals to the UI thread like ShowEStopWarning, then closes the warning if it is still
        /// open and clears the e-stop flag.
        /// </summary>
        public void CloseEStop()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new DelegateVoid(CloseEStop));
                return;
            }
            if (IsWindowOpen<EmergencyWarning>())
            {
                EStopWarning.Close();
            }
            EStopWarning = null;
            eStopActive = false;
        }

        /// <summary>
        /// Refused during a test. The window can push a new Parameter through SetParameter.
        /// </summary>
        public void ShowTestParameter()
        {
            if (testActive) { return; }
            if (IsWindowOpen<TestParameter>())
            {
                if (testParameter.WindowState == WindowState.Minimized)
                {
                    testParameter.WindowState = WindowState.Normal;
                }
                testParameter.Activate();
            }
            else
            {
                testParameter = new TestParameter();
                // InitializeCavity reloads each cavity's parameters from config, so values applied
                // only through this callback are replaced when the next cavity starts.
                testParameter.SetTransferMethod(SetParameter);
                testParameter.SetTask(ref taskArduino, ref taskPressure);
                testParameter.ShareConfig(ref config);
                testParameter.Show();
            }
        }

        /// <summary>
        /// Receive text goes to status bar slot 1. TestMethod uses slot 2 for state names.
        /// </summary>
        public void UpdateRx(string data)
        {
            uiMethod.f_WriteStatusBar(data, 1);
        }

        /// <summary>
        /// Called for every pressure poll. Before the first cavity starts, chartingData is null and
        /// the reading is dropped.
        /// </summary>
        public void UpdateReading(double value)
        {
            if (chartingData != null)
            {
                chartingData.AddData(value);
            }
        }

        /// <summary>
        /// Changes only the runtime flag. ChangeSetting's "EnableMes" key also writes it to config.
        /// </summary>
        public void SetEnableMES(bool enable)
        {
            enableMES = enable;
        }

        /// <summary>
        /// Seconds are converted to whole milliseconds by truncation. Example: FillDuration 1.7
        /// becomes fillDuration 1700, and 0.0009 s would become 0.
        /// </summary>
        public void SetParameter(Parameter param)
        {
            parameter = param;
            pressureInit = parameter.PumpPressure;
            pressureThreshold = parameter.TestThreshold;
            pressureTest = parameter.TestPressure;
            pumpDuration = (int)(parameter.PumpDuration * 1000);
            fillDuration = (int)(parameter.FillDuration * 1000);
            testDuration = (int)(parameter.TestDuration * 1000);
        }

        /// <summary>
        /// Cavities 1–4 map to config.Parameter1–4. Any other number returns the active set
        /// unchanged.
        /// </summary>
        private Parameter GetParameter(int cavity)
        {
            if (cavity == 1)
            {
                return config.Parameter1;
            }
            if (cavity == 2)
            {
                return config.Parameter2;
            }
            if (cavity == 3)
            {
                return config.Parameter3;
            }
            if (cavity == 4)
            {
                return config.Parameter4;
            }
            return parameter;
        }

        /// <summary>
        /// Only logs when the pressure task reports it is not active.
        /// </summary>
        public void CheckErrorCom()
        {
            bool isConnected = taskArduino.IsActive;
            bool pressureConnected = taskPressure.IsActive;
            if (!pressureConnected)
            {
                Debug.Log("reconnecting");
            }
        }

        /// <summary>
        /// Unknown keys are ignored. value[0] holds the port name, and for the pressure port
        /// value[1] holds the baudrate.
        /// </summary>
        public void ChangeSetting(string key, object[] value)
        {
            if (key == "PortArduino")
            {
                taskArduino.ChangePort(value[0].ToString());
                uiMethod.f_setComStatus(0, taskArduino.IsActive);
                config.PortArduino = value[0].ToString();
            }
            if (key == "PortPace5000")
            {
                // The baudrate is stored and applied before the port change, so the reopened port
                // uses it. A value that cannot be converted throws before anything changes.
                var baud = Convert.ToInt32(value[1]);
                config.PortPace5000 = value[0].ToString();
                config.BaudratePace5000 = baud;
                taskPressure.ChangeBaudrate(baud);
                taskPressure.ChangePort(value[0].ToString());
                uiMethod.f_setComStatus(1, taskPressure.IsActive);
            }
            if (key == "EnableMes")
            {
                enableMES = Convert.ToBoolean(value[0]);
                config.EnableMES = enableMES;
            }
        }

        #endregion

        private void EnableTest(bool enable = true)
        {
            testEnable = enable;
        }

        /// <summary>
        /// The upper-cased ID is put in the UI field that SetIdCavity later reads and clears.
        /// </summary>
        private void SetNfcId(string text)
        {
            uiMethod.f_SetNfcId(text.ToUpper());
        }

        /// <summary>
        /// Lasts only until the next SetParameter call, which InitializeCavity makes for every
        /// cavity.
        /// </summary>
        public void SetPressureThreshold(double value)
        {
            pressureThreshold = value;
        }

        /// <summary>
        /// Takes the last scanned ID from the UI and clears the field, so each cavity needs its own
        /// scan. Example: with nothing scanned, cavity 3 gets "No ID - Cavity 3". cavity must be
        /// from 1 to 4 to index cavityID.
        /// </summary>
        private void SetIdCavity(int cavity)
        {
            var info = uiMethod.f_GetInfo();

            currentID = info.NfcId;
            uiMethod.f_SetNfcId("");
            // A null or empty ID is replaced with the placeholder that SetCountByResult recognises
            // by its "No ID" prefix.
            if (currentID == null || currentID == "")
            {
                currentID = "No ID - Cavity " + cavity;
            }

            cavityID[cavity - 1] = currentID;
            uiMethod.f_WriteReportCavity(cavity, $"Nfc ID: {currentID}", "");
        }

        private bool ValidateId(string id)
        {
            return dataManager.CheckId(id);
        }

        /// <summary>
        /// A start press while idle launches a new test. During a test, a start press counts only
        /// while waitUserCavity is set, and Launch then routes it to StartCavity. Stop and e-stop
        /// are checked separately, so one input event can trigger several actions.
        /// </summary>
        private void CheckButton()
        {
            if (taskArduino.GetStart() && !testActive)
            {
                StartTest();
            }
            else if (taskArduino.GetStart() && waitUserCavity)
            {
                StartTest();
            }
            // Stop is checked even if start was just handled in the same call.
            if (taskArduino.GetStop())
            {
                StopTest();
            }
            // Repeats while the e-stop input stays pressed. The warning opens only once, but
            // EmergencyStop runs on every event.
            if (taskArduino.GetEStop())
            {
                ShowEStopWarning();
                EmergencyStop();
            }
            else if (eStopActive)
            {
                // Runs only on the first event after the e-stop releases, because CloseEStop
                // clears eStopActive.
                CloseEStop();
                EnableTest();
            }
        }

        /// <summary>
        /// Sensor indexes 4–7 map to cavities 1–4 through i - 3. Example: i = 4 gives cavity 1 and
        /// i = 7 gives cavity 4. Indexes 0–3 are read and ignored.
        /// </summary>
        private void CheckSensor()
        {
            for (int i = 0; i < 8; i++)
            {
                bool sensor = taskArduino.GetSensor(i);
                if (sensor && i >= 4)
                {
                    SetIdCavity(i - 3);
                }
            }
        }

        /// <summary>
        /// Testing is disabled before the stop, so Launch refuses restarts until the e-stop clears.
        /// </summary>
        private void EmergencyStop()
        {
            EnableTest(false);
            StopTest();
        }

        /// <summary>
        /// The count starts at 1. FinalStep advances it per finished cavity until it reaches total.
        /// </summary>
        public void StartLoopTest(int total)
        {
            testLoopTotal = total;
            testLoopCount = 1;
            testLoopActive = true;
            StartTest();
        }

        /// <summary>
        /// Runs Launch on the thread pool, so cylinder and sensor waits do not block the input or
        /// UI caller.
        /// </summary>
        public async void StartTest()
        {
            await Task.Run(() =>
            {
                Launch();
            });
        }

        /// <summary>
        /// A start during an active test goes to StartCavity. Otherwise it begins a new test,
        /// provided testEnable is set and the hold time has passed.
        /// </summary>
        public void Launch()
        {
            // Starts before timeHoldStart are dropped silently.
            if (DateTime.Now < timeHoldStart) { return; }
            if (!testEnable) { return; }
            if (testActive)
            {
                idleWaiting = false;
                StartCavity();
            }
            else
            {
                Debug.Log("Start Test");
                CommonParameter.UpdateMESPath();
                var tester = uiMethod.f_GetInfo();
                // Mode, tester info and cavity enables are fixed for the whole test at this point.
                twoByTwo = !config.OneByOne;

                testInfo = tester;
                testActive = true;
                idleWaiting = true;
                tryToStop = false;
                waitUserCavity = false;
                cavityInterrupt = false;
                resetLoading = false;

                // The config values are copied here, so later config changes affect only the next
                // test.
                testCavityEnable = new bool[4] {
                    config.TestCavity1,
                    config.TestCavity2,
                    config.TestCavity3,
                    config.TestCavity4 };

                bool emptyCavity = true;

                for (int i = 0; i < 4; i++)
                {
                    if (testCavityEnable[i])
                    {
                        uiMethod.f_WriteStatusCavity(i + 1, "IDLE", "g");
                        emptyCavity = false;
                    }
                    else
                    {
                        uiMethod.f_WriteStatusCavity(i + 1, "DISABLE", "gy");
                    }
                    uiMethod.f_WriteInstruction(i + 1, "", "gy");
                }
                // With no cavity enabled the test is cancelled. This also keeps LoadingUnit's
                // skip-disabled recursion from looping without end.
                if (emptyCavity)
                {
                    CancelTest();
                    return;
                }

                // Loading runs on its own thread. It presses the cylinders, then starts the first
                // scan.
                threadLoading = new Thread(LoadingMethod);
                threadLoading.Start();
            }
        }

        /// <summary>
        /// Used by the stop button, the e-stop, a TestLoop exception and the loop-test path without
        /// a DebugProcess window. It flags the stop, resets the outputs through ResetTest, and ends
        /// testActive last.
        /// </summary>
        public void StopTest()
        {
            Debug.Log("Stop Test");
            tryToStop = true;
            testLoopActive = false;
            dataManager.StopScan();
            uiMethod.f_WriteStatusCavity(currentTestCavity, "STOP", "r");

            // ResetTest clears tryToStop again, so the threads then stop on testActive being
            // false.
            ResetTest();

            if (idleWaiting)
            {
                idleWaiting = false;
            }
            // Ends the TestMethod loop and any GoToState delay on their next poll.
            testActive = false;
        }

        /// <summary>
        /// Reset interface but don't stop thread
        /// </summary>
        public void ResetTest()
        {
            // Stops the cavity timer and releases every cylinder.
            StopTimer();
            CylinderRelease(1);
            CylinderRelease(2);
            CylinderRelease(3);
            CylinderRelease(4);
            // Valve relays are driven to 1 here, while ActivateTask and Terminate drive them to 0.
            SetValve(1, 1);
            SetValve(2, 1);
            SetValve(3, 1);
            SetValve(4, 1);
            // The pressure setpoint goes to 0 and the controller off, so no pumping continues
            // after a reset.
            taskPressure.SetPressure(0);
            taskPressure.SetControllerState(0);
            uiMethod.f_StopMainTimer();
            uiMethod.f_WriteInstruction(1, "", "gy");
            uiMethod.f_WriteInstruction(2, "", "gy");
            uiMethod.f_WriteInstruction(3, "", "gy");
            uiMethod.f_WriteInstruction(4, "", "gy");
            // Starts the hold window during which Launch ignores new starts.
            timeHoldStart = DateTime.Now.AddSeconds(CommonParameter.holdStart);
            waitUserCavity = false;
            tryToStop = false;
            // With currentTestCavity at 0, the next ChangeCavity begins at cavity 1.
            currentTestCavity = 0;
            // Lets the next StartCavity create a fresh test thread.
            functionTestLoop = false;
        }

        /// <summary>
        /// Only clears testActive and flags the stop. Unlike StopTest, it does not reset any
        /// outputs.
        /// </summary>
        public void CancelTest()
        {
            Debug.Log("Cancel Test");
            testActive = false;
            tryToStop = true;
        }

        /// <summary>
        /// Runs on a start press while waitUserCavity is set. It reads the ID, then clamps the
        /// cavity or pair, marks it Ready for the test thread, advances currentLoadingCavity and
        /// prepares the next load.
        /// </summary>
        public void StartCavity()
        {
            // Ignores presses that were not asked for and any press after a stop request.
            if (!waitUserCavity) { return; }
            if (tryToStop) { return; }

            waitUserCavity = false;
            Debug.Log("Start Cavity");

            // After a failed press the ID was already read, so a retry skips the scan.
            if (!cavityInterrupt)
            {
                SetIdCavity(currentLoadingCavity);
                uiMethod.f_WriteStatusCavity(currentLoadingCavity, "READY", "y");
                uiMethod.f_WriteInstruction(currentLoadingCavity, "", "gy");
            }
            endTestWait = false;
            bool stop;
            cavityInterrupt = false;

            // Pairs are cavities 1–2 and 3–4. The first cavity of a pair waits in ReadyWait and
            // both cylinders close when the second is scanned. A disabled partner makes the pair
            // close at once.
            if (twoByTwo)
            {
                cavityState[currentLoadingCavity - 1] = CavityState.Scan;
                // Example: loading cavity 4 gives ca = 3 and cb = 4. Loading cavity 1 or 2 gives
                // ca = 1 and cb = 2.
                int ca = currentLoadingCavity < 3 ? 1 : 3;
                int cb = ca + 1;

                // The first cavity of the pair waits here, and the test thread blocks on this
                // state in ChangeCavity.
                if (currentLoadingCavity == ca)
                {
                    cavityState[ca - 1] = CavityState.ReadyWait;
                }

                // Both cylinders are pressed, including a disabled partner's, but only enabled
                // cavities are marked Ready.
                if (!testCavityEnable[cb - 1] || currentLoadingCavity == cb)
                {
                    CylinderPress(ca, true);
                    CylinderPress(cb, true);
                    if (testCavityEnable[ca - 1])
                        cavityState[ca - 1] = CavityState.Ready;
                    if (testCavityEnable[cb - 1])
                        cavityState[cb - 1] = CavityState.Ready;
                }
                // Press results are not checked in pair mode, so this path never interrupts.
                stop = false;
            }
            else
            {
                // One-by-one mode waits for the cylinder sensor. A failed press leaves the cavity
                // in Scan and waits for another start press.
                stop = !CylinderPress(currentLoadingCavity, true);
                if (!stop)
                {
                    cavityState[currentLoadingCavity - 1] = CavityState.Ready;
                }
            }

            // A failed press keeps the same cavity waiting for a start press as a retry.
            if (stop)
            {
                waitUserCavity = true;
                cavityInterrupt = true;
            }
            else
            {
                // Wraps from 4 to 1. Example: after cavity 4 the next load is cavity 1.
                currentLoadingCavity++;
                if (currentLoadingCavity > 4)
                {
                    currentLoadingCavity = 1;
                }

                //run only one thread test
                if (!functionTestLoop)
                {
                    // Only one test thread runs at a time. A running TestMethod picks up newly
                    // Ready cavities by itself.
                    threadTest = new Thread(TestMethod);
                    threadTest.Start();
                }
                // Prepares the next cavity's scan, or sets resetLoading when that cavity is still
                // busy.
                LoadingUnit();
            }
        }

        /// <summary>
        /// Update LoadingUnit by parameters[currentLoadingCavity]
        /// </summary>
        private void LoadingUnit()
        {
            // A stop request ends the test instead of preparing another load.
            if (tryToStop)
            {
                testActive = false;
                return;
            }
            // Pair loading is blocked while either cavity of the pair is still Testing.
            if (twoByTwo)
            {
                int ca = currentLoadingCavity < 3 ? 1 : 3;
                int cb = ca + 1;

                // The pair stays clamped until FinalStep re-runs loading for the finished cavity.
                if (cavityState[ca - 1] == CavityState.Testing ||
                    cavityState[cb - 1] == CavityState.Testing)
                {
                    resetLoading = true;
                    return;
                }
                else if (testCavityEnable[ca - 1] || testCavityEnable[cb - 1])
                {
                    bool secondReady;
                    bool start = false;
                    // A pair that was blocked is reloaded from its first cavity, so both are
                    // released and scanned again.
                    if (resetLoading)
                    {
                        currentLoadingCavity = ca;
                    }
                    if (currentLoadingCavity == ca)
                    {
                        // At the first cavity both must be Idle, with a disabled cavity counting
                        // as ready. Both cylinders are then released together.
                        bool firstReady = !testCavityEnable[ca - 1] || (cavityState[ca - 1] == CavityState.Idle);
                        secondReady = !testCavityEnable[cb - 1] || (cavityState[cb - 1] == CavityState.Idle);

                        if (firstReady && secondReady)
                        {
                            resetLoading = false;
                            CylinderRelease(ca);
                            CylinderRelease(cb);
                            start = true;
                        }
                    }
                    // At the second cavity, the first must be waiting in ReadyWait, and no
                    // cylinder is released.
                    if (currentLoadingCavity == cb)
                    {
                        // Example: cavity 1 is ReadyWait and cavity 2 is Idle, so cavity 2 is
                        // asked for its scan.
                        bool firstReady = !testCavityEnable[ca - 1] || (cavityState[ca - 1] == CavityState.ReadyWait);
                        secondReady = !testCavityEnable[cb - 1] || (cavityState[cb - 1] == CavityState.Idle);

                        if (firstReady && secondReady)
                        {
                            start = true;
                        }
                    }
                    // Asks the operator to scan and sets the flag that lets StartCavity run on the
                    // next start press.
                    if (start)
                    {
                        uiMethod.f_WriteInstruction(currentLoadingCavity, "SCAN ID", "bu");
                        cavityState[currentLoadingCavity - 1] = CavityState.Scan;
                        waitUserCavity = true;
                    }
                }
            }
            else if (testCavityEnable[currentLoadingCavity - 1])
            {
                // In one-by-one mode only the current cavity's state matters.
                if (resetLoading)
                {
                    resetLoading = false;
                }
                // Only an Idle cavity is released for a new part. A cavity still under test sets
                // resetLoading so FinalStep retries.
                if (cavityState[currentLoadingCavity - 1] == CavityState.Idle)
                {
                    CylinderRelease(currentLoadingCavity);
                    uiMethod.f_WriteInstruction(currentLoadingCavity, "SCAN ID", "bu");
                    cavityState[currentLoadingCavity - 1] = CavityState.Scan;
                    waitUserCavity = true;
                }
                else
                {
                    // FinalStep for this cavity calls LoadingUnit again once the cavity becomes
                    // Idle.
                    resetLoading = true;
                }
            }

            //skip disabled cavity
            if (!testCavityEnable[currentLoadingCavity - 1])
            {
                // A disabled cavity is skipped by recursing to the next one. Launch guarantees at
                // least one cavity is enabled, so the recursion ends.
                currentLoadingCavity++;
                if (currentLoadingCavity > 4)
                {
                    currentLoadingCavity = 1;
                }
                LoadingUnit();
            }
        }

        /// <summary>
        /// Start of a test. Cylinders 1–3 are pressed without waiting and cavity 4 with a sensor
        /// wait, then valves are set and all cavities become Idle before the first load.
        /// </summary>
        private void LoadingMethod()
        {
            currentLoadingCavity = 1;
            bool stop = false;
            // Starts the main timer on the UI, which ResetTest stops.
            uiMethod.f_StartMainTimer(0);
            CylinderPress(1, false);
            CylinderPress(2, false);
            CylinderPress(3, false);
            // Only cavity 4's press result decides whether the test stops right away.
            stop = !CylinderPress(4);
            SetValve(1, 0);
            SetValve(2, 0);
            SetValve(3, 0);
            SetValve(4, 0);

            // Every cavity starts Idle, so LoadingUnit's Idle checks accept them.
            for (int i = 0; i < 4; i++)
            {
                cavityState[i] = CavityState.Idle;
            }

            // A failed press or a curtain signal on cavity 4 stops the whole test before any scan
            // is requested.
            if (stop)
            {
                StopTest();
            }
            else
            {
                LoadingUnit();
            }
            // Set after LoadingUnit, so the first start press always reaches StartCavity.
            waitUserCavity = true;

            // In a loop test the loading thread calls Launch itself. Because testActive is true,
            // that acts as the first start press.
            if (testLoopActive)
            {
                Launch();
            }
        }

        /// <summary>
        /// Test thread body. It loops TestLoop until testActive turns false, shows the current
        /// state on the UI and in the debug window, and treats an exception in any step as a stop.
        /// </summary>
        private void TestMethod()
        {
            currentTestCavity = 0;
            functionTestLoop = true;
            currentState = ProcessState.ChangeCavity;
            endTestWait = false;

            // Each pass runs one state. Waiting happens inside GoToState or in ChangeCavity's
            // ReadyWait loop.
            while (testActive)
            {
                // Stops on the cavity in progress and clears the instruction of the cavity being
                // loaded.
                if (tryToStop)
                {
                    uiMethod.f_WriteStatusCavity(currentTestCavity, "STOP", "r");
                    uiMethod.f_WriteInstruction(currentLoadingCavity, "", "gy");
                    StopTimer();
                    testActive = false;
                    break;
                }

                // The debug window receives every state name, including repeated ChangeCavity
                // polls.
                if (debugProcess != null)
                {
                    debugProcess.WriteCurrentState(currentState.ToString());
                }
                uiMethod.f_WriteStatusBar(currentState.ToString(), 2);
                if (currentState != ProcessState.None)
                {
                    Debug.Log("Test step:", currentState.ToString());
                }

                // An exception in any state ends up in StopTest.
                try
                {
                    TestLoop();
                }
                catch (Exception ex)
                {
                    Debug.Log("TestLoop Exception :", currentState.ToString());
                    Debug.Log(ex.Message);
                    // A failed step is not retried: the test stops as on the Stop button.
                    StopTest();
                }
            }
            // Tells an open debug window that this test thread has finished.
            if (debugProcess != null)
            {
                debugProcess.UpdateFinishTest();
            }
        }

        /// <summary>
        /// Each call runs one state and sets the next. Several states pass their wait time to
        /// GoToState, so the call blocks for that step's duration.
        /// </summary>
        private void TestLoop()
        {
            switch (currentState)
            {
                // Round-robin over cavities 1–4, taking the next Ready cavity.
                case ProcessState.ChangeCavity:
                    currentTestCavity++;
                    if (currentTestCavity > 4)
                    {
                        currentTestCavity = 1;
                    }
                    // A Ready cavity is started immediately.
                    if (cavityState[currentTestCavity - 1] == CavityState.Ready)
                    {
                        GoToState(ProcessState.StartCavity);
                        return;
                    }
                    else if (cavityState[currentTestCavity - 1] == CavityState.ReadyWait)
                    {
                        // In two-by-two mode, the first cavity of a pair waits here in ReadyWait
                        // until its partner is scanned and both cylinders close together. This
                        // thread blocks until StartCavity marks the pair Ready or the test stops.
                        while (cavityState[currentTestCavity - 1] == CavityState.ReadyWait && testActive)
                        {
                            Thread.Sleep(50);
                        }
                        GoToState(ProcessState.StartCavity);
                        return;
                    }
                    else
                    {
                        // If no cavity anywhere is Ready, the index steps back and is rechecked
                        // after 100 ms. Otherwise the next pass simply moves on to the following
                        // cavity. Example: cavity 2 in Scan and cavity 3 Ready gives cavity 3 on
                        // the next pass.
                        bool empty = true;
                        foreach (var state in cavityState)
                        {
                            if (state == CavityState.Ready) { empty = false; }
                        }
                        if (empty)
                        {
                            if (!endTestWait)
                            {
                                endTestWait = true;
                                timeEnd = DateTime.Now.AddSeconds(CommonParameter.endTestWait);
                            }
                            // Undoes the increment, so the next poll checks the same cavity again.
                            // From cavity 1 it goes to 0 and back to 1.
                            currentTestCavity--;
                            GoToState(ProcessState.ChangeCavity, 100);
                        }
                    }
                    break;
                // Ends the test and resets the outputs.
                case ProcessState.EndTest:
                    testActive = false;
                    ResetTest();
                    break;
                // Marking the cavity Testing blocks LoadingUnit from releasing it or its pair.
                case ProcessState.StartCavity:
                    endTestWait = false;
                    currentReport = "";
                    // currentReport is cleared so the report for this cavity starts empty.
                    cavityState[currentTestCavity - 1] = CavityState.Testing;
                    GoToState(ProcessState.InitializeCavity);
                    break;
                // Validates the ID with MES when enabled, loads the cavity's own parameters,
                // starts its timer, creates the report and chart, and sets its valve relay to 0
                // before pumping.
                case ProcessState.InitializeCavity:
                    // An MES rejection skips the measurement and goes to FinalStep, which returns
                    // the cavity to Idle without a report.
                    if (enableMES && !ValidateId(cavityID[currentTestCavity - 1]))
                    {
                        string[] idError = dataManager.GetIdError();
                        WriteReport(currentTestCavity, "ID Error Code: " + idError[0]);
                        WriteReport(currentTestCavity, "ID Error Msg: " + idError[1]);
                        uiMethod.f_WriteStatusCavity(currentTestCavity, "ERROR", "r");
                        GoToState(ProcessState.FinalStep);
                        break;
                    }
                    // Parameters come from config for this cavity number, replacing any values set
                    // by hand.
                    SetParameter(GetParameter(currentTestCavity));
                    StartTimer(currentTestCavity);
                    pressureP1 = 0;
                    pressureP2 = 0;

                    // The operator fields are copied from the info captured at Launch.
                    reportData = NewTestReport();
                    reportData.NFC_ID = cavityID[currentTestCavity - 1];
                    reportData.TestTime = timeStart.ToString("yyyyMMddHHmmss");
                    reportData.MaxLeakRate = CommonParameter.ConvertPressure(pressureThreshold);
                    reportData.TestCavity = currentTestCavity.ToString();
                    // Milliseconds are shown as seconds with one decimal. Example: 1000 becomes
                    // "1.0 s" and 5000 becomes "5.0 s".
                    reportData.ChargeElapseTime = (pumpDuration / 1000.0).ToString("N1") + " s";
                    reportData.TestElapseTime = (testDuration / 1000.0).ToString("N1") + " s";

                    chartingData = new ChartingData();
                    chartingData.Title = reportData.NFC_ID;
                    chartingData.TestPressure = pressureTest;

                    // The chart is ready before pumping, because UpdateReading feeds it from here
                    // on.
                    SetValve(currentTestCavity, 0);
                    uiMethod.f_WriteStatusCavity(currentTestCavity, "TESTING", "y");
                    WriteReport(currentTestCavity, string.Format("Nfc ID: {0}", reportData.NFC_ID));
                    GoToState(ProcessState.PumpPressure);
                    break;
                // Pumps to pressureInit with the controller on for pumpDuration.
                case ProcessState.PumpPressure:
                    taskPressure.SetPressure(pressureInit);
                    taskPressure.SetControllerState(1);
                    chartingData.PumpPressure();
                    // The wait can stop early on a stop request. The next state is still set, but
                    // the loop ends.
                    GoToState(ProcessState.StopPumpPressure, pumpDuration);
                    break;
                // Controller off, then a 100 ms pause before the cavity valve changes.
                case ProcessState.StopPumpPressure:
                    taskPressure.SetControllerState(0);
                    GoToState(ProcessState.DistributeToChamber, 100);
                    break;
                // Sets the cavity valve relay to 1 and waits fillDuration for the pressure to
                // spread into the part.
                case ProcessState.DistributeToChamber:
                    SetValve(currentTestCavity, 1);
                    chartingData.DistributePressure();
                    GoToState(ProcessState.HoldPressure, fillDuration);
                    break;
                // P1 is the reading after filling. The next wait is the actual leak test period.
                case ProcessState.HoldPressure:
                    pressureP1 = taskPressure.GetReading();
                    chartingData.PressureP1 = pressureP1;
                    chartingData.HoldPressure();
                    // With test method 0, P1 is reported here. Method 1 reports the chart's P1
                    // after the measurement.
                    if (CommonParameter.testMethod == 0)
                    {
                        WriteReport(currentTestCavity, string.Format("Measure P1 = {0:N3} kPa", pressureP1));
                    }
                    GoToState(ProcessState.MeasureLeakage, testDuration);
                    break;
                // Takes P2, derives the leak figure, fills the report and evaluates the result.
                case ProcessState.MeasureLeakage:
                    pressureP2 = taskPressure.GetReading();
                    chartingData.MeasureLeakage(pressureP2);

                    // Method 1 uses the chart's own leak figure. Otherwise the leak is P1 - P2,
                    // for example 35.20 - 35.15 = 0.05 kPa.
                    if (CommonParameter.testMethod == 1)
                    {
                        pressureP3 = chartingData.PressureLeakage;
                        WriteReport(currentTestCavity, string.Format("Measure P1 = {0:N3} kPa", chartingData.PressureP1));
                    }
                    else
                    {
                        // The difference is stored back on the chart so its leak value matches the
                        // report.
                        pressureP3 = pressureP1 - pressureP2;
                        chartingData.PressureLeakage = pressureP3;
                    }

                    // A pressure rise is reported as zero leak rather than a negative one.
                    if (pressureP3 < 0)
                        pressureP3 = 0;

                    WriteReport(currentTestCavity, string.Format("Measure P2 = {0:N3} kPa", pressureP2));
                    WriteReport(currentTestCavity, string.Format("Leak Rate = {0:N3} kPa", pressureP3));
                    reportData.TestPressure = CommonParameter.ConvertPressure(pressureP2);
                    reportData.LeakRate = CommonParameter.ConvertPressure(pressureP3);
                    reportData.LeakSlope = chartingData.GetSlope();
                    // Example: a leak of 0.05 under a 0.08 threshold with P2 at 35.15 and a test
                    // pressure of 35 passes.
                    bool result = EvaluateTest(pressureP3);
                    // The defect code is set whether the part passes or fails.
                    reportData.DefeatCode = "Air Leakage";
                    reportData.Pass = result;
                    WriteReport(currentTestCavity, "Test" + reportData.Result.ToLower());
                    GoToState(ProcessState.SaveReport);
                    break;
                // Sets the valve relay to 0, stops the timer, updates the counts, outputs the
                // report and stores the counts in config.
                case ProcessState.SaveReport:
                    SetValve(currentTestCavity, 0);
                    string time = StopTimer();
                    reportData.TestDuration = time;
                    // Must run before AppendTestData, since it checks the ID's earlier result
                    // through dataManager.
                    SetCountByResult();
                    AppendTestData(reportData);
                    WriteReport(currentTestCavity, "Time = " + time);
                    Debug.Log("Test cavity done, result ", reportData.Result, "(", time, ")");
                    // Counts are stored in config after every cavity.
                    config.TestCount = testCount;
                    GoToState(ProcessState.FinalStep);
                    break;
                // The cavity becomes Idle, so loading can reuse it. Loop tests advance here, then
                // control goes back to ChangeCavity.
                case ProcessState.FinalStep:
                    cavityState[currentTestCavity - 1] = CavityState.Idle;

                    // Loading waited on this cavity, so it is retried now from the test thread.
                    if (resetLoading)
                    {
                        currentLoadingCavity = currentTestCavity;
                        LoadingUnit();
                    }

                    // Loop tests need the DebugProcess window open. Without it the loop stops the
                    // test.
                    if (testLoopActive)
                    {
                        if (testLoopCount < testLoopTotal)
                        {
                            if (debugProcess == null)
                            {
                                StopTest();
                            }
                            else
                            {
                                // The count is shown before it is incremented. Example: with a
                                // total of 3, the window receives 1 and then 2, and the third
                                // finished cavity clears the loop.
                                debugProcess.UpdateLoopCount(testLoopCount++);
                                Launch();
                            }
                        }
                        else
                        {
                            testLoopActive = false;
                        }
                    }
                    // Looks for the next Ready cavity.
                    GoToState(ProcessState.ChangeCavity);
                    break;
            }
        }

        /// <summary>
        /// Waits delay_ms in 50 ms polls, then sets the next state. The wait ends early when
        /// testActive turns false or a stop is requested, so it can overrun by up to about one
        /// poll.
        /// </summary>
        private void GoToState(ProcessState state, int delay_ms = 0)
        {
            DateTime timeDelay = DateTime.Now;
            if (delay_ms > 0)
            {
                // Example: 100 ms adds 1,000,000 ticks to the current time.
                timeDelay = new DateTime(DateTime.Now.Ticks + delay_ms * TimeSpan.TicksPerMillisecond);
            }
            if (delay_ms > 0)
            {
                // Runs only while testActive is true, so a stopped test skips the wait entirely.
                while (testActive)
                {
                    Thread.Sleep(50);
                    if (DateTime.Now >= timeDelay) { break; }
                    if (tryToStop)
                    {
                        StopTimer();
                        testActive = false;
                        break;
                    }
                }
            }
            // The state is assigned even after an interrupted wait. TestMethod then exits because
            // testActive is false.
            currentState = state;
        }

        /// <summary>
        /// Shows PASS or FAIL on the cavity and records the result on the chart.
        /// </summary>
        private bool EvaluateTest(double leakRate)
        {
            bool pass = true;
            // Both conditions must hold. A leak exactly equal to the threshold fails, and so does
            // any P2 below the test pressure.
            if (leakRate < pressureThreshold && pressureP2 >= pressureTest)
            {
                uiMethod.f_WriteStatusCavity(currentTestCavity, "PASS", "g");
                pass = true;
            }
            else
            {
                uiMethod.f_WriteStatusCavity(currentTestCavity, "FAIL", "r");
                pass = false;
            }
            chartingData.Pass = pass;
            return pass;
        }

        /// <summary>
        /// Sends the finished report to the UI table, then to dataManager for the summary and the
        /// result output.
        /// </summary>
        private void AppendTestData(TestReport report)
        {
            uiMethod.f_AppendTestReport(report);
            dataManager.PrintReportSummary(report);
            dataManager.PrintTestResult(report);
        }

        /// <summary>
        /// Model and station are fixed values. The operator comes from testInfo captured at Launch.
        /// </summary>
        private TestReport NewTestReport()
        {
            return new TestReport()
            {
                Model = "Medallion",
                TestStation = "01",
                OperatorName = testInfo.OperatorName,
                OperatorID = testInfo.OperatorId
            };
        }

        /// <summary>
        /// Valve relays are numbers 5–8 for cavities 1–4, and cylinder relays are 1–4. Example:
        /// cavity 3's valve is relay 7.
        /// </summary>
        private void SetValve(int cavity, int value)
        {
            taskArduino.SetRelay(4 + cavity, value);
        }

        /// <summary>
        /// Returns false without driving the relay when taskArduino.GetCurtain() is true. With
        /// wait, a failed WaitSensor(cavity, 5000, true) releases the cylinder again and returns
        /// false. Without wait, it returns true after 10 ms.
        /// </summary>
        private bool CylinderPress(int cavity, bool wait = true)
        {
            bool stop = false;
            // The curtain check comes first, so a signalled curtain never closes a cylinder.
            if (taskArduino.GetCurtain())
            {
                return false;
            }
            taskArduino.SetRelay(cavity, 1);
            if (wait)
            {
                // On sensor failure the cylinder is released, so a failed press leaves the
                // cylinder open.
                if (!taskArduino.WaitSensor(cavity, 5000, true))
                {
                    stop = true;
                }
            }
            else
            {
                // Short pause between back-to-back relay writes, as in CylinderRelease.
                Thread.Sleep(10);
            }
            if (stop)
            {
                CylinderRelease(cavity);
            }
            return !stop;
        }

        /// <summary>
        /// The 10 ms pause spaces out consecutive relay commands, such as the four releases in
        /// ResetTest.
        /// </summary>
        private void CylinderRelease(int cavity)
        {
            taskArduino.SetRelay(cavity, 0);
            Thread.Sleep(10);
        }

        /// <summary>
        /// Each call redraws the whole accumulated report. Example: after "A" and then "B", the UI
        /// shows "A", then "A" and "B" on separate lines.
        /// </summary>
        private void WriteReport(int cavity, string text)
        {
            currentReport += text;
            uiMethod.f_WriteReportCavity(cavity, currentReport, "");
            // The newline is added after the UI update, so the text shown never ends with a blank
            // line.
            currentReport += Environment.NewLine;
        }

        /// <summary>
        /// timeStart supplies the report's TestTime, and the UI timer is started for this cavity.
        /// </summary>
        private void StartTimer(int cavity)
        {
            timeStart = DateTime.Now;
            uiMethod.f_StartTimer(cavity);
        }

        /// <summary>
        /// Returns the UI's elapsed-time text, which SaveReport stores as TestDuration.
        /// </summary>
        private string StopTimer()
        {
            return uiMethod.f_StopTimer();
        }

        /// <summary>
        /// Returns the tag ID with spaces removed, or an empty string when another scan is already
        /// in progress.
        /// </summary>
        public string ScanNFC()
        {
            if (nfcScanBusy) { return ""; }
            nfcScanBusy = true;
            // Spaces are removed from the raw ID. Example: "04 A1 B2" becomes "04A1B2".
            string id = taskNFC.GetNFCID().Replace(" ", "");
            nfcScanBusy = false;
            return id;
        }

        /// <summary>
        /// Formats zero with two decimals in the current culture, for example "0.00 %".
        /// </summary>
        private string CalculateLeakSlope()
        {
            return 0.ToString("N2") + " %";
        }
    }
}
