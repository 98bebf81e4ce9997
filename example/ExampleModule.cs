using IdentityServer4.Models;
using IxvoLio.Abp.IdentityServer.VerifyCode;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;

namespace Example;

/// <summary>
/// The host's module: one client that may use the verify_code grant, and the API it asks for.
/// </summary>
[DependsOn(typeof(AbpIdentityServerVerifyCodeModule))]
public class ExampleModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        PreConfigure<IIdentityServerBuilder>(builder =>
        {
            builder.AddInMemoryClients(new[]
            {
                new Client
                {
                    ClientId = "app",
                    ClientSecrets = { new Secret("secret".Sha256()) },
                    AllowedGrantTypes = { VerifyCodeValidatorConsts.TokenValidatorGrantTypeName },
                    AllowedScopes = { "api" }
                }
            });
            // The tenant claim is listed so that it reaches the access token.
            builder.AddInMemoryApiResources(new[] { new ApiResource("api", new[] { AbpClaimTypes.TenantId }) });
        });
    }
}
