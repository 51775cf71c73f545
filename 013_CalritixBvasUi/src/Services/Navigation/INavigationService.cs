using System.Windows.Controls;

namespace Calritix.Bvas.Ui.Services.Navigation
{
    /// <summary>
    /// Switches the main window's content to a module view, by type or by sidebar tag.
    /// </summary>
    public interface INavigationService
    {
        UserControl? CurrentView { get; }

        string CurrentTitle { get; }

        string CurrentGroup { get; }

        string? CurrentTag { get; }

        event EventHandler? CurrentViewChanged;

        void Navigate<TView>(string title, string group)
            where TView : UserControl;

        void Navigate(Type viewType, string title, string group);

        bool NavigateByTag(string tag);
    }
}
