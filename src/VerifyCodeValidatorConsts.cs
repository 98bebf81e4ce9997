/*
 * Holds the grant type name, the request parameter names the validator reads, and the security log
 * action written when a code fails.
 */
namespace IxvoLio.Abp.IdentityServer.VerifyCode;
/// <summary>
/// Sms verification code specific constants
/// </summary>
public class VerifyCodeValidatorConsts
{
    public const string TokenValidatorGrantTypeName = "verify_code";
    public const string TokenValidatorParamName = "account";
    public const string TokenValidatorTokenName = "code";
    public const string TokenValidatorPurposeName = "purpose";
    public const string SecurityTokenFailed = "SecurityCodeFailed";

}
