/*
 * Drives MainViewModel with the real reader, exporter, settings and licence services, all using
 * the test's folder. A fake dialog service returns preset answers and records what was shown. Each
 * test checks one flow: opening and adding, search, protected and broken files, export, clearing,
 * and licence activation.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VCardVcfViewer.Infrastructure;
using VCardVcfViewer.Services;
using VCardVcfViewer.Stubs;
using VCardVcfViewer.ViewModels;
using Xunit;

namespace VCardVcfViewer.Tests;

public class MainViewModelTests : TempFolder
{
    private readonly Dialogs dialogs = new();
    private readonly FileUserSettingsService settings;
    private readonly MainViewModel viewModel;

    public MainViewModelTests()
    {
        settings = new FileUserSettingsService(Folder);
        // The licence service uses its default server address here; only the activation test
        // passes another address.
        viewModel = new MainViewModel(new VCardReader(), new ContactExportService(), settings, new FileLicenseService(Folder), dialogs);
    }

    private string Card(string name, string file) =>
        Write(file, $"BEGIN:VCARD\r\nVERSION:3.0\r\nFN:{name}\r\nTEL:+1 555 01{name.Length:00}\r\nEMAIL:{name.Split(' ')[0].ToLower()}@example.com\r\nEND:VCARD\r\n");

    [Fact]
    public async Task OpenReplacesAndAddAppendsAndTheFolderIsRemembered()
    {
        dialogs.Files = new[] { Card("Ann Lee", "a.vcf"), Card("Bob Stone", "b.vcf") };
        await viewModel.OpenCommand.ExecuteAsync();
        dialogs.Files = new[] { Card("Cara Diaz", "c.vcf") };
        await viewModel.AddCommand.ExecuteAsync();

        Assert.Equal(new[] { "Ann Lee", "Bob Stone", "Cara Diaz" }, viewModel.VisibleContacts.Select(c => c.DisplayName));
        Assert.Equal("3 contacts", viewModel.ContactCountText);
        // A fresh settings service reads the file back, proving that the folder was saved and not
        // just held in memory.
        Assert.Equal(Folder, new FileUserSettingsService(Folder).LastFolder);
        // The second open dialog was given the remembered folder.
        Assert.Equal(Folder, dialogs.OpenedIn);

        // Files still holds c.vcf, so Open replaces all three contacts with that one.
        await viewModel.OpenCommand.ExecuteAsync();
        Assert.Equal("Cara Diaz", viewModel.Contacts.Single().DisplayName);
        Assert.Empty(dialogs.Errors);
    }

    [Fact]
    public async Task SearchMatchesNamesPhonesAndEmailsIgnoringCase()
    {
        await viewModel.LoadFilesAsync(new[] { Card("Ann Lee", "a.vcf"), Card("Bob Stone", "b.vcf") }, false);

        // Matches only Bob's email, ignoring case.
        viewModel.SearchText = "BOB@";
        Assert.Equal("Bob Stone", viewModel.VisibleContacts.Single().DisplayName);
        Assert.Equal("1 of 2 contacts", viewModel.ContactCountText);
        // Only "Ann Lee" has seven characters, so only her phone ends in 0107.
        viewModel.SearchText = "555 0107";
        Assert.Equal("Ann Lee", viewModel.VisibleContacts.Single().DisplayName);
        viewModel.SearchText = "";
        Assert.Equal(2, viewModel.VisibleContacts.Count);
    }

    [Fact]
    public async Task ProtectedFilesAskForThePasswordAndBadFilesDoNotStopTheOthers()
    {
        string locked = Path.Combine(Folder, "locked.vcf"), skipped = Path.Combine(Folder, "skipped.vcf");
        File.WriteAllBytes(locked, VCardReaderTests.Zip(VCardReaderTests.TwoCards, "s3cret", 256));
        File.WriteAllBytes(skipped, VCardReaderTests.Zip(VCardReaderTests.TwoCards, "other", 0));
        // Only the first archive has a password answer; the second gets null, as if its prompt
        // were cancelled.
        dialogs.Passwords[locked] = "s3cret";
        string[] files = { Write("empty.vcf", ""), locked, skipped, Write("notes.txt", "x"), Write("damaged.vcf", "FN:Dan Moss\ndan@example.com\n") };

        await viewModel.LoadFilesAsync(files, false);

        // The two cards come from the archive opened with its password, and Dan Moss from the
        // repaired file; the archive without a password adds nothing.
        Assert.Equal(new[] { "Ann Lee", "Jörg Müller", "Dan Moss" }, viewModel.Contacts.Select(c => c.DisplayName));
        // The prompt was shown for both archives, each with the format the reader reported.
        Assert.Equal(new[] { "ZIP/AES", "ZIP/ZipCrypto" }, dialogs.PasswordFormats);
        string error = dialogs.Errors.Single();
        Assert.Contains("empty.vcf: The selected vCard file is empty", error);
        Assert.Contains("notes.txt: Only .vcf and .vcard files are supported.", error);
        // A cancelled password prompt does not count as a failure.
        Assert.DoesNotContain("skipped.vcf", error);
        Assert.StartsWith("Automatically repaired damaged.vcf", dialogs.Infos.Single());
    }

    [Fact]
    public async Task ExportWritesTheListedContactsAndShowsTheirFolder()
    {
        await viewModel.LoadFilesAsync(new[] { Card("Ann Lee", "a.vcf"), Card("Bob Stone", "b.vcf") }, false);
        // Only Ann matches, so the CSV holds a header and one row.
        viewModel.SearchText = "ann";
        dialogs.SavePath = Path.Combine(Folder, "out.csv");

        await viewModel.ExportCsvCommand.ExecuteAsync();

        string product = Path.Combine(Folder, "vCard-VCF Viewer");
        Assert.Equal(2, File.ReadAllLines(Path.Combine(product, "out.csv")).Length);
        Assert.Equal(product, dialogs.ShownFolder);
        // The settings remember the product folder, not the chosen one.
        Assert.Equal(product, settings.LastFolder);

        // Saving inside the product folder writes the file at exactly the chosen path.
        dialogs.SavePath = Path.Combine(product, "out.vcf");
        await viewModel.ExportVCardCommand.ExecuteAsync();
        Assert.Equal(product, dialogs.ShownFolder);
        Assert.Contains("FN:Ann Lee", File.ReadAllText(dialogs.SavePath));
    }

    [Fact]
    public async Task ClearRemovesTheContactsOnlyAfterConfirm()
    {
        await viewModel.LoadFilesAsync(new[] { Card("Ann Lee", "a.vcf") }, false);

        // ConfirmAnswer starts false, so the first Clear keeps the contact.
        viewModel.ClearCommand.Execute(null);
        Assert.Single(viewModel.Contacts);
        dialogs.ConfirmAnswer = true;
        viewModel.ClearCommand.Execute(null);
        Assert.Empty(viewModel.VisibleContacts);
    }

    [Fact]
    public async Task ActivationShowsTheServersRefusal()
    {
        string address = SettingsAndLicenseTests.FreeAddress();
        using var server = new LicenseServer(address);
        // The licence service and the LicenseServer share one address, so requests reach the
        // server started here.
        var licensed = new MainViewModel(new VCardReader(), new ContactExportService(), settings, new FileLicenseService(Folder, address), dialogs);

        // With an empty key the service throws before contacting the server.
        await licensed.ActivateCommand.ExecuteAsync();
        licensed.LicenseKey = "ABCD-1234";
        // LicenseServer answers 403 with its reason, which becomes both the shown error and the
        // status.
        await licensed.ActivateCommand.ExecuteAsync();

        Assert.Equal(new[] { "Enter a licence key to activate.", "Licence refused: " + LicenseServer.Reason }, dialogs.Errors);
        Assert.Equal("Licence refused: " + LicenseServer.Reason, licensed.LicenseStatus);
    }

    /// <summary>
    /// Each method records its input and returns the preset field; a file with no entry in
    /// Passwords gets null, which means cancel.
    /// </summary>
    private sealed class Dialogs : IDialogService
    {
        public IReadOnlyList<string>? Files;
        public string? OpenedIn, SavePath, ShownFolder;
        public bool ConfirmAnswer;
        public readonly Dictionary<string, string> Passwords = new();
        public readonly List<string> PasswordFormats = new(), Infos = new(), Errors = new();

        public IReadOnlyList<string>? ShowOpenFilesDialog(string? initialFolder) { OpenedIn = initialFolder; return Files; }
        public string? ShowSaveDialog(string fileName, string filter, string? initialFolder) => SavePath;
        public string? RequestPassword(string fileName, string format) { PasswordFormats.Add(format); return Passwords.GetValueOrDefault(fileName); }
        public void ShowInfo(string message) => Infos.Add(message);
        public void ShowInfoWithFolder(string message, string folderPath) => ShownFolder = folderPath;
        public void ShowError(string message) => Errors.Add(message);
        public bool Confirm(string message, bool destructive) => ConfirmAnswer;
    }
}
