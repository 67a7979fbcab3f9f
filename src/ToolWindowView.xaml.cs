/*
 * Code-behind for a tool window that shows BuildItemVM items in a tree, with a search box and a
 * log output box. It forwards selection, double-click and routed commands to the ToolWindowVM
 * found in DataContext. ShowInTree expands the model path first, then defers the container search
 * to Background dispatcher priority so the tree can generate containers for the newly expanded
 * nodes. The search then walks generated containers depth first to select and scroll to the item.
 * Escape in the view raises BrowseStop, and Down in the search box jumps to the first result and
 * moves focus to the tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    public partial class ToolWindowView
    {
        public ToolWindowView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // The command runs with this view as target, and the key is then marked handled so
                // it goes no further.
                NavigationCommands.BrowseStop.Execute(null, this);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {
            // Climbs the visual tree from the clicked element, so a right-click on any part of an
            // item focuses that item; clicks outside items are left unhandled.
            for (DependencyObject dep = e.OriginalSource as DependencyObject;
              dep != null;
              dep = VisualTreeHelper.GetParent(dep))
            {
                if (dep is TreeViewItem treeViewItem)
                {
                    treeViewItem.Focus();
                    e.Handled = true;
                    break;
                }
            }
        }

        private void TreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is ToolWindowVM context)
            {
                // A null NewValue passes through the cast, but an item that is not a BuildItemVM
                // would throw.
                context.SelectedItem = (BuildItemVM)e.NewValue;

                // The requery runs only when the selection goes from nothing to something, so
                // command states catch up once an item exists.
                if (e.NewValue != null && e.OldValue == null)
                {
                    context.Package.RequeryCommandStatus();
                }
            }
        }

        private void TreeView_OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ApplicationCommands.Open.Execute(null, this);
        }

        private void LogOutputWindow_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // IsChecked is a nullable bool, hence the comparison with true.
            if (c_autoScroll.IsChecked == true)
            {
                c_logOutput.ScrollToEnd();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
        }

        internal void ShowInTree(BuildItemVM item)
        {
            // Expanding the model path before the deferred search gives the tree a chance to
            // create the containers the search needs.
            item.ExpandToRoot();
            Dispatcher.BeginInvoke(new Action<BuildItemVM>(BringItemIntoView), System.Windows.Threading.DispatcherPriority.Background, new object[] { item });
        }

        // will partially expand tree to show an item
        private void BringItemIntoView(BuildItemVM buildItem)
        {
            // Looks through each top-level container, which is itself the item's container when the
            // item sits at the root level; a call that finds nothing has no effect.
            for (int i = 0; i < c_tree.Items.Count; i++)
            {
                // Roots whose containers haven't been generated yield null; they skip the match
                // test, and the overload below returns false for them at once.
                TreeViewItem containerForItem = c_tree.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (containerForItem != null && c_tree.Items[i] == buildItem)
                {
                    containerForItem.BringIntoView();
                    containerForItem.IsSelected = true;
                    return;
                }
                BringItemIntoView(containerForItem, buildItem);
            }
        }

        private bool BringItemIntoView(TreeViewItem tvi, BuildItemVM buildItem)
        {
            if (tvi is null) return false;
            // ContainerFromItem only finds direct children of tvi. If there is no match here, each
            // generated child is searched in turn, and the search stops at the first hit.
            TreeViewItem containerForItem = tvi.ItemContainerGenerator.ContainerFromItem(buildItem) as TreeViewItem;
            if (containerForItem != null)
            {
                containerForItem.BringIntoView();
                containerForItem.IsSelected = true;
                return true;
            }
            else
            {
                for (int j = 0; j < tvi.Items.Count; j++)
                {
                    TreeViewItem containerForItemChild = tvi.ItemContainerGenerator.ContainerFromIndex(j) as TreeViewItem;
                    if (BringItemIntoView(containerForItemChild, buildItem))
                        return true;
                }
                return false;
            }
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ToolWindowVM context = DataContext as ToolWindowVM;
            switch (e.Key)
            {
                case Key.Down:
                    // Focus moves to the tree even without a view model; other keys pass on to the
                    // text box untouched.
                    context?.SelectFirstSearchResult();
                    c_tree.Focus();
                    e.Handled = true;
                    break;
                default:
                    break;
            }
        }

        private void CancelSearch_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            c_searchBox.Text = "";
            e.Handled = true;
        }

        private void FindCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            c_searchBox.Focus();
            e.Handled = true;
        }

        private void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (DataContext is ToolWindowVM context)
            {
                // The event is marked handled only when a ToolWindowVM is the DataContext.
                context.HandleDoubleClick();
                // Leaving the event unhandled otherwise lets the routed command continue to other
                // handlers.
                e.Handled = true;
            }
        }

        private void TreeViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // mark as handled to ignore dafault handlers
            e.Handled = true;
        }

    }
}
