/*
 * Holds every loaded contact in one list and rebuilds the filtered VisibleContacts from it
 * whenever the list or SearchText changes. The Open, Add, Clear, Export and Activate commands are
 * wired in the constructor to private methods. These use the dialog service for every question and
 * message, so the view model can run without windows. Settings changes are saved at once, and the
 * last used folder is remembered after loads and exports. The licence properties forward the
 * licence service's values and are re-announced after each activation attempt. A load collects all
 * its results before touching the contact list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using VCardVcfViewer.Application;
using VCardVcfViewer.Domain;
using VCardVcfViewer.Mvvm;
using VCardVcfViewer.Services;
using VCardVcfViewer.Themes;

namespace VCardVcfViewer.ViewModels;

/// <summary>
/// The main window's state and commands. It holds no WPF types, so tests drive it directly.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private const string ProductFolderName = "vCard-VCF Viewer";
    private readonly IVCardReader reader;
    private readonly IContactExportService exporter;
    private readonly IUserSettingsService settings;
    private readonly ILicenseService license;
    private readonly IDialogService dialogs;
    private readonly List<ContactRecord> contacts = new();
    /// <summary>
    /// Cancelled only by Dispose. A load that is running then stops at its next read and leaves the
    /// contact list untouched.
    /// </summary>
    private CancellationTokenSource loadCancellation = new();
    /// <summary>
    /// Always a separate list built by Refresh, never the contacts list itself.
    /// </summary>
    private IReadOnlyList<ContactRecord> visibleContacts = Array.Empty<ContactRecord>();
    private ContactRecord? selectedContact;
    private string searchText = string.Empty;
    private string? activeFlyout;
    private bool isBusy;
    private string statusText = "Open or drop vCard files to view their contacts.";
    private string licenseKey = string.Empty;

    public MainViewModel(IVCardReader reader, IContactExportService exporter, IUserSettingsService settings, ILicenseService license, IDialogService dialogs)
    {
        this.reader = reader;
        this.exporter = exporter;
        this.settings = settings;
        this.license = license;
        this.dialogs = dialogs;
        // Open and Add differ only in whether the new contacts replace or join the current ones.
        OpenCommand = new AsyncRelayCommand(() => OpenAsync(appendToCurrentSession: false));
        AddCommand = new AsyncRelayCommand(() => OpenAsync(appendToCurrentSession: true));
        ClearCommand = new RelayCommand(Clear);
        // Each export passes a default file name, a save-dialog filter and the exporter method
        // that writes the file.
        ExportCsvCommand = new AsyncRelayCommand(() => ExportAsync("contacts.csv", "CSV files (*.csv)|*.csv", exporter.ExportCsvAsync));
        ExportVCardCommand = new AsyncRelayCommand(() => ExportAsync("contacts.vcf", "vCard files (*.vcf)|*.vcf", exporter.ExportVCardAsync));
        OpenSettingsCommand = new RelayCommand(() => ActiveFlyout = "Settings");
        OpenLicenseCommand = new RelayCommand(() => ActiveFlyout = "License");
        CloseFlyoutCommand = new RelayCommand(() => ActiveFlyout = null);
        ActivateCommand = new AsyncRelayCommand(ActivateAsync);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AsyncRelayCommand OpenCommand { get; }
    public AsyncRelayCommand AddCommand { get; }
    public RelayCommand ClearCommand { get; }
    public AsyncRelayCommand ExportCsvCommand { get; }
    public AsyncRelayCommand ExportVCardCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand OpenLicenseCommand { get; }
    public RelayCommand CloseFlyoutCommand { get; }
    public AsyncRelayCommand ActivateCommand { get; }

    public IReadOnlyList<ContactRecord> Contacts => contacts;

    /// <summary>
    /// The loaded contacts that match SearchText: name, organisation, phones or emails, ignoring
    /// case. An empty search shows all.
    /// </summary>
    public IReadOnlyList<ContactRecord> VisibleContacts
    {
        get => visibleContacts;
        // ContactCountText is derived from this list, so it is announced here too.
        private set { Set(ref visibleContacts, value); OnPropertyChanged(nameof(ContactCountText)); }
    }

    /// <summary>
    /// With 2 loaded and 1 matching the search this reads "1 of 2 contacts"; with nothing filtered
    /// out it reads "2 contacts".
    /// </summary>
    public string ContactCountText => visibleContacts.Count == contacts.Count
        ? contacts.Count + " contacts"
        : visibleContacts.Count + " of " + contacts.Count + " contacts";

    public ContactRecord? SelectedContact
    {
        get => selectedContact;
        set => Set(ref selectedContact, value);
    }

    public string SearchText
    {
        get => searchText;
        // Null becomes empty, which shows all contacts. The filter is rebuilt on every set, even
        // when the text is unchanged.
        set { Set(ref searchText, value ?? string.Empty); Refresh(); }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set => Set(ref isBusy, value);
    }

    public string StatusText
    {
        get => statusText;
        private set => Set(ref statusText, value);
    }

    /// <summary>
    /// "Settings" or "License"; null means no flyout is open.
    /// </summary>
    public string? ActiveFlyout
    {
        get => activeFlyout;
        set
        {
            // The three flags below are derived from this one field, so each is announced with it.
            Set(ref activeFlyout, value);
            OnPropertyChanged(nameof(IsAnyFlyoutOpen));
            OnPropertyChanged(nameof(IsSettingsOpen));
            OnPropertyChanged(nameof(IsLicenseOpen));
        }
    }

    public bool IsAnyFlyoutOpen => activeFlyout != null;
    public bool IsSettingsOpen => activeFlyout == "Settings";
    public bool IsLicenseOpen => activeFlyout == "License";

    public bool IsDarkTheme
    {
        // Any stored theme other than Dark, in any letter case, counts as light.
        get => string.Equals(settings.Theme, "Dark", StringComparison.OrdinalIgnoreCase);
        set
        {
            // The theme is applied to the open windows and saved at once, before the change is
            // announced.
            ThemeManager.Apply(value ? AppTheme.Dark : AppTheme.Light);
            settings.Theme = value ? "Dark" : "Light";
            settings.Save();
            OnPropertyChanged();
        }
    }

    public bool RememberLastFolder
    {
        get => settings.RememberLastFolder;
        set
        {
            settings.RememberLastFolder = value;
            settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// These read straight from the licence service and raise no change of their own; ActivateAsync
    /// announces them.
    /// </summary>
    public string LicenseStatus => license.Status;
    public string LicensedTo => license.LicensedTo;
    public string LicenseType => license.LicenseType;
    public string ValidUntil => license.ValidUntil;
    public string DevicesUsed => license.DevicesUsed;
    public string MaskedKey => license.MaskedKey;

    public string LicenseKey
    {
        get => licenseKey;
        set => Set(ref licenseKey, value ?? string.Empty);
    }

    /// <summary>
    /// Null when remembering is off, so the dialogs open at their own default folder.
    /// </summary>
    private string? InitialFolder => settings.RememberLastFolder ? settings.LastFolder : null;

    /// <summary>
    /// Reads each file in turn. A file that fails doesn't stop the others; the failures are shown
    /// together in one error after the load, and repairs the reader reports in one message.
    /// </summary>
    public async Task LoadFilesAsync(IEnumerable<string> files, bool appendToCurrentSession)
    {
        // Taken once before the loop, so Dispose cancels the whole load.
        CancellationToken token = loadCancellation.Token;
        var loaded = new List<ContactRecord>();
        var failures = new List<string>();
        var repairs = new List<string>();
        string? lastFile = null;
        IsBusy = true;
        try
        {
            foreach (string file in files)
            {
                StatusText = "Loading " + Path.GetFileName(file) + "...";
                try
                {
                    // A password-protected file may prompt for its password at this point.
                    loaded.AddRange(await ReadAsync(file, token));
                    // Only files read without an exception count toward the folder to remember.
                    lastFile = file;
                    // The recovery report is checked only when the reader implements the reporting
                    // interface, and only after a file read without an exception.
                    if (reader is IVCardRecoveryReporter reporter && reporter.LastRecoveryReport.WasRepaired) repairs.Add(reporter.LastRecoveryReport.Message);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception ex) { failures.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
        }
        finally { IsBusy = false; }

        // The contact list changes only here, after the loop. A cancelled load returns above and
        // keeps the previous list. Open clears the list before adding, while Add keeps the earlier
        // contacts.
        if (!appendToCurrentSession) contacts.Clear();
        contacts.AddRange(loaded);
        Refresh();
        // The count is of this load only, not of the total now shown.
        StatusText = "Loaded " + loaded.Count + " contacts.";
        // GetFullPath lets a relative file name still yield a folder.
        if (lastFile != null) RememberFolder(Path.GetDirectoryName(Path.GetFullPath(lastFile)));
        // Repairs are reported before failures, with a blank line between repair messages.
        if (repairs.Count > 0) dialogs.ShowInfo(string.Join(Environment.NewLine + Environment.NewLine, repairs));
        // All failures go into one error, one "file: message" line each.
        if (failures.Count > 0) dialogs.ShowError("Some files could not be loaded:" + Environment.NewLine + string.Join(Environment.NewLine, failures));
    }

    public void Dispose()
    {
        loadCancellation.Cancel();
        loadCancellation.Dispose();
    }

    private async Task<IReadOnlyList<ContactRecord>> ReadAsync(string file, CancellationToken token)
    {
        try
        {
            return await reader.ReadAsync(file, token);
        }
        catch (ProtectedVCardException ex) when (ex.PasswordSupported)
        {
            // Cancelling the password prompt skips this file.
            string? password = dialogs.RequestPassword(file, ex.ProtectionFormat ?? "a password");
            // Cancelling the prompt returns no contacts and raises no error. Any exception from
            // the second read reaches LoadFilesAsync as a failure.
            return password == null ? Array.Empty<ContactRecord>() : await reader.ReadAsync(file, password, token);
        }
    }

    private async Task OpenAsync(bool appendToCurrentSession)
    {
        IReadOnlyList<string>? files = dialogs.ShowOpenFilesDialog(InitialFolder);
        // A cancelled dialog or an empty selection leaves the contacts as they are.
        if (files != null && files.Count > 0) await LoadFilesAsync(files, appendToCurrentSession);
    }

    private void Clear()
    {
        // Nothing is removed unless the user confirms, and only the in-memory list is cleared.
        if (!dialogs.Confirm("Remove all loaded contacts from the viewer? The files themselves are not changed.", destructive: true)) return;
        contacts.Clear();
        Refresh();
        StatusText = "Cleared the loaded contacts.";
    }

    private async Task ExportAsync(string fileName, string filter, Func<IEnumerable<ContactRecord>, string, CancellationToken, Task> export)
    {
        string? path = dialogs.ShowSaveDialog(fileName, filter, InitialFolder);
        if (path == null) return;
        // The filtered list is what gets exported, so a search narrows the export.
        IReadOnlyList<ContactRecord> exported = visibleContacts;
        // The token passed here can never be cancelled.
        await export(exported, path, CancellationToken.None);
        // The export service writes into a product folder beside the chosen path, unless the
        // chosen folder already has that name.
        string chosenFolder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Choosing "C:\Docs\out.csv" gives "C:\Docs\vCard-VCF Viewer". Choosing a path already
        // inside a folder named "vCard-VCF Viewer" keeps that folder.
        string folder = string.Equals(Path.GetFileName(chosenFolder), ProductFolderName, StringComparison.OrdinalIgnoreCase)
            ? chosenFolder
            : Path.Combine(chosenFolder, ProductFolderName);
        // The product folder is what gets remembered, so the next dialog opens where the export
        // landed.
        RememberFolder(folder);
        StatusText = "Exported " + exported.Count + " contacts.";
        dialogs.ShowInfoWithFolder("Exported " + exported.Count + " contacts to " + Path.Combine(folder, Path.GetFileName(path)) + ".", folder);
    }

    private async Task ActivateAsync()
    {
        try
        {
            // Every failure, including the ArgumentException for an empty key and a refusal, is
            // shown as an error with the exception's message.
            await license.ActivateAsync(LicenseKey, CancellationToken.None);
        }
        catch (Exception ex)
        {
            dialogs.ShowError(ex.Message);
        }
        // Raised whether or not activation succeeded, because a refusal also changes
        // LicenseStatus.
        foreach (string name in new[] { nameof(LicenseStatus), nameof(LicensedTo), nameof(LicenseType), nameof(ValidUntil), nameof(DevicesUsed), nameof(MaskedKey) })
            OnPropertyChanged(name);
    }

    private void RememberFolder(string? folder)
    {
        // With remembering off, LastFolder is not updated but keeps its saved value.
        if (!settings.RememberLastFolder) return;
        settings.LastFolder = folder;
        settings.Save();
    }

    private void Refresh()
    {
        // Both branches build a new list, so Set always sees a different reference and the view is
        // told to refresh.
        VisibleContacts = searchText.Length == 0
            ? contacts.ToList()
            : contacts.Where(Matches).ToList();
    }

    private bool Matches(ContactRecord contact)
    {
        // Only the display name, organisation, phone values and email values are searched, and
        // null values never match. A search of only spaces trims to empty, which every non-null
        // value contains, so it matches any contact with at least one such value.
        return new[] { contact.DisplayName, contact.Organization }
            .Concat(contact.Phones.Select(phone => phone.Value))
            .Concat(contact.Emails.Select(email => email.Value))
            .Any(value => value != null && value.Contains(searchText.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing, so bound controls are not told about non-changes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
