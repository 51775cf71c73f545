/*
 * Tests the HTTP clients for the platform API: provisioning updates, activation requests,
 * self-service membership, licence renewal by one-time code, contact preferences and tenant user
 * roles. Each client gets an HttpClient whose pipeline puts PlatformApiConnectivityHandler in
 * front of a ScriptedHandler from KillSwitchEnforcerTests. Every test thus fixes the server's
 * replies in order and then checks both the parsed results and the logged "METHOD path body"
 * lines. Error replies and refused connections must surface as InvalidOperationException with a
 * readable message, while the provisioning checker instead leaves the local file as it was.
 */
using System.Net;
using Calritix.Platform.ActivationClient;
using static Calritix.Platform.Tests.KillSwitchEnforcerTests;

namespace Calritix.Platform.Tests;

public sealed class PlatformClientTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh file name, so tests never touch each other's file.
    /// </summary>
    private readonly string file = Path.Combine(Path.GetTempPath(), $"calritix-provisioning-{Guid.NewGuid():N}.enc");

    /// <summary>
    /// File.Delete does nothing when the file was never created, so tests that fail early still
    /// dispose cleanly.
    /// </summary>
    public void Dispose() => File.Delete(file);

    // As the hosts compose every platform client: base address plus PlatformApiConnectivityHandler.
    private static HttpClient Client(ScriptedHandler handler)
        => new(new PlatformApiConnectivityHandler { InnerHandler = handler }) { BaseAddress = new Uri("http://platform.test") };

    [Fact]
    public async Task ProvisioningUpdateReplacesFile()
    {
        File.WriteAllText(file, "old");
        var handler = new ScriptedHandler(
            Json("""{"version":4,"publishedAtUtc":null}"""),
            Json("""{"encFileContent":"new-content","version":4,"publishedAtUtc":null}"""));

        // With local version 3, the checker asks the version endpoint, sees 4, fetches the content
        // and writes it into the file. Afterwards no file with the ".new" suffix remains beside
        // it.
        var result = await new ProvisioningUpdateChecker(new HttpProvisioningUpdateClient(Client(handler)))
            .CheckAndApplyAsync("BVAS", file, 3);

        Assert.Equal(ProvisioningUpdateResult.Applied(4), result);
        Assert.Equal("new-content", File.ReadAllText(file));
        Assert.False(File.Exists(file + ".new"));
        // Requests without content are logged with a trailing space, because the body part is
        // empty.
        Assert.Equal(["GET /api/products/BVAS/provisioning/version ", "GET /api/products/BVAS/provisioning/content "], handler.Requests);
    }

    [Theory]
    [InlineData("""{"version":3}""", null)] // not newer than the local file
    [InlineData("""{"version":4}""", """{"encFileContent":" ","version":4}""")] // blank content
    [InlineData("""{"version":4}""", """{"encFileContent":"x","version":2}""")] // content older than announced
    [InlineData(null, null)] // server unreachable
    public async Task ProvisioningFileKeptWithoutUsableUpdate(string? version, string? content)
    {
        File.WriteAllText(file, "old");
        var handler = new ScriptedHandler(
            version is null ? Unreachable : Json(version),
            content is null ? Unreachable : Json(content));

        // Each case gives the checker a reason to stop: 3 is not newer than the local 3, the
        // content is blank, the content's version 2 is below the announced 4, or the first request
        // fails. In every case the result is NoUpdate, "old" stays in the file, and an unreachable
        // server does not throw.
        var result = await new ProvisioningUpdateChecker(new HttpProvisioningUpdateClient(Client(handler)))
            .CheckAndApplyAsync("BVAS", file, 3);

        Assert.Equal(ProvisioningUpdateResult.NoUpdate, result);
        Assert.Equal("old", File.ReadAllText(file));
    }

    [Fact]
    public async Task ActivationRequestIsSubmittedAndRejectionsReadable()
    {
        var requestId = Guid.NewGuid();
        var handler = new ScriptedHandler(
            Json($$"""{"requestId":"{{requestId}}","status":"PendingOtp","requiresUserOtp":true}"""),
            Json("""{"title":"Bad Request","detail":"Vergi numarası geçersiz."}""", HttpStatusCode.BadRequest),
            // A chunked problem body: no content length is known, the details are still read.
            _ => new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("""{"title":"Bad Request"}""") { Headers = { ContentLength = null } } },
            Json("", HttpStatusCode.Conflict),
            Unreachable);
        // Five scripted replies serve five SubmitAsync calls in order: accepted, 400 with detail,
        // 400 with only a title, 409 with an empty body, then a refused connection.
        var client = new HttpActivationRequestClient(Client(handler));
        var submission = new ActivationRequestSubmission(
            "BVAS", "Ornek AS", "info@example.com", null, "Ayşe Yılmaz", "ayse@example.com", "+905321234567", "PC-1", "fp-1",
            "Örnek Anonim Şirketi", "Corporate", "1234567890", "Kadıköy", "Ayşe Yılmaz", "+905321234567", "Email",
            "TR", "İstanbul", "Kadıköy", "34710", "Moda Cad. 1", true, null, null, null, null, null, null, null);

        var result = await client.SubmitAsync(submission);

        Assert.Equal(new ActivationRequestSubmissionResult(requestId, "PendingOtp", RequiresUserOtp: true), result);
        // The body is camelCase JSON in the record's field order, and null members such as
        // activationKey are written out rather than left out.
        Assert.StartsWith("POST /api/activation-requests {\"productCode\":\"BVAS\",\"companyName\":\"Ornek AS\",\"contactEmail\":\"info@example.com\",\"activationKey\":null,", handler.Requests[0]);
        Assert.Contains("\"billingSameAsContactAddress\":true,", handler.Requests[0]);
        // A problem reply's detail becomes the exception message when it is present.
        Assert.Equal("Vergi numarası geçersiz.", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.SubmitAsync(submission))).Message);
        // Without detail the title is used, even though the chunked body has no Content-Length.
        Assert.Equal("Bad Request", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.SubmitAsync(submission))).Message);
        // An empty error body falls back to a fixed message with the numeric status and its reason
        // phrase.
        Assert.Equal("Platform API isteği reddetti: 409 Conflict", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.SubmitAsync(submission))).Message);
        // A connection failure gives a message that names the base address, so it shows which host
        // could not be reached.
        Assert.StartsWith("Platform API'ye ulaşılamadı (http://platform.test)", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.SubmitAsync(submission))).Message);
    }

    [Fact]
    public async Task MembershipPlanIsBought()
    {
        var tenant = Guid.NewGuid();
        var product = Guid.NewGuid();
        var price = Guid.NewGuid();
        var subscription = Guid.NewGuid();
        var payment = Guid.NewGuid();
        var handler = new ScriptedHandler(
            Json($$"""{"productId":"{{product}}","name":"Chrono Backup","pricingBasis":"StorageBased","prices":[{"priceId":"{{price}}","storageGigabytesBaseline":100,"amount":49.9,"currency":"TRY","billingCycle":null}]}"""),
            Json($$"""{"subscriptionId":"{{subscription}}","paymentId":"{{payment}}","amount":49.9,"currency":"TRY","billingCycle":"Monthly","dueAtUtc":"2026-12-31T00:00:00+00:00"}"""),
            Json("""{"manualMethods":[{"method":"BankTransfer","isEnabledForSelfService":true,"instructionsText":"Açıklamaya firma adını yazın.","ibanNumber":"TR330006100519786457841326"}],"onlineProvider":{"displayName":"Kart ile öde"}}"""));
        var client = new HttpSelfServiceMembershipClient(Client(handler));

        var catalog = await client.GetCatalogAsync("chrono-backup");
        // Sends the product id and the first price's storage baseline of 100; every other option
        // is left null.
        var result = await client.CreateSubscriptionAsync(tenant, catalog.ProductId, catalog.Prices[0].StorageGigabytesBaseline, null, null!, null);
        var options = await client.GetPaymentOptionsAsync();

        // Amounts such as 49.9 are read as decimal, and a null billing cycle stays null.
        Assert.Equal(new SelfServiceProductPrice(price, 100, 49.9m, "TRY", null), Assert.Single(catalog.Prices));
        Assert.Equal(new SelfServiceSubscriptionResult(subscription, payment, 49.9m, "TRY", "Monthly", DateTimeOffset.Parse("2026-12-31T00:00:00+00:00")), result);
        // The subscription is posted under the tenant's path, with each optional field written out
        // as null.
        Assert.Equal($$"""POST /api/tenants/{{tenant}}/self-service-subscriptions {"productId":"{{product}}","storageGigabytesBaseline":100,"userLimit":null,"billingCycle":null,"acceptedAgreementVersionId":null,"regionId":null}""", handler.Requests[1]);
        Assert.Equal("TR330006100519786457841326", Assert.Single(options.ManualMethods).IbanNumber);
        Assert.Equal("Kart ile öde", options.OnlineProvider?.DisplayName);
    }

    [Fact]
    public async Task LicenceIsRenewedWithOneTimeCode()
    {
        var tenant = Guid.NewGuid();
        var challenge = Guid.NewGuid();
        var handler = new ScriptedHandler(
            Json($$"""{"challengeId":"{{challenge}}","expiresAtUtc":"2026-12-14T10:00:00+00:00","sentToEmail":"a***@example.com"}"""),
            Json("""{"signedPayloadBase64":"QUxGMQ==","activationKey":"KEY-1"}"""));
        var client = new HttpTenantSelfActivationClient(Client(handler));

        var otp = await client.RequestOtpAsync(tenant);
        // The challenge id from the code request goes back with the code, product code and machine
        // fingerprint to confirm.
        var result = await client.ConfirmAsync(tenant, otp.ChallengeId, "123456", "BVAS", "fp-1");

        Assert.Equal($$"""POST /api/tenant-self-activation/{{tenant}}/confirm {"challengeId":"{{challenge}}","code":"123456","productCode":"BVAS","machineFingerprint":"fp-1"}""", handler.Requests[1]);
        // The signed payload stays as the Base64 text the server sent, next to the activation key.
        Assert.Equal(new TenantSelfActivationResult("QUxGMQ==", "KEY-1"), result);
    }

    [Fact]
    public async Task ContactPreferencesAreSavedByTheAdmin()
    {
        var tenant = Guid.NewGuid();
        var handler = new ScriptedHandler(
            Json("""{"contactPersonName":"Ayşe","contactPhone":"+905321234567","contactEmail":"ayse@example.com","preferredContactMethod":"Sms"}"""));

        var saved = await new HttpSelfServiceTenantContactClient(Client(handler))
            .UpdateAsync(tenant, "admin@example.com", "Ayşe", "+905321234567", "ayse@example.com", "Sms");

        Assert.Equal(new SelfServiceTenantContactPreferences("Ayşe", "+905321234567", "ayse@example.com", "Sms"), saved);
        // The acting user's email leads the PUT body, before the preference fields.
        Assert.StartsWith($$"""PUT /api/tenants/{{tenant}}/self-service-contact-preferences {"actingUserEmail":"admin@example.com",""", handler.Requests[0]);
    }

    [Fact]
    public async Task TenantUserIsMadeAdmin()
    {
        var tenant = Guid.NewGuid();
        var user = Guid.NewGuid();
        var handler = new ScriptedHandler(
            Json($$"""{"id":"{{user}}","fullName":"Ali Veli","email":"ali@example.com","isTenantAdmin":true,"isActive":true,"registeredAtUtc":"2026-01-02T00:00:00+00:00"}"""));

        var updated = await new HttpSelfServiceTenantUserClient(Client(handler)).SetRoleAsync(tenant, user, "admin@example.com", true);

        Assert.True(updated.IsTenantAdmin);
        // Promotion is a POST to the user's role endpoint carrying the acting user's email and the
        // new admin flag, and the reply is parsed into the updated user.
        Assert.Equal($$"""POST /api/tenants/{{tenant}}/self-service-users/{{user}}/role {"actingUserEmail":"admin@example.com","isTenantAdmin":true}""", handler.Requests[0]);
    }
}
