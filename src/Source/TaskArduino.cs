using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Ocean_Leak_Test.Source;

namespace Ocean_Leak_Test.Source
{
    #region Struct
    /// <summary>
    /// Data structure related to Arduino
    /// </summary>
    internal struct ArduinoData
    {
        public int io_input;
        public int sensor;
        public int card1_value;
        public int card2_value;
        public int misc;
        public int data;
    }
    #endregion

    /// <summary>
    /// This is the controller for the Arduino IO board
    /// </summary>
    public class TaskArduino : TaskSerial      // Serial port is located at TaskSerial class
    {
        #region Constructor
        public TaskArduino()
        {
            // upon receiving data, read values and return to main fucntion
            SetOnReceived(TaskRx);

            // Must match the board's serial rate. Activate opens the port with whatever is set
            // here.
            Serial.BaudRate = 57600;

            eventInputs = new List<EventInput>();
            eventSensors = new List<EventInput>();
        }
        #endregion

        #region generic delegates
        public delegate void EventInput();

        List<EventInput> eventInputs;
        List<EventInput> eventSensors;
        #endregion

        #region Process data
        private DelegateReceivedEvent rx_delegate; // notified with every received data

        private void TaskRx(string data)
        {
            // Processing is pushed to the thread pool so the DataReceived thread returns
            // immediately. Each frame is chained after the one before it, so frames are processed
            // one at a time and in the order they arrived.
            RunAsync(data);
        }

        private Task lastFrame = Task.FromResult(0);
        private async void RunAsync(string data)
        {
            Task frame;
            lock (eventInputs)
            {
                // trim EOL, # and $
                frame = lastFrame = lastFrame.ContinueWith(t => ProcessData(data));
            }
            await frame;

            // rx_delegate is invoked only after ProcessData has updated the inputs and sensors, so
            // the delegate sees the new state.
            if(rx_delegate != null)
                await Task.Run(() => { rx_delegate.Invoke(data); });
        }
        #endregion

        #region Digital I/O / sensor
        // value = 1 indicate triggered input (value = 0 is not triggered)
        readonly int[] bitOrder = new int[] { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80 };
        bool[] Sensors = new bool[8];   // sensors sequence are odd (255 = cylinder down), heat block sensor
        bool[] Inputs = new bool[8];    // input signal

        /// <summary>
        /// Keys 0..7 set io_input bits and keys 8..15 set sensor bits. Events are raised only while
        /// the port is closed; otherwise the next real frame overwrites the change.
        /// </summary>
        public void SimulateInput(int key, bool value)
        {
            if (key < 8)
            {
                if (value) arduinoData.io_input |= bitOrder[key];
                else arduinoData.io_input &= ~bitOrder[key];
                if (Serial.IsOpen == false) TestInput();
            }
            else if (key < 16)
            {
                key -= 8;
                if (value) arduinoData.sensor |= bitOrder[key];
                else arduinoData.sensor &= ~bitOrder[key];
                if (Serial.IsOpen == false) TestSensor();
            }
        }

        public void ClearInputAndSensor()
        {
            arduinoData.io_input = 0;
            arduinoData.sensor = 0;
        }

        public void SetRxDelegate(DelegateReceivedEvent func) { rx_delegate = func; }
        private ArduinoData arduinoData;

        // convert string number into interger
        private int StrToInt(string number)
        {
            int i = 0;
            int.TryParse(number, out i);
            return i;
        }

        // split data into 6 sections separated by comma with format #<data1>,<data2>,...,<data6>$
        // where data1 is binary representing input to Arduino, data2 is binary represent triggered input to arduino
        private void ProcessData(string data)
        {
            // split data with comma
            string[] words = data.Replace("#","").Replace("$","").Trim().Split(',');

            // do nothing if there is not enough data
            if (words.Length < 6) return;

            arduinoData.io_input = StrToInt(words[0]);       // IO input
            arduinoData.sensor = StrToInt(words[1]);        // IO sensor
            arduinoData.card1_value = StrToInt(words[2]);
            arduinoData.card2_value = StrToInt(words[3]);
            arduinoData.misc = StrToInt(words[4]);
            arduinoData.data = StrToInt(words[5]);

            TestInput();
            TestSensor();
        }

        /// <summary>
        /// Set Relay.
        /// </summary>
        /// <param name="relay"></param>
        /// <param name="value"></param>
        public void SetRelay(int relay, int value)
        {
            // command format -> #CONF/IO/SINGLE/<relay>/<value>$
            // where relay = index of relay, value = 1 or value = 0. 1 is to triggered.
            string cmd = $"#CONF/IO/SINGLE/{relay}/{value}$";
            WriteText(cmd);
        }

