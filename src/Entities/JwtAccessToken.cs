/*
 * Tokens returned by the refresh call, with the expiry time and a credit count.
 */
namespace MAUI.Blazor.Entities;

public class JwtAccessToken
{
    public string Token { get; set; }
    public string RefreshToken { get; set; }
    public DateTime Expiration { get; set; }
    public int Credits { get; set; }
}
