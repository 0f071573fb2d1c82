/*
 * Wraps the Medallion NFC reader API and reports card IDs to one callback. Activate initializes
 * the API and selects the first Plug and Play device whose caption matches the reader name;
 * StartScan and StartByDevice do nothing until that succeeds. StartScan polls the reader every
 * scanInterval ms on a thread-pool task until Stop. StartByDevice polls likewise but reads only
 * when the count of working devices has grown. Both pass each non-empty ID, spaces removed, to the
 * SetRxDelegate callback on the background thread.
 */
using MedallionAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace Ocean_Leak_Test.Source
{
    public class TaskNFC
    {
        public delegate void func(string data);

        Medallion medallion;

        /// <summary>
        /// ready means the API initialized; deviceReady means a reader was found and selected, and
        /// both scan starters return while it is false.
        /// </summary>
        bool ready, deviceReady;

        string deviceInstancePath = "";

        public bool ScanActive { get; set; }

        Thread threadNFC;
        func rx_delegate;

        /// <summary>
        /// Delay in milliseconds between passes of both polling loops.
        /// </summary>
        public int scanInterval = 50;

        /// <summary>
        /// Loop conditions read by the background tasks; Stop clears both, StopByDevice only the
        /// second.
        /// </summary>
        bool loopActive;
        bool byDeviceActive;

        /// <summary>
        /// Device count from the previous countDevice call, shared by all instances; it starts at
        /// 0, so the first call returns true whenever any device exists.
        /// </summary>
        static int lastDeviceCount;

        public TaskNFC()
        {
            medallion = new Medallion();
            medallion.ToString();
            loopActive = false;
        }

        /// <summary>
        /// Stops a running scan first, then returns false if initialization fails or no matching
        /// reader is present; on success the first match's instance path is kept for every later
        /// call.
        /// </summary>
        public bool Activate()
        {
            if (loopActive)
            {
                Stop();
            }

            // The status window stays up during Init and is closed afterwards whether Init
            // succeeded or not.
            StatusLoading statusLoading = new StatusLoading("Initialized Medallion API."); statusLoading.Show();
            ready = medallion.Init();
            if (!ready)
            {
                Debug.Log("Failed to initialize MedallionAPI!");
            }
            statusLoading?.Terminate();

            if (ready)
            {
                List<NFCReader> nfcs = ScanNFCDevices();
                if (nfcs.Count > 0)
                {
                    SetDevice(nfcs[0].deviceInstancePath);
                    Debug.Log(nfcs[0].deviceInstancePath);
                    deviceReady = true;

                    ScanActive = false;

                    return ready;
                }
            }

            loopActive = false;
            return false;
        }

        public void SetDevice(string devpath)
        {
            deviceInstancePath = devpath;
        }

        /// <summary>
        /// ChangeMode runs after a successful or a failed reset alike; the returned text reports
        /// only the reset.
        /// </summary>
        public string Reset()
        {
            if (!ready)
            {
                return "Not Initialize";
            }

            else if (medallion.ResetInterface(deviceInstancePath))
            {
                Debug.Log("Succesful reset interface");
                ChangeMode();
                return "Succesful reset interface";
            }
            else
            {
                Debug.Log("Unsuccesful reset interface");
                ChangeMode();
                return "Unsuccesful reset interface";
            }
        }

        private void ChangeMode()
        {
            // Switches the selected device to POLLED mode; the outcome is only logged.
            if (medallion.ModeChange(deviceInstancePath, 2, Modes.POLLED))
                Debug.Log("Mode changed successfully.");
            else
                Debug.Log("Failed to change mode !");
        }

        /// <summary>
        /// Returns "Not Initialize" before Activate succeeds, an empty string if the read throws,
        /// and otherwise the ID's text.
        /// </summary>
        public string GetNFCID()
        {

            if (!ready)
            {
                return "Not Initialize";
            }
            string tmpStr = "";
            try { tmpStr = medallion.NfcIDRead(deviceInstancePath).ToString(); }
            catch (Exception e)
            {
                Debug.Log(e.ToString());
            }
            return tmpStr;
        }

        public void SetRxDelegate(func func)
        {
            rx_delegate = func;
        }
        /// <summary>
        /// Active as thread poll NFC ID and send delegate method
        /// </summary>
        public async void StartScan()
        {
            // Returns as soon as the loop is handed to Task.Run; Stop ends this loop, StopByDevice
            // does not.
            if (!deviceReady) return;
            loopActive = true;
            byDeviceActive = true;
            await Task.Run(() =>
            {
                ScanLoop();
            });
        }

        private void ScanLoop()
        {
            while (loopActive)
            {
                // The callback runs on the thread-pool thread, so a handler that touches UI must
                // marshal to the UI thread itself; it fires on every pass whose read is non-empty.
                if (rx_delegate != null)
                {
                    string nfc_id = GetNFCID();
                    nfc_id = nfc_id.Replace(" ", "");
                    if (nfc_id != string.Empty)
                        rx_delegate(nfc_id);
                }
                Task.Delay(scanInterval).Wait();
            }
        }

        public void Stop()
        {
            loopActive = false;
            byDeviceActive = false;
        }

        public async void StartByDevice()
        {
            if (!deviceReady) return;
            byDeviceActive = true;
            await Task.Run(() =>
            {
                ScanByDevice();
            });
        }

        private void ScanByDevice()
        {
            while (byDeviceActive)
            {
                // The reader is read only on passes where countDevice reports more devices than
                // last time, for example a count of 120 then 121 after something is plugged in.
                if ((rx_delegate != null) && countDevice())
                {
                    string nfc_id = GetNFCID();
                    nfc_id = nfc_id.Replace(" ", "");
                    if (nfc_id != string.Empty)
                        rx_delegate(nfc_id);
                }
                Task.Delay(scanInterval).Wait();
            }
        }

        public void StopByDevice()
        {
            byDeviceActive = false;
        }

        /// <summary>
        /// Get the instance path of the specific device
        /// </summary>
        /// <param name="deviceName"> name layers byname in device manager in scan device </param>
        /// <returns></returns>
        public static List<NFCReader> ScanNFCDevices(string deviceName = "DE-620R Contactless Reader")
        {
            // Asks WMI for Plug and Play entities reporting no configuration error and keeps those
            // whose Caption equals deviceName exactly.
            List<NFCReader> list = new List<NFCReader>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            // ใช้ LINQ ดึงข้อมูลและแปลงเป็น List<ManagementObject>
            List<ManagementObject> deviceCollection = searcher.Get().Cast<ManagementObject>().ToList();
            searcher.Dispose();

            foreach (ManagementObject device in deviceCollection)
            {
                object o = device.GetPropertyValue("Caption");
                if (o == null) continue;
                string name = o.ToString();

                if (name == deviceName)
                {
                    NFCReader reader = new NFCReader();
                    reader.name = name;
                    // The WMI path ends in DeviceID="..." with doubled backslashes; the text after
                    // '=' is trimmed of quotes and each doubled backslash collapsed to one, giving
                    // the instance path SetDevice stores. Without an '=' the full path string is
                    // used.
                    string[] splitPath = device.Path.ToString().Split('=');

                    if (splitPath.Length > 1)
                    {
                        // Extract just the path without quotes
                        string devicePath = splitPath[1].Trim().Trim('"');
                        // Convert double backslashes to single backslashes if needed
                        devicePath = devicePath.Replace("\\\\", "\\");
                        reader.deviceInstancePath = devicePath;
                    }
                    else
                    {
                        reader.deviceInstancePath = device.Path.Path.ToString();
                    }
                    // The ManagementObject is kept on the reader and not disposed here.
                    reader.managementObject = device;
                    list.Add(reader);
                }
            }

            return list;
        }

        /// <summary>
        /// Returns true only when the number of working Plug and Play devices has grown since the
        /// previous call, and stores the new count either way: 120 to 121 gives true, 121 to 121
        /// false, 121 to 120 false with 120 stored.
        /// </summary>
        public static bool countDevice()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");
            int count = 0;
            using (ManagementObjectCollection deviceCollection = searcher.Get())
            {
                foreach (ManagementObject device in deviceCollection)
                {
                    device.Dispose();
                    count++;
                }
            }
            searcher.Dispose();

            if (count != lastDeviceCount)
            {
                bool addNew = count > lastDeviceCount;

                lastDeviceCount = count;
                return addNew;
            }
            return false;

        }

        /// <summary>
        /// Returns every caption containing deviceName anywhere, unlike ScanNFCDevices, which needs
        /// an exact match.
        /// </summary>
        public static string[] ScanSmartCards(string deviceName = "Smart Card")
        {
            List<string> list = new List<string>();

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            // ใช้ LINQ ดึงข้อมูลและแปลงเป็น List<ManagementObject>
            List<ManagementObject> deviceCollection = searcher.Get().Cast<ManagementObject>().ToList();
            searcher.Dispose();

            foreach (ManagementObject device in deviceCollection)
            {
                object o = device.GetPropertyValue("Caption");
                if (o == null) continue;
                string name = o.ToString();
                
                if (name.Contains(deviceName))
                {
                    list.Add(name);
                }
            }

            return list.ToArray();
        }
    }
}
