/*
 * Saves a sample test-result text to a folder so file output can be tried out. The constructor
 * fills the data and path boxes, and the Write button passes both to Write. Write uses
 * WriteNetWork for paths beginning with a backslash and WriteLocal for all others.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Ocean_Leak_Test
{
    /// <summary>
    /// Interaction logic for DebugReport.xaml
    /// </summary>
    public partial class DebugReport : Window
    {
        public DebugReport()
        {
            InitializeComponent();
            txtData.Text = "NFC ID\t|\t12345\r\nTest Station\t|\tALT-01\r\nTest Cavity\t|\t01\r\nOperator\t|\t2323\r\nModel\t|\tMedallion\r\nDateTime\t|\t20200224140545\r\nTest Pressure\t|\t5.0\r\nMax Leak Rate\t|\t0.25\r\nLeak Rate\t|\t0.01\r\nResult\t|\tPASS";
            txtPath.Text = @"D:\eMOM\IntegrationFile\TestResult";
        }
        private string GenFileName()
        {
            // Names have one-second resolution, so two writes within the same second target one
            // file and the later write replaces the earlier one.
            return DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_ALT-01.csv";
        }
        private void WriteLocal(string path, string data)
        {
            path = path + "\\" + GenFileName();
            // Tests and creates the folder typed in txtPath; Button_Click passes that same text as
            // path, so the two agree.
            if (!Directory.Exists(txtPath.Text)) { Directory.CreateDirectory(txtPath.Text); }
            using (StreamWriter sw = new StreamWriter(path))
            {
                sw.Write(data);
            }
        }
        private void WriteNetWork(string path, string data)
        {
            // Network folders are never created; a missing one shows a message box and nothing is
            // written.
            if (!Directory.Exists(path))
            {
                MessageBox.Show("Path does not Exist!!", "Error Writing File", MessageBoxButton.OK);
                return;
            }
            // The name is fixed, so each network write replaces the previous report.
            path = path + "\\test_report.txt";
            using (StreamWriter sw = new StreamWriter(path))
            {
                sw.Write(data);
            }

        }
        private void Write(string path, string data)
        {
            if (path.StartsWith("\\"))
            {
                WriteNetWork(path, data);
                return;
            }
            WriteLocal(path, data);
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            string value = button.Content.ToString();

            if(value == "Write")
            {
                Write(txtPath.Text, txtData.Text);
            }
        }
    }
}
