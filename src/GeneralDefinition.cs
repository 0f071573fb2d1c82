/*
 * Shared definitions for the leak tester: enums for the test sequence, process steps and cavity
 * states, value structs for test parameters and operator info, and delegate types through which
 * the serial tasks and test logic reach the user interface. The using static import lets UiMethod
 * name TaskPressure.delegateReading without qualification.
 */
using MedallionAPI;
using System.IO.Ports;
using System.Windows.Controls;
using static Ocean_Leak_Test.Source.TaskPressure;

namespace Ocean_Leak_Test
{
    internal enum TestState
    {
        Initialize,
        PumpPressure,
        StopPumpPressure,
        DistributeToChamber,
        HoldPressure,
        MeasureLeakage,
        ReleasePressure,
        FinalStep,
    }

    /// <summary>
    /// Has one TextBox for each of the six Parameter fields, matched by name.
    /// </summary>
    struct InputText
    {
        public TextBox txtTestPressure;
        public TextBox txtPumpPressure;
        public TextBox txtTestThreshold;
        public TextBox txtPumpDuration;
        public TextBox txtFillDuration;
        public TextBox txtTestDuration;
    }
}

namespace Ocean_Leak_Test.Source
{
    /// <summary>
    /// Idle is the first member, so a default State value is Idle.
    /// </summary>
    internal enum State
    {
        Idle,
        PumpPressure,
        DistributePressure,
        HoldPressure,
        MeasureLeakage,
    }

    /// <summary>
    /// The numbering differs from TestState, so casting between the two enums does not match names:
    /// PumpPressure is 1 in TestState but 4 here.
    /// </summary>
    internal enum ProcessState
    {
        ChangeCavity, EndTest, StartCavity, InitializeCavity, PumpPressure,
        StopPumpPressure, DistributeToChamber, HoldPressure, MeasureLeakage, SaveReport, FinalStep, None
    };

    internal enum CavityState
    {
        Idle, Scan, Ready, ReadyWait, Testing
    }

    #region Structures
    public struct Parameter
    {
        public double TestPressure;
        public double PumpPressure;
        public double PumpDuration;
        public double FillDuration;
        public double TestDuration;
        public double TestThreshold;
    }

    public struct Info
    {
        public string NfcId;
        public string OperatorId;
        public string OperatorName;
    }

    public struct UiMethod
    {
        public f_SetNFCID f_SetNfcId;
        /// <summary>
        /// The field's type is TaskPressure.delegateReading rather than the f_SetPressure delegate
        /// below; both take one double, but delegate types are not interchangeable, so only a
        /// delegateReading can be assigned.
        /// </summary>
        public delegateReading f_SetPressure;
        public f_WriteCavity f_WriteStatusCavity;
        public f_WriteCavity f_WriteReportCavity;
        public f_WriteCavity f_WriteInstruction;
        public f_SetCount f_SetCount;
        public f_AppendTestReport f_AppendTestReport;
        public f_GetInfo f_GetInfo;
        public f_WriteStatusBar f_WriteStatusBar;
        public f_StartTimer f_StartTimer;
        public f_StopTimer f_StopTimer;
        /// <summary>
        /// These reuse the per-cavity timer types, so the main timer is also started with a cavity
        /// number, and stopping it returns a string.
        /// </summary>
        public f_StartTimer f_StartMainTimer;
        public f_StopTimer f_StopMainTimer;
        public f_SetCommunicationStatus f_setComStatus;
    }

    public struct SerialPortDevice
    {
        /// <summary>
        /// ScanPortDevices sets this to the first COM\d+ match in the device caption, so a caption
        /// ending "(COM8)" yields "COM8".
        /// </summary>
        public string port;
        public System.Management.ManagementObject ManagementObject;
    }

    public struct NFCReader
    {
        public string name;
        public string deviceInstancePath;
        public System.Management.ManagementObject managementObject;
    }
    #endregion
}
namespace Ocean_Leak_Test.Source
{
    #region Generic delegate
    public delegate void delegateSetting(string key, params object[] obj);
    public delegate void delegateSetParameter(Parameter param);
    public delegate void f_SetPressure(double value);
    /// <summary>
    /// Callers may omit color, and then "" is passed, because the delegate's signature supplies the
    /// default rather than the target method's.
    /// </summary>
    public delegate void f_WriteCavity(int cavity, string text, string color = "");
    public delegate void f_WriteStatusBar(string text, int unit);
    public delegate void f_SetCount(int pass, int fail, int total, double yields);
    public delegate void f_SetNFCID(string text);
    public delegate void f_AppendTestReport(TestReport report);
    public delegate Info f_GetInfo();
    public delegate void f_StartTimer(int cavity);
    public delegate string f_StopTimer();
    public delegate void f_SetCommunicationStatus(int hw, bool status);
    #endregion
}
