// Stand-in for the security-log names of ABP's IdentityServer module.
namespace Volo.Abp.IdentityServer;

public static class IdentityServerSecurityLogActionConsts
{
    public const string LoginSucceeded = "LoginSucceeded";

    public const string LoginLockedout = "LoginLockedout";
}

public static class IdentityServerSecurityLogIdentityConsts
{
    public const string IdentityServer = "IdentityServer";
}
