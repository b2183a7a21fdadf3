// Stands in for the app's web API: users, credits and tokens, kept in memory.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace Backend;

public class User
{
    public int Id { get; init; }
    public required string FullName { get; init; }
    public required string Email { get; init; }
    public required string Password { get; init; }
    public int Credits { get; set; }
}

public record JwtAccessToken(string Token, string RefreshToken, DateTime Expiration, int Credits);

public class UserStore
{
    readonly ConcurrentDictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, string> refreshTokens = new();
    readonly IConfiguration config;
    int lastId;

    public UserStore(IConfiguration config)
    {
        this.config = config;
        var seed = config.GetSection("SeedUser");
        Add(seed["FullName"]!, seed["Email"]!, seed["Password"]!, seed.GetValue<int>("Credits"));
    }

    public SymmetricSecurityKey SigningKey => new(Encoding.UTF8.GetBytes(config["Jwt:Key"]!));

    public User? Add(string fullName, string email, string password, int credits)
    {
        var user = new User { Id = Interlocked.Increment(ref lastId), FullName = fullName, Email = email, Password = password, Credits = credits };
        return users.TryAdd(email, user) ? user : null;
    }

    public User? Find(string? email) => email != null && users.TryGetValue(email, out var user) ? user : null;

    public User? FindByRefreshToken(string? refreshToken) =>
        refreshToken != null && refreshTokens.TryGetValue(refreshToken, out var email) ? Find(email) : null;

    /// <summary>Takes pages credits when the user has them; otherwise takes nothing.</summary>
    public bool TryCharge(User user, int pages)
    {
        lock (user)
        {
            if (user.Credits < pages) return false;
            user.Credits -= pages;
            return true;
        }
    }

    /// <summary>A new access token; the refresh token is the given one, or a new one.</summary>
    public JwtAccessToken Issue(User user, string? refreshToken = null)
    {
        refreshToken ??= Convert.ToHexString(Guid.NewGuid().ToByteArray());
        refreshTokens[refreshToken] = user.Email;
        var expiration = DateTime.UtcNow.AddMinutes(config.GetValue<int>("Jwt:Minutes"));
        var claims = new[]
        {
            new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.FullName),
            new Claim("email", user.Email),
            new Claim("jti", Guid.NewGuid().ToString("N")),
        };
        var token = new JwtSecurityToken(claims: claims, expires: expiration,
            signingCredentials: new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256));
        return new JwtAccessToken(new JwtSecurityTokenHandler().WriteToken(token), refreshToken, expiration, user.Credits);
    }
}
