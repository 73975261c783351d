using System;

namespace VCardVcfViewer.Mvvm;

/// <summary>
/// Where commands send an exception from their action instead of crashing; App shows it in a
/// themed error dialog.
/// </summary>
public static class CommandErrorReporter
{
    public static Action<Exception>? Handler { get; set; }
}
