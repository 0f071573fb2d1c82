/*
 * Runs the main window of a test station with four cavities and serves as the UI side of
 * ApplicationTask. The constructor builds brushes and a text-box lookup, creates the task, hands
 * it a set of callbacks through uiMethod, activates it and binds the report grid to its data. The
 * task then calls back into methods such as WriteStatusCavity, SetPressure and the timer
 * start/stop pairs, possibly from worker threads; each UI write goes through SetText, SetColor or
 * a similar method that re-enters itself on the dispatcher thread. Admin commands pass through
 * AskPassword, which checks against passwords loaded at start-up from a text file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ocean_Leak_Test.Source;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Ocean_Leak_Test
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    private ApplicationTask applicationTask;
    private UiMethod uiMethod;
    /// <summary>
    /// Maps cavity numbers to text boxes: keys 1 to 4 are the status boxes and keys 5 to 8 the
    /// report boxes, so report lookups add 4 to the cavity number.
    /// </summary>
    private Dictionary<int, TextBox> dictTextBox;
    private List<Operator> operators;
    private Info info;

    private SolidColorBrush brushGreen;
    private SolidColorBrush brushYellow;
    private SolidColorBrush brushRed;
    private SolidColorBrush brushWhite;
    private SolidColorBrush brushGrey;
    private SolidColorBrush brushBlue;

    private HWInfo hwArduino;
    private HWInfo hwPace5000;
    private HWInfo hwReader;

    private DispatcherTimer cavityTimer;
    private DispatcherTimer mainTimer;
    private TimeSpan tsCavity;
    private TimeSpan tsMain;
    private DateTime startTimeCavity;
    private DateTime startTimeMain;
    /// <summary>
    /// Picks which instruction box the cavity timer writes its running time into; set by StartTimer
    /// and read on every tick.
    /// </summary>
    private int currentCavity;

    private const int WM_DEVICECHANGE = 0x219;

    private string[] passwords;

    public MainWindow()
    {
      InitializeComponent();

      InitializeHardwareInfo();
      Console.WriteLine(CommonParameter.ApplicationPath);

      // In debug mode the window opens at normal size; otherwise it is maximized.
      this.Title = $"{CommonParameter.ApplicationName} - {CommonParameter.ApplicationNo}";
      if (CommonParameter.DebugMode)
      {
        this.WindowState = WindowState.Normal;
      }
      else
      {
        this.WindowState = WindowState.Maximized;
      }

      brushGreen = new SolidColorBrush(Colors.Green);
      brushYellow = new SolidColorBrush(Colors.Yellow);
      brushRed = new SolidColorBrush(Colors.Red);
      brushWhite = new SolidColorBrush(Colors.White);
      brushGrey = new SolidColorBrush(Colors.Gray);
      brushBlue = new SolidColorBrush(Colors.Blue);

      dictTextBox = new Dictionary<int, TextBox>
      {
        { 1, txtStatus1 }, { 2, txtStatus2 }, { 3, txtStatus3 }, { 4, txtStatus4 },
        { 5, txtReport1 }, { 6, txtReport2 }, { 7, txtReport3 }, { 8, txtReport4 },
      };

      // SetUiMethod must run after the task exists and before ActivateTask, so the task already
      // holds its UI callbacks when it starts.
      applicationTask = new ApplicationTask();

      SetUiMethod();

      applicationTask.ActivateTask();
      gridData.DataContext = applicationTask.dataManager.ReportData;

      SetCavityMargin(5, 5, 5, 5);

      operators = new List<Operator>();
      ReadOperator();

      ReadPassword();

      // These calls depend on dictTextBox and the brushes built above; moving them earlier would
      // hit null references.
      WriteStatusCavity(1, "IDLE", "g");
      WriteStatusCavity(2, "IDLE", "g");
      WriteStatusCavity(3, "IDLE", "g");
      WriteStatusCavity(4, "IDLE", "g");

      cavityTimer = new DispatcherTimer();
      // A 15 ms tick keeps the hundredths shown by ConvertTime moving smoothly, while the main
      // timer only needs to refresh minutes and seconds every 500 ms.
      cavityTimer.Interval = TimeSpan.FromMilliseconds(15);
      cavityTimer.Tick += TmrCavity_Tick;

      mainTimer = new DispatcherTimer();
      mainTimer.Interval = TimeSpan.FromMilliseconds(500);
      mainTimer.Tick += TmrMain_Tick;

    }
    private void ReadOperator()
    {
      string operatorPath = CommonParameter.FilePathOperator;

      // A missing file is seeded with a single line, which is then read back as an operator named
      // "OperatorName" with ID "OperatorID".
      if (!File.Exists(operatorPath))
      {
        File.WriteAllText(operatorPath, "OperatorName|OperatorID");
      }

      string[] lines = File.ReadAllLines(operatorPath);

      foreach (var line in lines)
      {
        // Each line is split on '|': "Ann|42" gives name "Ann" and ID "42", any fields past the
        // second are ignored, and a line with no '|' (including an empty line) becomes an operator
        // with an empty ID.
        string[] tokens = line.Split('|');

        if (tokens.Length > 1)
        {
          operators.Add(new Operator
          {
            Name = tokens[0],
            Id = tokens[1]
          });
        }
        else if (tokens.Length == 1)
        {
          operators.Add(new Operator
          {
            Name = tokens[0],
            Id = ""
          });
        }
      }

      cmbOperator.ItemsSource = operators;

      if (operators.Count > 0)
      {
        cmbOperator.SelectedIndex = 0;
      }
    }
    private void ReadPassword()
    {
      string filePath = CommonParameter.FilePathPassword;

      // A missing password file is created holding "1234", so that value becomes the password
      // until the file is edited.
      if (!File.Exists(filePath))
      {
        File.WriteAllText(filePath, "1234");
      }

      string[] text = File.ReadAllLines(filePath);

      // An empty file leaves passwords null, which AskPassword treats as "no password required".
      if (text.Length == 0)
      {
        return;
      }

      List<string> list = new List<string>();
      foreach (string line in text)
      {
        // Blank or whitespace-only lines are dropped, but kept lines are stored untrimmed, so
        // trailing spaces become part of the password.
        if (line.Trim() != "")
        {
          list.Add(line);
        }
      }

      passwords = list.ToArray();
    }

    private Info GetInfo()
    {
      return info;
    }

    private void WinClose(object sender, CancelEventArgs e)
    {
      // Data is saved before Terminate so reports are written while the task is still intact.
      applicationTask.dataManager.SaveData();
      applicationTask.Terminate();
    }
    private void SetUiMethod()
    {
      uiMethod.f_SetNfcId = SetNFCID;
      uiMethod.f_SetPressure = SetPressure;
      uiMethod.f_WriteStatusCavity = WriteStatusCavity;
      uiMethod.f_WriteReportCavity = WriteReportCavity;
      uiMethod.f_WriteInstruction = WriteInstruction;
      uiMethod.f_SetCount = SetCount;
      uiMethod.f_AppendTestReport = AppendTestReport;
      uiMethod.f_GetInfo = GetInfo;
      uiMethod.f_WriteStatusBar = UpdateStatusBar;
      uiMethod.f_StartTimer = StartTimer;
      uiMethod.f_StopTimer = StopTimer;
      uiMethod.f_StartMainTimer = StartMainTimer;
      uiMethod.f_StopMainTimer = StopMainTimer;
      uiMethod.f_setComStatus = SetCommunicationStatus;

      // Passed by ref so the task receives the delegates assigned just above.
      applicationTask.SetUiMethod(ref uiMethod);

    }
    private void SetCavityMargin(int left, int top, int right, int bottom)
    {
      txtStatus1.Margin = new Thickness(left, top, right, bottom);
      txtStatus2.Margin = new Thickness(left, top, right, bottom);
      txtStatus3.Margin = new Thickness(left, top, right, bottom);
      txtStatus4.Margin = new Thickness(left, top, right, bottom);

      txtReport1.Margin = new Thickness(left, top, right, bottom);
      txtReport2.Margin = new Thickness(left, top, right, bottom);
      txtReport3.Margin = new Thickness(left, top, right, bottom);
      txtReport4.Margin = new Thickness(left, top, right, bottom);

      txtInstruction1.Margin = new Thickness(left, top, right, bottom);
      txtInstruction2.Margin = new Thickness(left, top, right, bottom);
      txtInstruction3.Margin = new Thickness(left, top, right, bottom);
      txtInstruction4.Margin = new Thickness(left, top, right, bottom);
    }

    private void InitializeHardwareInfo()
    {
      hwArduino = new HWInfo("Arduino", false);
      hwPace5000 = new HWInfo("Pace 5000", false);
      hwReader = new HWInfo("NFC Reader", false);

      // The Arduino entry's panel goes into the window, and the Pace 5000 and reader panels are
      // added to the panel returned by a second GetStack call on the Arduino entry.
      stackHardwareInfo.Children.Add(hwArduino.GetStack());

      StackPanel stackPanel = hwArduino.GetStack();
      stackPanel.Children.Add(hwPace5000.GetStack());
      stackPanel.Children.Add(hwReader.GetStack());

    }
    public void SetText(Control element, object data)
    {
      // When called from a worker thread, the call is re-run synchronously on the UI thread
      // through Dispatcher.Invoke, so the caller waits until the text is set.
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(new DelegateSetData(SetText), new object[] { element, data });
        return;
      }

      if (element is TextBox)
      {
        (element as TextBox).Text = data.ToString();
      }

    }
    public void SetColor(Control element, object data)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(new DelegateSetData(SetColor), new object[] { element, data });
        return;
      }

      if (element is TextBox)
      {
        TextBox box = (TextBox)element;

        // Matching is by lower-cased prefix, so "Red" and "r" both give red; a color that matches
        // no prefix leaves the background unchanged.
        string color = data.ToString().ToLower();

        // "gy" must be tested before "g", or grey requests would fall through to green.
        if (color.StartsWith("gy"))
        {
          box.Background = brushGrey;
        }
        else if (color.StartsWith("bu"))
        {
          box.Background = brushBlue;
        }
        else if (color.StartsWith("g"))
        {
          box.Background = brushGreen;
        }
        else if (color.StartsWith("r"))
        {
          box.Background = brushRed;
        }
        else if (color.StartsWith("y"))
        {
          box.Background = brushYellow;
        }
        else if (color.StartsWith("w"))
        {
          box.Background = brushWhite;
        }
      }
    }

    public void UpdateStatusBar(string data, int unit = 1)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(new DelegateUpdateStatus(UpdateStatusBar), new object[] { data, unit });
        return;
      }

      // Only units 1 to 4 map to a status-bar field; any other value is ignored.
      if (unit == 1)
      {
        status1.Text = data;
      }
      else if (unit == 2)
      {
        status2.Text = data;
      }
      else if (unit == 3)
      {
        status3.Text = data;
      }
      else if (unit == 4)
      {
        status4.Text = data;
      }
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
    }
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      // The action is chosen from the button's caption, so changing the Content text in XAML
      // changes which command, if any, runs.
      string caption = ((Button)sender).Content.ToString();
      if (caption == "Start")
      {
        StartTest();
      }
      else if (caption == "Stop")
      {
        StopTest();
      }
    }
    private void txtChange(object sender, TextChangedEventArgs args)
    {
      TextBox sendBy = (TextBox)sender;

      // The sender is identified by its XAML Name, so renaming either text box stops it from
      // updating info.
      if (sendBy.Name == "txtNfcId")
      {
        info.NfcId = txtNfcId.Text;
      }
      else if (sendBy.Name == "txtOperatorID")
      {
        info.OperatorId = txtOperatorID.Text;

        // With no operator selected, the typed ID goes without a name.
        info.OperatorName = cmbOperator.SelectedItem is Operator op ? op.Name : null;
      }
    }
    private void cmbChange(object sender, SelectionChangedEventArgs e)
    {
      txtOperatorID.Text = cmbOperator.SelectedValue.ToString();
    }

    private void StartTest()
    {
      applicationTask.StartTest();
    }
    private void StopTest()
    {
      applicationTask.StopTest();
    }

    public void SetNFCID(string text)
    {
      SetText(txtNfcId, text);
    }

    public void StartTimer(int cavity)
    {
      // Setting the cavity and start time before Start ensures the first tick already writes to
      // the correct box.
      currentCavity = cavity;
      startTimeCavity = DateTime.Now;
      cavityTimer.Start();
    }
    public string StopTimer()
    {
      cavityTimer.Stop();

      // The elapsed time is recomputed at stop rather than taken from the last tick, so the
      // returned value is exact to the moment of the stop.
      tsCavity = new TimeSpan(DateTime.Now.Ticks - startTimeCavity.Ticks);
      return ConvertTime(tsCavity);
    }
    public void StartMainTimer(int cavity)
    {
      startTimeMain = DateTime.Now;
      mainTimer.Start();
    }
    public string StopMainTimer()
    {
      mainTimer.Stop();

      tsMain = new TimeSpan(DateTime.Now.Ticks - startTimeMain.Ticks);
      string time = ConvertTimeMain(tsMain);

      // The final value is written once more because the last 500 ms tick may be up to half a
      // second behind.
      SetText(txtCountElapsed, time);
      return time;
    }

    private string ConvertTime(TimeSpan timeSpan)
    {
      // Whole seconds plus the hundredths from the "ff" format: 12.345 s gives "12.34 s".
      double sec = (int)timeSpan.TotalSeconds;
      return $"{sec}.{timeSpan.ToString("ff")} s";
    }
    private string ConvertTimeMain(TimeSpan timeSpan)
    {
      // Total minutes and the seconds part without zero padding: 125 s gives "2:5", and 3725 s
      // gives "62:5".
      int mi = (int)timeSpan.TotalMinutes;
      int ss = timeSpan.Seconds;
      return $"{mi}:{ss}";
    }
    private void TmrCavity_Tick(object sender, EventArgs e)
    {
      tsCavity = new TimeSpan(DateTime.Now.Ticks - startTimeCavity.Ticks);
      string time = ConvertTime(tsCavity);

      // A cavity outside 1 to 4 updates no box, although the timer keeps running.
      if (currentCavity == 1)
      {
        SetText(txtInstruction1, time);
      }
      else if (currentCavity == 2)
      {
        SetText(txtInstruction2, time);
      }
      else if (currentCavity == 3)
      {
        SetText(txtInstruction3, time);
      }
      else if (currentCavity == 4)
      {
        SetText(txtInstruction4, time);
      }
    }
    private void TmrMain_Tick(object sender, EventArgs e)
    {
      tsMain = new TimeSpan(DateTime.Now.Ticks - startTimeMain.Ticks);
      string time = ConvertTimeMain(tsMain);
      SetText(txtCountElapsed, time);
    }

    public void SetCommunicationStatus(int hw, bool status)
    {
      // 0 is the Arduino, 1 the Pace 5000 and 2 the NFC reader; other values are ignored.
      if (hw == 0)
      {
        hwArduino.Success = status;
      }
      else if (hw == 1)
      {
        hwPace5000.Success = status;
      }
      else if (hw == 2)
      {
        hwReader.Success = status;
      }
    }

    public void SetPressure(double value)
    {
      // "N3" gives three decimals with culture-specific group separators, e.g. 1234.5 shows as
      // "1,234.500" under an English culture.
      SetText(txtPressure, value.ToString("N3"));
    }
    public void WriteStatusCavity(int cavity, string text, string color) //1~4
    {
      // An unknown cavity number returns quietly instead of throwing.
      if (!dictTextBox.ContainsKey(cavity))
      {
        return;
      }

      TextBox box = dictTextBox[cavity];

      SetText(box, text);
      SetColor(box, color);
    }
    public void WriteReportCavity(int cavity, string text, string color) // 1~4
    {
      // Cavity 2 maps to key 6, which is txtReport2.
      TextBox box = dictTextBox[cavity + 4];

      SetText(box, text);
      SetColor(box, color);
    }
    public void WriteInstruction(int cavity, string text, string color)
    {
      TextBox box;
      if (cavity == 1)
      {
        box = txtInstruction1;
      }
      else if (cavity == 2)
      {
        box = txtInstruction2;
      }
      else if (cavity == 3)
      {
        box = txtInstruction3;
      }
      else if (cavity == 4)
      {
        box = txtInstruction4;
      }
      else
      {
        return;
      }

      SetText(box, text);
      SetColor(box, color);
    }
    public void SetCount(int pass, int fail, int total, double yields)
    {
      SetText(txtCountPass, pass.ToString());
      SetText(txtCountFail, fail.ToString());
      SetText(txtCountTotal, total.ToString());
      // Yield is shown to two decimals with a percent sign, e.g. 98.5 shows as "98.50 %".
      SetText(txtCountYields, yields.ToString("N2") + " %");
    }

    private void ClearTestData(object sender, RoutedEventArgs e)
    {
      // Clearing data requires the same admin check as the settings, and is refused while a test
      // is running.
      if (!AskPassword())
      {
        return;
      }
      // The stored report data is cleared first, then the task's counters are reset.
      applicationTask.dataManager.ClearTestData();
      applicationTask.ResetCount();
    }

    private delegate void DelegateAppendTestReport(TestReport report);
    public void AppendTestReport(TestReport report)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(new DelegateAppendTestReport(AppendTestReport), new object[] { report });
        return;
      }

      // Each report is saved as soon as it is added, so the file always holds the rows shown in
      // the grid.
      applicationTask.dataManager.ReportData.Add(report);
      applicationTask.dataManager.SaveData();

      // The grid's first visual child is expected to be a Decorator wrapping a ScrollViewer;
      // scrolling to the end keeps the newest report visible, and if the template differs nothing
      // happens.
      if (VisualTreeHelper.GetChild(gridData, 0) is Decorator border)
      {
        if (border.Child is ScrollViewer scroll)
          scroll.ScrollToEnd();
      }
    }

    // Execute event..
    private void Execute_DebugComControl(object sender, ExecutedRoutedEventArgs e)
    {
      applicationTask.ShowDebugComControl();
    }
    private void Execute_DebugComPressure(object sender, ExecutedRoutedEventArgs e)
    {
      applicationTask.ShowDebugComPressure();
    }
    private void Execute_DebugReport(object sender, ExecutedRoutedEventArgs e)
    {
      applicationTask.ShowDebugReport();
    }
    private void Execute_DebugNFCReader(object sender, ExecutedRoutedEventArgs e)
    {
      applicationTask.ShowNFCReader();
    }
    private void Execute_DebugProcess(object sender, ExecutedRoutedEventArgs e)
    {
      applicationTask.ShowDebugProcess();
    }
    private void Execute_TestParameter(object sender, ExecutedRoutedEventArgs e)
    {
      if (!AskPassword())
      {
        return;
      }
      applicationTask.ShowTestParameter();
    }

    private void CanExecute_Windows(object sender, CanExecuteRoutedEventArgs e)
    {
      // Keeps the debug window commands enabled at all times.
      e.CanExecute = true;
    }
    private void Ui_Loaded(object sender, RoutedEventArgs e)
    {
      applicationTask.UiLoaded();
      // Scrolls to the newest row once the grid has loaded, using the same template lookup as
      // AppendTestReport.
      if (VisualTreeHelper.GetChild(gridData, 0) is Decorator border)
      {
        if (border.Child is ScrollViewer scroll)
          scroll.ScrollToEnd();
      }
    }

    #region Event
    private void SettingCommand_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      if (!AskPassword())
      {
        return;
      }
      applicationTask.ShowSetting();
    }
    private void NewProject_Execute(object sender, ExecutedRoutedEventArgs e)
    {

    }
    private void OpenProject_Execute(object sender, ExecutedRoutedEventArgs e)
    {

    }
    private void SaveProject_Execute(object sender, ExecutedRoutedEventArgs e)
    {

    }
    private void SaveAsProject_Execute(object sender, ExecutedRoutedEventArgs e)
    {

    }

    /// <summary>
    /// Keeps the common commands enabled at all times.
    /// </summary>
    private void CommonCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
    }
    private void TaskCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {

    }
    private void DataCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {

    }

    private async void ScanNfcId()
    {
      // The scan runs on a thread-pool thread so the window stays responsive, and the result is
      // applied back on the UI thread after the await.
      string text = await Task.Run(() => { return applicationTask.ScanNFC(); });

      // An empty scan result leaves the current NFC ID text unchanged.
      if (text.Length > 0)
      {
        SetText(txtNfcId, text);
      }
    }
    private bool AskPassword()
    {
      // The checks run in order: a running test always refuses, debug mode then allows, a missing
      // or empty password list allows, and only after that is the dialog shown.
      if (applicationTask.TestActive)
      {
        return false;
      }

      if (CommonParameter.DebugMode)
      {
        return true;
      }

      if (passwords == null || passwords.Length == 0)
      {
        return true;
      }

      PasswordDialog passwordDialog = new PasswordDialog("Admin");
      passwordDialog.Message = "Enter password";
      // The dialog receives every loaded password.
      passwordDialog.SetPassword(passwords);

      bool? result = passwordDialog.ShowDialog();

      // Closing or cancelling the dialog gives false or null, and both deny access.
      if (result == true)
      {
        return true;
      }

      return false;
    }
    #endregion

    /// <summary>
    /// These delegate types let SetText, SetColor and UpdateStatusBar pass themselves to
    /// Dispatcher.Invoke when called from off the UI thread.
    /// </summary>
    private delegate void DelegateSetData(Control element, object data);
    private delegate void DelegateUpdateStatus(string data, int unit = 1);
  }
}
