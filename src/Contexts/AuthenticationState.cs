/*
 * Keeps the signed-in user's session in memory and mirrors it in SecureStorage so it survives
 * restarts. InitializeAsync restores the session from a stored access token or clears it through
 * LogOutAsync. LogInAsync stores a new session, SetBalance updates only the balance, and
 * RefreshStateAsync updates the flag and balance from a token object. Each of these raises
 * StateChanged once its changes are made. User name and email are read from the JWT's claims.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Storage;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;
using static MAUI.Blazor.Constants.GlobalConstants;
using MAUI.Blazor.Entities;

namespace MAUI.Blazor.Contexts
{
    public class AuthenticationState
    {
        public event Action? StateChanged;
        public bool IsLoggedIn { get; private set; } = false;
        public string UserName { get; private set; } = string.Empty;
        /// <summary>
        /// Publicly settable, and assigning it directly neither writes storage nor raises
        /// StateChanged, unlike SetBalance.
        /// </summary>
        public int Credits { get; set; }
        public string Email { get; private set; } = string.Empty;
        private NavigationManager _navigationManager;

        public AuthenticationState(NavigationManager navigationManager)
        {
            _navigationManager = navigationManager;
        }

        /// <summary>
        /// Until this runs, IsLoggedIn stays false even when a token is stored. A missing balance
        /// key falls back to "0", and a null or empty token goes through LogOutAsync, which removes
        /// any leftover keys.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Retrieve the JWT from SecureStorage
            var jwtToken = await SecureStorage.GetAsync(JWT_KEY);
            if (!string.IsNullOrEmpty(jwtToken) && IsTokenValid(jwtToken))
            {
                var creditsString = await SecureStorage.GetAsync(CREDITS_KEY) ?? "0";
                IsLoggedIn = true;
                UserName = ExtractUserNameFromToken(jwtToken);
                Credits = int.Parse(creditsString);
                Email = ExtractEmailFromToken(jwtToken);
            }
            else
            {
                await LogOutAsync();
            }
            // On the logged-out path subscribers get StateChanged twice, once from LogOutAsync and
            // once here.
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Stores the balance as its decimal string, so 250 is kept as "250", which InitializeAsync
        /// parses back with int.Parse.
        /// </summary>
        public async Task SetBalance(int balance)
        {
            Credits = balance;
            await SecureStorage.SetAsync(CREDITS_KEY, balance.ToString());
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Email and credits come from the caller, but the user name comes from the token's name
        /// claim. StateChanged fires only after all four storage writes have finished.
        /// </summary>
        public async Task LogInAsync(string jwtToken, string email, int credits, string refreshToken, DateTime expirationTime)
        {
            IsLoggedIn = true;
            UserName = ExtractUserNameFromToken(jwtToken);
            Credits = credits;
            Email = email;
            await SecureStorage.SetAsync(CREDITS_KEY, credits.ToString());
            await SecureStorage.SetAsync(JWT_KEY, jwtToken);
            await SecureStorage.SetAsync(JWT_EXPIRATION_KEY, expirationTime.ToString());
            await SecureStorage.SetAsync(REFRESH_TOKEN_KEY, refreshToken);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Resets the properties to their defaults before clearing storage, and because
        /// SecureStorage.Remove is synchronous, nothing here is awaited.
        /// </summary>
        public async Task LogOutAsync()
        {
            IsLoggedIn = false;
            UserName = string.Empty;
            Credits = 0;
            Email = string.Empty;
            // The whole session goes: access token, balance, refresh token and expiry.
            SecureStorage.Remove(JWT_KEY);
            SecureStorage.Remove(CREDITS_KEY);
            SecureStorage.Remove(REFRESH_TOKEN_KEY);
            SecureStorage.Remove(JWT_EXPIRATION_KEY);

            StateChanged?.Invoke();
        }

        /// <summary>
        /// InitializeAsync has already excluded null and empty tokens, so the only extra case this
        /// rejects is a whitespace-only token.
        /// </summary>
        private bool IsTokenValid(string jwtToken)
        {
            // Only checks that a token is present
            return !string.IsNullOrWhiteSpace(jwtToken);
        }

        /// <summary>
        /// Parses the JWT with ReadJwtToken, which performs no validation, and returns the first
        /// claim whose type is the long name-claim URI. An empty token throws ArgumentException
        /// outside the try, while a malformed token or a missing claim is logged to the console and
        /// yields null.
        /// </summary>
        private string ExtractUserNameFromToken(string jwtToken)
        {
            if (string.IsNullOrWhiteSpace(jwtToken))
            {
                throw new ArgumentException("Token cannot be null or empty.", nameof(jwtToken));
            }

            try
            {
                var handler = new JwtSecurityTokenHandler();
                var jwt = handler.ReadJwtToken(jwtToken);

                var userNameClaim = jwt.Claims.FirstOrDefault(claim => claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name");

                if (userNameClaim == null)
                {
                    throw new Exception("User name claim not found in token.");
                }

                return userNameClaim.Value;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting username from token: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Same pattern, except that the first claim of either the long emailaddress URI type or
        /// the short "email" type wins.
        /// </summary>
        private string ExtractEmailFromToken(string jwtToken)
        {
            if (string.IsNullOrWhiteSpace(jwtToken))
            {
                throw new ArgumentException("Token cannot be null or empty.", nameof(jwtToken));
            }

            try
            {
                var handler = new JwtSecurityTokenHandler();
                var jwt = handler.ReadJwtToken(jwtToken);

                var emailClaim = jwt.Claims.FirstOrDefault(claim => claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress" || claim.Type == "email");

                if (emailClaim == null)
                {
                    throw new Exception("Email claim not found in token.");
                }

                return emailClaim.Value;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error extracting Email from token: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Touches only IsLoggedIn and Credits, so user name, email and all stored values stay as
        /// they were.
        /// </summary>
        public async Task RefreshStateAsync(JwtAccessToken token)
        {
            IsLoggedIn = true;
            Credits = token.Credits;
            StateChanged?.Invoke();
        }
    }
}
