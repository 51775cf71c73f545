using System;

namespace Calritix.Ded.Desktop.Modules;

/// <summary>
/// Belge düzenleme sonucu.
/// </summary>
public sealed record DocumentEditResult(
    int DocType, string DocTypeName, DateTime Date, decimal Amount,
    bool PayrollFlag, string Description,
    byte[]? FileData, string? FileName,
    string? SourcePath);
