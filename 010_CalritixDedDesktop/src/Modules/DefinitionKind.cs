/*
 * Lists two definition kinds: deduction types and enforcement offices.
 */
namespace Calritix.Ded.Desktop.Modules;

public enum DefinitionKind
{
    DeductionType,
    EnforcementOffice
}
