namespace VCardVcfViewer.Domain;

public sealed class AddressValue
{
    public string? Type { get; set; }

    public string? PoBox { get; set; }

    public string? Extended { get; set; }

    public string? Street { get; set; }

    public string? Locality { get; set; }

    public string? Region { get; set; }

    public string? PostalCode { get; set; }

    public string? Country { get; set; }

    /// <summary>
    /// The address on one line: the non-blank parts, trimmed, joined by ", ".
    /// </summary>
    public string Display =>
        string.Join(", ", new[] { PoBox, Extended, Street, Locality, Region, PostalCode, Country }.WhereNotBlank());
}
