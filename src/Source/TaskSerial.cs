using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Ocean_Leak_Test.Source
{
    /// <summary>
    /// To be used as a parent task instance, to simplify serial communication
    /// </summary>
    public class TaskSerial
    {
        #region Definition
        /// <summary>
        /// Standard serial port.
        /// </summary>
        protected SerialPort Serial;

        /// <summary>
        /// ChangeBaudrate in TaskPressure accepts only rates in this list and silently ignores any
        /// other rate.
        /// </summary>
        public readonly static List<int> SupportedBaudRates = new List<int>()
        {
            // (bps)
            4800,
            9600,
            19200,
            38400,
            57600,
            115200,
            230400,
            460800,
            921600,
        };

        private string data_rx = ""; // received data
        protected string endline = ""; // endline character

        private string port; // name of connected port.
        private bool comGood; // indicate if serial port is connected or active

        /// <summary>
        /// Signature for delegate.
        /// </summary>
        /// <param name="data"></param>
        public delegate void DelegateReceivedEvent(string data);

        #endregion
        public TaskSerial()
        {
            Serial = new SerialPort();
            EnableRead();
        }

        #region Com port
        public static List<SerialPortDevice> ScanPortDevices()
        {
            List<SerialPortDevice> portDevice = new List<SerialPortDevice>();

            // query all device that has no management error
            var mos = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            List<ManagementObject> things = mos.Get().Cast<ManagementObject>().ToList();
            mos.Dispose();

            // find port with regex COM#, where # = number
            Regex pattern = new Regex(@"COM\d+");

            foreach (ManagementObject thing in things)
            {
                object capObj = thing.GetPropertyValue("Caption");
                if (capObj != null)
                {
                    string capStr = capObj.ToString();
                    if (capStr.Contains("COM"))
                    {
                        Match port = pattern.Match(capStr);
                        if (port.Success)
                        {
                            SerialPortDevice device = new SerialPortDevice();
                            device.port = port.ToString();
                            device.ManagementObject = thing;
                            portDevice.Add(device);
                        }
                    }
                }
            }
            return portDevice;
        }

        public static List<string> ScanPort()
        {
            List<SerialPortDevice> portDevice = ScanPortDevices();
            List<string> ports = new List<string>();

            foreach(SerialPortDevice s in portDevice)
            {
                ports.Add(s.port);
            }
            return ports;
        }

        public void ChangePort(string port)
        {
            // bypass if port is same as before
            if (this.port != port)
            {
                Activate(port);
            }
        }

        public bool Activate(string port = "COM3")
        {
            // set flag port is disconnected
            comGood = false;

            // if current port is open, close it first
            if (Serial.IsOpen)
                try
                {
                    Serial.Close();
                }
                catch (Exception e) { Console.WriteLine(e.Message); }

            // only continue if port is available
            if (ScanPort().Contains(port))
            {
                Serial.PortName = port;     // change to selected port

                try
                {
                    Serial.Open();          // open selected port
                    this.port = port;       // set current port number
                    comGood = true;         // mark port is connected

                    Debug.Log("Connect to arduino port", port, "successfully");
                }
                catch (Exception e)
                {
                    Debug.Log("Exception occur :", e.Message);
                }
                // ReadTimeout is applied even when Open failed. The next successful open keeps it.
                Serial.ReadTimeout = 100;
            }

            return comGood;
        }

        ~TaskSerial()
        {
            Serial.Close();
        }
        #endregion

        #region Serial Communication
        private DelegateReceivedEvent task_rx = null; // FOR DELEGATE

        protected void SetOnReceived(DelegateReceivedEvent func) { task_rx = func; } // FOR DELEGATE

        protected void EnableRead()
        {
            Serial.DataReceived += new SerialDataReceivedEventHandler(OnReceived);
        }

        private void OnReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (!Serial.IsOpen) return;

                // With the default NewLine, ReadLine waits for \n. A line not finished within 100
                // ms throws and is discarded.
                data_rx = Serial.ReadLine().TrimEnd(); // read serial port. trim EOL character
                if (task_rx != null) task_rx.Invoke(data_rx);
            }
            catch (Exception e2)
            { Console.WriteLine(e2.Message); }
        }

        // supposed to be private
        public void WriteText(string data)
        {
            // write data to serial port only if port is open
            if (Serial.IsOpen)
            {
                try
                {
                    Serial.Write(data + endline);
                }
                catch (Exception e)
                {
                    comGood = false;
                    Debug.Log(this, "communication fail", e.Message);
                }
            }
            else
            {
                if (comGood)
                {
                    comGood = false;
                    Debug.Log(this, "communication fail");
                }
            }
        }

        public bool IsActive { get { return comGood; } }
        #endregion
    }
}
