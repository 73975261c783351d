using System.Collections.Generic;

namespace VCardVcfViewer.Services;

/// <summary>
/// The dialogs the main view model asks for; null answers mean the user cancelled.
/// </summary>
public interface IDialogService
{
    IReadOnlyList<string>? ShowOpenFilesDialog(string? initialFolder);

    string? ShowSaveDialog(string fileName, string filter, string? initialFolder);

    string? RequestPassword(string fileName, string format);

    void ShowInfo(string message);

    void ShowInfoWithFolder(string message, string folderPath);

    void ShowError(string message);

    bool Confirm(string message, bool destructive);
}
