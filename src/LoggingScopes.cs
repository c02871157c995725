/*
 * Pushes a tenant or user id onto the Serilog log context; disposing the returned handle removes
 * it again.
 */
using System.Security.Claims;
using Serilog.Context;

namespace Elladex.Logging;

public static class LoggingScopes
{
    public static IDisposable BeginCompanyIdScope(Guid companyId)
    {
        return LogContext.PushProperty("TenantId", companyId);
    }

    public static IDisposable BeginUserIdScope(ClaimsPrincipal user)
    {
        // Null when the principal has no NameIdentifier claim.
        string userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        return LogContext.PushProperty("UserId", userId);
    }
}
