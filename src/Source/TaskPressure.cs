using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

// task controller for pressure controller using serial communication

namespace Ocean_Leak_Test.Source
{
    /// <summary>
    /// Drives the pressure controller over its own SerialPort, at 9600 baud by default. Replies
    /// arrive on the DataReceived thread and are handed to waiting callers through last_read and
    /// the query flag.
    /// </summary>
    public class TaskPressure
    {
        #region Definition
        // Initialize serial port
        private SerialPort Serial;    // the serial port

        private string port;       // store serial port number

        /// <summary>
        /// Set only after a port opens successfully. Cleared by a failed write, a baudrate change
        /// or a new Activate, and that also ends the polling loop.
        /// </summary>
        bool comGood = false;           // indicate serial port is active and can communicate with device

        public delegate void func(string data); // task received delegate
        private func rx_delegate = null;    // task received delegate

        string last_read = "";  // last received string data
        /// <summary>
        /// Raised before a query is sent and cleared by TaskRx. While it is true, a caller is
        /// busy-waiting for the next line received; queryLock keeps one query at a time.
        /// </summary>
        bool query = false;     // for query
        readonly object queryLock = new object();
        #endregion

        #region Constant additional code (use with commandWrite)
        const string code_identify = @"*IDN?";
        const string code_clear = @"*CLS";
        const string code_gotolocal = @":GTL";
        const string code_SET_remote = @":REM";
        const string code_SET_point = @":SOUR:PRES";
        const string code_READING = @":SENS1:PRES";
        const string code_OUTPUT_state = @":OUTP:STAT";
        #endregion

        #region Constructor and serial functions
        /// <summary>
        /// The line terminator must be set before any WriteText call. The DataReceived handler is
        /// attached once here and is kept across port changes and reopens.
        /// </summary>
        public TaskPressure()
        {
            Serial = new SerialPort();
            Serial.BaudRate = 9600;
            Serial.ReadTimeout = 100;

            endline = "\n";
            delegateReadings = new List<delegateReading>();
            EnableRead();
        }

