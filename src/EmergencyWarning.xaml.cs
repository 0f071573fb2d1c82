/*
 * Shows a warning and a message; both properties read and write the text blocks directly, so they
 * hold no state of their own and work only after the constructor has run InitializeComponent.
 */
using System.Windows;

namespace Ocean_Leak_Test
{
    /// <summary>
    /// Interaction logic for EmergencyWarning.xaml
    /// </summary>
    public partial class EmergencyWarning : Window
    {
        public string Warning
        {
            set
            {
                txtWarning.Text = value;
            }
            get
            {
                return txtWarning.Text;
            }
        }
        public string Message
        {
            set
            {
                txtMessage.Text = value;
            }
            get
            {
                return txtMessage.Text;
            }
        }
        public EmergencyWarning()
        {
            InitializeComponent();
        }      
        
    }
}
