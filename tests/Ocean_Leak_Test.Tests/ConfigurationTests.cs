/*
 * Checks that Configuration keeps its settings in the XML file it is given, so a second
 * Configuration on the same file reads them back. Changes made after SetBuffer stay in memory
 * until SaveBuffer. An empty exchange folder reads back as the built-in folder.
 */
using System.IO;
using Ocean_Leak_Test.Source;
using Xunit;

namespace Ocean_Leak_Test.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Each field gets a different value per n, so mixing up cavities would show as an
        /// inequality. Assert.Equal compares new objects here, so these checks hold only if
        /// Parameter compares by value.
        /// </summary>
        private static Parameter Cavity(double n)
        {
            return new Parameter
            {
                PumpPressure = 40 + n, TestPressure = 30 + n, PumpDuration = 1 + n,
                TestDuration = 5 + n, FillDuration = 2 + n, TestThreshold = 0.01 * n
            };
        }

        [Fact]
        public void SettingsAndParametersAreReadBackByTheNextStart()
        {
            string file = Path.Combine(TempFolder.Make(), "config.xml");
            // No save call follows the setters, yet the second instance reads the values, so each
            // setter must reach the file on its own.
            Configuration config = new Configuration(file);
            config.PortArduino = "COM3";
            config.PortPace5000 = "COM8";
            config.BaudratePace5000 = 19200;
            config.EnableMES = true;
            config.TestCavity1 = true;
            config.TestCavity2 = false;
            config.TestCavity3 = true;
            config.TestCavity4 = true;
            config.OneByOne = true;
            config.TestCount = new TestCount { Pass = 7, Fail = 2 };
            config.Parameter1 = Cavity(1);
            config.Parameter2 = Cavity(2);
            config.Parameter3 = Cavity(3);
            config.Parameter4 = Cavity(4);

            Configuration read = new Configuration(file);
            Assert.Equal("COM3", read.PortArduino);
            Assert.Equal("COM8", read.PortPace5000);
            Assert.Equal(19200, read.BaudratePace5000);
            Assert.True(read.EnableMES);
            Assert.Equal(new[] { true, false, true, true },
                new[] { read.TestCavity1, read.TestCavity2, read.TestCavity3, read.TestCavity4 });
            Assert.True(read.OneByOne);
            Assert.Equal(7, read.TestCount.Pass);
            Assert.Equal(2, read.TestCount.Fail);
            Assert.Equal(Cavity(1), read.Parameter1);
            Assert.Equal(Cavity(2), read.Parameter2);
            Assert.Equal(Cavity(3), read.Parameter3);
            Assert.Equal(Cavity(4), read.Parameter4);
        }

        [Fact]
        public void BufferedChangesReachTheFileOnlyOnSaveBuffer()
        {
            string file = Path.Combine(TempFolder.Make(), "config.xml");
            Configuration config = new Configuration(file);
            config.PortArduino = "COM3";

            // From here on, changes stay in memory; the file still shows COM3.
            config.SetBuffer();
            config.PortArduino = "COM4";
            config.Parameter1 = Cavity(1);
            Assert.Equal("COM3", new Configuration(file).PortArduino);

            // SaveBuffer writes every buffered change at once, the port and the cavity parameters
            // alike.
            config.SaveBuffer();
            Assert.Equal("COM4", new Configuration(file).PortArduino);
            Assert.Equal(Cavity(1), new Configuration(file).Parameter1);
        }

        [Fact]
        public void EmptyExchangeFoldersGiveTheBuiltInOnes()
        {
            Configuration config = new Configuration(Path.Combine(TempFolder.Make(), "config.xml"));
            // An empty value falls back to the built-in folder; the other two folders, never set,
            // give their built-in values too.
            config.DirCheckStatus = "";

            Assert.Equal("D:\\eMOM\\IntegrationFile\\CheckStatus", config.DirCheckStatus);
            Assert.Equal("D:\\eMOM\\IntegrationFile\\RepliedStatus", config.DirRepliedStatus);
            Assert.Equal("D:\\eMOM\\IntegrationFile\\TestResult", config.DirTestResult);
        }
    }
}
