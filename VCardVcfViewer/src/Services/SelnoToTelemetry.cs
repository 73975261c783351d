using System.Diagnostics;

namespace VCardVcfViewer.Services;

/// <summary>
/// Opens the install or uninstall page in the default browser.
/// </summary>
public static class SelnoToTelemetry
{
    // Placeholders: the real pages' addresses are not known, so these stand under the reserved
    // documentation host example.com.
    private const string InstallPageUrl = "https://example.com/vcard-vcf-viewer/install";
    private const string UninstallPageUrl = "https://example.com/vcard-vcf-viewer/uninstall";

    public static void OpenInstallPage() => Open(InstallPageUrl);

    public static void OpenUninstallPage() => Open(UninstallPageUrl);

    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
