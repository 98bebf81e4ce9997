// Stand-ins for the user parts of ABP's identity module: users live in an in-memory EF Core
// database behind Microsoft's UserStore, and security logs go to the application log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Volo.Abp.Identity;

public class IdentityUser : IdentityUser<Guid>
{
    /// <summary>
    /// Sets only the id, user name and e-mail. ABP's constructor also takes an optional tenant id,
    /// so here TenantId is set through its property.
    /// </summary>
    public IdentityUser(Guid id, string userName, string email)
    {
        Id = id;
        UserName = userName;
        Email = email;
    }

    public string? Name { get; set; }

    public Guid? TenantId { get; set; }
}

public class IdentityUserStore : UserStore<IdentityUser, IdentityRole<Guid>, IdentityDbContext<IdentityUser, IdentityRole<Guid>, Guid>, Guid>
{
    public IdentityUserStore(IdentityDbContext<IdentityUser, IdentityRole<Guid>, Guid> context)
        : base(context)
    {
    }
}

public interface IIdentityUserRepository
{
    Task<IdentityUser?> FindByPhoneNumberAsync(string phoneNumber);
}

public class IdentityUserRepository : IIdentityUserRepository
{
    private readonly IdentityDbContext<IdentityUser, IdentityRole<Guid>, Guid> _context;

    public IdentityUserRepository(IdentityDbContext<IdentityUser, IdentityRole<Guid>, Guid> context)
    {
        _context = context;
    }

    public Task<IdentityUser?> FindByPhoneNumberAsync(string phoneNumber)
    {
        return _context.Users.FirstOrDefaultAsync(user => user.PhoneNumber == phoneNumber);
    }
}

public class IdentitySecurityLogContext
{
    public string? Identity { get; set; }

    public string? Action { get; set; }

    public string? UserName { get; set; }

    public string? ClientId { get; set; }

    public Dictionary<string, object> Properties { get; } = new();

    public IdentitySecurityLogContext WithProperty(string name, object value)
    {
        Properties[name] = value;
        return this;
    }
}

public class IdentitySecurityLogManager
{
    private readonly ILogger<IdentitySecurityLogManager> _logger;

    public IdentitySecurityLogManager(ILogger<IdentitySecurityLogManager> logger)
    {
        _logger = logger;
    }

    public Task SaveAsync(IdentitySecurityLogContext context)
    {
        _logger.LogInformation("Security log: {Identity} {Action} user {UserName} client {ClientId} {Properties}",
            context.Identity, context.Action, context.UserName, context.ClientId,
            string.Join(", ", context.Properties.Select(property => $"{property.Key}={property.Value}")));
        return Task.CompletedTask;
    }
}

public class IdentityUserRegisterEto
{
    public Guid Id { get; set; }
}

public static class IdentityResultExtensions
{
    public static void CheckErrors(this IdentityResult result)
    {
        if (!result.Succeeded)
        {
            // A failed result throws a plain AbpException whose message is the joined error
            // descriptions; ABP's own extension throws an AbpIdentityResultException.
            throw new AbpException(string.Join(", ", result.Errors.Select(error => error.Description)));
        }
    }

    /// <summary>
    /// Joins the errors, each localized by its code where the localizer has a text for it.
    /// </summary>
    public static string LocalizeErrors(this IdentityResult result, IStringLocalizer localizer)
    {
        return string.Join(", ", result.Errors.Select(error =>
        {
            var text = localizer[error.Code];
            return text.ResourceNotFound ? error.Description : text.Value;
        }));
    }
}
