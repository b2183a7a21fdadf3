using MAUI.Blazor.Constants;
using MAUI.Blazor.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text;

namespace MAUI.Blazor.Interceptors;

/// <summary>
/// Adds the stored JWT as a Bearer header. When the stored expiration has passed, it refreshes the
/// token first.
/// </summary>
public class CustomHttpClientHandler : DelegatingHandler
{
    public CustomHttpClientHandler()
    {

    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Read the JWT token from secure storage
        var jwt = await SecureStorage.GetAsync(GlobalConstants.JWT_KEY) ?? "";

        // Read the JWT expiration time from secure storage
        var jwtExpirationStr = await SecureStorage.GetAsync(GlobalConstants.JWT_EXPIRATION_KEY) ?? "";

        // Check if the request is for the TokenRefresh endpoint
        bool isRefreshTokenEndpoint = request.RequestUri.AbsoluteUri.Contains("User/RefreshToken");

        // Check if the token is expired
        if (!string.IsNullOrEmpty(jwtExpirationStr) && DateTime.TryParse(jwtExpirationStr, out var jwtExpiration) && !isRefreshTokenEndpoint)
        {
            // A stored time equal to now already counts as expired.
            if (jwtExpiration <= DateTime.UtcNow)
            {
                // Token has expired, attempt to refresh it
                jwt = await RefreshTokenAsync();
            }
        }

        // If the refresh failed, jwt is empty and the request is sent without an Authorization
        // header.
        if (!string.IsNullOrWhiteSpace(jwt) && !isRefreshTokenEndpoint)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        }

        return await base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Returns the new access token, or an empty string on any failure. It never throws to
    /// SendAsync.
    /// </summary>
    private async Task<string> RefreshTokenAsync()
    {
        try
        {
            // Read the refresh token from secure storage
            var refreshToken = await SecureStorage.GetAsync(GlobalConstants.REFRESH_TOKEN_KEY) ?? "";

            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new Exception("Refresh token not found.");
            }

            // Create a new HttpClient instance for token refresh
            using var client = new HttpClient();

            // Create the request body for token refresh
            var requestContent = new StringContent(JsonConvert.SerializeObject(new { refreshToken }), Encoding.UTF8, "application/json");

            // Send the token refresh request to your API endpoint
            using var response = await client.PostAsync(GlobalConstants.REFRESH_ENDPOINT, requestContent);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // The reply is wrapped in ApiResultModel, and the token pair sits in Data.
                var jwtResponse = JsonConvert.DeserializeObject<ApiResultModel<JwtAccessToken>>(json);
                // Update the JWT, the refresh token and the expiration time in secure storage
                await SecureStorage.SetAsync(GlobalConstants.JWT_KEY, jwtResponse.Data.Token);
                await SecureStorage.SetAsync(GlobalConstants.REFRESH_TOKEN_KEY, jwtResponse.Data.RefreshToken);
                // Saved as text so SendAsync can read it back with DateTime.TryParse.
                await SecureStorage.SetAsync(GlobalConstants.JWT_EXPIRATION_KEY, jwtResponse.Data.Expiration.ToString());

                return jwtResponse.Data.Token;
            }
            else
            {
                throw new Exception("Failed to refresh token.");
            }
        }
        catch (Exception ex)
        {
            // Handle exceptions as needed
            Console.WriteLine($"Error refreshing token: {ex.Message}");
            return string.Empty;
        }
    }
}