        private void TestSensor()
        {
            bool trigChanged = false;
            for (int i = 0; i < 8; i++)
            {
                // Bit i of the sensor word becomes Sensors[i]. Any change in any of the 8 bits
                // fires the sensor events.
                bool value = (arduinoData.sensor & bitOrder[i]) > 0;
                if (Sensors[i] != value) trigChanged = true;
                Sensors[i] = value;
            }

            if (trigChanged)
            {
                for (int i = eventSensors.Count - 1; i >= 0; i--)
                {
                    if (eventSensors[i] == null) eventSensors.RemoveAt(i);
                    else eventSensors[i].Invoke();
                }
            }
        }

        private bool buttonStart;       // IO-1 (green button, RUN)
        private bool buttonStart2;      // IO-5 (Red button)
        private bool buttonStop;        // IO-2 (yellow button, PAUSE/STOP), different wiring
        private bool eStop;             // IO-4 (Emergency STOP)
        private bool curtainSensor;     // IO-3 (reed sensor in curtain box), watch out NO/NC circuit setup

        /// <summary>
        /// Test triggered output from Arduino
        /// </summary>
        private void TestInput()
        {
            bool trigChanged = false;

            for (int i = 0; i < 8; i++)
            {
                bool value = (arduinoData.io_input & bitOrder[i]) > 0;
                // Only bits 0..3 raise input events, so a change of the curtain bit (bit 4) alone
                // notifies no one.
                if (Inputs[i] != value && i < 4) trigChanged = true;
                Inputs[i] = value;
            }

            buttonStart = Inputs[0]; // IO-1
            buttonStart2 = Inputs[1]; // IO-5
            buttonStop = Inputs[2]; // IO-2
            // These inputs are inverted, so a cleared bit means e-stop active or curtain
            // triggered.
            eStop = !Inputs[3]; // IO-4, watch out NO/NC
            curtainSensor = !Inputs[4]; // IO-3, watch out NO/NC

            if (trigChanged)
            {
                for (int i = eventInputs.Count - 1; i >= 0; i--)
                {
                    if (eventInputs[i] == null) eventInputs.RemoveAt(i);
                    else eventInputs[i].Invoke();
                }
            }
        }

        public void AddEventInput(EventInput func) { eventInputs.Add(func); }

        public void AddEventSensor(EventInput func) { eventSensors.Add(func); }

        public bool GetSensor(int index) { return Sensors[index]; }

        /// <summary>
        /// Start push button.
        /// </summary>
        /// <returns></returns>
        public bool GetStart() { return buttonStart; }

        /// <summary>
        /// Stop push button.
        /// </summary>
        /// <returns></returns>
        public bool GetStop() { return buttonStop; }

        /// <summary>
        /// Emergency Stop.
        /// </summary>
        /// <returns></returns>
        public bool GetEStop() { return eStop; }

        /// <summary>
        /// Get information is curtain snesor is trigger or not.
        /// </summary>
        /// <returns></returns>
        public bool GetCurtain() { return curtainSensor; }

        bool checkStop = false;
        public void EnableStop(bool enable) { checkStop = enable; }
        public bool GetYes() { return buttonStart; }
        public bool GetNo() { return buttonStop; }

        /// <summary>
        /// Wait sensor to be triggered or timeout, return false on timeout or if curtain sensor is triggered while waiting.
        /// </summary>
        /// <param name="cavity"></param>
        /// <param name="timeout"></param>
        /// <param name="curtain"></param>
        /// <returns></returns>
        public bool WaitSensor(int cavity, int timeout = 2000, bool curtain = false)
        {
            // Polls every 50 ms, so the timeout resolution is about 50 ms. cavity is 1-based, and
            // 0 or any value above 8 throws IndexOutOfRange.
            long tick = DateTime.Now.Ticks;//started time, DateTime.Now = get current time
            long wait = timeout * TimeSpan.TicksPerMillisecond;

            while(true)
            {
                System.Threading.Thread.Sleep(50);

                long diff = DateTime.Now.Ticks - tick;//TIME-OUT CHECKER

                // Timeout is logged and returns false, as does a curtain trigger.
                if (diff >= wait) //if WAITING SENSOR TIME-OUT
                {
                    string source = $@"!!! failed getting sensor input within timeout ({timeout / 1000d}s) !!!";
                    source += Environment.NewLine + $"!!! cylinder sensor cavity {cavity} !!!";
                    Debug.Log(source);
                    return false;
                }

                if(Sensors[cavity - 1]==false)
                {
                    if(curtain == true)
                    {
                        if(curtainSensor == true)
                        {
                            Debug.Log("curtain sensor triggered!");
                            return false;
                        }
                    }
                }
                else break;
            }
            return true;
        }

        #endregion     
    }
}
