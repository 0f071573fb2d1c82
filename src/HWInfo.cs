/*
 * Builds a small WPF status row: an icon beside a text label in a horizontal panel. The success
 * and error icons are converted once and shared by every instance. Setting Success swaps the icon
 * and shows the label only on failure. Callers place the panel from GetStack into their own
 * layout.
 */
using System.Management;
using System.Windows;
using System.Windows.Controls;
using Ocean_Leak_Test.Source;

namespace Ocean_Leak_Test
{
    internal class HWInfo
    {
        /// <summary>
        /// Kept so the Success setter can restore the original text after a success cleared it.
        /// </summary>
        private string label;
        private static readonly System.Windows.Media.Imaging.BitmapImage imgSuccess;
        private static readonly System.Windows.Media.Imaging.BitmapImage imgError;
        private Image img;
        private StackPanel stack;
        private TextBlock textBlock;

        public bool Success
        {
            set
            {
                img.Source = value ? imgSuccess : imgError;
                // Also overwrites any text set through Text since construction.
                textBlock.Text = value ? "" : label;
            }
        }

        public string Text
        {
            get { return textBlock.Text; }
            set { textBlock.Text = value; }
        }
        static HWInfo()
        {
            imgSuccess = CommonParameter.Bitmap2BitmapImage(CommonParameter.bmpSuccess);
            imgError = CommonParameter.Bitmap2BitmapImage(CommonParameter.bmpError);
        }

        public HWInfo(string text = "", bool success = false)
        {
            this.label = text;

            stack = new StackPanel();
            stack.Orientation = Orientation.Horizontal;

            img = new Image() { Stretch = System.Windows.Media.Stretch.Uniform, Height = 30 };
            textBlock = new TextBlock() { VerticalAlignment = VerticalAlignment.Center, FontSize = 16, Text = text, Margin = new Thickness(2, 0, 5, 0) };
            stack.Children.Add(img);
            stack.Children.Add(textBlock);
            // Must follow creation of img and textBlock, because the setter writes to both.
            Success = success;
        }

        /// <summary>
        /// Assigning through the returned ref replaces the panel this instance holds.
        /// </summary>
        public ref StackPanel GetStack() => ref stack;
    }
}
