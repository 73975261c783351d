/*
 * Reads the two sample cards with the real reader, changes some fields, exports them with the real
 * exporter and checks the written files. The exported files land in a "vCard-VCF Viewer" folder
 * beside the chosen path.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VCardVcfViewer.Infrastructure;
using Xunit;

namespace VCardVcfViewer.Tests;

public class ContactExportServiceTests : TempFolder
{
    private readonly VCardReader reader = new();
    private readonly ContactExportService exporter = new();

    [Fact]
    public async Task CsvGoesIntoTheProductFolderWithOneRowPerContact()
    {
        var contacts = (await reader.ReadAsync(Write("in.vcf", VCardReaderTests.TwoCards), CancellationToken.None)).ToList();
        // A note starting with "=" checks that the CSV export prefixes it with an apostrophe, as
        // the assertion on the third line shows.
        contacts[1].Note = "=1+1";

        await exporter.ExportCsvAsync(contacts, Path.Combine(Folder, "out.csv"), CancellationToken.None);

        string[] lines = File.ReadAllLines(Path.Combine(Folder, "vCard-VCF Viewer", "out.csv"));
        Assert.Equal("Name,Phone,Email,Organization,Title,Birthday,Address,Website,Notes", lines[0]);
        // Every field is quoted, and a phone starting with "+" gets an apostrophe too. The address
        // is joined as in AddressValue.Display, and the folded note comes back as one line.
        Assert.Equal("\"Ann Lee\",\"'+44 20 7946 0000\",\"ann@example.com\",\"\",\"\",\"\",\"1 High St, London, N1 1AA, UK\",\"\",\"A note that is folded over two lines\"", lines[1]);
        Assert.EndsWith(",\"'=1+1\"", lines[2]);
        // The header plus one row per contact.
        Assert.Equal(3, lines.Length);

        string product = Path.Combine(Folder, "vCard-VCF Viewer");
        // Exporting into the product folder itself writes the file there instead of nesting
        // another product folder.
        await exporter.ExportCsvAsync(contacts, Path.Combine(product, "again.csv"), CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(product, "again.csv")));
        Assert.False(Directory.Exists(Path.Combine(product, "vCard-VCF Viewer")));
    }

    [Fact]
    public async Task VCardExportFoldsLinesAndReadsBack()
    {
        var contacts = (await reader.ReadAsync(Write("in.vcf", VCardReaderTests.TwoCards), CancellationToken.None)).ToList();
        // A long title with non-ASCII characters forces the lines to be folded.
        contacts[0].Title = "Head of the department for very long titles that need folding, naïve café";
        // 200 bytes valued 0 to 199, so the photo must survive encoding and reading back.
        contacts[0].PhotoBytes = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();

        await exporter.ExportVCardAsync(contacts, Path.Combine(Folder, "out.vcf"), CancellationToken.None);

        string written = Path.Combine(Folder, "vCard-VCF Viewer", "out.vcf");
        string[] lines = File.ReadAllLines(written);
        // Line length is checked in UTF-8 bytes, not in characters.
        Assert.All(lines, line => Assert.True(Encoding.UTF8.GetByteCount(line) <= 75, line));
        Assert.Equal(2, lines.Count(line => line == "VERSION:3.0"));
        var back = await reader.ReadAsync(written, CancellationToken.None);
        // Reading the export back must give the same key fields for every contact, in order.
        Assert.Equal(contacts.Select(c => (c.DisplayName, c.PrimaryPhone, c.PrimaryEmail, c.Title, c.Note)),
            back.Select(c => (c.DisplayName, c.PrimaryPhone, c.PrimaryEmail, c.Title, c.Note)));
        Assert.Equal(contacts[0].Addresses[0].Display, back[0].Addresses[0].Display);
        Assert.Equal(contacts[0].PhotoBytes, back[0].PhotoBytes);
    }
}
