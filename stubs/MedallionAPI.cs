// Stand-in for the NFC reader maker's SDK (MedallionAPI), which no package registry serves.
// The reader is a device and is not rebuilt: this answers as a reader with no card on it.
// Only the members that TaskNFC calls are here.
namespace MedallionAPI
{
    public enum Modes
    {
        POLLED
    }

    public class Medallion
    {
        public bool Init()
        {
            return true;
        }

        public bool ResetInterface(string deviceInstancePath)
        {
            return true;
        }

        public bool ModeChange(string deviceInstancePath, int slot, Modes mode)
        {
            return true;
        }

        /// <summary>
        /// No card is on the reader, so the id read is empty.
        /// </summary>
        public string NfcIDRead(string deviceInstancePath)
        {
            return "";
        }
    }
}
