// Stand-in for the host's IdentityServer domain module: creates the IdentityServer builder, hands it
// to every PreConfigure<IIdentityServerBuilder> action, and registers the stand-ins of this folder.
using System;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Caching;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Identity.Security;
using Volo.Abp.Modularity;
using Volo.Abp.Settings;
using Volo.Abp.Uow;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace IxvoLio.Abp.IdentityServer;

public class IdentityServerDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        var builder = services.AddIdentityServer().AddDeveloperSigningCredential(persistKey: false);
        services.ExecutePreConfiguredActions(builder);

        services.AddLocalization();
        services.AddDistributedMemoryCache();
        services.AddDbContext<IdentityDbContext<IdentityUser, IdentityRole<Guid>, Guid>>(options => options.UseInMemoryDatabase("Identity"));
        services.AddIdentityCore<IdentityUser>();
        services.AddScoped<IdentityUserStore>();
        services.AddScoped<IUserStore<IdentityUser>>(provider => provider.GetRequiredService<IdentityUserStore>());
        services.AddScoped<IIdentityUserRepository, IdentityUserRepository>();
        services.AddScoped<IUnitOfWork, DbContextUnitOfWork>();
        services.AddSingleton<IdentitySecurityLogManager>();
        services.AddSingleton<ITotpService, TotpService>();
        services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
        services.AddSingleton<IDistributedEventBus, LoggingDistributedEventBus>();
        services.AddSingleton<IGuidGenerator, GuidGenerator>();
        services.AddSingleton<ISettingProvider, ConfigurationSettingProvider>();
    }
}
