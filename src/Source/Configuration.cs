/*
 * Gives typed access to a settings store through the ConfigManager base: the constructor declares
 * every key with its type and then reads the stored values. Scalar settings (device ports, baud
 * rate, NFC and exchange-folder paths, the MES switch, per-value constant flags, cavity selection,
 * pass/fail counters, password) map one-to-one onto properties that call the base getters and
 * setters by key name. The six test values sit in a table named "Parameter", and Parameter1 to
 * Parameter4 address its rows 0 to 3. Those setters write all six values and then call
 * WriteToDisk, and all four accessors share one cached Parameter field.
 */
using System;

namespace Ocean_Leak_Test.Source
{
    /// <summary>
    /// Every storage call used below is inherited from ConfigManager; this class only supplies key
    /// names, types and conversions.
    /// </summary>
    public class Configuration : ConfigManager
    {
        /// <summary>
        /// Scratch value shared by all four ParameterN accessors: each getter overwrites its six
        /// fields before returning it and each setter replaces it, so its content reflects
        /// whichever accessor ran last.
        /// </summary>
        Parameter parameter;
        /// <summary>
        /// The base constructor receives the file name first; Initialize then declares the keys and
        /// loads the values, so a Configuration is filled as soon as it is constructed.
        /// </summary>
        public Configuration(string filename) : base(filename)
        {
            Initialize();
        }

        /// <summary>
        /// Every key is declared here, before the ReadFromDisk call at the end, with the exact
        /// spelling that the properties below pass to the getters and setters; a new setting needs
        /// both its CreateKey line and a property.
        /// </summary>
        void Initialize()
        {
            CreateKey("PortArduino", typeof(string));
            CreateKey("PortPace5000", typeof(string));
            CreateKey("BaudratePace5000", typeof(int));
            CreateKey("NfcPath", typeof(string));

            CreateKey("DirCheckStatus", typeof(string));
            CreateKey("DirRepliedStatus", typeof(string));
            CreateKey("DirTestResult", typeof(string));
            CreateKey("EnableMES", typeof(bool));

            // One boolean per Parameter field, stored under a lower-camel-case key that the
            // Constant... properties below repeat.
            CreateKey("constantPumpPressure", typeof(bool));
            CreateKey("constantTestPressure", typeof(bool));
            CreateKey("constantPumpDuration", typeof(bool));
            CreateKey("constantTestDuration", typeof(bool));
            CreateKey("constantFillDuration", typeof(bool));
            CreateKey("constantTestThreshold", typeof(bool));

            // Four per-cavity booleans and the oneByOne switch, read through TestCavity1 to
            // TestCavity4 and OneByOne.
            CreateKey("testCavity1", typeof(bool));
            CreateKey("testCavity2", typeof(bool));
            CreateKey("testCavity3", typeof(bool));
            CreateKey("testCavity4", typeof(bool));
            CreateKey("oneByOne", typeof(bool));

            // Pass and fail tallies, exposed together as one TestCount value.
            CreateKey("countPass", typeof(int));
            CreateKey("countFail", typeof(int));

            CreateKey("password", typeof(string));

            // Each of the six columns is declared once as double; the ParameterN accessors address
            // rows 0 to 3 of this same "Parameter" table by index.
            CreateTableKey("Parameter", "PumpPressure", typeof(double));
            CreateTableKey("Parameter", "TestPressure", typeof(double));
            CreateTableKey("Parameter", "PumpDuration", typeof(double));
            CreateTableKey("Parameter", "TestDuration", typeof(double));
            CreateTableKey("Parameter", "FillDuration", typeof(double));
            CreateTableKey("Parameter", "TestThreshold", typeof(double));

            // Stored values are loaded only after every key above has been declared.
            ReadFromDisk();
        }

        /// <summary>
        /// String settings convert whatever GetSetting returns with ToString, so a stored value of
        /// another type comes back as its text form.
        /// </summary>
        public string PortArduino { get => GetSetting("PortArduino").ToString();  set => SetSetting("PortArduino", value); }
        public string PortPace5000 { get => GetSetting("PortPace5000").ToString(); set => SetSetting("PortPace5000", value); }
        /// <summary>
        /// GetSettingInt supplies the int conversion; the setter passes the int through unchanged.
        /// </summary>
        public int BaudratePace5000 { get => GetSettingInt("BaudratePace5000"); set => SetSetting("BaudratePace5000", value); }

        public string NfcPath { get => GetSetting("NfcPath").ToString(); set => SetSetting("NfcPath", value);  }

