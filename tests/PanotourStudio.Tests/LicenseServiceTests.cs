/*
 * Runs LicenseService against an HTTP endpoint on the port of the configured LicenseServer setting
 * and checks that editing and export are refused unless a signed answer the program trusts comes
 * back. The constructor points the static IssueRequest at a signer with the test's own key, and
 * each test sets it again since xUnit makes a new instance per test.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using App.Support;
using PanotourStudio.Models;
using PanotourStudio.Services;
using PanotourStudio.Stubs;

namespace PanotourStudio.Tests;

public class LicenseServiceTests
{
    private static readonly int Port = new Uri(AppSettings.Get("LicenseServer")).Port;
    private static readonly RSA DeviceKey = RSA.Create(2048);

    // The stored device key needs Windows DPAPI, so requests are signed with a key of the test's own.
    public LicenseServiceTests() =>
        LicenseService.IssueRequest = (first, second, third) => DeviceIdentity.IssueSignedRecord(DeviceKey, first, second, third, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    [Fact]
    public async Task StandIn_RefusesEditingAndExport_AndOnlyTheFirstSceneMayBeAdded()
    {
        // With the server started here answering, editing and export are both refused; the
        // web-protection rule then allows a scene only while the project has none.
        using var server = LicenseServerStandIn.Start(Port);
        Assert.False((await LicenseService.CheckEditingAsync()).AllowEditing);
        Assert.False((await LicenseService.RequestExportAsync(new TourProject(), "out")).CanExportScene);

        var project = new TourProject();
        Assert.Null(WebProtectionService.WebProtectionError(project, new TourScene(), out var error));
        Assert.Null(error);
        project.Scenes.Add(new TourScene());
        Assert.NotNull(WebProtectionService.WebProtectionError(project, new TourScene(), out error));
    }

    [Fact]
    public async Task AnswerSignedByAKeyTheProgramDoesNotTrust_IsRefused()
    {
        using var serverKey = RSA.Create(2048);
        // The listener takes the port the service calls and serves one request; the task is
        // awaited after the check so an error inside it fails the test.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{Port}/");
        listener.Start();
        var answering = Task.Run(async () =>
        {
            // A well-formed, current, allowing answer for this device and challenge: only its key is wrong.
            var context = await listener.GetContextAsync();
            using var request = await JsonDocument.ParseAsync(context.Request.InputStream);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var (payload, signature) = LicenseProtocolTests.Sign(LicenseProtocolTests.Answer(c =>
            {
                c["machineFingerprint"] = request.RootElement.GetProperty("fingerprint").GetString();
                c["challenge"] = request.RootElement.GetProperty("second").GetString();
                (c["issuedAt"], c["expiresAt"]) = (now, now + 120);
            }), serverKey);
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { payload, signature });
            context.Response.Close();
        });

        var check = await LicenseService.CheckEditingAsync();
        await answering;
        // The reason must be the signature failure, not a network or format error.
        Assert.False(check.Allowed);
        Assert.Equal("授权服务器的答复未通过签名校验。", check.Reason);
    }

    [Theory]
    [InlineData(null)] // no server configured
    [InlineData("http://localhost:1/")] // nothing answers
    public async Task NoServerOrNoAnswer_IsRefused(string server)
    {
        // Server is static, so the configured value is restored in finally; later tests would
        // otherwise see null or port 1.
        var configured = LicenseService.Server;
        LicenseService.Server = server;
        try
        {
            var check = await LicenseService.CheckEditingAsync();
            Assert.False(check.Allowed);
            Assert.NotEmpty(check.Reason);
        }
        finally { LicenseService.Server = configured; }
    }
}
