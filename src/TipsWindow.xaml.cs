using System.ComponentModel;
using System.Windows;

namespace CharTracker
{
    /// <summary>
    /// Tips for using the sheet. The main window creates it once and shows it again later, so
    /// closing it only hides it. Its check box keeps the start-up setting.
    /// </summary>
    public partial class TipsWindow : Window
    {
        public TipsWindow()
        {
            InitializeComponent();
            // Help > Show Tips may have turned the setting back on while the window was hidden.
            IsVisibleChanged += (s, e) => ShowAtStartup.IsChecked = Properties.Settings.Default.TipsWindow;
        }

        private void ShowAtStartup_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.TipsWindow = (true == ShowAtStartup.IsChecked);
            Properties.Settings.Default.Save();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void TipsWindow_Closing(object sender, CancelEventArgs e)
        {
            // Hidden rather than closed, so that Show() works the next time.
            e.Cancel = true;
            Hide();
        }
    }
}
