/*
 * A WPF dialog whose buttons act on a ConfigWindowVM supplied as its DataContext. OK saves only
 * when settings were modified, Cancel asks for confirmation before dropping modified settings, and
 * the root button writes a chosen existing file path back to the view model. With any other
 * DataContext, OK and Cancel just close the window.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// Interaction logic for ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : Window
    {
        public ConfigWindow()
        {
            InitializeComponent();

            Loaded += ConfigWindow_Loaded;
        }

        private void ConfigWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ConfigWindowVM cfg && cfg.HasModifiedSettings)
                cfg.SaveSettings();
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ConfigWindowVM cfg && cfg.HasModifiedSettings)
            {
                // The last argument makes No the default result, so the cautious choice is
                // preselected.
                MessageBoxResult result = MessageBox.Show("You have made changes that aren't saved yet.\nAre you sure you want to close this dialog?", "Do you want to close?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                // Any answer other than Yes keeps the dialog open with its edits intact.
                if (result != MessageBoxResult.Yes)
                    return;
            }
            Close();
        }

        private void SetRootButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ConfigWindowVM cfg)
            {
                Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                openFileDialog.Filter = "ABC files (*.abc)|*.abc|All Files (*.*)|*.*";
                openFileDialog.FilterIndex = 1;
                openFileDialog.CheckFileExists = true;
                // Prefilling the current root path lets the picker open at that file.
                if (cfg.RootFile != null)
                    openFileDialog.FileName = cfg.RootFile;

                // ShowDialog returns a nullable bool, so only an explicit confirmation updates
                // RootFile; cancelling leaves it unchanged.
                if (openFileDialog.ShowDialog(this) == true)
                {
                    cfg.RootFile = openFileDialog.FileName;
                }
            }
        }
    }
}