        /// <summary>
        /// Folder for outgoing check-status request files. If the stored text is empty by
        /// IsDataEmpty, the getter returns a fixed default folder instead, while the setter stores
        /// whatever it is given, including an empty string.
        /// </summary>
        public string DirCheckStatus 
        { 
            get 
            {
                string tmp = GetSetting("DirCheckStatus").ToString();
                if (IsDataEmpty(tmp))
                    tmp = "D:\\eMOM\\IntegrationFile\\CheckStatus";
                return tmp;
            } 
            set => SetSetting("DirCheckStatus", value); 
        }
        /// <summary>
        /// Same fallback rule as DirCheckStatus, for the folder where replies are expected.
        /// </summary>
        public string DirRepliedStatus 
        { 
            get 
            { 
                string tmp = GetSetting("DirRepliedStatus").ToString();
                if (IsDataEmpty(tmp))
                    tmp = "D:\\eMOM\\IntegrationFile\\RepliedStatus";
                return tmp;
            } 
            set => SetSetting("DirRepliedStatus", value); 
        }
        /// <summary>
        /// Same fallback rule, for the folder that receives written test results.
        /// </summary>
        public string DirTestResult 
        { 
            get 
            {
                string tmp = GetSetting("DirTestResult").ToString();
                if (IsDataEmpty(tmp))
                    tmp = "D:\\eMOM\\IntegrationFile\\TestResult";
                return tmp;
            } 
            set => SetSetting("DirTestResult", value); 
        }

        /// <summary>
        /// Stored under the lower-case key "password" and returned as the string that was set.
        /// </summary>
        public string Password { get => GetSetting("password").ToString(); set => SetSetting("password", value); }

        /// <summary>
        /// Boolean settings go through GetSettingBool; the key string each one passes must match
        /// its CreateKey spelling in Initialize character for character.
        /// </summary>
        public bool ConstantPumpPressure { get => GetSettingBool("constantPumpPressure");  set => SetSetting("constantPumpPressure", value); }
        public bool EnableMES { get => GetSettingBool("EnableMES"); set => SetSetting("EnableMES", value); }
        public bool ConstantTestPressure { get => GetSettingBool("constantTestPressure");  set => SetSetting("constantTestPressure", value); }
        public bool ConstantPumpDuration { get => GetSettingBool("constantPumpDuration");  set => SetSetting("constantPumpDuration", value); }
        public bool ConstantTestDuration { get => GetSettingBool("constantTestDuration");  set => SetSetting("constantTestDuration", value); }
        public bool ConstantFillDuration { get => GetSettingBool("constantFillDuration");  set => SetSetting("constantFillDuration", value); }
        public bool ConstantTestThreshold { get => GetSettingBool("constantTestThreshold");  set => SetSetting("constantTestThreshold", value); }

        public bool TestCavity1 { get => GetSettingBool("testCavity1");  set => SetSetting("testCavity1", value); }
        public bool TestCavity2 { get => GetSettingBool("TestCavity2");  set => SetSetting("TestCavity2", value); }
        public bool TestCavity3 { get => GetSettingBool("TestCavity3");  set => SetSetting("TestCavity3", value); }
        public bool TestCavity4 { get => GetSettingBool("TestCavity4");  set => SetSetting("TestCavity4", value); }
        public bool OneByOne { get => GetSettingBool("oneByOne");  set => SetSetting("oneByOne", value); }

        /// <summary>
        /// Built fresh on each read from the two int keys, so changing Pass or Fail on the returned
        /// object stores nothing; assign a whole TestCount back to persist it.
        /// </summary>
        public TestCount TestCount
        {
            get => new TestCount() { Pass = GetSettingInt("countPass"), Fail = GetSettingInt("countFail") };
            // countPass is set first, with a third argument of false, and countFail second, with
            // the base default for that argument.
            set { SetSetting("countPass", value.Pass, false); SetSetting("countFail", value.Fail); }
        }

        /// <summary>
        /// Row 0 of the "Parameter" table; Parameter2, Parameter3 and Parameter4 are identical
        /// except that they use rows 1, 2 and 3.
        /// </summary>
        public Parameter Parameter1
        {
            get
            {
                parameter.PumpPressure      = Convert.ToDouble(GetTableSetting("Parameter", "PumpPressure", 0));
                parameter.TestPressure      = Convert.ToDouble(GetTableSetting("Parameter", "TestPressure", 0));
                parameter.PumpDuration      = Convert.ToDouble(GetTableSetting("Parameter", "PumpDuration", 0));
                parameter.TestDuration      = Convert.ToDouble(GetTableSetting("Parameter", "TestDuration", 0));
                parameter.FillDuration      = Convert.ToDouble(GetTableSetting("Parameter", "FillDuration", 0));
                parameter.TestThreshold     = Convert.ToDouble(GetTableSetting("Parameter", "TestThreshold", 0));
                // Returns the shared field after all six values have been refreshed from row 0.
                return parameter;
            }
            set
            {
                // The field is replaced first, then each of its six values is written to row 0,
                // and WriteToDisk is called once, after all six are set.
                parameter = value;
                SetTableSetting("Parameter", "PumpPressure", parameter.PumpPressure, 0);
                SetTableSetting("Parameter", "TestPressure", parameter.TestPressure, 0);
                SetTableSetting("Parameter", "PumpDuration", parameter.PumpDuration, 0);
                SetTableSetting("Parameter", "TestDuration", parameter.TestDuration, 0);
                SetTableSetting("Parameter", "FillDuration", parameter.FillDuration, 0);
                SetTableSetting("Parameter", "TestThreshold", parameter.TestThreshold, 0);
                WriteToDisk();
            }
        }

