/*
 * Keeps the history of leak-test reports, saves it as XML, and exchanges ID checks with another
 * system through folders of text files. Reports live in ReportData. SaveData copies them into a
 * DataTable whose columns mirror TestReport's public properties and writes the DataSet, and
 * LoadData reverses this at construction. CheckId drops a request file and polls the reply folder
 * until a file appears, a stop is requested, or a 2-second timer fires. The scan flags and counter
 * are static and shared by every instance.
 */
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;

namespace Ocean_Leak_Test.Source
{
    /// <summary>
    /// One test's record; every public property here becomes a DataTable column of the same name
    /// and type in DataManager, so adding or renaming one changes the saved XML layout.
    /// </summary>
    public class TestReport
    {
        public int TestNo { get; set; }
        public string NFC_ID { get; set; }
        public string TestStation { get; set; }
        public string TestCavity { get; set; }
        public string OperatorName { get; set; }
        public string OperatorID { get; set; }
        public string Model { get; set; }
        public string TestTime { get; set; }
        public string TestDuration { get; set; }
        public string TestPressure { get; set; }
        public string MaxLeakRate { get; set; }
        public string LeakRate { get; set; }
        public string Result { get; set; }
        public string DefeatCode { get; set; }
        public string ChargeElapseTime { get; set; }
        public string TestElapseTime { get; set; }
        public string LeakSlope { get; set; }

        private bool pass;
        /// <summary>
        /// Setting Pass also rewrites Result to "Pass" or "Fail" and, on a pass only, sets
        /// DefeatCode to "Null"; a failing report keeps whatever DefeatCode it already had.
        /// </summary>
        public bool Pass 
        { 
            get => pass;  
            set
            {
                pass = value;
                Result = value ? "Pass" : "Fail";
                if (pass)
                    DefeatCode = "Null";
            }
        }

        /// <summary>
        /// Static counter shared by all reports: each constructor increments it first and takes the
        /// new value, so after SetIndex(0) the next reports get TestNo 1, 2, and so on.
        /// </summary>
        private static int lastIndex = 0;

        public TestReport()
        {
            TestNo = ++lastIndex;   
        }

        /// <summary>
        /// Sets the value the next constructor increments: SetIndex(7) makes the next new
        /// TestReport number 8.
        /// </summary>
        public static void SetIndex(int value = 0)
        {
            lastIndex = value;
        }
    }

    public class DataManager
    {
        System.Data.DataTable dtTest;
        System.Data.DataSet dataSet;
        /// <summary>
        /// Holds the reports in memory; dtTest is only a staging table that SaveData refills from
        /// this collection and LoadData reads from.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<TestReport> ReportData;

        private string idErrorCode, idErrorMsg;

        private static bool tryToClose;

        /// <summary>
        /// Static, so StopScan or Terminate on any instance ends a CheckId or WaitForFile loop
        /// running in any other.
        /// </summary>
        private static bool stopScan;

        /// <summary>
        /// Raised by the latest TimeoutScan timer; scanCount numbers each started timer so that an
        /// older one cannot raise it.
        /// </summary>
        private static bool timeoutTrigger;
        private static int scanCount;
        /// <summary>
        /// The table must exist and be in the DataSet before LoadData, because ReadXml fills
        /// existing tables by matching their names.
        /// </summary>
        public DataManager()
        {
            ReportData = new System.Collections.ObjectModel.ObservableCollection<TestReport>();
            dataSet = new System.Data.DataSet("Medallion-Test-Data");
            InitializeTable();
            LoadData();
        }

        void InitializeTable()
        {
            dtTest = new DataTable("Test-Data");

            // Column names and types come from TestReport by reflection, so TestNo becomes an int
            // column, Pass a bool column, and the rest string columns.
            System.Reflection.PropertyInfo[] propertyInfos = typeof(TestReport).GetProperties();
            foreach (var item in propertyInfos) 
                dtTest.Columns.Add(item.Name, item.PropertyType);
     
            dataSet.Tables.Add(dtTest);
            // Resets numbering, so loaded or new reports start counting from 1.
            TestReport.SetIndex(0);
        }

        public void LoadData()
        {
            try
            {
                // Any exception from reading is only logged, leaving whatever rows were read, and
                // the loop below still runs.
                dtTest.Clear();
                dataSet.ReadXml(CommonParameter.FilePathTestData);
            }
            catch (Exception ex)
            {
                Debug.Log($"Cannot Read {CommonParameter.FilePathTestData}");
                Debug.Log(ex.ToString());
            }

            // The TestReport constructor bumps the counter, then the TestNo cell overwrites both
            // the property and the counter, so the counter ends at the last row's TestNo; with
            // rows 1 to 5 in order the next new report gets 6. DBNull cells are skipped and keep
            // defaults. Assigning Pass by reflection runs its setter, which rewrites Result and,
            // on a pass, DefeatCode.
            foreach (DataRow row in dtTest.Rows)
            {
                TestReport report = new TestReport();
                System.Reflection.PropertyInfo[] propertyInfos = typeof(TestReport).GetProperties();
                foreach (var item in propertyInfos)
                {
                    if (!(row[item.Name] is DBNull))
                    {
                        item.SetValue(report, row[item.Name]);
                        if(item.Name == "TestNo") 
                            TestReport.SetIndex((int)row[item.Name]);
                    }
                }
                ReportData.Add(report);
            }
        }

