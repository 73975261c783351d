/*
 * Tests VCardReader on files written into the temp folder: well-formed vCard 3.0 and 2.1 records,
 * damaged or truncated text it must repair and describe through LastRecoveryReport, ZIP archives
 * encrypted with AES or ZipCrypto, an OpenPGP message, and input it must refuse.
 * LastRecoveryReport is read after each ReadAsync call and describes that read. Zip builds the
 * encrypted archives in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using VCardVcfViewer.Application;
using VCardVcfViewer.Infrastructure;
using Xunit;

namespace VCardVcfViewer.Tests;

public class VCardReaderTests : TempFolder
{
    /// <summary>
    /// Covers CRLF endings and a folded NOTE whose continuation starts with two spaces; unfolding
    /// drops one, leaving the single space in "folded over". It also has base64 PHOTO data expected
    /// as bytes 1 to 4, and a 2.1 card whose quoted-printable UTF-8 FN is expected to read as "Jörg
    /// Müller".
    /// </summary>
    internal const string TwoCards =
        "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Ann Lee\r\nN:Lee;Ann;;;\r\nTEL;TYPE=CELL:+44 20 7946 0000\r\n" +
        "EMAIL;TYPE=INTERNET:ann@example.com\r\nADR;TYPE=HOME:;;1 High St;London;;N1 1AA;UK\r\n" +
        "NOTE:A note that is folded\r\n  over two lines\r\nPHOTO;ENCODING=b;TYPE=PNG:AQIDBA==\r\nEND:VCARD\r\n" +
        "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Müller;Jörg\r\n" +
        "FN;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:J=C3=B6rg M=C3=BCller\r\nTEL;WORK:030 1234567\r\nEND:VCARD\r\n";

    private readonly VCardReader reader = new();

    [Fact]
    public async Task ReadsEveryContactOfAFile()
    {
        var contacts = await reader.ReadAsync(Write("two.vcf", TwoCards), CancellationToken.None);

        Assert.Equal(2, contacts.Count);
        var ann = contacts[0];
        Assert.Equal(("Ann Lee", "Ann", "Lee"), (ann.DisplayName, ann.GivenName, ann.FamilyName));
        Assert.Equal("CELL: +44 20 7946 0000", ann.Phones.Single().ToString());
        Assert.Equal("INTERNET: ann@example.com", ann.Emails.Single().ToString());
        // Empty ADR components are dropped and the rest joined with ", ", so ;;1 High
        // St;London;;N1 1AA;UK gives the asserted line, while the TYPE parameter is kept
        // separately.
        Assert.Equal("1 High St, London, N1 1AA, UK", ann.Addresses.Single().Display);
        Assert.Equal("HOME", ann.Addresses[0].Type);
        Assert.Equal("A note that is folded over two lines", ann.Note);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, ann.PhotoBytes);
        Assert.Equal("Jörg Müller", contacts[1].DisplayName);
        // TEL;WORK has a bare parameter with no TYPE=, yet it still becomes the type label.
        Assert.Equal("WORK: 030 1234567", contacts[1].Phones.Single().ToString());
        Assert.Equal("2.1", contacts[1].Version);
        Assert.False(reader.LastRecoveryReport.WasRepaired);
    }

    [Fact]
    public async Task RecoversContactsFromADamagedFileAndReportsTheRepair()
    {
        // There are no BEGIN, END or VERSION lines, and the email and phone lines are bare; each
        // FN starts a new contact, and a bare value attaches to the contact before it.
        string path = Write("damaged.vcf", "FN:Bob Stone\nbob@example.com\nFN:Cara Diaz\n+1 555 0101\n");

        var contacts = await reader.ReadAsync(path, CancellationToken.None);

        Assert.Equal(new[] { "Bob Stone", "Cara Diaz" }, contacts.Select(c => c.DisplayName));
        Assert.Equal("bob@example.com", contacts[0].PrimaryEmail);
        Assert.Equal("+1 555 0101", contacts[1].PrimaryPhone);
        Assert.Equal("3.0", contacts[0].Version);
        string message = reader.LastRecoveryReport.Message;
        Assert.True(reader.LastRecoveryReport.WasRepaired);
        Assert.Contains("restored missing vCard boundaries", message);
        Assert.Contains("recovered malformed or unstructured contact properties", message);
        Assert.Contains("supplied a missing or invalid vCard version", message);
        Assert.Contains("Recovered 2 contacts", message);

        // Without FN lines, a blank line separates the contacts, and each contact falls back to
        // its email as display name.
        var unnamed = await reader.ReadAsync(Write("unnamed.vcf", "ann@example.com\n+44 20 7946 0000\n\nbob@example.com\n"), CancellationToken.None);
        Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, unnamed.Select(c => c.DisplayName));
    }

    [Fact]
    public async Task TruncatedCardIsKeptApartFromTheNext()
    {
        // Dan's card has no END:VCARD, so the next BEGIN:VCARD must close it instead of merging
        // Eve into it.
        string path = Write("cut.vcf", "BEGIN:VCARD\nVERSION:3.0\nFN:Dan\nBEGIN:VCARD\nVERSION:3.0\nFN:Eve\nEND:VCARD\n");

        var contacts = await reader.ReadAsync(path, CancellationToken.None);

        Assert.Equal(new[] { "Dan", "Eve" }, contacts.Select(c => c.DisplayName));
        Assert.Contains("completed truncated vCard records", reader.LastRecoveryReport.Message);
    }

    [Theory]
    [InlineData(256)]
    [InlineData(0)]
    public async Task PasswordProtectedZipNeedsItsPassword(int aesKeySize)
    {
        // The file is named .vcf although it holds ZIP bytes, so the reader must detect protection
        // from the content, not the extension.
        string path = Path.Combine(Folder, "locked.vcf");
        File.WriteAllBytes(path, Zip(TwoCards, "s3cret", aesKeySize));

        var locked = await Assert.ThrowsAsync<ProtectedVCardException>(() => reader.ReadAsync(path, CancellationToken.None));
        Assert.True(locked.PasswordSupported);
        // A key size of 256 selects AES, while 0 leaves the entry under the classic ZipCrypto
        // scheme with the same password.
        Assert.Equal(aesKeySize > 0 ? "ZIP/AES" : "ZIP/ZipCrypto", locked.ProtectionFormat);
        // A wrong password raises the same exception type as no password, still marked as
        // accepting one.
        var wrong = await Assert.ThrowsAsync<ProtectedVCardException>(() => reader.ReadAsync(path, "wrong", CancellationToken.None));
        Assert.True(wrong.PasswordSupported);

        var contacts = await reader.ReadAsync(path, "s3cret", CancellationToken.None);
        Assert.Equal(new[] { "Ann Lee", "Jörg Müller" }, contacts.Select(c => c.DisplayName));
    }

    [Fact]
    public async Task OpenPgpFileCannotTakeAPassword()
    {
        string path = Write("pgp.vcf", "-----BEGIN PGP MESSAGE-----\n\nhQEMA3x1\n-----END PGP MESSAGE-----\n");

        var error = await Assert.ThrowsAsync<ProtectedVCardException>(() => reader.ReadAsync(path, CancellationToken.None));

        Assert.False(error.PasswordSupported);
        Assert.Equal("OpenPGP", error.ProtectionFormat);
    }

    [Fact]
    public async Task RefusesInputItCannotRead()
    {
        // The text is valid vCard data, so the refusal comes from the .txt extension alone.
        var wrongType = await Assert.ThrowsAsync<InvalidDataException>(() => reader.ReadAsync(Write("a.txt", TwoCards), CancellationToken.None));
        Assert.Equal("Only .vcf and .vcard files are supported.", wrongType.Message);
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => reader.ReadAsync(Path.Combine(Folder, "none.vcf"), CancellationToken.None));
        Assert.StartsWith("The selected vCard file does not exist.", missing.Message);
        // Whitespace-only content counts as empty; the .vcard name shows that extension is
        // accepted as well.
        var empty = await Assert.ThrowsAsync<InvalidDataException>(() => reader.ReadAsync(Write("empty.vcard", " \r\n"), CancellationToken.None));
        Assert.StartsWith("The selected vCard file is empty", empty.Message);
    }

    internal static byte[] Zip(string text, string password, int aesKeySize)
    {
        var memory = new MemoryStream();
        // Disposing the ZipOutputStream finishes the archive and closes memory; ToArray still
        // returns the bytes of a closed MemoryStream.
        using (var zip = new ZipOutputStream(memory) { Password = password })
        {
            zip.PutNextEntry(new ZipEntry("contacts.vcf") { AESKeySize = aesKeySize });
            byte[] data = Encoding.UTF8.GetBytes(text);
            zip.Write(data, 0, data.Length);
        }
        return memory.ToArray();
    }
}
