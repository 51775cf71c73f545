/*
 * Tests KillSwitchEnforcer, which asks the platform through HttpPlatformValidationClient whether a
 * product may keep running and turns the reply into a KillSwitchDecision. ScriptedHandler replaces
 * the network: each request takes the next scripted step in order and is logged, so a test fixes
 * the exact run of replies and failures. The enforcer counts consecutive connectivity failures.
 * That count can be seeded at construction and is reset by any server reply, and the policy and
 * failure limit decide when it blocks. PlatformClientTests reuses ScriptedHandler, Json and
 * Unreachable.
 */
using System.Net;
using System.Text;
using Calritix.Platform.ActivationClient;

namespace Calritix.Platform.Tests;

public class KillSwitchEnforcerTests
{
    /// <summary>
    /// Replays steps by position: the n-th request gets the n-th step's response, and a request
    /// past the last step makes the array index throw. Each request is logged as "METHOD path
    /// body", with an empty body part when there is no content.
    /// </summary>
    internal sealed class ScriptedHandler(params Func<HttpRequestMessage, HttpResponseMessage>[] steps) : HttpMessageHandler
    {
        private int next;
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add($"{request.Method} {request.RequestUri!.AbsolutePath} {(request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken))}");
            return steps[next++](request);
        }
    }

    private static readonly PlatformValidationRequest Request = new("CALRITIX-BVAS", Guid.Parse("11111111-2222-3333-4444-555555555555"), "fp-1");

    /// <summary>
    /// Builds a step that answers with the body as UTF-8 JSON and the given status, 200 unless
    /// another status is passed.
    /// </summary>
    internal static Func<HttpRequestMessage, HttpResponseMessage> Json(string body, HttpStatusCode status = HttpStatusCode.OK)
        => _ => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// A step that throws HttpRequestException, as a refused connection would.
    /// </summary>
    internal static readonly Func<HttpRequestMessage, HttpResponseMessage> Unreachable
        = _ => throw new HttpRequestException("connection refused");

    private static (KillSwitchEnforcer Enforcer, ScriptedHandler Handler) Build(KillSwitchOptions options, params Func<HttpRequestMessage, HttpResponseMessage>[] steps)
        => Build(options, 0, steps);

    /// <summary>
    /// persistedFailures seeds the enforcer's consecutive-failure count, so a streak from an
    /// earlier run carries on.
    /// </summary>
    private static (KillSwitchEnforcer Enforcer, ScriptedHandler Handler) Build(KillSwitchOptions options, int persistedFailures, params Func<HttpRequestMessage, HttpResponseMessage>[] steps)
    {
        var handler = new ScriptedHandler(steps);
        var client = new HttpPlatformValidationClient(new HttpClient(handler) { BaseAddress = new Uri("http://platform.test") });
        return (new KillSwitchEnforcer(client, options, persistedFailures), handler);
    }

    [Fact]
    public async Task FailOpenToleratesFailuresUpToLimit()
    {
        // A limit of 0 is rejected when the enforcer is built. No steps are given because no
        // request is made.
        Assert.Throws<ArgumentOutOfRangeException>(() => Build(new KillSwitchOptions { Policy = KillSwitchPolicy.FailOpen, MaxConsecutiveFailuresBeforeStop = 0 }));

        // Trace with a limit of 3: refused (count 1, continue), HTTP 500 (2, continue), a JSON
        // null body (3, stop with status "Unknown"), refused (4, still stop), a valid reply (reset
        // to 0, continue), refused (1, continue). An error status and an empty verdict therefore
        // count as failures just like a refused connection.
        var (enforcer, _) = Build(
            new KillSwitchOptions { Policy = KillSwitchPolicy.FailOpen, MaxConsecutiveFailuresBeforeStop = 3 },
            Unreachable,
            Json("{}", HttpStatusCode.InternalServerError),
            Json("null"),
            Unreachable,
            Json("""{"isValid":true,"message":"ok"}"""),
            Unreachable);

        Assert.True((await enforcer.CheckAsync(Request)).ShouldContinue);
        Assert.True((await enforcer.CheckAsync(Request)).ShouldContinue);
        var third = await enforcer.CheckAsync(Request);
        Assert.False(third.ShouldContinue);
        Assert.Equal("Unknown", third.SubscriptionStatus);
        Assert.False((await enforcer.CheckAsync(Request)).ShouldContinue);
        Assert.Equal(4, enforcer.ConsecutiveConnectivityFailures);

        // A server reply ends the streak, so the next failure is tolerated again.
        Assert.True((await enforcer.CheckAsync(Request)).ShouldContinue);
        Assert.Equal(0, enforcer.ConsecutiveConnectivityFailures);
        Assert.True((await enforcer.CheckAsync(Request)).ShouldContinue);
        Assert.Equal(1, enforcer.ConsecutiveConnectivityFailures);
    }

    [Fact]
    public async Task PersistedStreakCarriesOverRestart()
    {
        // The hosts seed the count stored in ActivationRuntimeState: one failure before the restart
        // plus one now reaches the limit of 2.
        var (enforcer, _) = Build(new KillSwitchOptions { Policy = KillSwitchPolicy.FailOpen, MaxConsecutiveFailuresBeforeStop = 2 }, 1, Unreachable);

        Assert.False((await enforcer.CheckAsync(Request)).ShouldContinue);
        Assert.Equal(2, enforcer.ConsecutiveConnectivityFailures);
    }

    [Fact]
    public async Task FailClosedBlocksAtFirstFailure()
    {
        // FailClosed ignores the limit of 5 and blocks at the first failure, yet that failure is
        // still counted.
        var (enforcer, _) = Build(new KillSwitchOptions { Policy = KillSwitchPolicy.FailClosed, MaxConsecutiveFailuresBeforeStop = 5 }, Unreachable);

        var decision = await enforcer.CheckAsync(Request);

        Assert.False(decision.ShouldContinue);
        Assert.Equal(1, enforcer.ConsecutiveConnectivityFailures);
    }

    [Fact]
    public async Task ServerVerdictIsCarriedIntoDecision()
    {
        var machine = Guid.NewGuid();
        var subscription = Guid.NewGuid();
        // Default options suffice here because every step is a server reply, so the failure policy
        // never comes into play.
        var (enforcer, handler) = Build(
            new KillSwitchOptions(),
            Json($$"""
                {"isValid":true,"message":"ok","subscriptionStatus":"Active","subscriptionEndDate":"2027-01-31T00:00:00+00:00",
                 "renewalReminderLeadDays":7,"isMaintenanceModeActive":true,"scheduledMaintenanceAtUtc":"2026-12-20T02:00:00+00:00",
                 "isStorageMigrationActive":true,"scheduledStorageMigrationAtUtc":"2026-12-21T03:00:00+00:00","encryptedStorageCredentials":"enc",
                 "subscriptionPausedByPlatform":true,"subscriptionPauseReason":"pause","isPlatformMaintenanceActive":true,
                 "scheduledPlatformMaintenanceAtUtc":"2026-12-22T04:00:00+00:00","platformMaintenanceMessage":"bakım",
                 "tenantMachineId":"{{machine}}","subscriptionId":"{{subscription}}"}
                """),
            Json("""{"isValid":false,"message":"Abonelik iptal edildi.","subscriptionStatus":"Cancelled"}"""),
            Json("""{"isValid":false,"message":null}"""));

        var allowed = await enforcer.CheckAsync(Request);
        var blocked = await enforcer.CheckAsync(Request);
        var blockedWithoutMessage = await enforcer.CheckAsync(Request);

        // An allowed decision copies every server field but replaces the server's message "ok"
        // with the enforcer's own confirmation text as Reason.
        Assert.Equal(
            new KillSwitchDecision(true, "Sunucu doğruladı.", "Active", DateTimeOffset.Parse("2027-01-31T00:00:00+00:00"), 7,
                true, DateTimeOffset.Parse("2026-12-20T02:00:00+00:00"), true, DateTimeOffset.Parse("2026-12-21T03:00:00+00:00"), "enc",
                true, "pause", true, DateTimeOffset.Parse("2026-12-22T04:00:00+00:00"), "bakım", machine, subscription),
            allowed);
        // A rejection equals KillSwitchDecision.Block built from the server's message and
        // subscription status.
        Assert.Equal(KillSwitchDecision.Block("Abonelik iptal edildi.", "Cancelled"), blocked);
        Assert.False(blockedWithoutMessage.ShouldContinue);
        // When the server rejects without a message, the enforcer supplies a fixed reason of its
        // own.
        Assert.Equal("Sunucu lisansı geçersiz olarak işaretledi.", blockedWithoutMessage.Reason);
        // The check is a POST to /api/validate whose camelCase JSON body starts with productCode
        // and then tenantId.
        Assert.StartsWith("POST /api/validate {\"productCode\":\"CALRITIX-BVAS\",\"tenantId\":\"11111111-2222-3333-4444-555555555555\"", handler.Requests[0]);
    }
}
