/*
 * Immutable pairing of a glyph, tooltip text and command for one title-bar button, all set once in
 * the constructor.
 */
using System.Windows.Input;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class TitleBarCommandItem
{
    public TitleBarCommandItem(string glyph, string toolTip, ICommand command)
    {
        Glyph = glyph;
        ToolTip = toolTip;
        Command = command;
    }

    public string Glyph { get; }

    public string ToolTip { get; }

    public ICommand Command { get; }
}
