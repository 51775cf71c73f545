/*
 * Shows an activation request view model, resuming its service status polling on Loaded and
 * stopping it on Unloaded. Once the tab control loads, its inner tab row is collapsed, and callers
 * can place extra footer content.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Tools.Controls;

namespace Calritix.Platform.Activation.Ui
{
    public partial class ActivationRequestControl : UserControl
    {
        public ActivationRequestControl(ActivationRequestViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Waiting for the tabs' Loaded event ensures the template's visual tree exists;
            // searched earlier, no children would be found.
            ActivationTabs.Loaded += OnActivationTabsLoaded;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A DataContext that was replaced or cleared is ignored; Loaded can fire again after
            // re-adding, so polling resumes each time.
            if (DataContext is ActivationRequestViewModel viewModel)
            {
                viewModel.ResumeServiceStatusPolling();
            }
        }

        public object ExtraFooterContent
        {
            get => ExtraFooterButtonsHost.Content;
            set => ExtraFooterButtonsHost.Content = value;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ActivationRequestViewModel viewModel)
            {
                viewModel.StopServiceStatusPolling();
            }
        }

        /// <summary>
        /// Hides the default Syncfusion tab row.
        /// Walks the visual tree and collapses the first inner <c>TabLayoutPanel</c> found.
        /// </summary>
        private void OnActivationTabsLoaded(object sender, RoutedEventArgs e)
        {
            CollapseDescendantByTypeName(ActivationTabs, "TabLayoutPanel");
        }

        /// <summary>
        /// Searches depth-first, checking each child before its descendants, and stops at the first
        /// match. Names are compared exactly, without namespace; a match that isn't a UIElement is
        /// skipped but still searched.
        /// </summary>
        private static bool CollapseDescendantByTypeName(DependencyObject root, string typeName)
        {
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (string.Equals(child.GetType().Name, typeName, StringComparison.Ordinal)
                    && child is UIElement uie)
                {
                    uie.Visibility = Visibility.Collapsed;
                    return true;
                }

                if (CollapseDescendantByTypeName(child, typeName))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
