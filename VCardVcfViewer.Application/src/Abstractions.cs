/*
 * Declares the application layer's contracts for reading vCard files into contact records,
 * reporting whether a read needed repair, flagging password-protected input, licensing, exporting
 * contacts to CSV or vCard, and keeping user settings. The repair outcome is read from its own
 * contract's property rather than returned with the contacts.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VCardVcfViewer.Domain;

namespace VCardVcfViewer.Application;

#region Application-facing service contracts
public interface IVCardReader
{
    Task<IReadOnlyList<ContactRecord>> ReadAsync(string filePath, CancellationToken cancellationToken);
    /// <summary>
    /// The password is nullable, so callers can use this overload whether or not they hold a
    /// password.
    /// </summary>
    Task<IReadOnlyList<ContactRecord>> ReadAsync(string filePath, string? password, CancellationToken cancellationToken);
}

public interface IVCardRecoveryReporter
{
    VCardRecoveryReport LastRecoveryReport { get; }
}

public sealed class VCardRecoveryReport
{
    /// <summary>
    /// Shared instance meaning no repair happened, with an empty message.
    /// </summary>
    public static readonly VCardRecoveryReport None = new(false, string.Empty);

    public VCardRecoveryReport(bool wasRepaired, string message)
    {
        WasRepaired = wasRepaired;
        // A null message becomes an empty string, so Message is never null.
        Message = message ?? string.Empty;
    }

    public bool WasRepaired { get; }
    public string Message { get; }
}

// Stable exception/result surface for desktop use cases.
public sealed class ProtectedVCardException : System.IO.IOException
{
    /// <summary>
    /// Deriving from IOException lets handlers that catch IOException also catch this case; the
    /// protection format may be null.
    /// </summary>
    public ProtectedVCardException(string? protectionFormat, bool passwordSupported, string message, System.Exception? innerException = null)
        : base(message, innerException)
    {
        ProtectionFormat = protectionFormat;
        PasswordSupported = passwordSupported;
    }

    public string? ProtectionFormat { get; }
    public bool PasswordSupported { get; }
}

public interface ILicenseService
{
    string Status { get; }
    bool IsActivated { get; }
    string LicensedTo { get; }
    string LicenseType { get; }
    string ValidUntil { get; }
    string DevicesUsed { get; }
    string MaskedKey { get; }
    Task ValidateStoredLicenseAsync(CancellationToken cancellationToken);
    Task ActivateAsync(string key, CancellationToken cancellationToken);
}

// Narrow export surface for CSV/VCF exports.
public interface IContactExportService
{
    Task ExportCsvAsync(IEnumerable<ContactRecord> contacts, string outputPath, CancellationToken cancellationToken);
    Task ExportVCardAsync(IEnumerable<ContactRecord> contacts, string outputPath, CancellationToken cancellationToken);
}

public interface IUserSettingsService
{
    string Theme { get; set; }
    bool RememberLastFolder { get; set; }
    string? LastFolder { get; set; }
    void Save();
}
#endregion
