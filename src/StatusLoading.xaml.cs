/*
 * Shows a fixed message with a "Please wait" line whose dots grow every 350 ms until Terminate
 * stops the timer and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Ocean_Leak_Test
{
    /// <summary>
    /// Interaction logic for StatusLoading.xaml
    /// </summary>
    public partial class StatusLoading : Window
    {
        private string message;
        private int count;
        private DispatcherTimer dispatcherTimer;
        
        public StatusLoading(string message)
        {
            InitializeComponent();
            this.message = message;
            count = 0;

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(350);
            dispatcherTimer.Tick += Timer_Tick;
            dispatcherTimer.Start();            
        }
        private void Timer_Tick(object sender, EventArgs e)
        {
            string tmp = message + Environment.NewLine + 
                            "Please wait ";
            for(int i=0;i<count; i++) { tmp += "... ";}
            // count is used before it is incremented, so ticks show 0, 1, … 6 dot groups; when
            // count is 6, the test 6 > 5 resets it to 0.
            if(count++ > 5) { count = 0; }
            txtStatus.Text = tmp;
        }
        public void Terminate()
        {
            // Stopped first so no tick updates the text after closing.
            dispatcherTimer.Stop();
            this.Close();
        }
    }
}
