/*
 * Writes contact records to disk as a quoted CSV table or as a vCard 3.0 file, each export running
 * inside Task.Run. Both exports pass a writer callback to WriteAtomically, which moves the
 * destination into a "vCard-VCF Viewer" folder, has the callback fill a uniquely named temporary
 * file beside it, and only then swaps that file into place. Field values go through Csv or Escape,
 * and every vCard line goes through WriteVCardLine, which folds long lines. Cancellation is
 * checked once per contact, and a cancelled or failed export leaves any existing destination file
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VCardVcfViewer.Application;
using VCardVcfViewer.Domain;
namespace VCardVcfViewer.Infrastructure
{
    public sealed class ContactExportService : IContactExportService
    {
        /// <summary>
        /// Names that the exporter already writes from dedicated fields. Extra properties whose
        /// cleaned name matches one of these are skipped, so they cannot duplicate fields or insert
        /// BEGIN or END lines.
        /// </summary>
        private static readonly HashSet<string> StandardProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "BEGIN", "END", "VERSION", "FN", "N", "TEL", "EMAIL", "ORG", "TITLE", "BDAY", "URL", "NOTE", "ADR", "PHOTO" };

        public Task ExportCsvAsync(IEnumerable<ContactRecord> contacts, string outputPath, CancellationToken cancellationToken)
        {
            return Task.Run(() => WriteAtomically(outputPath, temporaryPath =>
            {
                // Passing true writes a UTF-8 byte-order mark at the start of the CSV file.
                using (var output = new StreamWriter(temporaryPath, false, new UTF8Encoding(true)))
                {
                    output.WriteLine("Name,Phone,Email,Organization,Title,Birthday,Address,Website,Notes");
                    // A null sequence produces a file that holds only the header row.
                    foreach (var contact in contacts ?? Enumerable.Empty<ContactRecord>())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Only the first address is exported, and a contact with no addresses gets
                        // an empty cell.
                        var address = contact.Addresses.Count > 0 ? contact.Addresses[0].Display : string.Empty;
                        // The nine values follow the header's column order, and each one is quoted
                        // by Csv.
                        output.WriteLine(string.Join(",", new[] {
                            contact.DisplayName, contact.PrimaryPhone, contact.PrimaryEmail, contact.Organization,
                            contact.Title, contact.Birthday, address, contact.Url, contact.Note }.Select(Csv)));
                    }
                }
            }), cancellationToken);
        }

        public Task ExportVCardAsync(IEnumerable<ContactRecord> contacts, string outputPath, CancellationToken cancellationToken)
        {
            return Task.Run(() => WriteAtomically(outputPath, temporaryPath =>
            {
                // Passing false writes the vCard file without a byte-order mark.
                using (var output = new StreamWriter(temporaryPath, false, new UTF8Encoding(false)))
                {
                    foreach (var contact in contacts ?? Enumerable.Empty<ContactRecord>())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        WriteVCardLine(output, "BEGIN:VCARD");
                        WriteVCardLine(output, "VERSION:3.0");
                        WriteVCardLine(output, "FN:" + Escape(contact.DisplayName));
                        // N always has five components, even when they are empty; a contact with
                        // no name parts gives "N:;;;;".
                        WriteVCardLine(output, "N:" + string.Join(";", new[] { contact.FamilyName, contact.GivenName, contact.AdditionalName, contact.Prefix, contact.Suffix }.Select(Escape)));
                        // Type returns an empty string for blank types, which gives a plain "TEL:"
                        // line.
                        foreach (var phone in contact.Phones) WriteVCardLine(output, "TEL" + Type(phone.Type) + ":" + Escape(phone.Value));
                        foreach (var email in contact.Emails) WriteVCardLine(output, "EMAIL" + Type(email.Type) + ":" + Escape(email.Value));
                        if (!string.IsNullOrWhiteSpace(contact.Organization)) WriteVCardLine(output, "ORG:" + Escape(contact.Organization));
                        if (!string.IsNullOrWhiteSpace(contact.Title)) WriteVCardLine(output, "TITLE:" + Escape(contact.Title));
                        if (!string.IsNullOrWhiteSpace(contact.Birthday)) WriteVCardLine(output, "BDAY:" + Escape(contact.Birthday));
                        if (!string.IsNullOrWhiteSpace(contact.Url)) WriteVCardLine(output, "URL:" + Escape(contact.Url));
                        if (!string.IsNullOrWhiteSpace(contact.Note)) WriteVCardLine(output, "NOTE:" + Escape(contact.Note));
                        foreach (var address in contact.Addresses)
                        {
                            var value = string.Join(";", new[] { address.PoBox, address.Extended, address.Street, address.Locality, address.Region, address.PostalCode, address.Country }.Select(Escape));
                            WriteVCardLine(output, "ADR" + Type(address.Type) + ":" + value);
                        }
                        if (contact.PhotoBytes != null && contact.PhotoBytes.Length > 0)
                        {
                            var type = PhotoType(contact.PhotoMimeType);
                            // Base64 photo data usually makes a very long line, which
                            // WriteVCardLine folds.
                            WriteVCardLine(output, "PHOTO;ENCODING=b" + (type.Length == 0 ? string.Empty : ";TYPE=" + type) + ":" + Convert.ToBase64String(contact.PhotoBytes));
                        }
                        foreach (var extra in contact.ExtraProperties)
                        {
                            // A key such as "x-custom field" becomes "X-CUSTOMFIELD". A key with
                            // no letters, digits or hyphens becomes empty and is dropped.
                            var property = PropertyName(extra.Key);
                            if (property.Length != 0 && !StandardProperties.Contains(property) && !string.IsNullOrWhiteSpace(extra.Value))
                                WriteVCardLine(output, property + ":" + Escape(extra.Value));
                        }
                        WriteVCardLine(output, "END:VCARD");
                    }
                }
            }), cancellationToken);
        }

        private static void WriteAtomically(string outputPath, Action<string> write)
        {
            if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentException("An export path is required.", nameof(outputPath));
            var destination = BindToProductFolder(outputPath);
            var directory = Path.GetDirectoryName(destination);
            if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("The export destination is invalid.");
            Directory.CreateDirectory(directory);
            // The temporary file sits in the destination folder, so the later Replace or Move
            // stays on one volume. The GUID keeps concurrent exports of the same file apart.
            var temporaryPath = Path.Combine(directory, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                write(temporaryPath);
                // Replace keeps no backup and ignores metadata errors. On success the temporary
                // file no longer exists. On failure the finally block deletes it and swallows any
                // delete error, so the original exception still surfaces.
                if (File.Exists(destination)) File.Replace(temporaryPath, destination, null, true);
                else File.Move(temporaryPath, destination);
            }
            finally { try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { } }
        }

        /// <summary>
        /// Resolves the path against the current directory and forces it into a "vCard-VCF Viewer"
        /// folder. For example, C:\Exports\out.vcf becomes C:\Exports\vCard-VCF Viewer\out.vcf,
        /// while a path already inside that folder stays as it is.
        /// </summary>
        private static string BindToProductFolder(string selectedPath)
        {
            var fullSelectedPath = Path.GetFullPath(selectedPath);
            var selectedDirectory = Path.GetDirectoryName(fullSelectedPath);
            if (string.IsNullOrWhiteSpace(selectedDirectory)) throw new InvalidOperationException("The export destination is invalid.");
            // Trailing separators are removed so that GetFileName returns the last folder name for
            // the comparison.
            var trimmedDirectory = selectedDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var destinationDirectory = string.Equals(Path.GetFileName(trimmedDirectory), "vCard-VCF Viewer", StringComparison.OrdinalIgnoreCase)
                ? selectedDirectory
                : Path.Combine(selectedDirectory, "vCard-VCF Viewer");
            return Path.Combine(destinationDirectory, Path.GetFileName(fullSelectedPath));
        }

        private static string Csv(string value)
        {
            // Line breaks become spaces so that each contact stays on one CSV row.
            value = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            var first = value.TakeWhile(char.IsWhiteSpace).Count();
            // If the first non-whitespace character is =, +, - or @, an apostrophe is put in front
            // of the whole value, so "  =SUM(A1)" becomes "'  =SUM(A1)".
            if (first < value.Length && "=+-@".IndexOf(value[first]) >= 0) value = "'" + value;
            // Inner quotes are doubled, so he said "hi" becomes "he said ""hi""".
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static string Escape(string value)
        {
            // Backslashes are escaped first so that the backslashes added later are not doubled.
            // For example, "a;b" followed by CRLF and "c" becomes a\;b\nc.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r", string.Empty).Replace("\n", "\\n");
        }

        private static string Type(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Each token keeps only letters, digits and hyphens, and duplicates are dropped
            // without regard to case, keeping the first spelling. For example, "home, Work,HOME"
            // yields ";TYPE=home,Work".
            var tokens = value.Split(',').Select(x => Regex.Replace(x.Trim(), "[^A-Za-z0-9-]", string.Empty)).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
            var joined = string.Join(",", tokens);
            return joined.Length == 0 ? string.Empty : ";TYPE=" + joined;
        }

        private static string PropertyName(string value)
        {
            return Regex.Replace((value ?? string.Empty).ToUpperInvariant(), "[^A-Z0-9-]", string.Empty);
        }

        private static string PhotoType(string value)
        {
            // Only the subtype after the last slash is used, so "image/jpeg" becomes "JPEG". An
            // empty result leaves out the TYPE parameter.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var slash = value.LastIndexOf('/');
            return Regex.Replace((slash >= 0 ? value.Substring(slash + 1) : value).ToUpperInvariant(), "[^A-Z0-9-]", string.Empty);
        }

        private static void WriteVCardLine(TextWriter writer, string line)
        {
            // Splits a line into physical lines of at most 75 UTF-8 bytes each. Every continuation
            // line starts with a space, and that space counts toward its 75 bytes. For example, 80
            // ASCII characters give 75 characters, then a space followed by the last 5.
            var current = new StringBuilder();
            var bytes = 0;
            var limit = 75;
            for (var index = 0; index < line.Length;)
            {
                // A surrogate pair is handled as one unit so it is never split across two folded
                // lines.
                var length = char.IsHighSurrogate(line[index]) && index + 1 < line.Length && char.IsLowSurrogate(line[index + 1]) ? 2 : 1;
                var part = line.Substring(index, length);
                var partBytes = Encoding.UTF8.GetByteCount(part);
                // A break happens only when the current line already has text. This ensures the
                // loop always moves forward, even for a character that could never fit.
                if (current.Length > 0 && bytes + partBytes > limit)
                {
                    writer.WriteLine(current.ToString());
                    current.Clear();
                    current.Append(' ');
                    bytes = 1;
                }
                current.Append(part);
                bytes += partBytes;
                index += length;
            }
            writer.WriteLine(current.ToString());
        }
    }
}
