/*
 * Code-behind for a WPF window that lets the user drag it from inside the DragArea element, and
 * clears the hour and minute text boxes whenever their text is not an integer in range.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.Chat
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void OnWindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(DragArea);
            // Clicks closer than one pixel to DragArea's left or top edge, or at or past its width
            // or height, are ignored; with a width of 200, X = 200 returns without dragging.
            if (position.X < 1 || position.Y < 1 || position.X >= DragArea.ActualWidth || position.Y >= DragArea.ActualHeight)
            {
                return;
            }
            this.DragMove();
        }

        private void OnHourTextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            try
            {
                // int.Parse throws on empty, non-numeric or overflowing text, and the catch clears
                // the box for those cases too.
                int value = int.Parse(textBox.Text);
                if (value < 0 || value > 23)
                {
                    textBox.Text = string.Empty;
                }
            }
            catch
            {
                textBox.Text = string.Empty;
            }
        }

        private void OnMinuteTextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            try
            {
                int value = int.Parse(textBox.Text);
                // Same rule as the hour box, with range 0 to 59: "60" is cleared, "07" is kept as
                // typed.
                if (value < 0 || value > 59)
                {
                    textBox.Text = string.Empty;
                }
            }
            catch
            {
                textBox.Text = string.Empty;
            }
        }
    }
}
