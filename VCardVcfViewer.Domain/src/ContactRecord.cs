/*
 * Holds one contact's data: identity and text fields, a photo, lists of phones, emails and
 * addresses, and extra properties. It also derives a display name and first phone and email from
 * those fields. ContactValue pairs a value with an optional type label, and a string extension
 * yields trimmed non-blank values.
 */
using System;
using System.Collections.Generic;

namespace VCardVcfViewer.Domain;

public sealed class ContactRecord
{
    public string? SourceFile { get; set; }

    public DateTime? SourceLastModified { get; set; }

    public string RawVCard { get; set; }

    public string? Version { get; set; }

    public string? FormattedName { get; set; }

    public string? GivenName { get; set; }

    public string? FamilyName { get; set; }

    public string? AdditionalName { get; set; }

    public string? Prefix { get; set; }

    public string? Suffix { get; set; }

    public string? Organization { get; set; }

    public string? Title { get; set; }

    public string? Note { get; set; }

    public string? Birthday { get; set; }

    public string? Url { get; set; }

    public byte[]? PhotoBytes { get; set; }

    public string? PhotoMimeType { get; set; }

    public IList<ContactValue> Phones { get; } = new List<ContactValue>();

    public IList<ContactValue> Emails { get; } = new List<ContactValue>();

    public IList<AddressValue> Addresses { get; } = new List<AddressValue>();

    /// <summary>
    /// Keys are compared ignoring case, so "X-Foo" and "x-foo" share one entry.
    /// </summary>
    public IDictionary<string, string> ExtraProperties { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A FormattedName with any non-whitespace character wins; otherwise the given and family names
    /// are joined with a space and trimmed. For example, a null given name with "Smith" gives
    /// "Smith", and both null give an empty string.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(FormattedName)
            ? FormattedName!
            : string.Join(" ", new[] { GivenName, FamilyName }).Trim();

    /// <summary>
    /// Takes the first phone's value, or an empty string when there are no phones.
    /// </summary>
    public string PrimaryPhone => Phones.Count > 0 ? Phones[0].Value : string.Empty;

    public string PrimaryEmail => Emails.Count > 0 ? Emails[0].Value : string.Empty;
}

public sealed class ContactValue
{
    public string? Type { get; set; }

    public string Value { get; set; }

    public override string ToString()
    {
        // Type "work" with Value "555" gives "work: 555"; a blank Type gives just "555".
        return string.IsNullOrWhiteSpace(Type) ? Value : $"{Type}: {Value}";
    }
}

internal static class EnumerableTextExtensions
{
    public static IEnumerable<string> WhereNotBlank(this IEnumerable<string?> values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Null, empty and whitespace-only values are skipped, and kept values lose
                // surrounding whitespace.
                yield return value!.Trim();
            }
        }
    }
}
