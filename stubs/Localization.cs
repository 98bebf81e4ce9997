// Stand-in for the localization resource of ABP's IdentityServer module. It has no texts, so a
// key is returned as itself.
namespace Volo.Abp.IdentityServer.Localization;

public class AbpIdentityServerResource
{
}
