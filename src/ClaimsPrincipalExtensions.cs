/*
 * Finds the first claim of the company or client type on a principal, or null if none exists.
 */
using System.Security.Claims;

namespace Elladex.Logging;

public static class ClaimsPrincipalExtensions
{
    public const string UuidCompanyClaimType = "uuid_company_id";
    public const string ClientIdClaimType = "client_id";

    /// <summary>
    /// Later claims of the same type are ignored.
    /// </summary>
    public static Claim GetUuidCompany(this ClaimsPrincipal user) =>
        user.Claims.FirstOrDefault(p => p.Type == UuidCompanyClaimType);

    public static Claim GetClientId(this ClaimsPrincipal user) =>
        user.Claims.FirstOrDefault(p => p.Type == ClientIdClaimType);
}
