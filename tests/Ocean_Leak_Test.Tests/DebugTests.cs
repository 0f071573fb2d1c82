/*
 * Logs 4000 lines from up to 16 threads at once and checks that each line reaches the daily log
 * file exactly once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ocean_Leak_Test.Source;
using Xunit;

namespace Ocean_Leak_Test.Tests
{
    public class DebugTests
    {
        [Fact]
        public void LinesLoggedFromManyThreadsAllReachTheDailyFile()
        {
            // A unique tag picks this run's lines out of a daily file that other runs also write
            // to.
            string tag = Guid.NewGuid().ToString("N");
            Debug.SetLogDirectory("Logs");
            Parallel.For(0, 4000, new ParallelOptions { MaxDegreeOfParallelism = 16 }, i => Debug.Log(tag, i));
            string file = Path.Combine(CommonParameter.SubPath("Logs"), DateTime.Today.ToString("yyyy-MM-dd") + ".txt");
            string[] logged = new string[0];
            // Polls for up to about 10 s, since the lines may reach the file after Log returns.
            for (int wait = 0; wait < 100 && logged.Length < 4000; wait++)
            {
                Thread.Sleep(100);
                // ReadWrite sharing lets the file be read while the logger still has it open.
                using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    // The logged value sits in the second tab-separated field.
                    logged = reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None)
                        .Where(l => l.Contains(tag)).Select(l => l.Split('\t')[1]).ToArray();
                }
            }
            Debug.EndDebug();

            Assert.Equal(4000, logged.Length);
            // All 4000 values are distinct, so no line is lost or duplicated.
            Assert.Equal(4000, logged.Distinct().Count());
        }
    }
}
