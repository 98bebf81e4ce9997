// Stand-in for ABP's claim type names.
namespace Volo.Abp.Security.Claims;

public static class AbpClaimTypes
{
    public const string TenantId = "tenantid";
}
