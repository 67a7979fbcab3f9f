/*
 * Code-behind for the progress view: a double-click brings the application's main window to the
 * front.
 */
namespace Garvotia.MelraVia.AutoBuildExtension
{
    using System.Windows.Input;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Interaction logic for BuildProgressView.xaml
    /// </summary>
    public partial class BuildProgressView
    {
        public BuildProgressView()
        {
            this.InitializeComponent();
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            // Handled is set only when a main window exists; the base handler runs in both cases.
            var mw = System.Windows.Application.Current.MainWindow;
            if (mw != null)
            {
                mw.Activate();
                e.Handled = true;
            }

            base.OnMouseDoubleClick(e);
        }

    }
}
