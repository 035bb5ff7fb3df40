/*
 * Tests licence handling: key-format rejection, how LicenseService reads a server reply or an HTTP
 * failure, and the source limit of the free licence. The server is replaced by a fake message
 * handler, so no network is used. LicenseManager.Instance is shared by the whole process, and
 * these tests expect it to remain on a non-valid, free licence.
 */
using System.Net;
using System.Text;
using AudioSupervisor.Core.Services;
using Xunit;

namespace AudioSupervisor.Tests;

public class LicenseTests
{
    /// <summary>
    /// Answers every request with the same status and JSON body, and counts how many requests it
    /// received.
    /// </summary>
    private sealed class ServerHandler(HttpStatusCode status, string json) : HttpMessageHandler
    {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            });
        }
    }

    [Fact]
    public async Task KeyInWrongFormatIsRefused()
    {
        // The key has too few characters for the expected format, so it is refused before any
        // activation takes place. The current licence stays invalid.
        var (success, message) = await LicenseManager.Instance.ActivateLicenseAsync("AP-123-4567");

        Assert.False(success);
        Assert.Contains("Format de clé de licence invalide", message);
        Assert.False(LicenseManager.Instance.CurrentLicense.IsValid);
    }

    [Fact]
    public async Task RefusingServerGivesFreeLicenceWithItsReason()
    {
        var refusing = new ServerHandler(HttpStatusCode.OK, "{\"status\":\"free\",\"reason\":\"revoked\"}");
        // The key has a valid format. A 200 reply whose status is "free" is expected to give a
        // free licence that carries the server's reason and a limit of 2 streams.
        var license = await new LicenseService(new HttpClient(refusing)).VerifyLicenseAsync("AP-1234-5678-9ABC");

        Assert.Equal(1, refusing.Requests);
        Assert.True(license.IsFree);
        Assert.Equal("revoked", license.Reason);
        Assert.Equal(2, license.MaxStreams);

        // An HTTP 500 also falls back to a free licence, and its reason starts with "Erreur HTTP".
        var failing = new ServerHandler(HttpStatusCode.InternalServerError, "panne");
        var fallback = await new LicenseService(new HttpClient(failing)).VerifyLicenseAsync("AP-1234-5678-9ABC");
        Assert.True(fallback.IsFree);
        Assert.StartsWith("Erreur HTTP", fallback.Reason);
    }

    [Fact]
    public void FreeLicenceRefusesTheThirdSource()
    {
        // The argument is the number of sources that already exist: with 1 another can be added,
        // with 2 the free limit is reached.
        Assert.True(LicenseManager.Instance.CanAddSource(1));
        Assert.False(LicenseManager.Instance.CanAddSource(2));
        Assert.Contains("maximum 2 sources", LicenseManager.Instance.GetSourceLimitMessage());
    }
}
