/*
 * Drives loop testing through an ApplicationTask and shows its progress. Start Loop parses the
 * loop count, starts the test and changes its caption to Stop and Reset. The public methods update
 * the state text and a done/total counter. UpdateFinishTest restores the Start Loop caption 100 ms
 * later through a one-shot timer, and all UI writes go through SetText, which marshals them to the
 * UI thread.
 */
using Ocean_Leak_Test.Source;
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace Ocean_Leak_Test
{
    public partial class DebugProcess : Window
    {
        private delegate void DelegateSetData(Control element, object data);

        /// <summary>
        /// Static, so creating a new window replaces the task for every instance.
        /// </summary>
        private static ApplicationTask applicationTask;
        
        private Timer timer;
        private int totalLoop;
        private int currentLoop;

        public DebugProcess(ApplicationTask task)
        {
            currentLoop = 1;
            totalLoop = 1;
            InitializeComponent();

            applicationTask = task;
        }

        public void WriteCurrentState(string current_state)
        {
            SetText(txtTestState, current_state);
        }

        /// <summary>
        /// The total is the value parsed at the last Start Loop click; for example, count 3 with a
        /// total of 10 shows "3/10".
        /// </summary>
        public void UpdateLoopCount(int count)
        {
            SetText(txtLoopDone, count.ToString() + "/" + totalLoop.ToString());
        }

        public void UpdateFinishTest()
        {
            // Creates a new timer on each call; AutoReset false makes it fire once, on a
            // thread-pool thread.
            timer = new Timer(100);
            timer.Elapsed += OnTimedEvent;
            timer.AutoReset = false;
            timer.Start();
        }

        /// <summary>
        /// Runs off the UI thread; SetText marshals the caption change.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            SetText(btnStart, "Start Loop");
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button tempButton = (Button)sender;
            string action = tempButton.Content.ToString();

            if (action == "Start Loop")
            {
                // If parsing fails, totalLoop becomes 0. In that case, and for any value at or
                // below 0, no test is started and the button text stays.
                Int32.TryParse(txtLoopCount.Text, out totalLoop);
                if (totalLoop > 0)
                {
                    tempButton.Content = "Stop and Reset";
                    currentLoop = 0;
                    SetText(txtLoopDone, currentLoop.ToString() + "/" + totalLoop.ToString());
                    applicationTask.StartLoopTest(totalLoop);
                }
            }
            else if (action == "Stop and Reset")
            {
                tempButton.Content = "Start Loop";
                applicationTask.StopTest();
            }
            else if (action == "Blok")
            {
                // Only resets the counter text and leaves the running test untouched.
                SetText(txtLoopDone, "0/0");
            }
        }


        private void SetText(System.Windows.Controls.Control element, object data)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(new DelegateSetData(SetText), element, data);
                return;
            }
            // Handles TextBox and Button; other controls are ignored.
            TextBox tempTextBox = element as TextBox;
            if (tempTextBox != null)
            {
                tempTextBox.Text = data.ToString();
            }

            Button tempButton = element as Button;
            if (tempButton != null)
            {
                tempButton.Content = data.ToString();
            }
        }

    }
}
