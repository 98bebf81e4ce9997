/*
 * Tests drive the example host over HTTP. Codes are requested from /code and read back from the
 * host's cache, then exchanged at /connect/token with the app client's form, and the JSON replies
 * are checked for access-token claims or error descriptions. Users are created or looked up
 * through UserManager in scopes of their own. One test also resolves the grant validator and calls
 * it directly with a grant type in different casing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Caching;
using Volo.Abp.Identity;
using Volo.Abp.Identity.Security;
using Xunit;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace IxvoLio.Abp.IdentityServer.VerifyCode.Tests;

/// <summary>
/// Runs the verify_code grant through the example host. The in-memory database is shared by the
/// whole run, so each test uses accounts of its own.
/// </summary>
public class VerifyCodeGrantTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Every code in these tests is issued and redeemed under this purpose, and the cache key is
    /// built from it together with the account.
    /// </summary>
    private const string Purpose = "login";
    private readonly WebApplicationFactory<Program> _factory;

    public VerifyCodeGrantTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Existing_User_Signs_In_Once_With_A_Code()
    {
        var email = NewName() + "@example.com";
        // The tenant id is random, so the claim check below shows that the tenant came from this
        // user.
        var user = await CreateUserAsync(new IdentityUser(Guid.NewGuid(), NewName(), email) { TenantId = Guid.NewGuid() });
        var code = await SendCodeAsync(_factory, email, Purpose);

        var token = ReadAccessToken(await RequestTokenAsync(_factory, email, code, Purpose));

        Assert.Equal(user.Id.ToString(), token.Subject);
        // The claim type matches AbpClaimTypes.TenantId, which the example's api resource lists so
        // that it reaches the access token.
        Assert.Equal(user.TenantId.ToString(), token.Claims.Single(claim => claim.Type == "tenantid").Value);
        // Redeeming the same code a second time must fail, so a code is spent by one successful
        // sign-in.
        Assert.Equal("invalid_grant", (await RequestTokenAsync(_factory, email, code, Purpose)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task First_Sign_In_Registers_Each_Kind_Of_Account()
    {
        // Gives an 11-digit number starting with 138, for example 13812345678, which is expected
        // to be stored as the phone number.
        var mobile = "138" + Random.Shared.Next(10_000_000, 100_000_000);
        var mobileUser = await SignInTwiceAsync(mobile);
        Assert.Equal(mobile, mobileUser.PhoneNumber);
        Assert.True(mobileUser.PhoneNumberConfirmed);

        var email = NewName() + "@example.com";
        var emailUser = await SignInTwiceAsync(email);
        Assert.Equal(email, emailUser.Email);
        Assert.True(emailUser.EmailConfirmed);

        // 128... has 11 digits but is no mainland mobile number, so it counts as a user name.
        foreach (var userName in new[] { NewName(), "128" + Random.Shared.Next(10_000_000, 100_000_000) })
        {
            // Accounts that are neither an e-mail address nor a mobile number are expected to get
            // the address user name @default.example.
            Assert.Equal(userName + "@default.example", (await SignInTwiceAsync(userName)).Email);
        }
    }

    [Fact]
    public async Task Unknown_Account_Is_Refused_When_Registration_Is_Off()
    {
        // Only this derived host reads the auto-register setting as false, through the
        // configuration-backed setting provider.
        using var factory = _factory.WithWebHostBuilder(builder =>
            builder.UseSetting("Settings:Abp.Identity.Account.TokenSigninAutoRegister", "false"));
        var account = NewName();
        var code = await SendCodeAsync(factory, account, Purpose);

        Assert.Equal("account signin fail", ErrorOf(await RequestTokenAsync(factory, account, code, Purpose)));
        using var scope = factory.Services.CreateScope();
        // Shows that the refused sign-in left no user behind.
        Assert.Null(await scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>().FindByNameAsync(account));
    }

    [Fact]
    public async Task Refuses_Missing_Unknown_And_Wrong_Codes_Then_Locks_Out()
    {
        var email = NewName() + "@example.com";
        await CreateUserAsync(new IdentityUser(Guid.NewGuid(), NewName(), email));

        // With no code in the form, the request fails this way even though the user exists.
        Assert.Equal("InvalidGrant:PhoneOrTokenCodeNotFound", ErrorOf(await RequestTokenAsync(_factory, email, null, Purpose)));
        var code = await SendCodeAsync(_factory, email, Purpose);
        // The code was cached under the login purpose, so the key for "other" holds nothing.
        Assert.Equal("InvalidSmsVerifyCode", ErrorOf(await RequestTokenAsync(_factory, email, code, "other")));
        // Five attempts match ASP.NET Core Identity's default limit on failed attempts before
        // lock-out.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            Assert.Equal("InvalidGrant:PhoneVerifyInvalid", ErrorOf(await RequestTokenAsync(_factory, email, "wrong", Purpose)));
        }
        // After the lock-out even the correct code is refused, so a code that matches does not get
        // past the lock-out.
        Assert.Equal("UserLockedOut", ErrorOf(await RequestTokenAsync(_factory, email, code, Purpose)));

        // An unknown account has no lock-out, so one wrong code spends its code.
        var account = NewName();
        code = await SendCodeAsync(_factory, account, Purpose);
        Assert.Equal("InvalidGrant:PhoneVerifyInvalid", ErrorOf(await RequestTokenAsync(_factory, account, "wrong", Purpose)));
        Assert.Equal("InvalidSmsVerifyCode", ErrorOf(await RequestTokenAsync(_factory, account, code, Purpose)));

        using var scope = _factory.Services.CreateScope();
        // Picks this grant's validator out of the registered extension grant validators; Single
        // also fails the test if it is registered twice.
        var validator = scope.ServiceProvider.GetServices<IExtensionGrantValidator>().OfType<VerifyCodeGrantValidator>().Single();
        var context = new ExtensionGrantValidationContext
        {
            Request = new ValidatedTokenRequest { Raw = new NameValueCollection { ["grant_type"] = "Verify_Code" } }
        };
        await validator.ValidateAsync(context);
        // The grant type differs only in case, and this refusal shows that the validator compares
        // the name case-sensitively.
        Assert.Equal("InvalidGrant:GrantTypeInvalid", context.Result.ErrorDescription);
    }

    /// <summary>
    /// Signs the account in with two separate codes and checks that both tokens name the same
    /// subject. The first sign-in registers the account and the second finds it instead of
    /// registering it again. Returns the stored user.
    /// </summary>
    private async Task<IdentityUser> SignInTwiceAsync(string account)
    {
        var first = ReadAccessToken(await RequestTokenAsync(_factory, account, await SendCodeAsync(_factory, account, Purpose), Purpose));
        var second = ReadAccessToken(await RequestTokenAsync(_factory, account, await SendCodeAsync(_factory, account, Purpose), Purpose));
        Assert.Equal(first.Subject, second.Subject);

        using var scope = _factory.Services.CreateScope();
        // The subject is the user id as text, which is the form FindByIdAsync takes.
        return (await scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>().FindByIdAsync(first.Subject))!;
    }

    /// <summary>
    /// If Identity refuses the user, for example over a duplicate user name, CheckErrors throws and
    /// the test fails at this point.
    /// </summary>
    private async Task<IdentityUser> CreateUserAsync(IdentityUser user)
    {
        using var scope = _factory.Services.CreateScope();
        (await scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>().CreateAsync(user)).CheckErrors();
        return user;
    }

    /// <summary>
    /// Sends a code through the host's stand-in sender and reads it back from the cache.
    /// </summary>
    private static async Task<string> SendCodeAsync(WebApplicationFactory<Program> factory, string account, string purpose)
    {
        // Each call creates a new HttpClient on the factory's in-memory server; the account is
        // escaped because e-mail addresses contain '@'.
        var response = await factory.CreateClient().PostAsync($"/code?account={Uri.EscapeDataString(account)}&purpose={purpose}", null);
        response.EnsureSuccessStatusCode();
        // The host registers the typed cache as a singleton over one memory cache, so reading it
        // from the root provider sees what the endpoint stored.
        var cache = factory.Services.GetRequiredService<IDistributedCache<SecurityTokenCacheItem>>();
        return (await cache.GetAsync(SecurityTokenCacheItem.CalculateCacheKey(account, purpose)))!.Token;
    }

    private static async Task<JsonElement> RequestTokenAsync(WebApplicationFactory<Program> factory, string account, string? code, string purpose)
    {
        // A null code still goes into the form, and FormUrlEncodedContent sends it as an empty
        // value.
        var form = new FormUrlEncodedContent(new Dictionary<string, string?>
        {
            ["client_id"] = "app",
            ["client_secret"] = "secret",
            ["scope"] = "api",
            ["grant_type"] = "verify_code",
            ["account"] = account,
            ["code"] = code,
            ["purpose"] = purpose
        });
        var response = await factory.CreateClient().PostAsync("/connect/token", form);
        // Error replies are parsed as well, since callers read error or error_description from the
        // body whatever the status code.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static JwtSecurityToken ReadAccessToken(JsonElement response)
    {
        // Reads the JWT without validating its signature, only to inspect the subject and claims.
        return new JwtSecurityTokenHandler().ReadJwtToken(response.GetProperty("access_token").GetString());
    }

    private static string? ErrorOf(JsonElement response)
    {
        // error_description carries the grant's own message, while error holds the OAuth code such
        // as invalid_grant.
        return response.GetProperty("error_description").GetString();
    }

    private static string NewName()
    {
        // A GUID in N format, for example u3f2a9c…, so the accounts of different tests do not
        // collide.
        return "u" + Guid.NewGuid().ToString("N");
    }
}
