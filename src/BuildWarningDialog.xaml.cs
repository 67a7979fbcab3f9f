/*
 * Dialog that lists a component's build warnings in a ListView and sorts them when a column header
 * is clicked. Two fields hold the current sort column and direction. Clicking the same header
 * flips the direction, while a new header resets it to ascending and moves the arrow template and
 * the extra 20 pixels of width from the old header to the new one. The sort key is the property
 * path of the column's display binding, applied to the list's default collection view.
 */
namespace Garvotia.MelraVia.AutoBuildExtension
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Shapes;
    using Garvotia.MelraVia.BuildControl;
    using Path = System.IO.Path;

    /// <summary>
    /// Interaction logic for BuildWarningDialog.xaml
    /// </summary>
    public partial class BuildWarningDialog
    {
        private ListSortDirection m_sortDirection;
        private GridViewColumnHeader m_sortColumn;

        public BuildWarningDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// With null stats the list gets no source, so header clicks only update the arrows and
        /// then stop at the null view check.
        /// </summary>
        public BuildWarningDialog(string component, WarningStats stats) : this()
        {
            this.Title = $"{component} - Build Warnings";
            this.c_header.Text = $"Build warnings & errors for {component}";
            if (stats != null)
            {
                this.c_list.ItemsSource = stats.Warnings;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Header_Click(object sender, RoutedEventArgs e)
        {
            var headerClicked = e.OriginalSource as GridViewColumnHeader;
            // Clicks that reach no real column, such as on the filler area past the last header,
            // have a null Column and are ignored.
            if (headerClicked == null || headerClicked.Column == null) return;
            if (this.m_sortColumn == headerClicked)
            {
                this.m_sortDirection = this.m_sortDirection == ListSortDirection.Ascending
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            }
            else
            {
                if (this.m_sortColumn != null)
                {
                    this.m_sortColumn.Column.HeaderTemplate = null;
                    // Takes back the 20 pixels this column gained when it became the sort column
                    // below.
                    this.m_sortColumn.Column.Width = this.m_sortColumn.ActualWidth - 20;
                }

                this.m_sortColumn = headerClicked;
                this.m_sortDirection = ListSortDirection.Ascending;
                headerClicked.Column.Width = headerClicked.ActualWidth + 20;
            }

            if (this.m_sortDirection == ListSortDirection.Ascending)
            {
                this.m_sortColumn.Column.HeaderTemplate =this.Resources["ArrowUp"] as DataTemplate;
            }
            else
            {
                this.m_sortColumn.Column.HeaderTemplate = this.Resources["ArrowDown"] as DataTemplate;
            }

            // A column without a Binding as its DisplayMemberBinding sorts on an empty property
            // name.
            var bindingName = string.Empty;
            var b = this.m_sortColumn.Column.DisplayMemberBinding as Binding;
            if (b != null)
            {
                bindingName = b.Path.Path;
            }

            // Sorting the default view sorts the list the ListView shows without reordering the
            // underlying collection. A dialog opened without stats has no source and so no view.
            var view = CollectionViewSource.GetDefaultView(this.c_list.ItemsSource);
            if (view == null) return;
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(bindingName, this.m_sortDirection));
        }
    }
}
