/*
 * Serves as a raw terminal for the pressure controller. SetTask registers UpdateRX for received
 * data and UpdateReading for poll readings on the TaskPressure instance, and stores its WriteText
 * as WriteFunc. Received text replaces txtRx and is appended to the txtData log. The Send button
 * and the Enter key write txtTx through WriteFunc, and the command buttons set the setpoint and
 * the controller state. SetTask must run before Read or any command button, since those use the
 * task directly.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation.Peers;
using static Ocean_Leak_Test.Source.TaskPressure;
using Ocean_Leak_Test.Source;

namespace Ocean_Leak_Test
{
    public partial class DebugComPressure : Window
    {
        /// <summary>
        /// Same shape as TaskPressure.WriteText, which SetTask stores in WriteFunc.
        /// </summary>
        public delegate void func(string data);

        private delegate void DelegateSetText(Control element, object data);
        private delegate void DelegateUpdateRX(string data);

        private TaskPressure taskPressure;
        private func WriteFunc;

        public DebugComPressure()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called from the task, possibly off the UI thread; the method re-enters itself on the UI
        /// thread before touching either box.
        /// </summary>
        public void UpdateRX(string data)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(new DelegateUpdateRX(UpdateRX), data);
                return;
            }
            SetText(txtRx, data);
            AppendText(txtData, data);
        }

        private void SetText(Control element, object data)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(new DelegateSetText(SetText), element, data);
                return;
            }
            if (element is TextBox)
            {
                ((TextBox)element).Text = data.ToString();
            }
        }

        private void AppendText(Control element, object data)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(new DelegateSetText(SetText), element, data);
                return;
            }
            // Adds the data and a newline, then moves the caret and scroll position to the end so
            // the newest line stays visible; the log grows without limit.
            if (element is TextBox)
            {
                TextBox tempTxt = (TextBox)element;
                tempTxt.Text = tempTxt.Text + data.ToString() + Environment.NewLine;
                tempTxt.CaretIndex = tempTxt.Text.Length;
                tempTxt.ScrollToEnd();
            }
        }

        private void UpdateReading(double value)
        {
            SetText(txtOut, value);
        }

        public void SetTask(ref TaskPressure task)
        {
            taskPressure = task;
            taskPressure.SetRxDelegate(new TaskPressure.func(UpdateRX));
            taskPressure.AddPollDelegate(new delegateReading(UpdateReading));
            SetWriteFunc(new func(taskPressure.WriteText));
        }

        private void SetWriteFunc(func write_func)
        {
            WriteFunc = write_func;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        { }

        /// <summary>
        /// Does nothing until SetTask has stored a writer.
        /// </summary>
        private void Send_Click(object sender, RoutedEventArgs e)
        {
            if (WriteFunc != null)
            { 
                WriteFunc.Invoke(txtTx.Text);
            }
        }

        private void Read_Click(object sender, RoutedEventArgs e)
        {            
            taskPressure.Receive();            
        }

        /// <summary>
        /// Enter sends the same text as the Send button; txtTx is left unchanged, so pressing Enter
        /// again resends it.
        /// </summary>
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (WriteFunc != null)
                {
                    WriteFunc.Invoke(txtTx.Text);
                }                
            }
        }

        /// <summary>
        /// Dispatch is by the button caption; setpoint text that does not parse is sent as 0.
        /// </summary>
        private void click_Command(object sender, RoutedEventArgs e)
        {
            Button tempBtn = (Button)sender;
            string action = tempBtn.Content.ToString();

            if (action == "SetPressure")
            {
                Double.TryParse(txtIn.Text, out double new_pressure);
                taskPressure.SetPressure(new_pressure);
            }else if(action == "SetControlON")
            {
                taskPressure.SetControllerState(1);
            }
            else if ( action == "SetControlOFF")
            {
                taskPressure.SetControllerState(0);
            }
        }
    }
}
