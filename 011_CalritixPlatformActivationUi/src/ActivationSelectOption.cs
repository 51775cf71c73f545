/*
 * Pairs a stored value with display text; ToString returns the text, so list controls show it.
 */
namespace Calritix.Platform.Activation.Ui;

public sealed record ActivationSelectOption(string Value, string DisplayName)
{
	public string DisplayName { get; init; } = DisplayName;

	public string Value { get; init; } = Value;

	public override string ToString()
	{
		return DisplayName;
	}
}
