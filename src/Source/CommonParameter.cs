/*
 * Holds application-wide settings, paths and images in static members that the static constructor
 * fills on first use. It loads bitmaps from resources and fixes the test constants. It builds
 * folder paths under the current directory and creates any folder that is missing. It then derives
 * file paths, sets debug mode and loads the configuration and profile. The order matters: each
 * path helper relies on the folder paths set before it. The MES folders stay null until
 * UpdateMESPath copies them from Config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using Ocean_Leak_Test.Properties;

namespace Ocean_Leak_Test.Source
{
    public static class CommonParameter
    {
        public static readonly Bitmap bmpSuccess;
        public static readonly Bitmap bmpError;
        public static readonly Bitmap bmpCylinderUp;
        public static readonly Bitmap bmpCylinderDown;
        public static readonly Bitmap bmpSideLeft;
        public static readonly Bitmap bmpSideRight;

        public static readonly double endTestWait;
        public static readonly double holdStart;

        /// <summary>
        /// Index 0 is Pa and 1 is kPa; testUnit and ConvertPressure index into this array.
        /// </summary>
        public static readonly string[] pressureUnit;
        public static readonly int testUnit;
        public static readonly int testMethod;

        private static string PACE5000Password => "PACE5000_PASSWORD";

        public static string ApplicationPath { get; private set; }
        public static Configuration Config { get; private set; }

        public static string DirApp { get; private set; }
        public static string DirUser { get; private set; }
        public static string DirData { get; private set; }
        public static string DirLogSummary { get; private set; }

        public static string DirCheckStatus { get; private set; }
        public static string DirRepliedStatus { get; private set; }
        public static string DirTestResult { get; private set; }

        public static string FilePathPassword { get; private set; }
        public static string FilePathOperator { get; private set; }
        public static string FilePathTestData { get; private set; }
        public static string FilePathDebug { get; private set; }
        public static string FilePathProfile { get; private set; }
        public static string FilePathConfig { get; private set; }
        public static string FilePathLogSummary { get; private set; }

        public static string ApplicationName { get; private set; }
        public static string ApplicationNo { get; private set; }

        public static bool DebugMode { get; private set; }

        /// <summary>
        /// If any step here throws, such as a failed directory creation, every later use of the
        /// class throws TypeInitializationException.
        /// </summary>
        static CommonParameter()
        {
            bmpSuccess = new Bitmap(Resources.success);
            bmpError = new Bitmap(Resources.error);
            bmpCylinderUp = new Bitmap(Resources.CylinderUp);
            bmpCylinderDown = new Bitmap(Resources.CylinderDown);
            bmpSideLeft = new Bitmap(Resources.Side_L);
            bmpSideRight = new Bitmap(Resources.Side_R);

            endTestWait = 10;
            holdStart = 3;
            pressureUnit = new string[] { "Pa", "kPa" };
            testUnit = 0;
            testMethod = 0;

            // Paths rest on the process working directory, not on the executable's folder.
            ApplicationPath = Directory.GetCurrentDirectory();

            DirApp = SubPath("App");
            DirUser = SubPath("User");
            DirData = SubPath("Data");
            DirLogSummary = SubPath("log_summary");

            if (!Directory.Exists(DirApp))
            {
                Directory.CreateDirectory(DirApp);
            }

            if (!Directory.Exists(DirUser))
            {
                Directory.CreateDirectory(DirUser);
            }

            if (!Directory.Exists(DirData))
            {
                Directory.CreateDirectory(DirData);
            }

            if (!Directory.Exists(DirLogSummary))
            {
                Directory.CreateDirectory(DirLogSummary);
            }

            FilePathPassword = SubUser("password.txt");
            FilePathOperator = SubUser("operator.txt");
            FilePathTestData = SubUser("TestData.xml");
            FilePathDebug = SubUser("debug.txt");
            FilePathProfile = SubUser("profile.txt");
            FilePathConfig = SubApp("config.xml");
            // The log file is named from the date of first use in year_month_day form, and the
            // name stays the same while the process runs.
            FilePathLogSummary = Path.Combine(DirLogSummary, DateTime.Today.ToString("yyyy_MM_dd") + ".csv");

            // Debug mode is on only when debug.txt exists in the User folder; its content is not
            // read.
            DebugMode = File.Exists(FilePathDebug);
            // Created after the paths because it takes the config file path.
            Config = new Configuration(FilePathConfig);

            InitProfile();
        }

        /// <summary>
        /// Writes a default profile if none exists, then parses key=value lines. Keys are trimmed
        /// and lower-cased, and a later duplicate overwrites an earlier one. Text after a second
        /// '=' is dropped, so "Name = Leak=A" gives "Leak". A missing key yields an empty string.
        /// </summary>
        private static void InitProfile()
        {
            if (!File.Exists(FilePathProfile))
            {
                string[] lines = {
                    "Name=Air Leak Tester",
                    "No=1"
                };
                File.WriteAllLines(FilePathProfile, lines);
            }

            string[] profile = File.ReadAllLines(FilePathProfile);
            Dictionary<string, string> buffer = new Dictionary<string, string>();
            foreach (string line in profile)
            {
                string[] split = line.Split('=');
                if (split.Length > 1)
                {
                    buffer[split[0].Trim().ToLower()] = split[1].Trim();
                }
            }

            ApplicationName = buffer.ContainsKey("name") ? buffer["name"] : "";
            ApplicationNo = buffer.ContainsKey("no") ? buffer["no"] : "";

            if (buffer.ContainsKey("unit"))
            {
                string unit = buffer["unit"];
            }
        }

        public static string SubPath(string name) => Path.Combine(ApplicationPath, name);
        public static string SubApp(string name) => Path.Combine(DirApp, name);
        public static string SubUser(string name) => Path.Combine(DirUser, name);
        public static string SubData(string name) => Path.Combine(DirData, name);

        /// <summary>
        /// Takes the value as kPa and prints it in the named unit, or in testUnit when the unit is
        /// empty or unknown. For example, 0.5 with "Pa" becomes "500Pa", while with "kPa" it
        /// becomes "0.500kPa" in the current culture's number format.
        /// </summary>
        public static string ConvertPressure(double value, string unit = "")
        {
            int index = 1;

            if (pressureUnit.Contains(unit, StringComparer.OrdinalIgnoreCase))
            {
                for (int i = 0; i < pressureUnit.Length; i++)
                {
                    if (unit.Equals(pressureUnit[i], StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                    }
                }
            }
            else
            {
                index = testUnit;
            }

            string strValue;

            if (index == 1)
            {
                strValue = value.ToString("N3");
            }
            else
            {
                strValue = Convert.ToInt32((value * 1000)).ToString();
            }

            return strValue + pressureUnit[index];
        }

        /// <summary>
        /// Converts a GDI bitmap to a WPF image through an in-memory PNG.
        /// </summary>
        public static BitmapImage Bitmap2BitmapImage(Bitmap bitmap)
        {
            BitmapImage bitmapImage = new BitmapImage();

            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);

                // Save leaves the stream at its end, so it is rewound before decoding.
                stream.Position = 0;
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = stream;
                // OnLoad decodes during EndInit, so the image stays usable after the stream is
                // disposed.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
            }

            return bitmapImage;
        }

        /// <summary>
        /// Refreshes the MES folder paths from Config; call it again after those settings change.
        /// </summary>
        public static void UpdateMESPath()
        {
            DirCheckStatus = Config.DirCheckStatus;
            DirRepliedStatus = Config.DirRepliedStatus;
            DirTestResult = Config.DirTestResult;
        }
    }
}
