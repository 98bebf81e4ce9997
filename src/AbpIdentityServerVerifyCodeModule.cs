/*
 * Registers the verify-code grant validator with IdentityServer and adds this assembly's embedded
 * files to the virtual file system, on top of the IdentityServer domain module it depends on.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.VirtualFileSystem;

namespace IxvoLio.Abp.IdentityServer.VerifyCode;

[DependsOn(typeof(IdentityServerDomainModule))]
public class AbpIdentityServerVerifyCodeModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // The validator is added through PreConfigure because the IdentityServer builder is set up
        // before the regular service configuration runs.
        PreConfigure<IIdentityServerBuilder>(builder =>
        {
            builder.AddExtensionGrantValidator<VerifyCodeGrantValidator>();
        });
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpVirtualFileSystemOptions>(options => { options.FileSets.AddEmbedded<AbpIdentityServerVerifyCodeModule>(); });
    }
}
