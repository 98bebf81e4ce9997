/*
 * Validates the verify_code token grant. It reads an account and a one-time code from the token
 * request, finds the user by email, phone number or user name, and checks the code against a
 * distributed cache entry keyed by account and purpose. A code passes only if it equals the cached
 * code and also passes a TOTP check seeded from the cached security token. A wrong code raises a
 * known user's access-failure count. An unknown account either fails at once or, when a setting
 * allows it, is registered once the code checks out. On success the cache entry is removed, the
 * failure count is reset, the security stamp is rotated and a grant result with the user id is
 * set.
 */
using IdentityServer4.Events;
using IdentityServer4.Models;
using IdentityServer4.Services;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Identity.Security;
using Volo.Abp.IdentityServer;
using Volo.Abp.IdentityServer.Localization;
using Volo.Abp.Security.Claims;
using Volo.Abp.Settings;
using Volo.Abp.Uow;
using Volo.Abp.Validation;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace IxvoLio.Abp.IdentityServer.VerifyCode;

public class VerifyCodeGrantValidator : IExtensionGrantValidator
{
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly IUnitOfWork CurrentUnitOfWork;
    private readonly ISettingProvider _settingProvider;
    private ILogger<VerifyCodeGrantValidator> Logger { get; }
    private IEventService EventService { get; }
    private IIdentityUserRepository UserRepository { get; }
    private UserManager<IdentityUser> UserManager { get; }
    private IGuidGenerator Generator { get; }
    private IdentitySecurityLogManager IdentitySecurityLogManager { get; }
    private IStringLocalizer<IdentityResource> IdentityLocalizer { get; }
    private IStringLocalizer<AbpIdentityServerResource> IdentityServerLocalizer { get; }
    private IDistributedCache<SecurityTokenCacheItem> SecurityTokenCache { get; }
    private ITotpService TotpService { get; }
    private IdentityUserStore UserStore { get; }
    /// <summary>
    /// Eleven digits: a leading 1, a second digit from 3 to 9 and nine more digits. The anchors
    /// reject any extra characters.
    /// </summary>
    private readonly string phonePattern = @"^1[3456789]\d{9}$";//Supports Chinese mainland mobile phone number (regular)

    public VerifyCodeGrantValidator(
        IEventService eventService, UserManager<IdentityUser> userManager, IGuidGenerator generator, IDistributedEventBus distributedEventBus,
        IIdentityUserRepository userRepository, IDistributedCache<SecurityTokenCacheItem> securityTokenCache, ITotpService totpService,
        IdentityUserStore userStore,
        IUnitOfWork currentUnitOfWork, ISettingProvider settingProvider, IdentitySecurityLogManager identitySecurityLogManager,
        IStringLocalizer<IdentityResource> identityLocalizer,
        IStringLocalizer<AbpIdentityServerResource> identityServerLocalizer,
        ILogger<VerifyCodeGrantValidator> logger)
    {
        _distributedEventBus = distributedEventBus;
        CurrentUnitOfWork = currentUnitOfWork;
        _settingProvider = settingProvider;
        Logger = logger;
        EventService = eventService;
        UserManager = userManager;
        Generator = generator;
        UserRepository = userRepository;
        IdentitySecurityLogManager = identitySecurityLogManager;
        IdentityLocalizer = identityLocalizer;
        SecurityTokenCache = securityTokenCache;
        TotpService = totpService;
        UserStore = userStore;
        IdentityServerLocalizer = identityServerLocalizer;
    }

    /// <summary>
    /// IdentityServer routes a token request here when its grant_type equals this value.
    /// </summary>
    public string GrantType => VerifyCodeValidatorConsts.TokenValidatorGrantTypeName;

    /// <summary>
    /// The whole validation runs in one unit of work, so failure counts, user creation and security
    /// logs are saved when the method completes without an exception.
    /// </summary>
    [UnitOfWork]
    public async Task ValidateAsync(ExtensionGrantValidationContext context)
    {
        var raw = context.Request.Raw;
        var grantType = raw.Get("grant_type");
        // The comparison is ordinal and case-sensitive, so a grant type with different casing is
        // rejected.
        if (grantType is null || !grantType.Equals(GrantType))
        {
            Logger.LogInformation(message: "Invalid grant type: not allowed");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,
                IdentityServerLocalizer["InvalidGrant:GrantTypeInvalid"]);
            return;
        }

        var account = raw.Get(VerifyCodeValidatorConsts.TokenValidatorParamName);
        var token = raw.Get(VerifyCodeValidatorConsts.TokenValidatorTokenName);
        // Purpose may be absent; it only selects the cache entry, so one account can hold separate
        // codes for different purposes.
        var purpose = raw.Get(VerifyCodeValidatorConsts.TokenValidatorPurposeName);

