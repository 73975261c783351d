/*
 * Modal prompt asking for the password to decrypt a protected file, with the file name and format
 * shown in the prompt text. Callers go through Request, which builds the dialog, owns it to the
 * active window or else the main window, and shows it modally. Request returns the typed password,
 * or null when the user cancels, presses Escape or closes the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace VCardVcfViewer.Views;

public partial class PasswordDialog : Window
{
    private PasswordDialog(string fileName, string format)
    {
        InitializeComponent();
        DataContext = this;
        PromptText = System.IO.Path.GetFileName(fileName) + " is protected using " + format + ". Enter the authorized password to decrypt and load it.";
        // Focus moves to the password box once the dialog loads, so the user can type at once.
        Loaded += (s, e) => PasswordInput.Focus();
    }

    public string PromptText { get; }

    public string? EnteredPassword { get; private set; }

    public static string? Request(string fileName, string format)
    {
        var dialog = new PasswordDialog(fileName, format);
        System.Windows.Window? owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current?.MainWindow;
        if (owner != null && owner != dialog) dialog.Owner = owner;
        return dialog.ShowDialog() == true ? dialog.EnteredPassword : null;
    }

    private void Decrypt_Click(object sender, RoutedEventArgs e)
    {
        // An empty box does nothing, so the dialog stays open and never returns an empty password.
        if (PasswordInput.SecurePassword.Length == 0)
        {
            return;
        }

        EnteredPassword = PasswordInput.Password;
        // The password is copied out before the box is cleared; Cancel clears the box as well.
        PasswordInput.Clear();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        PasswordInput.Clear();
        DialogResult = false;
    }

    private void PasswordInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Cancel_Click(sender, e);
        }
    }
}
