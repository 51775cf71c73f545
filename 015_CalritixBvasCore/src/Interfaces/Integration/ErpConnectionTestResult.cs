/*
 * Outcome of an ERP connection test: a success flag and message.
 */
namespace Calritix.Bvas.Core.Interfaces.Integration;

public sealed record ErpConnectionTestResult(bool Success, string Message);
