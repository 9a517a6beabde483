// Stand-in for the vendor's licence server (HttpsLicenseApiClient's POST activate / validate /
// deactivate), which cannot be had. An in-process HttpMessageHandler: nothing goes on the network.
// It refuses every request, in the server's own answer shape, so a licence never comes from here:
//   activate   -> 403 {"status":"invalid_license","error":"invalid_credentials"}
//   validate   -> 403 {"status":"invalid_license","error":"device_not_active"}
//   deactivate -> 403 {"status":"invalid_license","error":"activation_not_found"}
// It depends on nothing but System.Net.Http, so it compiles wherever it is included.
using System.Net;
using System.Text;

namespace DorvaRo.Stubs.LicenseServer;

public sealed class RefusingLicenseServer : HttpMessageHandler
{
    /// <summary>Paths of the requests received, in order.</summary>
    public List<string> Requests { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri?.AbsolutePath ?? "";
        lock (Requests) Requests.Add(path);
        var error = path.EndsWith("/activate", StringComparison.Ordinal) ? "invalid_credentials"
            : path.EndsWith("/validate", StringComparison.Ordinal) ? "device_not_active"
            : "activation_not_found";
        var body = "{\"status\":\"invalid_license\",\"error\":\"" + error + "\",\"message\":\"Refused by the licence server stand-in.\"}";
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            RequestMessage = request,
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        });
    }
}
