/*
 * Registers Serilog's per-request completion logging. The log level is chosen from the request
 * outcome, and extra properties are taken from request headers and the authenticated user's
 * claims. A caller-supplied enrichment delegate, if any, runs after the built-in properties are
 * set.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Serilog;
using Serilog.AspNetCore;
using Serilog.Events;
using System.Security.Claims;

namespace Elladex.Logging;

public static class RequestLoggingExtensions
{
    public const string TenantIdHeader = "X-TenantId";
    public const string AppVersionHeader = "X-App-Version";

    public static IApplicationBuilder UseElladexRequestLogging(
        this IApplicationBuilder app,
        Action<IDiagnosticContext, HttpContext>? additionalEnrich = null)
    {
        app.UseSerilogRequestLogging(opts =>
        {
            // For example, a client disconnect surfacing as OperationCanceledException logs
            // Warning, a 404 without an exception logs Information, and a 500 or any other
            // exception logs Error.
            opts.GetLevel = (httpContext, elapsed, exception) =>
            {
                LogEventLevel level;

                // A cancellation exception counts as Warning only when the client aborted the
                // request; otherwise it falls through to Error.
                if (httpContext.RequestAborted.IsCancellationRequested && exception is OperationCanceledException)
                {
                    level = LogEventLevel.Warning;
                }
                else if (exception == null && httpContext.Response.StatusCode < 500)
                {
                    level = LogEventLevel.Information;
                }
                else
                {
                    level = LogEventLevel.Error;
                }

                return level;
            };
            opts.IncludeQueryInRequestPath = true;
            opts.EnrichDiagnosticContext = (diagnosticContext, httpContext) =>
            {
                diagnosticContext.Set("RequestHost", httpContext.Request.Host.Value);
                diagnosticContext.Set("RequestScheme", httpContext.Request.Scheme);

                // Only a missing header is skipped, so an empty value is still recorded. It is
                // stored as XTenantId, separate from the claim-based TenantId set below.
                var tenantId = httpContext.Request.Headers[TenantIdHeader].FirstOrDefault();
                if (tenantId != null)
                {
                    diagnosticContext.Set("XTenantId", tenantId);
                }

                var appVersion = httpContext.Request.Headers[AppVersionHeader].FirstOrDefault();
                if (!string.IsNullOrEmpty(appVersion))
                {
                    diagnosticContext.Set("AppVersion", appVersion);
                }

                var user = httpContext.User;

                // A null Identity compares unequal to true, so it counts as unauthenticated and no
                // claim properties are added.
                var isAuthenticated = user.Identity?.IsAuthenticated == true;

                if (isAuthenticated)
                {
                    // Each claim property is set only when its claim is present.
                    var clientId = user.GetClientId()?.Value;
                    if (clientId != null)
                    {
                        diagnosticContext.Set("ClientId", clientId);
                    }

                    var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
                    if (userId != null)
                    {
                        diagnosticContext.Set("UserId", userId);
                    }

                    var tenantUuid = user.GetUuidCompany()?.Value;
                    if (tenantUuid != null)
                    {
                        diagnosticContext.Set("TenantId", tenantUuid);
                    }
                }

                additionalEnrich?.Invoke(diagnosticContext, httpContext);
            };
        });

        // Returns the same builder so registration calls can be chained.
        return app;
    }
}
