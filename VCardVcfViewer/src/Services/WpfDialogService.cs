/*
 * Implements the dialog service with the Win32 open and save dialogs and the themed message and
 * password windows, all under the product title. A cancelled or closed file dialog becomes null,
 * which the view model reads as the user cancelling.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using VCardVcfViewer.Views;

namespace VCardVcfViewer.Services;

public sealed class WpfDialogService : IDialogService
{
    private const string Title = "vCard/VCF Viewer";

    public IReadOnlyList<string>? ShowOpenFilesDialog(string? initialFolder)
    {
        // A null folder becomes an empty string, which lets the dialog pick its own starting
        // folder.
        var dialog = new OpenFileDialog
        {
            Title = "Open vCard files",
            Filter = "vCard files (*.vcf;*.vcard)|*.vcf;*.vcard",
            Multiselect = true,
            InitialDirectory = initialFolder ?? string.Empty
        };
        // ShowDialog returns a nullable bool, so only an explicit true counts as a choice.
        return dialog.ShowDialog() == true ? dialog.FileNames : null;
    }

    public string? ShowSaveDialog(string fileName, string filter, string? initialFolder)
    {
        // The filter comes from the caller in "label|pattern" form.
        var dialog = new SaveFileDialog { Title = "Export contacts", FileName = fileName, Filter = filter, InitialDirectory = initialFolder ?? string.Empty };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? RequestPassword(string fileName, string format) => PasswordDialog.Request(fileName, format);

    public void ShowInfo(string message) => ThemedMessageDialog.ShowInfo(message, Title);

    public void ShowInfoWithFolder(string message, string folderPath) => ThemedMessageDialog.ShowInfoWithFolder(message, folderPath, Title);

    public void ShowError(string message) => ThemedMessageDialog.ShowError(message, Title);

    public bool Confirm(string message, bool destructive) => ThemedMessageDialog.Confirm(message, Title, destructive);
}
