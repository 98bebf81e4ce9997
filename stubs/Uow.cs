// Stand-in for ABP's unit of work: saving it saves the identity database context of the request.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace Volo.Abp.Uow;

public interface IUnitOfWork
{
    Task SaveChangesAsync();
}

public class DbContextUnitOfWork : IUnitOfWork
{
    private readonly IdentityDbContext<IdentityUser, IdentityRole<Guid>, Guid> _context;

    public DbContextUnitOfWork(IdentityDbContext<IdentityUser, IdentityRole<Guid>, Guid> context)
    {
        _context = context;
    }

    public Task SaveChangesAsync()
    {
        return _context.SaveChangesAsync();
    }
}

/// <summary>
/// Marks a method that runs in a unit of work; nothing reads it here.
/// </summary>
public class UnitOfWorkAttribute : Attribute
{
}
