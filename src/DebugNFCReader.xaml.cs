/*
 * Tests an NFC reader by hand. The constructor lists readers matching a fixed device name and
 * fills txtPath with the first one's instance path. Button captions select the action: Scan and
 * Reset point the task at the path in txtPath before using it, and Activate does so for its second
 * step. Start runs ScanLoop on a new thread, which keeps appending IDs to data and pushing the
 * whole text to txtData. The shared loopActive flag ends the loop on Stop or window close, and
 * SetTask must be called before any button.
 */
using Ocean_Leak_Test.Source;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Ocean_Leak_Test
{
    public partial class DebugNFCReader : Window
    {        
        private delegate void DelegateSetText(Control element, object data);

        private TaskNFC taskNFC;

        private List<NFCReader> nfcReaders;

        private Thread threadScan;
        /// <summary>
        /// Read by the worker loops and written by the UI thread; a loop exits only after its
        /// current GetNFCID call returns.
        /// </summary>
        private bool loopActive;
        /// <summary>
        /// Accumulated scan log shared with the loops; Start clears it.
        /// </summary>
        private string data;

        public DebugNFCReader()
        {
            InitializeComponent();

            nfcReaders = TaskNFC.ScanNFCDevices("DE-620R Contactless Reader");
            if (nfcReaders.Count > 0)
            {
                txtPath.Text = nfcReaders[0].deviceInstancePath;
            }
            loopActive = false;            
            // Closing only clears the flag, so the scan thread finishes its current read and then
            // exits.
            Closed += (sender, e) => loopActive = false;
        }

        public void SetTask(ref TaskNFC task)
        {
            taskNFC = task;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button tempButton = (Button)sender;
            string action = tempButton.Content.ToString();

            if (action == "Scan")
            {
                taskNFC.SetDevice(txtPath.Text);
                txtData.Text = taskNFC.GetNFCID();
            }
            else if (action == "Activate")
            {
                // Activate is called before SetDevice, and the reset result is appended on a new
                // line beneath its result.
                txtData.Text = "Activate " + taskNFC.Activate().ToString();

                taskNFC.SetDevice(txtPath.Text);
                txtData.Text = txtData.Text + Environment.NewLine + taskNFC.Reset();
            }
            else if (action == "Start" && !loopActive)
            {
                // The !loopActive check on this branch keeps a second Start click from launching
                // another scan thread while one is running.
                loopActive = true;
                txtData.Text = "";
                data = "";

                threadScan = new Thread(ScanLoop);
                threadScan.Start();
            }
            else if (action == "Stop")
            {
                loopActive = false;
            }
            else if (action == "Reset")
            {
                taskNFC.SetDevice(txtPath.Text);
                txtData.Text = taskNFC.Reset();
            }
        }

        private async void DoLoop()
        {
            Debug.Log("Start Loop1");
            await Task.Run(() =>
            {                
                Loop1();
            });
        }

        private async void DoLoop2()
        {
            Debug.Log("Start Loop2");
            await Task.Run(() =>
            {                
                Loop2();
            });
        }

        private void Loop1()
        {
            while (loopActive)
            {
                data = data + Environment.NewLine + taskNFC.GetNFCID() + " loop 1";
                SetText(txtData, data);
            }
        }

        /// <summary>
        /// Waits 1.5 s before its first read and tags each line " loop 2", so its output can be
        /// told apart from Loop1's.
        /// </summary>
        private void Loop2()
        {
            Thread.Sleep(1500);

            while (loopActive)
            {
                data= data + Environment.NewLine + taskNFC.GetNFCID() + " loop 2";
                SetText(txtData, data);
            }
        }
        
        /// <summary>
        /// Each pass rewrites the full text; SetText uses Invoke, so the thread waits for the UI
        /// update before the next read.
        /// </summary>
        private void ScanLoop()
        {
            while (loopActive)
            {
                data = data + Environment.NewLine + taskNFC.GetNFCID();
                SetText(txtData, data);
            }
        }

        private void WriteText(string text)
        {
            SetText(txtData, text);
        }

        public void SetText(System.Windows.Controls.Control element, object data)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(new DelegateSetText(SetText), element, data);
                return;
            }
            if (element is TextBox)
            {
                ((TextBox)element).Text = data.ToString();
                Debug.Log(data);
            }
        }

    }
}