        /// <summary>
        /// Only sets the static flags; a CheckId or WaitForFile loop that is still running sees
        /// stopScan and returns.
        /// </summary>
        public void Terminate()
        {
            tryToClose = true;
            stopScan = true;
        }

        /// <summary>
        /// Clears memory, restarts numbering at 1 and saves, so the XML file is rewritten with an
        /// empty table.
        /// </summary>
        public void ClearTestData()
        {
            ReportData.Clear();
            TestReport.SetIndex(0);
            SaveData();
        }

        public void SaveData()
        {
            // The table is rebuilt from ReportData on every save, so rows changed only in dtTest
            // are dropped by this Clear.
            dtTest.Clear();
            foreach(var data in ReportData)
            {
                DataRow row = dtTest.NewRow();

                System.Reflection.PropertyInfo[] propertyInfos = typeof(TestReport).GetProperties();
                foreach (var property in propertyInfos)
                {
                    row[property.Name] = property.GetValue(data);
                }
                dtTest.Rows.Add(row);
            }
            // Writes the whole DataSet, replacing the file's previous content.
            dataSet.WriteXml(CommonParameter.FilePathTestData);
        }

        /// <summary>
        /// Returns 0 when no report has this NFC_ID, otherwise 1 or -1 from the last matching
        /// report in collection order; for id A with reports [A fail, A pass] the result is 1.
        /// </summary>
        public int CheckIdStatus(string id)
        {
            int result = 0;

            foreach(var data in ReportData)
            {
                if(data.NFC_ID == id)
                {
                    if (data.Pass)
                        result = 1;
                    else result = -1;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a reference to the field itself, so a caller bound to it sees the same table
        /// that SaveData clears and refills.
        /// </summary>
        public ref DataTable LinkDataSource()
        {
            return ref dtTest;
        }

        /// <summary>
        /// async void, so the caller does not wait. If CheckId runs twice within 2 seconds, the
        /// first timer holds sequence 1 while scanCount is already 2, so only the second timer can
        /// end the second wait.
        /// </summary>
        private async void TimeoutScan(int duration)
        {
            timeoutTrigger = false;
            int scan = ++scanCount;
            await Task.Delay(duration);
            // Only the timer of the latest check raises the flag.
            if(!timeoutTrigger && scan == scanCount)
            {
                timeoutTrigger = true;
            }
        }

        public void StopScan()
        {
            stopScan = true;
        }

        /// <summary>
        /// Returns true only when a reply file arrives whose first line has at least three '|'
        /// fields with field 1 equal to "0"; every other outcome returns false and leaves the
        /// reason for GetIdError.
        /// </summary>
        public bool CheckId(string id)
        {
            // Cleared first so that a stop requested during an earlier check does not end this one
            // at once.
            stopScan = false;

            // Not awaited: the timer runs alongside the polling loop below and raises
            // timeoutTrigger after 2000 ms.
            TimeoutScan(2000);

            string dirCheckStatus = CommonParameter.DirCheckStatus;
            string dirRepliedStatus = CommonParameter.DirRepliedStatus;

            // The request name is built from the current second, so two checks started within one
            // second use the same file name and the second replaces the first.
            string filepath = Path.Combine(dirCheckStatus, GenReaderFileName())
                ;
            WriteLocal(filepath, id);

            if (!Directory.Exists(dirRepliedStatus))
                Directory.CreateDirectory(dirRepliedStatus);

            string[] files = new string[0];
            idErrorCode = "";
            idErrorMsg = "Unknown Error";
            // Each pass lists the reply folder, then checks stopScan and the timeout; if either is
            // set the method returns false even when the listing just found files.
            while (files.Length == 0)
            {
                files = Directory.GetFiles(dirRepliedStatus);

                if (stopScan)
                {
                    return false;
                }

                if(timeoutTrigger)
                {
                    idErrorCode = "";
                    idErrorMsg = "timeout occur 2s";
                    return false;
                }
            }

            // Waits until the first listed reply can be opened exclusively and is non-empty, or
            // stopScan is set; only that file is read, but every listed file is deleted
            // afterwards.
            WaitForFile(files[0]);

            string[] lines = File.ReadAllLines(files[0]);
            
            foreach (var file in files)
                File.Delete(file);

            if (lines.Length > 0)
            {
                // For the line "X|0|OK" the code becomes "0", the message "OK", and the result
                // true; "X|5|Bad" gives false with code "5". Fewer than three fields leave the
                // message at "Unknown Error".
                var parts = lines[0].Split('|');
                if (parts.Length > 2)
                {
                    idErrorCode = parts[1];
                    idErrorMsg = parts[2];
                    
                    if (parts[1] == "0")
                        return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Element 0 is the code and element 1 the message left by the most recent CheckId.
        /// </summary>
        public string[] GetIdError()
        {
            return new string[] { idErrorCode, idErrorMsg };
        }

        /// <summary>
        /// Builds one "label tab | tab value" line per field, each ending in CRLF, and writes the
        /// block to a new file in the test-result folder.
        /// </summary>
        public void PrintTestResult(TestReport report)
        {
            string content = "";
            content += string.Format("{0}\t|\t{1}\r\n","NFC ID", report.NFC_ID);
            content += string.Format("{0}\t|\t{1}\r\n", "Test Station", report.TestStation);
            content += string.Format("{0}\t|\t{1}\r\n", "Test Cavity", report.TestCavity);
            content += string.Format("{0}\t|\t{1}\r\n", "Operator", report.OperatorID);
            content += string.Format("{0}\t|\t{1}\r\n", "Model", report.Model);
            content += string.Format("{0}\t|\t{1}\r\n", "DateTime", report.TestTime);
            content += string.Format("{0}\t|\t{1}\r\n", "Test Pressure", report.TestPressure);
            content += string.Format("{0}\t|\t{1}\r\n", "Max Leak Rate", report.MaxLeakRate);
            content += string.Format("{0}\t|\t{1}\r\n", "Leak Rate", report.LeakRate);
            content += string.Format("{0}\t|\t{1}\r\n", "Test Result", report.LeakRate);
            content += string.Format("{0}\t|\t{1}\r\n", "Result", report.Result);
            content += string.Format("{0}\t|\t{1}\r\n", "Defeat Code", report.DefeatCode);
            content += string.Format("{0}\t|\t{1}\r\n", "Charge Elapse Time", report.ChargeElapseTime);
            content += string.Format("{0}\t|\t{1}\r\n", "Test Elapse Time", report.TestElapseTime);
            content += string.Format("{0}\t|\t{1}\r\n", "Leak Slope(%)", report.LeakSlope);

            string filepath = Path.Combine(CommonParameter.DirTestResult, GenReportFileName());
            WriteLocal(filepath, content);
        }

        /// <summary>
        /// Appends one comma-and-tab separated line per report to the summary log, ending with the
        /// platform newline.
        /// </summary>
        public void PrintReportSummary(TestReport report)
        {
            string content = string.Format("{0},\t{1},\t{2},\t{3},\t{4},\t{5}{6}",
                report.TestNo, report.TestCavity, report.NFC_ID, report.TestPressure, report.LeakRate, report.Result, Environment.NewLine);
            File.AppendAllText(CommonParameter.FilePathLogSummary, content);
        }

        /// <summary>
        /// Gives yyyyMMdd_HHmmss followed by "_ALT_01_" and the cavity padded to two digits, so
        /// cavity 1 ends in "_ALT_01_01.txt".
        /// </summary>
        string GenReaderFileName(int cavity = 1)
        {
            string dt = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return $"{dt}_ALT_01_{cavity.ToString("D2")}.txt";
        }

        /// <summary>
        /// Same pattern as the request name, but with a hyphen in "ALT-01".
        /// </summary>
        string GenReportFileName(int cavity = 1)
        {
            string dt = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return $"{dt}_ALT-01_{cavity.ToString("D2")}.txt";
        }

        /// <summary>
        /// Creates the parent folder if needed, then StreamWriter(path) replaces any existing file
        /// of that name.
        /// </summary>
        void WriteLocal(string filepath, string data)
        {
            string dir = Directory.GetParent(filepath).FullName;

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using (StreamWriter writer = new StreamWriter(filepath))
            {
                writer.Write(data);
            }
        }

        public void WriteLog(string text)
        {
            // Daily file in a Log folder under the current working directory, so its location
            // depends on where the process was started.
            string strPath = Directory.GetCurrentDirectory();
            strPath = System.IO.Path.Combine(strPath, "Log");

            if (!Directory.Exists(strPath))
                Directory.CreateDirectory(strPath);

            string filepath = System.IO.Path.Combine(strPath, DateTime.Today.ToString("yyyyMMdd") + ".txt");
            // HH is the 24-hour clock, so morning and afternoon entries differ within one daily
            // file.
            string data = $"{DateTime.Now.ToString("HHmmssff")}\t{text}";

            using (StreamWriter writer = File.AppendText(filepath))
            {
                writer.WriteLine(data);
            }
        }

        /// <summary>
        /// Ready means the file opens with FileShare.None, which fails while another handle still
        /// has it open, and has non-zero length; any exception counts as not ready.
        /// </summary>
        static bool IsFileReady(string filename)
        {
            try
            {
                using (FileStream inputStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None))
                    return inputStream.Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Spins until the file is ready, or leaves early when stopScan is set.
        /// </summary>
        static void WaitForFile(String filename)
        {
            while (!IsFileReady(filename))
            {
                if (stopScan)
                    break;
            }
        }
    }
}
