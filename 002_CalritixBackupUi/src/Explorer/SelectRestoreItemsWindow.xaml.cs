/*
 * Restore selection dialog that shows backup paths as a checkable tree and, on OK, returns the
 * chosen file and empty-folder paths.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace Calritix.Backup.Ui.Explorer;

public partial class SelectRestoreItemsWindow
{
    private readonly ObservableCollection<RestoreItemNode> rootNodes;
    /// <summary>
    /// Stays empty unless the dialog is closed with OK.
    /// </summary>
    public IReadOnlySet<string> SelectedRelativePaths { get; private set; } = new HashSet<string>();

    public SelectRestoreItemsWindow(string targetLabel, IReadOnlyList<string> fileRelativePaths, IReadOnlyList<string> emptyFolderRelativePaths)
    {
        InitializeComponent();
        TargetLabelText.Text = $"\"{targetLabel}\" içinden geri yüklenecek öğeleri seç:";
        rootNodes = RestoreItemTreeBuilder.BuildTree(fileRelativePaths, emptyFolderRelativePaths);
        ItemsTree.ItemsSource = rootNodes;
    }

    /// <summary>
    /// Only the root nodes are set; each node pushes the value down to its descendants.
    /// </summary>
    private void OnSelectAllClick(object sender, RoutedEventArgs e) => SetAll(rootNodes, true);
    private void OnDeselectAllClick(object sender, RoutedEventArgs e) => SetAll(rootNodes, false);

    private static void SetAll(IEnumerable<RestoreItemNode> nodes, bool value)
    {
        foreach (var node in nodes) node.IsChecked = value;
    }

    /// <summary>
    /// Selection is read only when OK is clicked; DialogResult true tells the caller to use
    /// SelectedRelativePaths.
    /// </summary>
    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        SelectedRelativePaths = CollectSelectedLeafPaths(rootNodes);
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static HashSet<string> CollectSelectedLeafPaths(IEnumerable<RestoreItemNode> nodes)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectSelectedLeafPaths(nodes, result);
        return result;
    }

    /// <summary>
    /// Returns checked files and checked empty folders. Folders with children are never added
    /// themselves; the walk descends into them instead, so a partly checked folder contributes only
    /// its checked descendants.
    /// </summary>
    private static void CollectSelectedLeafPaths(IEnumerable<RestoreItemNode> nodes, HashSet<string> result)
    {
        foreach (var node in nodes)
        {
            if (!node.IsFolder)
            {
                if (node.IsChecked == true) result.Add(node.RelativePath);
            }
            else if (node.Children.Count == 0)
            {
                if (node.IsChecked == true) result.Add(node.RelativePath);
            }
            else
            {
                CollectSelectedLeafPaths(node.Children, result);
            }
        }
    }
}
