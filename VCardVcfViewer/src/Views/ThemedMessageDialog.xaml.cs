/*
 * Themed replacement for message boxes, with information, information-with-folder, error and
 * yes/no confirmation variants. Each static entry point goes through Show, which builds the
 * dialog, owns it to the active window or else the main window, and shows it modally. The
 * constructor fixes all displayed text, the icon and the accent brushes up front, then binds the
 * dialog to itself.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace VCardVcfViewer.Views;

public partial class ThemedMessageDialog : Window
{
    private ThemedMessageDialog(string message, string title, bool confirmation, bool destructive, bool error, string? folderPath = null)
    {
        InitializeComponent();
        MessageText = message ?? string.Empty;
        TitleText = string.IsNullOrWhiteSpace(title) ? "vCard/VCF Viewer" : title;
        IsConfirmation = confirmation;
        IsDestructive = destructive;
        ConfirmText = confirmation ? "Yes" : "OK";
        // Error and destructive dialogs show "!" with the error brushes, confirmations show "?"
        // and all others show "i" with the success brushes; for example, Confirm with destructive
        // true gives "!" with a Yes button.
        IconText = error || destructive ? "!" : confirmation ? "?" : "i";
        // FindResource throws if either brush key cannot be found in the reachable resources.
        AccentBackground = error || destructive ? (Brush)FindResource("ErrorSoftBrush") : (Brush)FindResource("SuccessSoftBrush");
        AccentForeground = error || destructive ? (Brush)FindResource("ErrorBrush") : (Brush)FindResource("SuccessBrush");
        FolderPath = folderPath;
        DataContext = this;
    }

    public string MessageText { get; }

    public string TitleText { get; }

    public bool IsConfirmation { get; }

    public bool IsDestructive { get; }

    public string ConfirmText { get; }

    public string IconText { get; }

    public Brush AccentBackground { get; }

    public Brush AccentForeground { get; }

    public string? FolderPath { get; }

    /// <summary>
    /// The folder's existence is checked each time this is read, so the open-folder action depends
    /// on the folder still being there.
    /// </summary>
    public bool HasFolderPath => !string.IsNullOrWhiteSpace(FolderPath) && Directory.Exists(FolderPath);

    public static void ShowInfo(string message, string title) =>
        Show(message, title, confirmation: false, destructive: false, error: false);

    public static void ShowInfoWithFolder(string message, string folderPath, string title) =>
        Show(message, title, confirmation: false, destructive: false, error: false, folderPath: folderPath);

    public static void ShowError(string message, string title) =>
        Show(message, title, confirmation: false, destructive: false, error: true);

    /// <summary>
    /// destructive is passed as both the destructive and the error flag; the result is true only
    /// when the user picks Yes.
    /// </summary>
    public static bool Confirm(string message, string title, bool destructive) =>
        Show(message, title, confirmation: true, destructive, destructive) == true;

    private static bool? Show(string message, string title, bool confirmation, bool destructive, bool error, string? folderPath = null)
    {
        var dialog = new ThemedMessageDialog(message, title, confirmation, destructive, error, folderPath);
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;
        if (owner is not null && !ReferenceEquals(owner, dialog)) dialog.Owner = owner;
        return dialog.ShowDialog();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (HasFolderPath)
        {
            // The path is wrapped in quotes so a path containing spaces reaches explorer as one
            // argument.
            _ = Process.Start("explorer.exe", $"\"{FolderPath}\"");
        }
    }
}
