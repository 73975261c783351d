/*
 * Checks that user settings round-trip through a file and revert to defaults when that file is
 * corrupt, and that licence activation and validation report their status correctly against a
 * local address. FreeAddress returns an address with no listener, so each licence test decides
 * whether a server answers by whether it starts the LicenseServer stub there.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VCardVcfViewer.Infrastructure;
using VCardVcfViewer.Stubs;
using Xunit;

namespace VCardVcfViewer.Tests;

public class SettingsAndLicenseTests : TempFolder
{
    [Fact]
    public void SettingsSavedAreReadBackAndAnUnreadableFileGivesDefaults()
    {
        var first = new FileUserSettingsService(Folder) { Theme = "Dark", RememberLastFolder = false, LastFolder = "/home/ann" };
        first.Save();

        var second = new FileUserSettingsService(Folder);
        Assert.Equal(("Dark", false, "/home/ann"), (second.Theme, second.RememberLastFolder, second.LastFolder));

        // Replaces the saved settings.json with broken JSON, so a fresh instance must fall back to
        // the defaults instead of throwing.
        Write("settings.json", "{ not json");
        var fallback = new FileUserSettingsService(Folder);
        Assert.Equal(("Light", true, (string?)null), (fallback.Theme, fallback.RememberLastFolder, fallback.LastFolder));
    }

    [Fact]
    public async Task ActivationIsRefusedByTheServerAndNothingIsStored()
    {
        string address = FreeAddress();
        using var server = new LicenseServer(address);
        var license = new FileLicenseService(Folder, address);

        // The stub refuses the key, and the exception message must be the same text the service
        // puts in Status.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => license.ActivateAsync("ABCD-EFGH-1234", CancellationToken.None));

        Assert.False(license.IsActivated);
        Assert.Contains(LicenseServer.Reason, license.Status);
        Assert.Equal(license.Status, error.Message);
        // A refused activation must write no licence file into the folder.
        Assert.Empty(Directory.GetFiles(Folder));
    }

    [Fact]
    public async Task BlankKeyIsRefusedBeforeAnyRequest()
    {
        var license = new FileLicenseService(Folder, FreeAddress());

        // Nothing listens at this address, so getting an ArgumentException rather than a
        // connection failure shows the blank key is rejected before any request is made.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => license.ActivateAsync("  ", CancellationToken.None));

        Assert.Equal("Enter a licence key to activate.", error.Message);
        Assert.Equal("Not activated", license.Status);
    }

    [Fact]
    public async Task StoredLicenseIsCheckedWithTheServerWithoutThrowing()
    {
        string address = FreeAddress();
        var license = new FileLicenseService(Folder, address);
        await license.ValidateStoredLicenseAsync(CancellationToken.None);
        Assert.Equal("Not activated", license.Status);

        Write("license.json", "{\"Key\":\"ABCD-EFGH-1234\"}");
        await license.ValidateStoredLicenseAsync(CancellationToken.None);
        // A stored key with no listener at the address gives an unreachable status instead of an
        // exception.
        Assert.StartsWith("The licence server could not be reached", license.Status);

        // The stub answers only inside this using, so this third check is the one that gets the
        // refusal text.
        using (new LicenseServer(address))
            await license.ValidateStoredLicenseAsync(CancellationToken.None);
        Assert.Equal("Licence refused: " + LicenseServer.Reason, license.Status);
        Assert.False(license.IsActivated);
    }

    internal static string FreeAddress()
    {
        // Port 0 lets the OS choose a free port; stopping the probe releases it, so a
        // LicenseServer can bind that port later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://localhost:{port}/";
    }
}