        /// <summary>
        /// Row 1; same read and write sequence as Parameter1.
        /// </summary>
        public Parameter Parameter2
        {
            get
            {
                parameter.PumpPressure      = Convert.ToDouble(GetTableSetting("Parameter", "PumpPressure", 1));
                parameter.TestPressure      = Convert.ToDouble(GetTableSetting("Parameter", "TestPressure", 1));
                parameter.PumpDuration      = Convert.ToDouble(GetTableSetting("Parameter", "PumpDuration", 1));
                parameter.TestDuration      = Convert.ToDouble(GetTableSetting("Parameter", "TestDuration", 1));
                parameter.FillDuration      = Convert.ToDouble(GetTableSetting("Parameter", "FillDuration", 1));
                parameter.TestThreshold     = Convert.ToDouble(GetTableSetting("Parameter", "TestThreshold", 1));
                return parameter;
            }
            set
            {
                parameter = value;
                SetTableSetting("Parameter", "PumpPressure", parameter.PumpPressure, 1);
                SetTableSetting("Parameter", "TestPressure", parameter.TestPressure, 1);
                SetTableSetting("Parameter", "PumpDuration", parameter.PumpDuration, 1);
                SetTableSetting("Parameter", "TestDuration", parameter.TestDuration, 1);
                SetTableSetting("Parameter", "FillDuration", parameter.FillDuration, 1);
                SetTableSetting("Parameter", "TestThreshold", parameter.TestThreshold, 1);
                WriteToDisk();
            }
        }

        /// <summary>
        /// Row 2; same read and write sequence as Parameter1.
        /// </summary>
        public Parameter Parameter3
        {
            get
            {
                parameter.PumpPressure      = Convert.ToDouble(GetTableSetting("Parameter", "PumpPressure", 2));
                parameter.TestPressure      = Convert.ToDouble(GetTableSetting("Parameter", "TestPressure", 2));
                parameter.PumpDuration      = Convert.ToDouble(GetTableSetting("Parameter", "PumpDuration", 2));
                parameter.TestDuration      = Convert.ToDouble(GetTableSetting("Parameter", "TestDuration", 2));
                parameter.FillDuration      = Convert.ToDouble(GetTableSetting("Parameter", "FillDuration", 2));
                parameter.TestThreshold     = Convert.ToDouble(GetTableSetting("Parameter", "TestThreshold", 2));
                return parameter;
            }
            set
            {
                parameter = value;
                SetTableSetting("Parameter", "PumpPressure", parameter.PumpPressure, 2);
                SetTableSetting("Parameter", "TestPressure", parameter.TestPressure, 2);
                SetTableSetting("Parameter", "PumpDuration", parameter.PumpDuration, 2);
                SetTableSetting("Parameter", "TestDuration", parameter.TestDuration, 2);
                SetTableSetting("Parameter", "FillDuration", parameter.FillDuration, 2);
                SetTableSetting("Parameter", "TestThreshold", parameter.TestThreshold, 2);
                WriteToDisk();
            }
        }

        /// <summary>
        /// Row 3; same read and write sequence as Parameter1.
        /// </summary>
        public Parameter Parameter4
        {
             get
            {
                parameter.PumpPressure      = Convert.ToDouble(GetTableSetting("Parameter", "PumpPressure", 3));
                parameter.TestPressure      = Convert.ToDouble(GetTableSetting("Parameter", "TestPressure", 3));
                parameter.PumpDuration      = Convert.ToDouble(GetTableSetting("Parameter", "PumpDuration", 3));
                parameter.TestDuration      = Convert.ToDouble(GetTableSetting("Parameter", "TestDuration", 3));
                parameter.FillDuration      = Convert.ToDouble(GetTableSetting("Parameter", "FillDuration", 3));
                parameter.TestThreshold     = Convert.ToDouble(GetTableSetting("Parameter", "TestThreshold", 3));
                return parameter;
            }
            set
            {
                parameter = value;
                SetTableSetting("Parameter", "PumpPressure", parameter.PumpPressure, 3);
                SetTableSetting("Parameter", "TestPressure", parameter.TestPressure, 3);
                SetTableSetting("Parameter", "PumpDuration", parameter.PumpDuration, 3);
                SetTableSetting("Parameter", "TestDuration", parameter.TestDuration, 3);
                SetTableSetting("Parameter", "FillDuration", parameter.FillDuration, 3);
                SetTableSetting("Parameter", "TestThreshold", parameter.TestThreshold, 3);
                WriteToDisk();
            }
        }
    }
}
