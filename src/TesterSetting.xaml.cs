/*
 * Edits the two serial ports, the Pace5000 baud rate, three folders and the MES switch. Callers
 * must call SetChangeSetting and ShareConfig before use: ShareConfig stores the configuration and
 * fills the controls, and Ok relies on the callback. On Ok, the folder paths go into the
 * configuration and the selections go to the callback by key, all between SetBuffer and
 * SaveBuffer; Cancel skips both. Browse changes only the text boxes.
 */
using Ocean_Leak_Test.Source;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace Ocean_Leak_Test
{
    internal struct Serial {
        public string Name { set; get; }
        public string Port { set; get; }
    }
    /// <summary>
    /// Carries the same port name in both Name and Port.
    /// </summary>
    internal struct PortInfo { public string Name { set; get; } public string Port { set; get; } }
    /// <summary>
    /// Wraps each supported rate as an item with a Value property.
    /// </summary>
    internal struct Baudrate { public int Value { set; get; } }
    /// <summary>
    /// Interaction logic for TesterSetting.xaml
    /// </summary>
    public partial class TesterSetting : Window
    {
        /// <summary>
        /// Set by SetChangeSetting; Ok calls it with a key name and the chosen values.
        /// </summary>
        private delegateSetting changeSetting;
        private Configuration config;
        List<PortInfo> serials;
        List<Baudrate> baudrates;
        private bool confArduinoDirty;
        private bool confPaceDirty;

        public TesterSetting()
        {
            InitializeComponent();
            confArduinoDirty = false;
            confPaceDirty = false;
        }

        #region Window Function
        private void ApplySetting()
        {
            SetComboBox();
            SetPathFolder();
        }
        private void SetComboBox()
        {
            string portArduino = config.PortArduino;
            string portPace5000 = config.PortPace5000;

            List<string> arr = TaskSerial.ScanPort();
            // Saved ports missing from the scan are appended, so they still appear and stay
            // selected when the device is absent. For example, a scan of COM3 with COM5 saved
            // lists COM3, COM5. The second Contains check sees the first addition, so a port
            // shared by both settings is listed once.
            if (!arr.Contains(portArduino))
            {
                arr.Add(portArduino);
            }
            if (!arr.Contains(portPace5000))
            {
                arr.Add(portPace5000);
            }

            serials = new List<PortInfo>();
            foreach (string s in arr)
            {
                PortInfo si = new PortInfo
                {
                    Name = s,
                    Port = s
                };
                serials.Add(si);
            }
            baudrates = new List<Baudrate>();
            foreach (int item in TaskSerial.SupportedBaudRates)
            {
                baudrates.Add(new Baudrate { Value = item });
            }
            
            // Both port boxes share one list, so the same port can be chosen for both.
            cmbArduino.ItemsSource = serials;
            cmbArduino.SelectedValue = portArduino;
            
            cmbPace5000.ItemsSource = serials;
            cmbPace5000.SelectedValue = portPace5000;

            cmbBaudratePace.ItemsSource = baudrates;
            cmbBaudratePace.SelectedValue = config.BaudratePace5000;
        }
        private void SetPathFolder()
        {
            txtCheckStatus.Text = config.DirCheckStatus;
            txtRepliedStatus.Text = config.DirRepliedStatus;
            txtTestResult.Text = config.DirTestResult;
        }
        #endregion Window Function

        #region Support Function
        public void ShareConfig(ref Configuration conf)
        {
            // Must run before the window is used, because ApplySetting reads config immediately.
            config = conf;
            ApplySetting();
        }
        public void SetMES(bool enable)
        {
            // Ok forwards this state under the key "EnableMes".
            chkEnableMES.IsChecked = enable;
        }
        #endregion

        #region GUI Component Event Function
        private void cmbChange(object sender, SelectionChangedEventArgs e)
        {
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            string value = button.Content.ToString();
            if (value == "Ok")
            {
                config.SetBuffer();
                config.DirCheckStatus = txtCheckStatus.Text;
                config.DirRepliedStatus = txtRepliedStatus.Text;
                config.DirTestResult = txtTestResult.Text;

                if (cmbArduino.SelectedValue != null)
                {
                    changeSetting("PortArduino", cmbArduino.SelectedValue.ToString());
                }
                if(cmbPace5000.SelectedValue != null && cmbBaudratePace.SelectedValue != null)
                {
                    // The baud rate is sent only with the Pace5000 port, so both need a selection.
                    changeSetting("PortPace5000", cmbPace5000.SelectedValue.ToString(), cmbBaudratePace.SelectedValue.ToString());
                }
                // HasValue is false only in the indeterminate state, and then no EnableMes call is
                // made.
                if(chkEnableMES.IsChecked.HasValue)
                {
                    changeSetting("EnableMes", chkEnableMES.IsChecked.Value);
                }

                config.SaveBuffer();

                this.Close();
            }
            else if (value == "Cancel")
            {
                // Leaves config untouched, so folders picked with Browse are discarded.
                this.Close();
            }
        }
        private void Browse(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            string tag = button.Tag.ToString();
            
            // Tags "0", "1" and "2" map to the three folder boxes; any other tag does nothing.
            switch(tag)
            {
                case "0":
                txtCheckStatus.Text = FolderFromBrowser(txtCheckStatus.Text);
                    break;
                case "1":
                txtRepliedStatus.Text = FolderFromBrowser(txtRepliedStatus.Text);
                    break;
                case "2":
                txtTestResult.Text = FolderFromBrowser(txtTestResult.Text);
                    break;
            }
        }
        private string FolderFromBrowser(string initial_directory="")
        {
            CommonOpenFileDialog dlg = new CommonOpenFileDialog();
            // A current path that does not exist is ignored, and the dialog opens at its default
            // location.
            if (Directory.Exists(initial_directory))
                dlg.InitialDirectory = initial_directory;

            dlg.IsFolderPicker = true;
            dlg.Multiselect = false;
            string folder = initial_directory;
            // On cancel the original text is returned, so the box keeps its value.
            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                folder = dlg.FileName;
            }
            // Toggling Topmost brings this window back to the front after the folder dialog
            // closes, without leaving it pinned above other windows.
            this.Topmost = true;
            this.Topmost = false;
            return folder;
        }
        public void SetChangeSetting(delegateSetting func)
        {
            changeSetting = func;
        }
        #endregion
    }
}
