// Stand-in for ABP's setting provider: a setting is read from the configuration key Settings:<name>.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace Volo.Abp.Settings;

public interface ISettingProvider
{
    Task<bool> IsTrueAsync(string name);
}

public class ConfigurationSettingProvider : ISettingProvider
{
    private readonly IConfiguration _configuration;

    public ConfigurationSettingProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<bool> IsTrueAsync(string name)
    {
        return Task.FromResult(string.Equals(_configuration["Settings:" + name], "true", StringComparison.OrdinalIgnoreCase));
    }
}