        // get all available serial port
        public static List<SerialPortDevice> ScanPortDevices()
        {
            List<SerialPortDevice> portDevice = new List<SerialPortDevice>();

            // query all device that has no management error
            var mos = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            // Materialised into a list so the searcher can be disposed before the captions are
            // scanned.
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
                    // find device name that contain COM
                    if (capStr.Contains("COM"))
                    {
                        // Takes the first COMn in the caption. For example "USB Serial Device
                        // (COM12)" gives "COM12".
                        Match port = pattern.Match(capStr);
                        if (port.Success)
                        {
                            SerialPortDevice device = new SerialPortDevice();
                            device.port = port.ToString();
                            device.ManagementObject = thing;
                            portDevice.Add(device); // add found device
                        }
                    }
                }
            }
            return portDevice;
        }

        // Search for available serial port in system
        public static List<string> ScanPort()
        {
            List<SerialPortDevice> portDevice = ScanPortDevices();
            List<string> ports = new List<string>();

            foreach (SerialPortDevice s in portDevice)
            {
                ports.Add(s.port);
            }
            return ports;
        }

        // Change serial port
        public void ChangePort(string port)
        {
            // bypass if port is same as before
            if (this.port != port || IsActive == false)
            {
                // Polling is started only if it is not already running, so a second loop never
                // runs against the same port. Activate ends a running loop, which is then started
                // again here.
                Activate(port);
                if (pollActive == false)
                {
                    Identify();
                    StartReading();
                }
            }
        }

        // change baudrate
        public void ChangeBaudrate(int baudrate)
        {
            // baudrate same as before, bypass
            if (Serial.BaudRate == baudrate) return;

            // Polling stops and comGood is cleared because the port is closed here. It is not
            // reopened in this method, so Activate has to be called again before further traffic.
            StopReading();
            comGood = false;
            // close previous serial port
            if (Serial.IsOpen)
                try
                {
                    Serial.Close();
                }
                catch (Exception e) { Console.WriteLine(e.Message); }

            // change baudrate
            if (TaskSerial.SupportedBaudRates.Contains(baudrate))
            {
                // try to change baudrate
                try
                {
                    Serial.BaudRate = baudrate;
                }
                catch(Exception e) { Console.WriteLine(e.Message); }
            }
        }

        // Open communication with serial port
        public bool Activate(string port = "COM8")
        {
            comGood = false;        // set flag port is disconnected
            if (Serial.IsOpen)      // if current port is open, close it
                try
                {
                    Serial.Close();
                }
                catch (Exception e) { Console.WriteLine(e.Message); }

            // Only names reported by the WMI scan are accepted. Any other name leaves the port
            // closed and returns false.
            if (ScanPort().Contains(port))  // only continue if port is available
            {
                Serial.PortName = port;     // change to selected port

                try
                {
                    Serial.Open();          // open selected port
                    this.port = port;       // set current port number
                    comGood = true;         // mark port is connected
                    Debug.Log("Connect to Pace 5000 port", port, Serial.BaudRate, "successfully");
                }
                catch (Exception e)
                {
                    Debug.Log("Exception occur :", e.Message);
                }
                Serial.ReadTimeout = 100;
            }

            // only continue if port is connected
            if (comGood)
            {
                // Stale bytes are dropped first so the identify reply is not confused with earlier
                // data. One retry after 200 ms covers a device that is slow on first contact.
                Serial.DiscardInBuffer();
                string id = Identify();
                if (id == "" && comGood)
                {
                    Task.Delay(200).Wait();
                    id = Identify();
                }
                Debug.Log("Device =", id);
            }
            return comGood;
        }

        // discard this instance
        ~TaskPressure()
        {
            Serial.Close();
        }
        #endregion

        #region Serial Communication
        #region Write
        // combine data with line terminator, then try to send to RS232
        public void WriteText(string data)
        {
            // one writer at a time; the lock is released even when the write fails
            lock (Serial)
            {
                // only continue if port is open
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
        }
        #endregion

        #region Read
        // Is serial port connected and active
        public bool IsActive { get { return comGood; } }

        // dataRead is the data that has been read. End with EOL character
        string data_rx = "";
        string endline = "";

        // Enable events when found data in read buffer
        private void EnableRead()
        {
            // Fires on a thread-pool thread. Each event reads one newline-terminated line, and
            // with the 100 ms ReadTimeout a partial line throws and is only logged.
            Serial.DataReceived += new SerialDataReceivedEventHandler(OnReceived);
        }

        // Process received data
        private void TaskRx(string data)
        {
            // The caller's callback runs before query is cleared. A slow callback therefore delays
            // GetAnswerWait by the same amount.
            if (rx_delegate != null) rx_delegate.Invoke(data);
            last_read = data;
            query = false;
        }

        public void SetRxDelegate(func func) { rx_delegate = func; }

        // keep busy waiting to receive data from serial port
        private string GetAnswerWait(int timeout = 1000)
        {
            if (!Serial.IsOpen) return "";

            // calculate timeout
            DateTime time_out = DateTime.Now.AddMilliseconds(timeout);

            // busy waiting
            while (query)
            {
                // if timeout, break busy waiting loop
                if (DateTime.Now > time_out) return "";
                if (comGood == false) return ""; // unable to get reply

                System.Threading.Thread.Sleep(10);
            }
            return last_read;   // return last read string
        }

        // ask device ID
        public string Identify()
        {
            lock (queryLock)
            {
                query = true;
                WriteText(code_identify);
                return GetAnswerWait(1000);
            }
        }
        #endregion

        // when serial port receive data, this method will be called
        private void OnReceived(object sender,SerialDataReceivedEventArgs e)
        {
            try
            {
                // only process when serial port is open
                if (!Serial.IsOpen) return;

                // TrimEnd drops the \r, so a reply ending in \r\n arrives as clean text.
                data_rx = Serial.ReadLine().TrimEnd();  // read data from serial port
                TaskRx(data_rx);

            }
            catch (Exception e2)
            {
                Console.WriteLine(e2.Message);
            }
        }

        // manually call to check received buffer
        public void Receive()
        {
            try
            {
                // only process when serial port is open
                if (!Serial.IsOpen) return;

                data_rx = Serial.ReadLine().TrimEnd();  // read data from serial port
                TaskRx(data_rx);

            }
            catch (Exception e2)
            {
                Console.WriteLine(e2.Message);
            }
        }

        #endregion

        #region Controller
        // set controller to remote mode
        public void SetRemote()
        {
            WriteText(code_SET_remote);
        }

        // set pressure setpoint
        public void SetPressure(double value)
        {
            // data format ":SOUR:PRES 0.1234" means Pressure = 0.1234 BAR
            string cmd = code_SET_point + " " + value.ToString(CultureInfo.InvariantCulture);
            WriteText(cmd);
        }

        // get reading from pressure sensor
        // return data in BAR unit
        public double GetReading()
        {
            string[] data_rx;
            lock (queryLock)
            {
                // send query for pressure reading
                // expected return data is ":SENS1:PRES 1.23456" means pressure reading is 1.23456 BAR
                query = true;
                WriteText(code_READING + "?");

                // split received string by space
                data_rx = GetAnswerWait(1000).Split(' ');
            }

            // A missing reply, a reply without a space, or a number that does not parse all return
            // 0. This cannot be told apart from a real zero reading.
            double value = 0;
            // only continue if string splitted has no error
            if (data_rx.Length > 1) double.TryParse(data_rx[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return value;
        }

        // get last reading without request from device
        public double GetLastReading() { return current_reading; }

        // set controller state ON or OFF
        public void SetControllerState(int value)
        {
            // Any positive value sends " ON"; zero or a negative value sends " OFF".
            string cmd = value > 0 ? " ON" : " OFF";
            WriteText(code_OUTPUT_state + cmd);
        }

        // set controller to local mode
        public void ReleaseController()
        {
            WriteText(code_gotolocal);
        }
        #endregion

        #region Continuous polling for reading

        public delegate void delegateReading(double value); // poll reading delegate
        private bool doPoll = false;     // to enable/disable reading polling
        private bool pollActive = false; // indicate where state is polling for reading
        private readonly double pollInterval = 100;// indicate how long interval for getting reading from pressure sensor
        private double current_reading;  // store latest reading
        private List<delegateReading> delegateReadings; // store all delegate to notify reading

        // poll reading (*** internal use only ***)
        private void PollReading()
        {
            pollActive = true; // indicate polling active
            while (doPoll && comGood)   // keep polling if there is request and communication good
            {
                DateTime time_start = DateTime.Now; // record time starting read pressure from device
                current_reading = GetReading(); // read pressure from device

                // remove delegate if it is null
                for (int i = delegateReadings.Count - 1; i >= 0; i--)
                {
                    if (delegateReadings[i] == null) delegateReadings.RemoveAt(i);
                    else
                    {
                        delegateReadings[i].Invoke(current_reading); // invoke every registered delegate with currently read pressure
                    }
                }

                // try to get 10Hz poll interval
                DateTime time_stop = DateTime.Now;  // record finished reading
                TimeSpan diff = new TimeSpan(time_stop.Ticks - time_start.Ticks); // calculate time difference between current start time with last start time
                // For example, a read taking 30 ms gives a 70 ms sleep, so the cycle stays at 100
                // ms. A read over 50 ms gets no sleep, so a cycle can run longer than 100 ms.
                int time_dif = (int)(pollInterval - diff.TotalMilliseconds); // calculate next to get 100ms interval
                if (time_dif > 50) System.Threading.Thread.Sleep(time_dif); // delay current polling thread if time different is more than 50ms
            }
            pollActive = false; // indicate polling is not running anymore
        }

        // add delegate to which current pressure will be sent
        public void AddPollDelegate(delegateReading func) { delegateReadings.Add(func); }

        // Start Polling
        public async void StartReading()
        {
            doPoll = true;    // set flag to enable reading polling
            try
            {
                await Task.Run(() => { PollReading(); }); // keep polling in background
            }
            catch (Exception e)
            {
                // A failing delegate ends polling, not the program; ChangePort starts it again.
                pollActive = false;
                Debug.Log(this, "polling stopped :", e.Message);
            }
        }

        // Stop polling by changing flag to false
        public void StopReading() { doPoll = false; }
        #endregion
    }
}
