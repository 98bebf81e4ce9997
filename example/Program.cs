/*
 * Builds the example host: the ABP modules are registered on the service collection and
 * initialized on the built provider before IdentityServer's middleware is added. A /code endpoint
 * caches each new code with its secret, for the verify_code grant to check later.
 */
using System;
using System.Text;
using Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.Identity.Security;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ReplaceConfiguration(builder.Configuration);
var application = builder.Services.AddApplication<ExampleModule>();

var app = builder.Build();
application.Initialize(app.Services);
app.UseIdentityServer();

// Stands in for the SMS or e-mail sender: issues a code for the account and purpose and prints it.
app.MapPost("/code", async (string account, string? purpose, ITotpService totpService, IDistributedCache<SecurityTokenCacheItem> cache) =>
{
    var key = SecurityTokenCacheItem.CalculateCacheKey(account, purpose);
    var securityToken = Guid.NewGuid().ToString();
    // The code is padded to six digits, so 4821 is sent as 004821, and the cache key also serves
    // as the TOTP modifier.
    var code = totpService.GenerateCode(Encoding.Unicode.GetBytes(securityToken), key).ToString("D6");
    await cache.SetAsync(key, new SecurityTokenCacheItem { Token = code, SecurityToken = securityToken });
    Console.WriteLine($"code for {account}: {code}");
    return Results.Ok();
});

app.Run();

public partial class Program;
