/*
 * Checks how DataManager keeps test reports across restarts, looks up an ID's last result, and
 * talks to the MES through exchange folders: a request file goes out and a reply file comes back.
 * It also checks the per-test result file and the summary log. TestReport numbers continue from
 * the stored reports and restart at 1 after ClearTestData.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ocean_Leak_Test.Source;
using Xunit;

namespace Ocean_Leak_Test.Tests
{
    public class DataManagerTests
    {
        private static TestReport Report(string id, bool pass)
        {
            return new TestReport
            {
                NFC_ID = id, TestCavity = "2", OperatorName = "Ann", OperatorID = "2323",
                TestPressure = "35050Pa", LeakRate = "50Pa", Pass = pass
            };
        }

        [Fact]
        public void ReportsAreKeptAcrossStartsAndCleared()
        {
            DataManager dataManager = new DataManager();
            // The stored reports outlive a run, so they are cleared first to start from a known
            // empty state.
            dataManager.ClearTestData();
            TestReport first = Report("A1", true);
            TestReport second = Report("B2", false);
            dataManager.ReportData.Add(first);
            dataManager.ReportData.Add(second);
            dataManager.SaveData();

            DataManager restarted = new DataManager();
            Assert.Equal(new[] { "A1", "B2" }, restarted.ReportData.Select(r => r.NFC_ID));
            Assert.Equal(new[] { true, false }, restarted.ReportData.Select(r => r.Pass));
            Assert.Equal(new[] { "Fail", "Ann", "2323", "50Pa", "2" },
                new[] { restarted.ReportData[1].Result, restarted.ReportData[1].OperatorName,
                    restarted.ReportData[1].OperatorID, restarted.ReportData[1].LeakRate, restarted.ReportData[1].TestCavity });
            // A new report takes the number after the last one stored.
            Assert.Equal(second.TestNo + 1, new TestReport().TestNo);

            restarted.ClearTestData();
            Assert.Empty(restarted.ReportData);
            Assert.Equal(1, new TestReport().TestNo);
            Assert.Empty(new DataManager().ReportData);
        }

        [Fact]
        public void CheckIdStatusGivesTheLastResultOfAnId()
        {
            DataManager dataManager = new DataManager();
            // Clears only the list in memory, so this test leaves the stored reports untouched.
            dataManager.ReportData.Clear();
            dataManager.ReportData.Add(Report("FIXED", false));
            dataManager.ReportData.Add(Report("BROKE", true));
            dataManager.ReportData.Add(Report("FIXED", true));
            dataManager.ReportData.Add(Report("BROKE", false));

            // 0 means the ID was never tested; otherwise the last entry for the ID decides: 1 for
            // a pass and -1 for a fail, so FIXED (fail, then pass) gives 1.
            Assert.Equal(0, dataManager.CheckIdStatus("NEW"));
            Assert.Equal(1, dataManager.CheckIdStatus("FIXED"));
            Assert.Equal(-1, dataManager.CheckIdStatus("BROKE"));
        }

        [Fact]
        public void CheckIdAsksTheMesThroughTheExchangeFolders()
        {
            CommonParameter.Config.DirCheckStatus = TempFolder.Make();
            CommonParameter.Config.DirRepliedStatus = TempFolder.Make();
            // UpdateMESPath copies the configured folders into the CommonParameter paths that
            // DataManager uses.
            CommonParameter.UpdateMESPath();
            string check = CommonParameter.DirCheckStatus, replied = CommonParameter.DirRepliedStatus;
            DataManager dataManager = new DataManager();

            // No reply: the check gives up after about two seconds.
            Stopwatch watch = Stopwatch.StartNew();
            // No reply file arrives, so the check fails after about 2 s and reports an empty code
            // with a timeout text.
            Assert.False(dataManager.CheckId("P-000"));
            Assert.InRange(watch.Elapsed.TotalSeconds, 1.5, 10);
            Assert.Equal(new[] { "", "timeout occur 2s" }, dataManager.GetIdError());

            string[] before = Directory.GetFiles(check);
            // A reply reads ID|code|message; code 0 accepts the ID.
            File.WriteAllText(Path.Combine(replied, "reply.txt"), "P-001|0|OK");
            Assert.True(dataManager.CheckId("P-001"));
            // The request is a new file in the check folder whose content is just the ID.
            string written = Directory.GetFiles(check).Except(before).Single();
            Assert.Equal("P-001", File.ReadAllText(written));
            // The reply file is removed once it has been read.
            Assert.Empty(Directory.GetFiles(replied));

            File.WriteAllText(Path.Combine(replied, "reply.txt"), "P-002|12|Not in route");
            Assert.False(dataManager.CheckId("P-002"));
            // A nonzero code rejects the ID and is handed back with its message by GetIdError.
            Assert.Equal(new[] { "12", "Not in route" }, dataManager.GetIdError());
        }

        [Fact]
        public void ReportOutputsHoldTheResult()
        {
            CommonParameter.Config.DirTestResult = TempFolder.Make();
            CommonParameter.UpdateMESPath();
            TestReport report = Report("C3", false);
            DataManager dataManager = new DataManager();

            dataManager.PrintTestResult(report);
            // The result folder ends up with a single file of "label<TAB>|<TAB>value" lines.
            string[] lines = File.ReadAllLines(Directory.GetFiles(CommonParameter.DirTestResult).Single());
            Assert.Contains("NFC ID\t|\tC3", lines);
            // The Operator line holds the operator ID, not the name.
            Assert.Contains("Operator\t|\t2323", lines);
            Assert.Contains("Leak Rate\t|\t50Pa", lines);
            Assert.Contains("Result\t|\tFail", lines);

            dataManager.PrintReportSummary(report);
            // The summary's last line splits on comma-tab; fields 0, 1, 2 and 5 hold the test
            // number, cavity, NFC ID and result.
            string[] summary = File.ReadAllLines(CommonParameter.FilePathLogSummary).Last().Split(new[] { ",\t" }, StringSplitOptions.None);
            Assert.Equal(new[] { report.TestNo.ToString(), "2", "C3", "Fail" },
                new[] { summary[0], summary[1], summary[2], summary[5] });
        }
    }
}
