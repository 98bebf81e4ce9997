// Stand-ins for ABP's one-time security codes: the cached code with its secret, and a time-based
// code service in the manner of RFC 6238.
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Volo.Abp.Identity.Security;

public class SecurityTokenCacheItem
{
    public string Token { get; set; } = null!;

    public string SecurityToken { get; set; } = null!;

    public static string CalculateCacheKey(string account, string? purpose)
    {
        return $"{purpose}:{account}";
    }
}

public interface ITotpService
{
    int GenerateCode(byte[] securityToken, string modifier);

    bool ValidateCode(byte[] securityToken, int code, string modifier);
}

public class TotpService : ITotpService
{
    private static readonly TimeSpan TimeStep = TimeSpan.FromMinutes(3);

    public int GenerateCode(byte[] securityToken, string modifier)
    {
        return ComputeCode(securityToken, CurrentTimeStep(), modifier);
    }

    /// <summary>
    /// Accepts the code of the current time step and of the one before and after it.
    /// </summary>
    public bool ValidateCode(byte[] securityToken, int code, string modifier)
    {
        var timeStep = CurrentTimeStep();
        for (var offset = -1; offset <= 1; offset++)
        {
            if (ComputeCode(securityToken, timeStep + offset, modifier) == code)
            {
                return true;
            }
        }

        return false;
    }

    private static long CurrentTimeStep()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() / (long)TimeStep.TotalSeconds;
    }

    private static int ComputeCode(byte[] securityToken, long timeStep, string modifier)
    {
        var modifierBytes = Encoding.UTF8.GetBytes(modifier);
        var message = new byte[sizeof(long) + modifierBytes.Length];
        BinaryPrimitives.WriteInt64BigEndian(message, timeStep);
        modifierBytes.CopyTo(message, sizeof(long));

        var hash = HMACSHA1.HashData(securityToken, message);
        var offset = hash[^1] & 0x0f;
        var binary = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
        return binary % 1_000_000;
    }
}
