/*
 * Sends the licence key and this machine's name as JSON to the server's activate or validate
 * endpoint, and turns the answer into the read-only properties the view model shows. ActivateAsync
 * saves the trimmed key to license.json only after the server accepts it.
 * ValidateStoredLicenseAsync reads that file back and asks the server again. Both go through
 * CheckAsync, which sets the status properties. Failures to reach or read the server become text
 * in Status rather than exceptions, except that ActivateAsync turns a failed check into an
 * InvalidOperationException carrying Status.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VCardVcfViewer.Application;

namespace VCardVcfViewer.Infrastructure
{
    /// <summary>
    /// Activates and validates the licence key on the licence server, and keeps the activated key
    /// in license.json beside the settings. Nothing here accepts a key without the server.
    /// </summary>
    public sealed class FileLicenseService : ILicenseService
    {
        public const string DefaultServerAddress = "http://localhost:5087/";
        /// <summary>
        /// One client is shared by every instance. Its 15-second timeout shows up as a
        /// TaskCanceledException, which CheckAsync reports as the server not answering in time.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly string licensePath;
        private readonly Uri server;

        public FileLicenseService(string folder = null, string serverAddress = DefaultServerAddress)
        {
            // license.json sits in the same folder as settings.json unless a folder is passed,
            // which is how the tests keep it in their own folder.
            licensePath = Path.Combine(folder ?? FileUserSettingsService.DefaultFolder, "license.json");
            // Actions are resolved against this base URI, so a base ending in a slash gains the
            // action as a final path segment.
            server = new Uri(serverAddress);
        }

        public string Status { get; private set; } = "Not activated";
        public bool IsActivated { get; private set; }
        public string LicensedTo { get; private set; } = string.Empty;
        public string LicenseType { get; private set; } = string.Empty;
        public string ValidUntil { get; private set; } = string.Empty;
        public string DevicesUsed { get; private set; } = string.Empty;
        public string MaskedKey { get; private set; } = string.Empty;

        /// <summary>
        /// Never throws for a refusal or an unreachable server: App awaits this before the main
        /// window exists. The reason goes into Status instead.
        /// </summary>
        public async Task ValidateStoredLicenseAsync(CancellationToken cancellationToken)
        {
            StoredLicense stored = null;
            // A missing, unreadable or malformed file leaves stored null, which is treated the
            // same as having no saved key.
            try { stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(licensePath)); }
            catch (Exception) { }
            if (string.IsNullOrWhiteSpace(stored?.Key)) { Status = "Not activated"; return; }
            await CheckAsync("validate", stored.Key, cancellationToken).ConfigureAwait(false);
        }

        public async Task ActivateAsync(string key, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Enter a licence key to activate.");
            // The trimmed key is both what the server checks and what gets saved.
            key = key.Trim();
            // Nothing is written when the check fails; the exception carries the reason that
            // CheckAsync left in Status.
            if (!await CheckAsync("activate", key, cancellationToken).ConfigureAwait(false)) throw new InvalidOperationException(Status);
            // The folder may not exist yet on a first activation, so it is created before the
            // write.
            Directory.CreateDirectory(Path.GetDirectoryName(licensePath));
            File.WriteAllText(licensePath, JsonSerializer.Serialize(new StoredLicense(key)));
        }

        private async Task<bool> CheckAsync(string action, string key, CancellationToken cancellationToken)
        {
            // Cleared first so that every failing path below leaves IsActivated false; LicensedTo
            // and the other details keep their earlier values on failure.
            IsActivated = false;
            try
            {
                // Web options write camelCase names, so the properties go out as key and device.
                string request = JsonSerializer.Serialize(new LicenseRequest(key, Environment.MachineName), JsonSerializerOptions.Web);
                using (var content = new StringContent(request, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await Http.PostAsync(new Uri(server, action), content, cancellationToken).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    // The body is read before the status check so that a refusal can show the
                    // server's message. An empty body gives no answer, and a body that isn't JSON
                    // throws JsonException.
                    LicenseAnswer answer = body.Length == 0 ? null : JsonSerializer.Deserialize<LicenseAnswer>(body, JsonSerializerOptions.Web);
                    if (!response.IsSuccessStatusCode)
                    {
                        // Falls back to the HTTP reason phrase when the body carried no message.
                        Status = "Licence refused: " + (answer?.Message ?? response.ReasonPhrase);
                        return false;
                    }
                    LicensedTo = answer?.LicensedTo ?? string.Empty;
                    LicenseType = answer?.LicenseType ?? string.Empty;
                    ValidUntil = answer?.ValidUntil ?? string.Empty;
                    DevicesUsed = answer?.DevicesUsed ?? string.Empty;
                    // Only the last four characters are kept, so "ABCD-1234" becomes "****1234"; a
                    // key shorter than four is shown whole after the stars.
                    MaskedKey = "****" + key.Substring(Math.Max(0, key.Length - 4));
                    IsActivated = true;
                    Status = "Licence active";
                    return true;
                }
            }
            catch (HttpRequestException error) { Status = "The licence server could not be reached: " + error.Message; }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { Status = "The licence server did not answer in time."; }
            catch (JsonException) { Status = "The licence server's answer could not be read."; }
            // Reached only from the catch blocks. A TaskCanceledException caused by the caller's
            // own token is not caught and propagates.
            return false;
        }

        private sealed record StoredLicense(string Key);

        private sealed record LicenseRequest(string Key, string Device);

        private sealed record LicenseAnswer(string Message, string LicensedTo, string LicenseType, string ValidUntil, string DevicesUsed);
    }
}
