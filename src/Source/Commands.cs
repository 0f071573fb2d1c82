/*
 * Holds named static RoutedUICommand instances for settings, test parameters and several debug
 * actions. Bindings and handlers can all refer to one shared command object.
 */
using System.Windows.Input;

namespace Ocean_Leak_Test.Source
{
    public class Commands
    {
        public Commands()
        {
        }

        /// <summary>
        /// Each command takes its display text, a name and Commands as its owner type.
        /// </summary>
        public static RoutedUICommand Setting = new RoutedUICommand("Setting Command", "Setting", typeof(Commands)); 

        public static RoutedUICommand DebugComPressure = new RoutedUICommand("Debug Com Pressure", "DebugComPressure", typeof(Commands));

        public static RoutedUICommand DebugComControl= new RoutedUICommand("Debug Com Control", "DebugComControl", typeof(Commands));

        public static RoutedUICommand DebugReport = new RoutedUICommand("Debug Report", "DebugReport", typeof(Commands));

        public static RoutedUICommand DebugNFCReader = new RoutedUICommand("Debug NFC Reader", "DebugNFCReader", typeof(Commands));

        public static RoutedUICommand DebugProcess = new RoutedUICommand("Debug Process", "DebugProcess", typeof(Commands));

        public static RoutedUICommand TestParameter = new RoutedUICommand("Test Parameter", "TestParameter", typeof(Commands));
    }
}
