/*
 * A password prompt that accepts input only when it matches one of the strings given to
 * SetPassword. On a match, Ok closes with DialogResult true; otherwise it clears the box and
 * waits. Cancel closes with false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Ocean_Leak_Test
{
    /// <summary>
    /// Interaction logic for PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : Window
    {
        #region Property and Attribute
        private string _message = "";
        public string Message
        {
            set
            {
                _message = value;
                txtMessage.Text = _message;
            }
            get { return _message; }
        }
        public string Password { set; get; }
        List<string> passwords;
        #endregion Property and Attribute

        public PasswordDialog(string title)
        {
            InitializeComponent();
            Title = title;
            passwords = new List<string>();
        }

        #region Function

        /// <summary>
        /// Appends rather than replaces, so repeated calls accumulate; with no call the list stays
        /// empty and no input is ever accepted.
        /// </summary>
        public void SetPassword(string[] passwords)
        {
            foreach (string s in passwords)
                this.passwords.Add(s);
        }
        #endregion Function

        #region GUI Component Function

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            string value = button.Content.ToString();
            if (value == "Ok")
            {
                // Stored even when rejected, so Password holds the last attempt and not
                // necessarily an accepted one.
                Password = pwdInput.Password;
                // Exact, case-sensitive match against the stored list.
                if (passwords.Contains(Password))
                { DialogResult = true; }
                else
                {
                    pwdInput.Password = "";
                    pwdInput.Focus();
                }
            }
            else if (value == "Cancel") { DialogResult = false; }
        }
        #endregion GUI Component
    }
}
