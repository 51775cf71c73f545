namespace Calritix.Bvas.Ui.Common;

/// <summary>
/// One entry of an enum picker: the enum value and its display text.
/// </summary>
public sealed record EnumOption(object Value, string Display)
{
    public override string ToString() => Display;
}
