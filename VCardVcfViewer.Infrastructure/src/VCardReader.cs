/*
 * Turns a vCard file, which may be damaged, unstructured or wrapped in a ZIP, into a list of
 * ContactRecord values, and records what had to be repaired along the way. ReadAsync checks the
 * path and runs Parse on the thread pool. Parse reads bounded bytes, opens the ZIP or rejects
 * other protection formats, and decodes the text. It then unfolds the lines, groups them into
 * blocks, and turns each block into a record through RepairProperty, ParseProperty and Complete.
 * CreateRecoveryReport scans the decoded text again to describe the repairs. The only instance
 * state is LastRecoveryReport; every helper is static and gets its data through parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using VCardVcfViewer.Application;
using VCardVcfViewer.Domain;

namespace VCardVcfViewer.Infrastructure
{
    public sealed class VCardReader : IVCardReader, IVCardRecoveryReporter
    {
        /// <summary>
        /// Holds the report from the most recent successful ReadAsync. It is reset to None at the
        /// start of each call, so it stays None after a call that throws.
        /// </summary>
        public VCardRecoveryReport LastRecoveryReport { get; private set; } = VCardRecoveryReport.None;

        /// <summary>
        /// Applies to the file on disk, before any ZIP is expanded; 128L keeps the multiplication
        /// in long.
        /// </summary>
        private const long MaxSourceBytes = 128L * 1024 * 1024;
        /// <summary>
        /// Limits the uncompressed size of the single ZIP entry that is read, whatever its header
        /// claims.
        /// </summary>
        private const long MaxExpandedZipBytes = 256L * 1024 * 1024;
        /// <summary>
        /// Expanded bytes may be at most this many times the compressed size. With 1,000 compressed
        /// bytes, the 100,001st expanded byte fails.
        /// </summary>
        private const long MaxZipExpansionRatio = 100L;
        /// <summary>
        /// Matches only the rough shape of an address: no whitespace, one @, and a dot after it.
        /// Used to classify bare lines in RepairProperty.
        /// </summary>
        private static readonly Regex Email = new Regex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.Compiled);
        /// <summary>
        /// Needs an optional +, a digit, then at least four digits, spaces, parentheses, dots,
        /// slashes or hyphens, so "+1 555-0100" matches but "1234" does not.
        /// </summary>
        private static readonly Regex Phone = new Regex(@"^\+?[0-9][0-9\s()./\-]{4,}$", RegexOptions.Compiled);

        public Task<IReadOnlyList<ContactRecord>> ReadAsync(string filePath, CancellationToken cancellationToken)
        {
            return ReadAsync(filePath, null, cancellationToken);
        }

        /// <summary>
        /// The checks run in order: empty path, missing file, then extension. The extension is
        /// checked on the path only, so a ZIP named .vcf passes and is detected later by its bytes.
        /// The token both cancels the queued Task.Run and is polled inside Parse.
        /// </summary>
        public async Task<IReadOnlyList<ContactRecord>> ReadAsync(string filePath, string password, CancellationToken cancellationToken)
        {
            LastRecoveryReport = VCardRecoveryReport.None;
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("A vCard file path is required.", nameof(filePath));
            if (!File.Exists(filePath)) throw new FileNotFoundException("The selected vCard file does not exist. It cannot be recovered because no source data is available.", filePath);
            string extension = Path.GetExtension(filePath);
            if (!extension.Equals(".vcf", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".vcard", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Only .vcf and .vcard files are supported.");
            ReadOutcome outcome = await Task.Run(() => Parse(filePath, password, cancellationToken), cancellationToken).ConfigureAwait(false);
            LastRecoveryReport = outcome.Report;
            return outcome.Contacts;
        }

        /// <summary>
        /// Throws InvalidDataException when the decoded text is blank or when no block yields a
        /// record. Blocks that parse to nothing are dropped without a message. The report is built
        /// from the decoded text before unfolding, not from the parsed blocks.
        /// </summary>
        private static ReadOutcome Parse(string path, string password, CancellationToken token)
        {
            string text = ReadText(path, password, token);
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("The selected vCard file is empty and contains no contact data to recover.");
            List<ContactRecord> contacts = new List<ContactRecord>();
            List<List<string>> blocks = RecoverBlocks(Unfold(text));
            foreach (List<string> block in blocks)
            {
                token.ThrowIfCancellationRequested();
                ContactRecord record = ParseBlock(block, path);
                if (record != null) contacts.Add(record);
            }
            if (contacts.Count == 0) throw new InvalidDataException("No usable contact data could be recovered. The file may be severely damaged, incomplete, or in an unsupported format.");
            // contacts.Count is at least one here, so the summary always names a positive number.
            return new ReadOutcome(contacts, CreateRecoveryReport(text, contacts.Count, path));
        }

        /// <summary>
        /// Works on physical lines, so folded continuations are counted as separate lines. Each
        /// condition adds at most one note, and no notes at all returns VCardRecoveryReport.None.
        /// </summary>
        private static VCardRecoveryReport CreateRecoveryReport(string text, int contactCount, string path)
        {
            List<string> notes = new List<string>();
            string[] physical = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // The tolerant counts use IsBegin and IsEnd, which accept forms like "begin = vcard".
            // The canonical counts below accept only exact BEGIN:VCARD and END:VCARD after
            // trimming whitespace, so any gap between the two means some boundary was written
            // loosely.
            int begins = physical.Count(x => IsBegin((x ?? string.Empty).Trim(new[] { '\0', '\uFEFF' })));
            int ends = physical.Count(x => IsEnd((x ?? string.Empty).Trim(new[] { '\0', '\uFEFF' })));
            int canonicalBegins = physical.Count(x => string.Equals((x ?? string.Empty).Trim(), "BEGIN:VCARD", StringComparison.OrdinalIgnoreCase));
            int canonicalEnds = physical.Count(x => string.Equals((x ?? string.Empty).Trim(), "END:VCARD", StringComparison.OrdinalIgnoreCase));

            if (text.IndexOf('\0') >= 0)
                notes.Add("removed invalid null characters");
            // Boundaries missing entirely take precedence. Otherwise unequal counts, such as three
            // BEGIN lines and two END lines, mean a record ran into the next one.
            if (begins == 0 || ends == 0)
                notes.Add("restored missing vCard boundaries");
            else if (begins != ends)
                notes.Add("completed truncated vCard records");
            if (canonicalBegins != begins || canonicalEnds != ends)
                notes.Add("normalized malformed vCard boundaries");
            if (HasLooseOrMalformedContent(physical))
                notes.Add("recovered malformed or unstructured contact properties");
            // Accepts versions 2, 3 or 4, optionally followed by .0 or .1, with ':' or '=' as the
            // separator. Anything else, including no VERSION line, adds the note.
            if (!Regex.IsMatch(text, @"(?im)^\s*VERSION\s*[:=]\s*[234](?:\.[01])?\s*$"))
                notes.Add("supplied a missing or invalid vCard version");
            // Looks for any FN property, grouped (item1.FN) or with parameters, at the start of a
            // line. One FN anywhere in the file suppresses this note for every record.
            if (!Regex.IsMatch(text, @"(?im)^\s*(?:[^:\r\n]+\.)?FN(?:;[^:\r\n]*)?\s*[:=]"))
                notes.Add("reconstructed missing display names");

            notes = notes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (notes.Count == 0) return VCardRecoveryReport.None;

            // For example: "Automatically repaired contacts.vcf: restored missing vCard
            // boundaries. Recovered 1 contact. The original file was not changed."
            string summary = "Automatically repaired " + Path.GetFileName(path) + ": " + string.Join("; ", notes) +
                ". Recovered " + contactCount + " contact" + (contactCount == 1 ? "" : "s") + ". The original file was not changed.";
            return new VCardRecoveryReport(true, summary);
        }

        /// <summary>
        /// A line counts as loose when it is non-blank, does not start with a space or tab, and
        /// either lies outside BEGIN/END or has no colon at position one or later. END resets the
        /// depth to zero instead of decrementing it, so nested BEGIN lines leave every line after
        /// the first END counted as outside.
        /// </summary>
        private static bool HasLooseOrMalformedContent(IEnumerable<string> physical)
        {
            int boundaryDepth = 0;
            foreach (string raw in physical)
            {
                string line = (raw ?? string.Empty).Trim(new[] { '\0', '\uFEFF' });
                if (IsBegin(line)) boundaryDepth++;
                else if (IsEnd(line)) boundaryDepth = 0;
                else
                {
                    bool continuation = raw.StartsWith(" ") || raw.StartsWith("\t");
                    if (!string.IsNullOrWhiteSpace(line) && !continuation && (boundaryDepth == 0 || FindColon(line) < 1))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lines are repaired before parsing, and blank and boundary lines are skipped. Only the
        /// fields listed in HasData decide whether the block yields a record; a block holding only
        /// VERSION returns null.
        /// </summary>
        private static ContactRecord ParseBlock(IList<string> block, string path)
        {
            ContactRecord record = new ContactRecord { SourceFile = path, SourceLastModified = File.GetLastWriteTime(path) };
            List<string> repaired = new List<string>();
            foreach (string raw in block)
            {
                string line = RepairProperty(raw);
                if (string.IsNullOrWhiteSpace(line) || IsBoundary(line)) continue;
                repaired.Add(line);
                ParseProperty(record, line);
            }
            if (!HasData(record)) return null;
            Complete(record);
            record.Version = NormalizeVersion(record.Version);
            // Rebuilds RawVCard from the repaired, unfolded lines rather than the source text. Any
            // original VERSION lines are dropped, and a single normalized VERSION line is placed
            // right after BEGIN.
            record.RawVCard = "BEGIN:VCARD\r\nVERSION:" + record.Version + "\r\n" + string.Join("\r\n", repaired.Where(x => !IsProperty(x, "VERSION"))) + "\r\nEND:VCARD";
            return record;
        }

        /// <summary>
        /// Lines between a BEGIN and the next BEGIN or END form one block. A BEGIN with no END
        /// still keeps what came before it, because the next BEGIN or the end of input flushes it.
        /// Lines outside every block are gathered and split by SplitLoose. Their groups are
        /// appended after all bounded blocks, so the result does not follow file order when the two
        /// kinds are mixed.
        /// </summary>
        private static List<List<string>> RecoverBlocks(List<string> lines)
        {
            List<List<string>> blocks = new List<List<string>>();
            List<string> loose = new List<string>();
            List<string> current = null;

            foreach (string original in lines)
            {
                string line = (original ?? "").Trim(new[] { '\0', '\uFEFF' });
                if (IsBegin(line))
                {
                    Flush(blocks, ref current);
                    current = new List<string>();
                    continue;
                }
                if (IsEnd(line)) { Flush(blocks, ref current); continue; }
                if (current != null)
                {
                    current.Add(line);
                    continue;
                }
                loose.Add(line);
            }

            Flush(blocks, ref current);
            foreach (List<string> block in SplitLoose(loose)) blocks.Add(block);
            return blocks;
        }

        /// <summary>
        /// A blank line closes the current group. A second FN or N line also starts a new group
        /// once the group holds more than one line. So "FN:Ann", "TEL:1", "FN:Bob" splits before
        /// Bob, while "FN:Ann" followed directly by "N:Ann" stays together. Raw lines are kept;
        /// they are repaired again in ParseBlock.
        /// </summary>
        private static IEnumerable<List<string>> SplitLoose(List<string> lines)
        {
            List<List<string>> result = new List<List<string>>();
            List<string> current = new List<string>();
            bool sawName = false;
            foreach (string raw in lines)
            {
                string repaired = RepairProperty(raw);
                bool name = IsProperty(repaired, "FN") || IsProperty(repaired, "N");
                if ((string.IsNullOrWhiteSpace(raw) && current.Count > 0) || (name && sawName && current.Count > 1))
                {
                    result.Add(current);
                    current = new List<string>();
                    sawName = false;
                }
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    current.Add(raw);
                    sawName |= name;
                }
            }
            if (current.Count > 0) result.Add(current);
            return result;
        }

        /// <summary>
        /// Blocks made only of whitespace are dropped. block is always nulled, so later lines count
        /// as outside until the next BEGIN.
        /// </summary>
        private static void Flush(List<List<string>> cards, ref List<string> block)
        {
            if (block != null && block.Any(x => !string.IsNullOrWhiteSpace(x))) cards.Add(block);
            block = null;
        }

        /// <summary>
        /// A ZIP is recognized by its leading bytes, not by the extension. Non-ZIP bytes must pass
        /// the protection checks before they are decoded as text.
        /// </summary>
        private static string ReadText(string path, string password, CancellationToken token)
        {
            byte[] bytes = ReadSourceBytes(path, token);
            if (bytes.Length == 0) return "";
            if (IsZip(bytes)) bytes = ReadZipPayload(bytes, password, token);
            else DetectUnsupportedProtection(bytes);
            return DecodeText(bytes);
        }

        private static byte[] ReadSourceBytes(string path, CancellationToken token)
        {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is checked up front so an oversized file fails before reading.
                // ReadBounded enforces the same limit while reading, in case the file grows.
                // Passing 0 as the compressed size turns off the ratio check.
                if (input.Length > MaxSourceBytes) throw new InvalidDataException("The selected file exceeds the 128 MB safe input limit.");
                return ReadBounded(input, MaxSourceBytes, 0, token, "The selected file exceeds the 128 MB safe input limit.");
            }
        }

        /// <summary>
        /// The first file entry becomes the fallback. The first entry ending in .vcf or .vcard
        /// replaces it and stops the search. Size and ratio limits are checked against the entry
        /// header before decompressing, and again while streaming, because the header size can be
        /// unknown or wrong.
        /// </summary>
        private static byte[] ReadZipPayload(byte[] bytes, string password, CancellationToken token)
        {
            try
            {
                using (var memory = new MemoryStream(bytes, false))
                using (var zip = new ZipFile(memory))
                {
                    ZipEntry entry = null;
                    foreach (ZipEntry candidate in zip)
                    {
                        if (!candidate.IsFile) continue;
                        string ext = Path.GetExtension(candidate.Name);
                        if (entry == null || ext.Equals(".vcf", StringComparison.OrdinalIgnoreCase) || ext.Equals(".vcard", StringComparison.OrdinalIgnoreCase)) entry = candidate;
                        if (ext.Equals(".vcf", StringComparison.OrdinalIgnoreCase) || ext.Equals(".vcard", StringComparison.OrdinalIgnoreCase)) break;
                    }
                    if (entry == null) throw new ProtectedVCardException("ZIP", false, "The protected container does not contain a vCard file.");
                    if (entry.Size > MaxExpandedZipBytes) throw new InvalidDataException("The vCard inside the ZIP exceeds the 256 MB safe expanded-size limit.");
                    if (ExceedsZipExpansionRatio(entry.Size, entry.CompressedSize)) throw new InvalidDataException("The ZIP expansion ratio exceeds the safe 100:1 limit.");
                    // An encrypted entry with no password fails early with a flag that lets the
                    // caller ask for one. A positive AES key size separates the two encryption
                    // labels.
                    if (entry.IsCrypted && string.IsNullOrEmpty(password)) throw new ProtectedVCardException(entry.AESKeySize > 0 ? "ZIP/AES" : "ZIP/ZipCrypto", true, "This vCard is password-protected.");
                    zip.Password = password;
                    using (Stream input = zip.GetInputStream(entry))
                        return ReadBounded(input, MaxExpandedZipBytes, entry.CompressedSize, token, "The vCard inside the ZIP exceeds safe decompression limits.");
                }
            }
            catch (ProtectedVCardException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (ZipException ex) { throw new ProtectedVCardException("ZIP", true, "The password is incorrect or the encrypted vCard container is damaged.", ex); }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new ProtectedVCardException("ZIP", true, "The encrypted vCard could not be opened. Check the password and file integrity.", ex); }
        }

        /// <summary>
        /// Copies the stream in 80 KB chunks and polls the token before each read. The running
        /// total is checked against the byte limit and, when compressedBytes is positive, against
        /// the expansion ratio, so a stream that is too large fails once the limit is crossed
        /// without reading the rest.
        /// </summary>
        private static byte[] ReadBounded(Stream input, long maxBytes, long compressedBytes, CancellationToken token, string limitMessage)
        {
            using (var output = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    int read = input.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    total += read;
                    if (total > maxBytes) throw new InvalidDataException(limitMessage);
                    if (ExceedsZipExpansionRatio(total, compressedBytes)) throw new InvalidDataException("The ZIP expansion ratio exceeds the safe 100:1 limit.");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        private static bool ExceedsZipExpansionRatio(long expandedBytes, long compressedBytes)
        {
            // Unknown or non-positive sizes skip the check. Very large compressed sizes also skip
            // it, so compressedBytes * 100 cannot overflow.
            if (expandedBytes <= 0 || compressedBytes <= 0 || compressedBytes > long.MaxValue / MaxZipExpansionRatio) return false;
            return expandedBytes > compressedBytes * MaxZipExpansionRatio;
        }

        /// <summary>
        /// Only the first 4096 bytes are inspected. The armored OpenPGP and CMS markers are
        /// searched as ASCII text, and the binary checks follow. None of these cases can be opened
        /// with a password, so the exceptions are not flagged as password-protected.
        /// </summary>
        private static void DetectUnsupportedProtection(byte[] bytes)
        {
            int signatureLength = Math.Min(bytes.Length, 4096);
            string ascii = Encoding.ASCII.GetString(bytes, 0, signatureLength);
            if (ascii.IndexOf("-----BEGIN PGP MESSAGE-----", StringComparison.OrdinalIgnoreCase) >= 0 || LooksLikeBinaryPgp(bytes))
                throw new ProtectedVCardException("OpenPGP", false, "This file is OpenPGP-encrypted and requires the matching private key, not only a password. Decrypt it with the key owner’s PGP application, then open the resulting vCard.");
            if (ascii.IndexOf("application/pkcs7-mime", StringComparison.OrdinalIgnoreCase) >= 0 || ascii.IndexOf("-----BEGIN CMS", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new ProtectedVCardException("S/MIME/CMS", false, "This file is certificate-encrypted and requires the recipient’s private certificate. Decrypt it with the certificate owner’s application, then open the resulting vCard.");
            if (LooksOpaque(bytes))
                throw new ProtectedVCardException("Unknown encrypted or binary format", false, "This file appears encrypted or binary, but its protection format cannot be identified. A password cannot be applied safely until the creating application or format is known.");
        }

        private static bool IsZip(byte[] bytes) { return Starts(bytes, 0x50, 0x4B, 0x03, 0x04) || Starts(bytes, 0x50, 0x4B, 0x05, 0x06) || Starts(bytes, 0x50, 0x4B, 0x07, 0x08); }
        /// <summary>
        /// Requires the top bit of the first byte. If bit 0x40 is clear, the packet tag is read
        /// from bits 2–5 (old header format); otherwise it is the low six bits. Only a fixed set of
        /// tag values counts.
        /// </summary>
        private static bool LooksLikeBinaryPgp(byte[] bytes)
        {
            if (bytes.Length <= 2 || (bytes[0] & 0x80) == 0) return false;
            if ((bytes[0] & 0x40) == 0) return ((bytes[0] >> 2) & 0x0F) == 1 || ((bytes[0] >> 2) & 0x0F) == 3 || ((bytes[0] >> 2) & 0x0F) == 9;
            return (bytes[0] & 0x3F) == 1 || (bytes[0] & 0x3F) == 3 || (bytes[0] & 0x3F) == 18;
        }
        /// <summary>
        /// Samples up to 4096 bytes, and fewer than 16 is never opaque. Zero bytes also count as
        /// control bytes; tab through CR do not. With 4096 bytes, more than 204 zeros or more than
        /// 512 control bytes is enough, unless the data looks like UTF-16, where zeros are normal.
        /// </summary>
        private static bool LooksOpaque(byte[] bytes)
        {
            int length = Math.Min(bytes.Length, 4096); if (length < 16) return false;
            int control = 0, zeros = 0;
            for (int i = 0; i < length; i++) { if (bytes[i] == 0) zeros++; if (bytes[i] < 9 || (bytes[i] > 13 && bytes[i] < 32)) control++; }
            if (LooksUtf16(bytes, false) || LooksUtf16(bytes, true)) return false;
            return zeros > length / 20 || control > length / 8;
        }
        /// <summary>
        /// Byte-order marks are checked longest first, so the four-byte UTF-32LE mark is not taken
        /// for the two-byte UTF-16LE one. Without a mark, the UTF-16 heuristic is tried, then
        /// strict UTF-8, and only invalid UTF-8 falls back to Encoding.Default.
        /// </summary>
        private static string DecodeText(byte[] bytes)
        {
            if (bytes.Length == 0) return "";
            Encoding encoding; int offset = 0;
            if (Starts(bytes, 0xEF, 0xBB, 0xBF)) { encoding = new UTF8Encoding(false); offset = 3; }
            else if (Starts(bytes, 0xFF, 0xFE, 0x00, 0x00)) { encoding = new UTF32Encoding(false, false); offset = 4; }
            else if (Starts(bytes, 0x00, 0x00, 0xFE, 0xFF)) { encoding = new UTF32Encoding(true, false); offset = 4; }
            else if (Starts(bytes, 0xFF, 0xFE)) { encoding = Encoding.Unicode; offset = 2; }
            else if (Starts(bytes, 0xFE, 0xFF)) { encoding = Encoding.BigEndianUnicode; offset = 2; }
            else if (LooksUtf16(bytes, false)) encoding = Encoding.Unicode;
            else if (LooksUtf16(bytes, true)) encoding = Encoding.BigEndianUnicode;
            else
            {
                try { return new UTF8Encoding(false, true).GetString(bytes); }
                catch (DecoderFallbackException) { encoding = Encoding.Default; }
            }
            return encoding.GetString(bytes, offset, bytes.Length - offset);
        }
        private static bool Starts(byte[] bytes, params byte[] prefix) { if (bytes.Length < prefix.Length) return false; for (int i = 0; i < prefix.Length; i++) if (bytes[i] != prefix[i]) return false; return true; }
        /// <summary>
        /// Checks only the high-byte positions: odd indices for little-endian and even ones for
        /// big-endian. In a 200-byte sample, 100 positions are tested and more than 33 must be
        /// zero. ASCII encoded as UTF-16LE has zeros at all 100.
        /// </summary>
        private static bool LooksUtf16(byte[] bytes, bool big)
        {
            int length = Math.Min(bytes.Length, 200); if (length < 8) return false;
            int zeros = 0;
            for (int i = big ? 0 : 1; i < length; i += 2) if (bytes[i] == 0) zeros++;
            return zeros > length / 6;
        }

        /// <summary>
        /// NUL characters are removed and every line-break form becomes '\n'. A line is then merged
        /// into the previous one by the first rule that applies. A quoted-printable soft break
        /// drops the trailing '=' and joins the trimmed line: "NOTE;ENCODING=QUOTED-PRINTABLE:ab="
        /// plus "cd" gives "...:abcd". A leading space or tab is removed by standard folding.
        /// Unindented base64 lines are appended to a PHOTO property.
        /// </summary>
        private static List<string> Unfold(string text)
        {
            string[] physical = (text ?? "").Replace("\0", "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u2028', '\n').Replace('\u2029', '\n').Split('\n');
            List<string> result = new List<string>();
            foreach (string source in physical)
            {
                string line = source.TrimEnd();
                if (result.Count > 0 && result.Last().EndsWith("=") && result.Last().IndexOf("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase) >= 0)
                    result[result.Count - 1] = result.Last().Substring(0, result.Last().Length - 1) + line.TrimStart();
                else if (result.Count > 0 && (source.StartsWith(" ") || source.StartsWith("\t")))
                    result[result.Count - 1] += source.Substring(1);
                else if (result.Count > 0 && IsBase64Property(result.Last()) && LooksBase64(line))
                    result[result.Count - 1] += line.Trim();
                else result.Add(line);
            }
            return result;
        }
        private static bool IsBase64Property(string line) { return line.IndexOf("PHOTO", StringComparison.OrdinalIgnoreCase) >= 0 && (line.IndexOf("BASE64", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("ENCODING=B", StringComparison.OrdinalIgnoreCase) >= 0); }
        /// <summary>
        /// Requires at least 8 characters and a length that is a multiple of 4, so short text or a
        /// normal property line is not absorbed into a photo.
        /// </summary>
        private static bool LooksBase64(string line) { string s = line.Trim(); return s.Length >= 8 && s.Length % 4 == 0 && s.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '='); }

        private static string RepairProperty(string input)
        {
            string line = (input ?? "").Trim().Trim('\uFEFF');
            if (string.IsNullOrWhiteSpace(line) || IsBoundary(line)) return line;
            int colon = FindColon(line);
            if (colon < 1)
            {
                int equals = line.IndexOf('=');
                int tab = line.IndexOf('\t');
                int separator = equals > 0 ? equals : tab;
                if (separator > 0 && KnownLabel(line.Substring(0, separator))) line = line.Substring(0, separator) + ":" + line.Substring(separator + 1);
                else if (Email.IsMatch(line)) return "EMAIL:" + line;
                else if (Phone.IsMatch(line)) return "TEL:" + line;
                else if (Uri.IsWellFormedUriString(line, UriKind.Absolute)) return "URL:" + line;
                else return "NOTE:" + line;
                colon = FindColon(line);
            }
            string label = line.Substring(0, colon).Trim(); string value = line.Substring(colon + 1).Trim();
            int parameter = label.IndexOf(';'); string name = parameter < 0 ? label : label.Substring(0, parameter); string parameters = parameter < 0 ? "" : label.Substring(parameter);
            int dot = name.LastIndexOf('.'); string group = dot >= 0 ? name.Substring(0, dot + 1) : "";
            string property = dot >= 0 ? name.Substring(dot + 1) : name;
            return group + Canonical(property) + parameters + ":" + value;
        }
        private static string Canonical(string label)
        {
            // Whitespace, underscores and hyphens are removed before matching, so "E-mail", "e
            // mail" and "EMAIL" all give EMAIL, and "first_name" gives X-GIVENNAME.
            string key = Regex.Replace(label ?? "", @"[\s_\-]", "").ToUpperInvariant();
            switch (key)
            {
                case "NAME": case "FULLNAME": case "DISPLAYNAME": return "FN";
                case "LASTNAME": case "SURNAME": return "X-FAMILYNAME";
                case "FIRSTNAME": case "GIVENNAME": return "X-GIVENNAME";
                case "CELL": case "PHONENUMBER": case "PHONE": case "MOBILE": case "FAX": return "TEL";
                case "MAIL": case "EMAIL": case "EMAILADDRESS": return "EMAIL";
                case "COMPANY": case "ORGANISATION": case "ORGANIZATION": return "ORG";
                case "JOBTITLE": case "POSITION": return "TITLE";
                case "ADDRESS": return "ADR";
                case "HOMEPAGE": case "WEBSITE": case "WEB": return "URL";
                case "BIRTHDAY": case "DOB": return "BDAY";
                case "COMMENTS": case "COMMENT": case "NOTES": return "NOTE";
                // Unrecognised names are kept upper-cased with spaces and underscores removed but
                // hyphens kept, so X- names stay valid, and an empty name becomes X-UNKNOWN. This
                // lets ParseProperty's default branch store them as extra properties.
                default: return string.IsNullOrWhiteSpace(key) ? "X-UNKNOWN" : Regex.Replace(label, @"[\s_]", "").ToUpperInvariant();
            }
        }
        /// <summary>
        /// Only labels whose canonical form is in this list are turned into colon-separated
        /// properties by RepairProperty.
        /// </summary>
        private static bool KnownLabel(string label) { return new[] { "FN", "N", "TEL", "EMAIL", "ORG", "TITLE", "ADR", "URL", "BDAY", "NOTE", "VERSION" }.Contains(Canonical(label)); }

        /// <summary>
        /// Parameters are split with quotes respected and the group prefix is removed before the
        /// name is matched. Quoted-printable is recognized both from ENCODING= and from a bare
        /// QUOTED-PRINTABLE parameter. Single-valued fields such as FN, TITLE or BDAY keep the last
        /// occurrence. NOTE and unknown properties accumulate with line breaks. TEL and EMAIL skip
        /// duplicate values.
        /// </summary>
        private static void ParseProperty(ContactRecord c, string line)
        {
            int colon = FindColon(line); if (colon <= 0) return;
            string[] parts = SplitParameters(line.Substring(0, colon));
            string name = parts[0]; int dot = name.LastIndexOf('.'); if (dot >= 0) name = name.Substring(dot + 1); name = name.ToUpperInvariant();
            string[] ps = parts.Skip(1).ToArray(); string value = Decode(line.Substring(colon + 1), Param(ps, "CHARSET"), Param(ps, "ENCODING") ?? ps.FirstOrDefault(p => p.Trim().Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase))); string type = Types(ps);
            switch (name)
            {
                case "VERSION": c.Version = value.Trim(); break;
                case "FN": c.FormattedName = Unescape(value); break;
                // The structured name is split on unescaped semicolons into family, given,
                // additional, prefix and suffix; missing parts become "".
                case "N": { var x = SplitEscaped(value, ';'); c.FamilyName = Get(x, 0); c.GivenName = Get(x, 1); c.AdditionalName = Get(x, 2); c.Prefix = Get(x, 3); c.Suffix = Get(x, 4); break; }
                case "X-FAMILYNAME": c.FamilyName = Unescape(value); break;
                case "X-GIVENNAME": c.GivenName = Unescape(value); break;
                case "TEL": AddUnique(c.Phones, type, Unescape(StripPrefix(value, "tel:"))); break;
                case "EMAIL": AddUnique(c.Emails, type, Unescape(StripPrefix(value, "mailto:"))); break;
                case "ORG": c.Organization = Unescape(value.Replace(";", " / ")); break;
                case "TITLE": c.Title = Unescape(value); break;
                case "NOTE": c.Note = Join(c.Note, Unescape(value)); break;
                case "BDAY": c.Birthday = Unescape(value); break;
                case "URL": c.Url = Unescape(value); break;
                // Fewer than three components is treated as a free-form address and stored whole
                // as Street. Otherwise the seven positions are mapped in order, starting with the
                // PO box.
                case "ADR": { var x = SplitEscaped(value, ';'); c.Addresses.Add(x.Length < 3 ? new AddressValue { Type = type, Street = Unescape(value) } : new AddressValue { Type = type, PoBox = Get(x, 0), Extended = Get(x, 1), Street = Get(x, 2), Locality = Get(x, 3), Region = Get(x, 4), PostalCode = Get(x, 5), Country = Get(x, 6) }); break; }
                case "PHOTO": ReadPhoto(c, value, ps); break;
                case "BEGIN": case "END": break;
                default: AddExtra(c, name, Unescape(value)); break;
            }
        }

        /// <summary>
        /// Without FN, the name parts are joined as prefix, given, additional, family and suffix.
        /// Failing that, the organization, first email, first phone or "Recovered contact" is used.
        /// When neither given nor family name is set, FN is split at spaces: "Ada King Lovelace"
        /// gives the given name "Ada King" and the family name "Lovelace", and a single word
        /// becomes the given name.
        /// </summary>
        private static void Complete(ContactRecord c)
        {
            if (string.IsNullOrWhiteSpace(c.FormattedName)) c.FormattedName = string.Join(" ", new[] { c.Prefix, c.GivenName, c.AdditionalName, c.FamilyName, c.Suffix }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            if (string.IsNullOrWhiteSpace(c.FormattedName)) c.FormattedName = new[] { c.Organization, c.Emails.FirstOrDefault()?.Value, c.Phones.FirstOrDefault()?.Value, "Recovered contact" }.First(x => !string.IsNullOrWhiteSpace(x));
            if (string.IsNullOrWhiteSpace(c.GivenName) && string.IsNullOrWhiteSpace(c.FamilyName))
            {
                string[] parts = c.FormattedName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1) c.GivenName = parts[0]; else { c.GivenName = string.Join(" ", parts.Take(parts.Length - 1)); c.FamilyName = parts.Last(); }
            }
        }
        private static bool HasData(ContactRecord c) { return !string.IsNullOrWhiteSpace(c.FormattedName) || !string.IsNullOrWhiteSpace(c.GivenName) || !string.IsNullOrWhiteSpace(c.FamilyName) || c.Phones.Count > 0 || c.Emails.Count > 0 || c.Addresses.Count > 0 || !string.IsNullOrWhiteSpace(c.Organization) || !string.IsNullOrWhiteSpace(c.Note) || c.ExtraProperties.Count > 0; }
        /// <summary>
        /// Takes the first 2, 3 or 4 (optionally with .0 or .1) found anywhere in the value, so
        /// "2.1" stays "2.1" and "4" becomes "4.0". Everything else, including no match, becomes
        /// "3.0".
        /// </summary>
        private static string NormalizeVersion(string value) { var match = Regex.Match(value ?? "", @"[234](?:\.[01])?"); if (match.Success) return match.Value.StartsWith("2") ? "2.1" : match.Value.StartsWith("4") ? "4.0" : "3.0"; return "3.0"; }
        /// <summary>
        /// Splits on semicolons outside double quotes and keeps the quotes; always returns at least
        /// one element, the name.
        /// </summary>
        private static string[] SplitParameters(string value) { var result = new List<string>(); var current = new StringBuilder(); bool quoted = false; foreach (char c in value) { if (c == '"') quoted = !quoted; if (c == ';' && !quoted) { result.Add(current.ToString()); current.Clear(); } else current.Append(c); } result.Add(current.ToString()); return result.ToArray(); }
        /// <summary>
        /// Only quoted-printable values are decoded; all others are returned unchanged. The charset
        /// defaults to UTF-8, and an unknown charset or decoding failure also falls back to UTF-8.
        /// </summary>
        private static string Decode(string raw, string charset, string encoding)
        {
            if (!string.IsNullOrWhiteSpace(encoding) && (encoding.IndexOf("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase) >= 0 || encoding.Equals("Q", StringComparison.OrdinalIgnoreCase)))
            {
                byte[] bytes = QuotedPrintable(raw);
                try { return Encoding.GetEncoding(string.IsNullOrWhiteSpace(charset) ? "UTF-8" : charset).GetString(bytes); }
                catch { return Encoding.UTF8.GetString(bytes); }
            }
            return raw;
        }
        /// <summary>
        /// Converts "=XX" with two hex digits to that byte. Other characters up to 255 are taken as
        /// single bytes, and higher ones are UTF-8 encoded. A '=' not followed by two hex digits is
        /// kept literally.
        /// </summary>
        private static byte[] QuotedPrintable(string value) { var bytes = new List<byte>(); for (int i = 0; i < value.Length; i++) { if (value[i] == '=' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2])) { bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16)); i += 2; } else if (value[i] <= 255) bytes.Add((byte)value[i]); else bytes.AddRange(Encoding.UTF8.GetBytes(new[] { value[i] })); } return bytes.ToArray(); }
        /// <summary>
        /// Handles data: URIs, where the MIME type is the text before the first ';' or ',', and
        /// base64 parameters, where it comes from MEDIATYPE or TYPE. Whitespace is removed before
        /// decoding. Invalid base64 clears the bytes but keeps any MIME type already set. Other
        /// photo values, such as plain URLs, are ignored.
        /// </summary>
        private static void ReadPhoto(ContactRecord c, string value, string[] ps)
        {
            try
            {
                if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    int comma = value.IndexOf(',');
                    if (comma > 0) { c.PhotoMimeType = value.Substring(5, comma - 5).Split(';')[0]; c.PhotoBytes = Convert.FromBase64String(NoWhitespace(value.Substring(comma + 1))); }
                }
                else if (ps.Any(p => p.IndexOf("BASE64", StringComparison.OrdinalIgnoreCase) >= 0 || p.Equals("ENCODING=B", StringComparison.OrdinalIgnoreCase))) { c.PhotoBytes = Convert.FromBase64String(NoWhitespace(value)); c.PhotoMimeType = Param(ps, "MEDIATYPE") ?? Param(ps, "TYPE"); }
            }
            catch (FormatException) { c.PhotoBytes = null; }
        }
        /// <summary>
        /// Trims the value and skips it when empty or equal, ignoring case, to one already stored;
        /// the first type seen for a value is kept.
        /// </summary>
        private static void AddUnique(IList<ContactValue> list, string type, string value) { value = (value ?? "").Trim(); if (value.Length > 0 && !list.Any(x => x.Value.Equals(value, StringComparison.OrdinalIgnoreCase))) list.Add(new ContactValue { Type = type, Value = value }); }
        /// <summary>
        /// Empty values are ignored; a repeated name is appended on a new line rather than
        /// overwritten.
        /// </summary>
        private static void AddExtra(ContactRecord c, string name, string value) { if (string.IsNullOrWhiteSpace(value)) return; if (!c.ExtraProperties.ContainsKey(name)) c.ExtraProperties[name] = value; else c.ExtraProperties[name] = Join(c.ExtraProperties[name], value); }
        private static string Join(string a, string b) { return string.IsNullOrWhiteSpace(a) ? b : (string.IsNullOrWhiteSpace(b) ? a : a + Environment.NewLine + b); }
        private static bool IsBoundary(string line) { return IsBegin(line) || IsEnd(line); }
        private static bool IsBegin(string line) { return Regex.IsMatch(line ?? "", @"^\s*BEGIN\s*[:=]\s*VCARD\s*$", RegexOptions.IgnoreCase); }
        private static bool IsEnd(string line) { return Regex.IsMatch(line ?? "", @"^\s*END\s*[:=]\s*VCARD\s*$", RegexOptions.IgnoreCase); }
        private static bool IsProperty(string line, string property) { int colon = FindColon(line ?? ""); if (colon < 1) return false; string name = line.Substring(0, colon); int parameter = name.IndexOf(';'); if (parameter >= 0) name = name.Substring(0, parameter); int dot = name.LastIndexOf('.'); if (dot >= 0) name = name.Substring(dot + 1); return name.Trim().Equals(property, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Returns the first colon that is neither inside double quotes nor preceded by an
        /// unescaped backslash, so 'X-A;LABEL="a:b":v' splits at the last colon. A doubled
        /// backslash cancels itself, so the colon in "\\:" still counts.
        /// </summary>
        private static int FindColon(string value) { bool escaped = false, quoted = false; for (int i = 0; i < value.Length; i++) { if (value[i] == '"' && !escaped) quoted = !quoted; if (value[i] == ':' && !escaped && !quoted) return i; escaped = value[i] == '\\' && !escaped; } return -1; }
        /// <summary>
        /// Matches keys ignoring case and returns the first value with whitespace and surrounding
        /// quotes removed, or null when the key is absent.
        /// </summary>
        private static string Param(IEnumerable<string> ps, string key) { foreach (string p in ps) { int i = p.IndexOf('='); if (i > 0 && p.Substring(0, i).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return p.Substring(i + 1).Trim().Trim('"'); } return null; }
        /// <summary>
        /// Collects comma-separated TYPE values and bare parameters other than PREF and
        /// QUOTED-PRINTABLE, as in "TEL;WORK;VOICE". "TYPE=work,voice;PREF" gives "work, voice".
        /// </summary>
        private static string Types(IEnumerable<string> ps) { var values = new List<string>(); foreach (string p in ps) { int i = p.IndexOf('='); if (i > 0 && p.Substring(0, i).Trim().Equals("TYPE", StringComparison.OrdinalIgnoreCase)) values.AddRange(p.Substring(i + 1).Trim('"').Split(',')); else if (i < 0 && !p.Equals("PREF", StringComparison.OrdinalIgnoreCase) && !p.Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase)) values.Add(p); } return string.Join(", ", values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)); }
        /// <summary>
        /// Each part is unescaped after splitting, so an escaped delimiter ends up as a literal
        /// character in the part. Always returns at least one element.
        /// </summary>
        private static string[] SplitEscaped(string value, char delimiter) { var result = new List<string>(); var current = new StringBuilder(); bool escaped = false; foreach (char c in value) { if (c == delimiter && !escaped) { result.Add(Unescape(current.ToString())); current.Clear(); } else { current.Append(c); escaped = c == '\\' && !escaped; } } result.Add(Unescape(current.ToString())); return result.ToArray(); }
        private static string Get(string[] a, int i) { return i < a.Length ? a[i] : ""; }
        private static string StripPrefix(string value, string prefix) { return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? value.Substring(prefix.Length) : value; }
        private static string NoWhitespace(string value) { return new string((value ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()); }
        /// <summary>
        /// Backslash escapes are replaced in one left-to-right pass, so "\\\\n" becomes a literal
        /// backslash followed by n, not a newline.
        /// </summary>
        private static string Unescape(string value) { return Regex.Replace(value ?? "", @"\\([nN,;:\\])", m => m.Groups[1].Value == "n" || m.Groups[1].Value == "N" ? "\n" : m.Groups[1].Value); }

        /// <summary>
        /// Lets Parse return contacts and report together from the worker thread; a null report is
        /// stored as None.
        /// </summary>
        private sealed class ReadOutcome
        {
            public ReadOutcome(IReadOnlyList<ContactRecord> contacts, VCardRecoveryReport report)
            {
                Contacts = contacts;
                Report = report ?? VCardRecoveryReport.None;
            }

            public IReadOnlyList<ContactRecord> Contacts { get; }
            public VCardRecoveryReport Report { get; }
        }
    }
}