        // A missing or blank account or code fails before any user lookup, so no access failure is
        // counted.
        if (account.IsNullOrWhiteSpace() || token.IsNullOrWhiteSpace())
        {
            Logger.LogInformation(message: "Invalid grant type: phone number or code not found");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant,
                IdentityServerLocalizer["InvalidGrant:PhoneOrTokenCodeNotFound"]);
            return;
        }

        var register = false;
        // kind records which lookup matched (1 user name, 2 email, 3 mobile). It is returned even
        // when no user was found, because registration below depends on it.
        var (user, kind) = await GetUserByAccountAsync(account).ConfigureAwait(false);

        if (user == null)
        {

            // Unknown accounts are refused here unless auto-registration is enabled. When it is,
            // the user is only created after the code has been verified below.
            if (!await _settingProvider.IsTrueAsync("Abp.Identity.Account.TokenSigninAutoRegister").ConfigureAwait(false))
            {
                Logger.LogInformation("Authentication failed for username: {username}, reason: access failed", account);

                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "account signin fail");
                await EventService.RaiseAsync(new UserLoginFailureEvent(account, "account signin fail", interactive: false)).ConfigureAwait(false);
                return;
            }
            else
            {
                //Registered
                register = true;
            }
        }
        else if (await UserManager.IsLockedOutAsync(user).ConfigureAwait(false))
        {
            // Lock-out is checked before the code, so a locked user is refused even with a correct
            // code, and the cached code is left in place.
            Logger.LogInformation("Authentication failed for username: {username}, reason: locked out", account);
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, IdentityServerLocalizer["UserLockedOut"]);
            await EventService.RaiseAsync(new UserLoginFailureEvent(account, "locked out", interactive: false)).ConfigureAwait(false);
            await SaveSecurityLogAsync(context, user, IdentityServerSecurityLogActionConsts.LoginLockedout).ConfigureAwait(false);
            return;
        }

        // The key combines account and purpose, so it must match the key used when the code was
        // stored. The same key also serves as the TOTP modifier below.
        var securityTokenCacheKey =
            SecurityTokenCacheItem.CalculateCacheKey(account, purpose);

        var securityTokenCacheItem = await SecurityTokenCache.GetAsync(securityTokenCacheKey).ConfigureAwait(false);
        // A missing cache entry means no code was issued, or it was spent or has expired; no access
        // failure is counted in that case.
        if (securityTokenCacheItem == null)
        {
            await SaveSecurityLogAsync(context, user, VerifyCodeValidatorConsts.SecurityTokenFailed).ConfigureAwait(false);
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, IdentityLocalizer["InvalidSmsVerifyCode"]);
            return;
        }

        var verified = false;
        // Both checks must hold: the string must equal the cached code and parse as an int, for
        // example "123456" is then validated as 123456. A non-numeric code never verifies.
        if (token.Equals(securityTokenCacheItem.Token) && int.TryParse(token, out var code))
        {
            var secretKey = Encoding.Unicode.GetBytes(securityTokenCacheItem.SecurityToken);
            if (TotpService.ValidateCode(secretKey, code, securityTokenCacheKey))
            {
                verified = true;
            }

        }

        if (verified == false)
        {
            // Unknown accounts have no lockout counter, so a wrong code against them spends the
            // cached code and a new one must be issued.
            if (user is null)
            {
                await SecurityTokenCache.RemoveAsync(securityTokenCacheKey).ConfigureAwait(false);
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, IdentityServerLocalizer["InvalidGrant:PhoneVerifyInvalid"]);
                await EventService.RaiseAsync(new UserLoginFailureEvent(account, "invalid phone verify code", interactive: false)).ConfigureAwait(false);
                return;
            }

            // Each wrong code counts one access failure against the user, which can lead to
            // lock-out under the user manager's settings. The cached code is kept so the user can
            // retry.
            var result = await UserManager.AccessFailedAsync(user).ConfigureAwait(false);
            if (result.Succeeded)
            {
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, IdentityServerLocalizer["InvalidGrant:PhoneVerifyInvalid"]);
                await EventService.RaiseAsync(new UserLoginFailureEvent(account, "invalid phone verify code", interactive: false)).ConfigureAwait(false);
            }
            else
            {
                // Reached when recording the failure itself reported errors; the localized
                // identity errors replace the generic message.
                Logger.LogInformation("Authentication failed for username: {username}, reason: access failed", account);
                var error = result.LocalizeErrors(IdentityLocalizer);
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, error);
                await EventService.RaiseAsync(new UserLoginFailureEvent(account, error, interactive: false)).ConfigureAwait(false);
            }

            // The failed-code security log is written for both branches above.
            await SaveSecurityLogAsync(context, user, VerifyCodeValidatorConsts.SecurityTokenFailed).ConfigureAwait(false);
            return;
        }
        // Registration happens only after verification, so a wrong code never creates a user.
        if (register)
        {
            // By default the email is the account plus a placeholder domain. An email account
            // keeps itself as the address, and a mobile account gets a separate placeholder
            // domain. These kind values must match those in GetUserByAccountAsync.
            var email = account + "@default.example";
            const int Email = 2;
            const int Mobile = 3;

            switch (kind)
            {
                case Email:
                    email = account;
                    break;
                case Mobile:
                    email = account + "@tel.default.example";
                    break;
                default:
                    break;
            }

            user = new IdentityUser(Generator.Create(), account, email)
            {
                Name = account
            };
            // The verified account is stored as a confirmed email or a confirmed phone number,
            // according to how it was matched. A user-name account gets neither.
            if (kind == Email)
            {
                await UserStore.SetEmailConfirmedAsync(user, true).ConfigureAwait(false);
            }
            if (kind == Mobile)
            {
                await UserStore.SetPhoneNumberAsync(user, account).ConfigureAwait(false);
                await UserStore.SetPhoneNumberConfirmedAsync(user, true).ConfigureAwait(false);
            }
            (await UserManager.CreateAsync(user).ConfigureAwait(false)).CheckErrors();
            // Saving first writes the new user in the current unit of work before the registration
            // event carries its Id.
            await CurrentUnitOfWork.SaveChangesAsync().ConfigureAwait(false);

            await _distributedEventBus.PublishAsync(new IdentityUserRegisterEto
            {
                Id = user.Id,
            }).ConfigureAwait(false);
        }

        // Removing the entry makes each code single-use.
        await SecurityTokenCache.RemoveAsync(securityTokenCacheKey).ConfigureAwait(false);
        await EventService.RaiseAsync(new UserLoginSuccessEvent(account, "verify_code login", null)).ConfigureAwait(false);
        // A successful sign-in clears earlier wrong codes, so they don't add up towards lock-out.
        (await UserManager.ResetAccessFailedCountAsync(user).ConfigureAwait(false)).CheckErrors();
        (await UserManager.UpdateSecurityStampAsync(user).ConfigureAwait(false)).CheckErrors();

        // The success result is set only after every step above has passed, since CheckErrors
        // throws on any failed identity result.
        await SetSuccessResultAsync(context, user).ConfigureAwait(false);
    }

    /// <summary>
    /// The subject is the user id and the authentication method is "sms", plus any claims from
    /// AddCustomClaimsAsync. A LoginSucceeded security log follows.
    /// </summary>
    protected virtual async Task SetSuccessResultAsync(ExtensionGrantValidationContext context, IdentityUser user)
    {
        var sub = await UserManager.GetUserIdAsync(user).ConfigureAwait(false);
        Logger.LogInformation("Credentials validated for username: {username}", user.UserName);
        var additionalClaims = new List<Claim>();
        await AddCustomClaimsAsync(additionalClaims, user, context).ConfigureAwait(false);
        context.Result = new GrantValidationResult(sub, "sms", additionalClaims.ToArray());
        await SaveSecurityLogAsync(context, user, IdentityServerSecurityLogActionConsts.LoginSucceeded).ConfigureAwait(false);
    }

    protected virtual async Task SaveSecurityLogAsync(ExtensionGrantValidationContext context, IdentityUser user, string action)
    {
        // A null user means an unknown account, for which no security log is written.
        if (user is null)
        {
            return;
        }
        await IdentitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext
        {
            Identity = IdentityServerSecurityLogIdentityConsts.IdentityServer,
            Action = action,
            UserName = user.UserName,
            ClientId = await FindClientIdAsync(context).ConfigureAwait(false)
        }.WithProperty("GrantType", GrantType)).ConfigureAwait(false);
    }

    protected virtual Task<string?> FindClientIdAsync(ExtensionGrantValidationContext context)
    {
        // Yields null when the request or its client is missing.
        return Task.FromResult(context.Request?.Client?.ClientId)!;
    }

    protected virtual Task AddCustomClaimsAsync(List<Claim> customClaims, IdentityUser user, ExtensionGrantValidationContext context)
    {
        // The tenant id claim is added only for users that belong to a tenant; host users get no
        // extra claim. Subclasses can override this to add more claims.
        if (user.TenantId.HasValue)
        {
            customClaims.Add(new Claim(AbpClaimTypes.TenantId, user.TenantId?.ToString()));
        }

        return Task.CompletedTask;
    }

    protected virtual async Task<(IdentityUser?, int)> GetUserByAccountAsync(string account)
    {

        const int User = 1;
        const int Email = 2;
        const int Mobile = 3;

        // The checks run in a fixed order: email syntax, then the mobile pattern, then user name.
        // An account matching the phone pattern is therefore never looked up by name.
        if (ValidationHelper.IsValidEmailAddress(account))
        {
            var user = await UserManager.FindByEmailAsync(account).ConfigureAwait(false);
            return (user, Email);
        }

        if (Regex.IsMatch(account, phonePattern, RegexOptions.Compiled | RegexOptions.IgnoreCase))
        {
            var user = await UserRepository.FindByPhoneNumberAsync(account).ConfigureAwait(false);
            return (user, Mobile);
        }
        {
            var user = await UserManager.FindByNameAsync(account).ConfigureAwait(false);
            return (user, User);
        }


    }
}
