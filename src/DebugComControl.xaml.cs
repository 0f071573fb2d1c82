/*
 * Provides a manual control panel for the Arduino relay board and the pressure controller. The
 * constructor lays out four cylinder images and thirteen buttons on MainGrid in code. Each
 * button's Tag holds its grid column, so Button_Click can turn columns 3 to 6 into cavity index 0
 * to 3. Relays 1 to 4 drive the cylinders and relays 5 to 8 the valves. SetTaskArduino and
 * SetTaskPressure must both be called before any button click or WinClose runs, since those use
 * the tasks without null checks. Sensor events from the Arduino task recolor the first eight
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Automation.Peers;
using static Ocean_Leak_Test.Source.TaskPressure;
using Ocean_Leak_Test.Source;
using System.Threading;
using static Ocean_Leak_Test.Source.TaskArduino;
using System.Diagnostics.Eventing.Reader;

namespace Ocean_Leak_Test
{
    public partial class DebugComControl : Window
    {
        /// <summary>
        /// Matches TaskArduino.WriteText and TaskPressure.WriteText, so either task's writer can be
        /// stored in WriteFunc.
        /// </summary>
        public delegate void func(string data);

        /// <summary>
        /// Signature shared by SetColor and SetText, so each can re-invoke itself on the UI thread.
        /// </summary>
        private delegate void DelegateSetData(Control element, object data);
        private delegate void DelegateUpdateRX(string data);

        /// <summary>
        /// Accepts digits, an optional dot, then optional digits: "12", "12." and "3.5" match,
        /// while ".5" and "" do not.
        /// </summary>
        private static readonly Regex _doubleFormat = new Regex(@"^[0-9]+\.?[0-9]*$");
        /// <summary>
        /// Anchored only at the start, so it only checks that the typed text begins with a digit or
        /// a dot.
        /// </summary>
        private static readonly Regex _numberDot = new Regex("^[0-9.]+");

        private TaskArduino taskArduino;
        private TaskPressure taskPressure;
        /// <summary>
        /// Holds whichever writer was set last; calling SetTaskPressure after SetTaskArduino leaves
        /// the pressure task's writer here.
        /// </summary>
        private func WriteFunc;

        /// <summary>
        /// Holds only the four top-row cylinder images in columns 3 to 6, so list index 0 to 3
        /// equals the cavity index; the side images are not kept.
        /// </summary>
        private List<Image> cylinders;
        /// <summary>
        /// Order matters: indexes 0-3 are the Press buttons, 4-7 the sensor buttons, 8-11 the valve
        /// On buttons and 12 the All off button, and Button_Click and CheckSensor address them by
        /// these indexes.
        /// </summary>
        private List<Button> buttons;
        private BitmapImage bmpUp, bmpDown, bmpSideL, bmpSideR;
        private SolidColorBrush brushGreen, brushRed;

        private double defaultPressure;
        public double DefaultPressure
        {
            get
            {
                return defaultPressure;
            }
            // Writes txtPressure, so it must run on the UI thread and after InitializeComponent.
            set
            {
                defaultPressure = value;
                txtPressure.Text = value.ToString();
            }
        }

        public DebugComControl()
        {
            InitializeComponent();
            // Goes through the property so that txtPressure shows 0 at start.
            DefaultPressure = 0;
            brushGreen = new SolidColorBrush(Colors.Green);
            brushRed = new SolidColorBrush(Colors.Red);
            GenerateCavityControl();
        }

        /// <summary>
        /// Switches the pressure controller off first, then releases cylinders 1 to 4 with a 10 ms
        /// pause each and closes valves 1 to 4, which are relays 5 to 8.
        /// </summary>
        private void WinClose(object sender, System.ComponentModel.CancelEventArgs e)
        {
            taskPressure.SetControllerState(0);

            CylinderRelease(1);
            CylinderRelease(2);
            CylinderRelease(3);
            CylinderRelease(4);
            SetValve(1,0);
            SetValve(2, 0);
            SetValve(3, 0);
            SetValve(4, 0);
        }

        /// <summary>
        /// Grid columns 3 to 6 are the four cavities; row 1 holds the Press buttons, row 3 the
        /// cylinders, row 5 the valve buttons and row 7 the sensor buttons.
        /// </summary>
        private void GenerateCavityControl()
        {
            bmpUp = CommonParameter.Bitmap2BitmapImage(CommonParameter.bmpCylinderUp);
            bmpDown = CommonParameter.Bitmap2BitmapImage(CommonParameter.bmpCylinderDown);
            bmpSideL = CommonParameter.Bitmap2BitmapImage(CommonParameter.bmpSideLeft);
            bmpSideR = CommonParameter.Bitmap2BitmapImage(CommonParameter.bmpSideRight);

            cylinders = new List<Image>()
            {
                NewImage(bmpUp,3,3),
                NewImage(bmpUp,4,3),
                NewImage(bmpUp,5,3),                
                NewImage(bmpUp,6,3),
            };
            // The side images sit at columns 2 and 7 around the cavities and are not tracked,
            // since nothing changes them later.
            NewImage(bmpSideL, 2, 3);
            NewImage(bmpSideR, 7, 3);

            buttons = new List<Button>()
            {
                NewButton("Press",3,1),
                NewButton("Press",4,1),
                NewButton("Press",5,1),
                NewButton("Press",6,1),

                NewButton("Sensor1",3,7),
                NewButton("Sensor2",4,7),
                NewButton("Sensor3",5,7),
                NewButton("Sensor4",6,7),

                NewButton("On",3,5),
                NewButton("On",4,5),
                NewButton("On",5,5),
                NewButton("On",6,5),
                NewButton("All off",7,5)
            };

            // Hides the sensor buttons at indexes 4 to 7; they stay in the list, so CheckSensor
            // can still color them.
            for (int i = 4; i < 8; i++)
            {
                buttons[i].Visibility = Visibility.Hidden;
            }
            btnStart.Visibility = Visibility.Hidden;
            btnStop.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The Tag carries the grid column, so Button_Click can compute the cavity as column minus
        /// 3; all generated buttons share one Click handler that dispatches on the caption.
        /// </summary>
        private Button NewButton(string content, int x, int y)
        {
            Button tempButton = new Button();
            tempButton.Content = content;
            tempButton.Tag = x;
            tempButton.Click += Button_Click;

            MainGrid.Children.Add(tempButton);
            tempButton.Margin = new Thickness(2, 0, 2, 0);
            tempButton.SetValue(Grid.ColumnProperty, x);
            tempButton.SetValue(Grid.RowProperty, y);
            return tempButton;
        }

        /// <summary>
        /// cavity_index must be 0 to 3; any other value throws from the list indexer.
        /// </summary>
        private void SetCylinder(int cavity_index, BitmapImage bmp)
        {
            cylinders[cavity_index].Source = bmp;
        }

        private Image NewImage(BitmapImage bmp, int x, int y)
        {
            Image tempImage = new Image();
            tempImage.Source = bmp;

            MainGrid.Children.Add(tempImage);

            tempImage.SetValue(Grid.ColumnProperty, x);
            tempImage.SetValue(Grid.RowProperty, y);
            return tempImage;
        }
        public void UpdateRX(string data)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(new DelegateUpdateRX(UpdateRX), data);
                return;
            }
            
        }

        /// <summary>
        /// Invoke blocks the caller until the UI thread has applied the color. "g" sets green, "r"
        /// sets red, and any other value clears the local background so the style default shows;
        /// non-Button controls are ignored.
        /// </summary>
        public void SetColor(System.Windows.Controls.Control element, object data)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(new DelegateSetData(SetColor), element, data);
                return;
            }

            Button tempB = element as Button;
            if (tempB != null)
            {
                if (data.ToString() == "g")
                {
                    tempB.Background = brushGreen;
                }
                else if (data.ToString() == "r")
                {
                    tempB.Background = brushRed;
                }
                else
                {
                    tempB.ClearValue(Button.BackgroundProperty);
                }
            }
        }

        /// <summary>
        /// Subscribes CheckButton and CheckSensor to the task's events, then drives every cylinder
        /// and valve relay off so the hardware matches the initial Press and On captions.
        /// </summary>
        public void SetTaskArduino(ref TaskArduino task)
        {
            taskArduino = task;
            SetWriteFunc(new func(taskArduino.WriteText));
            taskArduino.AddEventInput(CheckButton);
            taskArduino.AddEventSensor(CheckSensor);

            CylinderRelease(1);
            CylinderRelease(2);
            CylinderRelease(3);
            CylinderRelease(4);
            SetValve(1, 0);
            SetValve(2, 0);
            SetValve(3, 0);
            SetValve(4, 0);
        }

        /// <summary>
        /// Poll readings reach txtReading through UpdateReading; this call also replaces WriteFunc.
        /// </summary>
        public void SetTaskPressure(ref TaskPressure task)
        {
            taskPressure = task;
            taskPressure.AddPollDelegate(new delegateReading(UpdateReading));
            SetWriteFunc(new func(taskPressure.WriteText));
        }

        /// <summary>
        /// May be called off the UI thread; SetText marshals the write.
        /// </summary>
        private void UpdateReading(double value)
        {
            SetText(txtReading, value);
        }

        private void SetWriteFunc(func write_func)
        {
            WriteFunc = write_func;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        { }

        private void Send_Click(object sender, RoutedEventArgs e)
        { }

        /// <summary>
        /// Dispatch is by the current caption, and Press/Release and On/Off swap captions so the
        /// same button toggles.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button tempB = (Button)sender;
            string action = tempB.Content.ToString();

            bool input_simulate = false;

            if (action == "Press")
            {
                // The Tag is the grid column, so column 5 gives index 2, which sets image 2 to the
                // pressed bitmap and switches relay 3 on.
                int cavity_index = (int)tempB.Tag - 3;
                // buttons[cavity_index] is the clicked button itself, because the Press buttons
                // fill indexes 0 to 3 in column order.
                buttons[cavity_index].Content = "Release";
                SetCylinder(cavity_index, bmpDown);
                taskArduino.SetRelay(cavity_index + 1, 1);
            }
            else if (action == "Release")
            {
                int cavity_index = (int)tempB.Tag - 3;
                buttons[cavity_index].Content = "Press";
                SetCylinder(cavity_index, bmpUp);
                taskArduino.SetRelay(cavity_index + 1, 0);
            }
            else if (action == "On")
            {
                int cavity_index = (int)tempB.Tag - 3;
                tempB.Content = "Off";
                // A valve relay is the cavity index plus 5: column 4 gives index 1 and relay 6,
                // the same relay that SetValve(2, …) uses.
                taskArduino.SetRelay(cavity_index + 5, 1);                
            }
            else if (action == "Off")
            {
                int cavity_index = (int)tempB.Tag - 3;
                tempB.Content = "On";
                taskArduino.SetRelay(cavity_index + 5, 0);
            }
            else if (action == "All off")
            {
                taskArduino.SetRelay(5, 0);
                taskArduino.SetRelay(6, 0);
                taskArduino.SetRelay(7, 0);
                taskArduino.SetRelay(8, 0);
                // Indexes 8 to 11 are the four valve buttons, reset to "On" to match relays 5 to 8
                // now being off.
                buttons[8].Content = "On";
                buttons[9].Content = "On";
                buttons[10].Content = "On";
                buttons[11].Content = "On";
            }
            else if (action == "Sensor1")
            {
                // Sensor buttons 1 to 4 simulate Arduino inputs 12 to 15; the Start and Stop
                // buttons below simulate inputs 0 and 2.
                taskArduino.SimulateInput(12, true);
                input_simulate = true;
            }
            else if (action == "Sensor2")
            {
                taskArduino.SimulateInput(13, true);
                input_simulate = true;
            }
            else if (action == "Sensor3")
            {
                taskArduino.SimulateInput(14, true);
                input_simulate = true;
            }
            else if (action == "Sensor4")
            {
                taskArduino.SimulateInput(15, true);
                input_simulate = true;
            }
            else if (action == "Start")
            {
                taskArduino.SimulateInput(0, true);
                input_simulate = true;
            }
            else if (action == "Stop")
            {
                taskArduino.SimulateInput(2, true);
                input_simulate = true;
            }

            // After a simulated input, every button color is reset and the task's input and sensor
            // state is cleared, so the simulated input does not stay set.
            if (input_simulate)
            {
                SetColor(btnStart, "x");
                SetColor(btnStop, "x");
                foreach (Button button in buttons)
                {
                    SetColor(button, "x");
                }
                taskArduino.ClearInputAndSensor();
            }
        }

        /// <summary>
        /// Pump on reads the setpoint from txtPressure; text that does not parse sends 0 before the
        /// controller is switched on.
        /// </summary>
        private void ButtonPump_Click(object sender, RoutedEventArgs e)
        {
            Button tempB = (Button)sender;
            if (tempB == btnPumpOn)
            {
                Double.TryParse(txtPressure.Text, out double new_pressure);
                taskPressure.SetPressure(new_pressure);
                taskPressure.SetControllerState(1);
            }
            else if (tempB == btnPumpOff)
            {
                taskPressure.SetControllerState(0);
            }
        }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        { }

        /// <summary>
        /// A second dot is rejected outright; otherwise the input passes only when it starts with a
        /// digit or a dot.
        /// </summary>
        private void txt_PreviewInput(object sender, TextCompositionEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            if (e.Text == "." && tb.Text.Contains("."))
            {
                e.Handled = true;
                return;
            }

            e.Handled = !_numberDot.IsMatch(e.Text);
        }

        /// <summary>
        /// Checks the whole text after the key and marks the event handled when the text is not in
        /// digits-dot-digits form.
        /// </summary>
        private void txt_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            string str = tb.Text;
            Match m = _doubleFormat.Match(str);
            e.Handled = !m.Success;
        }

        private void CheckButton()
        {
            taskArduino.GetStart();
            taskArduino.GetStop();
        }

        /// <summary>
        /// Sensor i colors buttons[i], so sensors 0 to 3 light the Press buttons and sensors 4 to 7
        /// the hidden sensor buttons; a set sensor shows green, and a clear one gets the default
        /// background.
        /// </summary>
        private void CheckSensor()
        {
            for (int i = 0; i < 8; i++)
            {
                if (taskArduino.GetSensor(i))
                {
                    SetColor(buttons[i], "g");
                }
                else
                {
                    SetColor(buttons[i], "x");
                }
            }
        }

        /// <summary>
        /// Valve cavity 1 to 4 maps to relays 5 to 8.
        /// </summary>
        private void SetValve(int cavity , int value)
        {
            taskArduino.SetRelay(4 + cavity, value);
        }

        /// <summary>
        /// Curtain state is read before pressing; if it is set, the cylinder is pressed and then
        /// released after the pause. The 500 ms or 10 ms sleep blocks the calling thread.
        /// </summary>
        private void CylinderPress(int cavity, bool wait = true)
        {
            bool release_first = false;            
            if (taskArduino.GetCurtain())
            {
                release_first = true;                
            }

            taskArduino.SetRelay(cavity, 1);
            if (wait)
            {
                Thread.Sleep(500);
            }
            else
            {
                Thread.Sleep(10);
            }

            if (release_first)
            {
                CylinderRelease(cavity);
            }
        }

        /// <summary>
        /// Each release waits 10 ms, so releasing all four cylinders takes at least 40 ms.
        /// </summary>
        private void CylinderRelease(int cavity)
        {
            taskArduino.SetRelay(cavity, 0);
            Thread.Sleep(10);
        }

        /// <summary>
        /// A TextBox gets its Text and a Button its Content, and other controls are ignored; data
        /// is converted with ToString, so a null value throws.
        /// </summary>
        private void SetText(System.Windows.Controls.Control element, object data)
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.Invoke(new DelegateSetData(SetText), element, data);
                return;
            }
            if (element is TextBox)
            {
                ((TextBox)element).Text = data.ToString();
            }
            if (element is Button)
            {
                ((Button)element).Content = data.ToString();
            }
        }
    }
}
