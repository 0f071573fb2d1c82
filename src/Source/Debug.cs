/*
 * Echoes to the console and writes a daily log file. SetLogDirectory must run first: it fixes the
 * log path under CommonParameter.SubPath, saves the current Console output and silences it, so
 * later Console output, including Write, is discarded. Log stamps its arguments, echoes them
 * through the saved writer, queues them, and drains the queue to the file on a thread-pool task;
 * WriteLog and the queue share writerLock. EndDebug puts the saved writer back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Ocean_Leak_Test.Source
{
    // class debug to track catch logger
    public static class Debug
    {
        /// <summary>
        /// Null until SetLogDirectory runs; Log returns at once while it is null.
        /// </summary>
        private static string logDir;
        private static string logFile;
        private static List<string> texts;
        public static void Write(object sender, int checkpoint, string text = "")
        {
            Console.WriteLine($"Debug: {sender} : {checkpoint} : {text}");
        }

        public static void Write(object sender, int checkpoint, object obj)
        {
            Console.WriteLine($"Debug: {sender} : {checkpoint} : {obj}");
        }

        private static TextWriter OldWriter;

        /// <summary>
        /// Only valid after SetLogDirectory: before it OldWriter is null, and Console.SetOut throws
        /// ArgumentNullException for null.
        /// </summary>
        public static void EndDebug()
        {
            Console.SetOut(OldWriter);
        }

        public static void SetLogDirectory(string dirName)
        {
            logDir = CommonParameter.SubPath(dirName);

            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // The date is taken once here, so entries made after midnight still go to the file of
            // the day logging started.
            logFile = System.DateTime.Today.ToString("yyyy-MM-dd") + ".txt";
            logFile = Path.Combine(logDir, logFile);

            try
            {
                OldWriter = Console.Out;
                Console.SetOut(NullWriter);
            }
            catch (Exception e)
            {

                Console.WriteLine(e.Message);
            }

            // A blank line and a separator line mark the start of a session in the file.
            texts = new List<string> { "", "#################################################################" };

            WriteLog();
        }

        static TextWriter NullWriter = TextWriter.Null;


        /// <summary>
        /// ToString is called on each argument, so a null argument fails; the texts are joined with
        /// spaces after a yyyyMMdd HHmmssff stamp.
        /// </summary>
        public static async void Log(params object[] objs)
        {
            if (logDir == null)
            {
                return;
            }

            List<string> strings = new List<string>();

            foreach (object obj in objs)
            {
                strings.Add(obj.ToString());
            }

            string text = $"{DateTime.Now.ToString("yyyyMMdd HHmmssff")} \t{string.Join(" ", strings)}";
            if (OldWriter != null)
            {
                // The console is switched to the saved writer just long enough to print this line,
                // then silenced again.
                Console.SetOut(OldWriter);
                Console.WriteLine(text);
                Console.SetOut(NullWriter);
            }
            if (texts == null)
            {
                texts = new List<string>();
            }
            lock (writerLock)
            {
                texts.Add(text);
            }

            await Task.Run(() =>
            {
                WriteLog();
            });

        }

        /// <summary>
        /// Lock so that only one WriteLog call drains the queue at a time and Log adds to it only in
        /// between; it is released even when the file cannot be written.
        /// </summary>
        static readonly object writerLock = new object();
        private static void WriteLog()
        {
            lock (writerLock)
            {
                using (StreamWriter writer = File.AppendText(logFile))
                {
                    // Writes and removes from the front one line at a time, so the file keeps the
                    // order Log queued them in.
                    while (texts.Count > 0)
                    {
                        string t = texts[0];
                        writer.WriteLine(t);
                        texts.RemoveAt(0);
                    }
                }
            }
        }
    }


}
