/*
 * Tests the library's request logging and scope helpers by making the test class a Serilog sink
 * that keeps every event in a list. Completion runs one request through an in-memory test server
 * whose host and request-logging options both use that sink's logger. It then returns the single
 * request-logging event as a flat dictionary. Because xUnit creates a new class instance per test,
 * the list starts empty for each test.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.AspNetCore;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Elladex.Logging.Tests;

public class LoggingTests : ILogEventSink
{
    /// <summary>
    /// Emit appends in arrival order, which is why the scope test can index events[0] and
    /// events[1].
    /// </summary>
    readonly List<LogEvent> events = new();
    void ILogEventSink.Emit(LogEvent logEvent) => events.Add(logEvent);

    static readonly Claim[] Claims =
    {
        new("client_id", "web"),
        new(ClaimTypes.NameIdentifier, "user-1"),
        new("uuid_company_id", "company-1"),
    };

    // One request through an app that joins the library as a caller does; the endpoint sets up the request
    // and response. Returns the completion event's level and properties.
    async Task<Dictionary<string, object>> Completion(Action<HttpContext> endpoint)
    {
        var logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Pointing RequestLoggingOptions.Logger at this logger sends the completion event to the
        // sink and not to the static Log.Logger.
        builder.Services.AddSerilog(logger).Configure<RequestLoggingOptions>(o => o.Logger = logger);
        await using var app = builder.Build();
        app.UseElladexRequestLogging((d, c) => d.Set("Caller", "done"));
        app.Run(c => { endpoint(c); return Task.CompletedTask; });
        await app.StartAsync();
        // The endpoint may throw OperationCanceledException, and catching it still leaves the
        // completion event to inspect.
        try { await app.GetTestServer().SendAsync(c => { }); } catch (OperationCanceledException) { }
        // Single throws unless exactly one event matches, so each request must produce one
        // completion event.
        var e = events.Single(e => e.Properties["SourceContext"].ToString().Contains("RequestLogging"));
        // Every property is read as a ScalarValue, and a structured value would fail the cast.
        var properties = e.Properties.ToDictionary(p => p.Key, p => ((ScalarValue)p.Value).Value);
        properties["Level"] = e.Level;
        return properties;
    }

    [Fact]
    public async Task CompletionEventIsEnrichedFromHeadersClaimsAndCallback()
    {
        var p = await Completion(c =>
        {
            c.Request.Scheme = "https";
            c.Request.Host = new HostString("shop.example");
            // Setting RawTarget is how the query string reaches RequestPath as "/orders?page=2".
            c.Features.Get<IHttpRequestFeature>().RawTarget = "/orders?page=2";
            c.Request.Headers["X-TenantId"] = "acme";
            c.Request.Headers["X-App-Version"] = "1.2";
            // Giving the identity the authentication type "test" makes it authenticated, so its
            // claims are read.
            c.User = new ClaimsPrincipal(new ClaimsIdentity(Claims, "test"));
        });

        // Header X-TenantId appears as XTenantId, while the uuid_company_id claim becomes
        // TenantId.
        Assert.Equal(("shop.example", "https", "/orders?page=2", "acme", "1.2"),
            (p["RequestHost"], p["RequestScheme"], p["RequestPath"], p["XTenantId"], p["AppVersion"]));
        Assert.Equal((LogEventLevel.Information, "web", "user-1", "company-1", "done"),
            (p["Level"], p["ClientId"], p["UserId"], p["TenantId"], p["Caller"]));
    }

    /// <summary>
    /// A status of 499 gives Information and 500 gives Error. A thrown cancellation without a
    /// client abort gives Error even with status 200, and with the client aborted it drops to
    /// Warning.
    /// </summary>
    [Theory]
    [InlineData(499, false, false, LogEventLevel.Information)]
    [InlineData(500, true, false, LogEventLevel.Error)]
    [InlineData(200, false, true, LogEventLevel.Error)]
    [InlineData(500, true, true, LogEventLevel.Warning)]
    public async Task LevelFollowsStatusUnlessTheClientCancelled(int status, bool aborted, bool throws, LogEventLevel level)
    {
        var p = await Completion(c =>
        {
            c.Response.StatusCode = status;
            // A token created already cancelled makes the request look aborted by the client.
            if (aborted) c.RequestAborted = new CancellationToken(true);
            if (throws) throw new OperationCanceledException();
        });
        Assert.Equal(level, p["Level"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task EmptyHeadersAndAnUnsignedUserFollowTheirRules(bool hasIdentity)
    {
        var p = await Completion(c =>
        {
            c.Request.Headers["X-TenantId"] = "";
            c.Request.Headers["X-App-Version"] = "";
            // An identity without an authentication type is not authenticated, so its claims must
            // be ignored just like an empty principal's.
            c.User = hasIdentity ? new ClaimsPrincipal(new ClaimsIdentity(Claims)) : new ClaimsPrincipal();
        });

        // An empty X-TenantId is still recorded; claims are read only when signed in; the callback always runs.
        Assert.Equal(("", "done"), (p["XTenantId"], p["Caller"]));
        // An empty X-App-Version is left out, unlike the empty X-TenantId.
        Assert.DoesNotContain(p.Keys, new[] { "AppVersion", "ClientId", "UserId", "TenantId" }.Contains);
    }

    [Fact]
    public void ScopesTagEventsUntilDisposed()
    {
        var logger = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(this).CreateLogger();
        using (LoggingScopes.BeginCompanyIdScope(Guid.Empty))
        using (LoggingScopes.BeginUserIdScope(new ClaimsPrincipal(new ClaimsIdentity(Claims))))
        {
            logger.Information("inside");
        }
        logger.Information("after");

        Assert.Equal("[TenantId, 00000000-0000-0000-0000-000000000000] [UserId, \"user-1\"]",
            string.Join(" ", events[0].Properties.OrderBy(p => p.Key)));
        // Once both scopes are disposed, later events carry none of their properties.
        Assert.Empty(events[1].Properties);
    }

    [Fact]
    public void ClaimsAreFoundByTypeOrNull()
    {
        var user = new ClaimsPrincipal(new ClaimsIdentity(Claims));
        Assert.Equal(("company-1", "web"), (user.GetUuidCompany().Value, user.GetClientId().Value));
        // The null check passes only if both lookups return null.
        Assert.Null(new ClaimsPrincipal().GetUuidCompany() ?? new ClaimsPrincipal().GetClientId());
    }
}
