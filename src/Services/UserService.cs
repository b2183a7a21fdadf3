/*
 * Calls the backend user endpoints for login, registration and token refresh. Login and
 * RefreshToken use the named "UmbracoApi" client and keep tokens in MAUI SecureStorage under
 * GlobalConstants keys. Register builds its URL from appsettings.json and uses its own HttpClient.
 * Failures are reported through ToastService, and a failed refresh logs the user out through
 * AuthenticationState when the device is online.
 */
using System.Text;
using System.Text.Json;
using MAUI.Blazor.Entities;
using MAUI.Blazor.Constants;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using MAUI.Blazor.Contexts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Networking;

namespace MAUI.Blazor.Services;

public class UserService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _config;
    private readonly ToastService _toastService;
    private readonly AuthenticationState _authenticationState;

    /// <summary>
    /// Re-reads appsettings.json on every construction; only Register reads the resulting _config.
    /// </summary>
    public UserService(IHttpClientFactory httpClientFactory, ToastService toastService, AuthenticationState authenticationState)
    {
        var builder = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json");
        _config = builder.Build();
        _httpClientFactory = httpClientFactory;
        _toastService = toastService;
        _authenticationState = authenticationState;
    }

    public async Task<ApiResultModel<JwtAccessToken>> Login(string email, string password)
    {
        var httpClient = _httpClientFactory.CreateClient("UmbracoApi");
 
        var content = new StringContent(JsonConvert.SerializeObject(new { email, password }), Encoding.UTF8,
            "application/json");

        var response = await httpClient.PostAsync("User/Login", content);
 
        // On a failed status the error body is shown; an empty body becomes an unsuccessful model.
        if (!response.IsSuccessStatusCode)
        {
            var errorResult =
                JsonConvert.DeserializeObject<ApiResultModel<JwtAccessToken>>(await response.Content.ReadAsStringAsync())
                ?? new ApiResultModel<JwtAccessToken>() { IsSuccessful = false, ErrorMessage = response.ReasonPhrase };
            _toastService.ShowToast("error", "Hata", errorResult.ErrorMessage, 5000);

            return errorResult;
        }

        var data = await response.Content.ReadAsStringAsync();
        var result = JsonConvert.DeserializeObject<ApiResultModel<JwtAccessToken>>(data);
        // The refresh token is saved whenever the body carries one, before and regardless of the
        // IsSuccessful check; the JWT is not stored here.
        if (result?.Data?.RefreshToken != null)
            await SecureStorage.SetAsync(GlobalConstants.REFRESH_TOKEN_KEY, result.Data.RefreshToken);

        if (result?.IsSuccessful == true)
        {
            _toastService.ShowToast("success", "Başarılı", "Giriş başarılı! Yönlendiriliyorsunuz.", 5000);
        }
        else
        {
            _toastService.ShowToast("error", "Hata", result?.ErrorMessage ?? "Giriş başarısız.", 5000);
        }
        
        // A body that deserializes to null still yields an unsuccessful model, so Login never
        // returns null, though exceptions from PostAsync reach the caller.
        return result ?? new ApiResultModel<JwtAccessToken>() { IsSuccessful = false, ErrorMessage = "Empty response from API" };
    }

    /// <summary>
    /// Waits on .Result for both the post and the body read, and deserializes the body whatever the
    /// status code.
    /// </summary>
    public ApiResultModel<JwtAccessToken> Register(string fullName, string email, string password)
    {
        string baseUrl = _config.GetValue<string>("ApiBaseUrl");
        string endpoint = _config.GetValue<string>("RegisterUrl");
        // The settings are joined with no separator, so a base of "x/" and an endpoint of "y" give
        // "x/y"; a missing setting leaves a string this constructor rejects before the try.
        Uri url = new Uri(baseUrl + endpoint);

        string jsonString = JsonConvert.SerializeObject(new { fullName, email, password });
        
        using (var httpClient = new HttpClient())
        {
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            try
            {
                HttpResponseMessage response = httpClient.PostAsync(url, content).Result;
                string responseData = response.Content.ReadAsStringAsync().Result;
                return JsonConvert.DeserializeObject<ApiResultModel<JwtAccessToken>>(responseData);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
                // Any exception during the call or deserialization gives null rather than an error
                // model.
                return null;
            }
        }
    }

    public async Task<ApiResultModel<JwtAccessToken>> RefreshToken()
    {
        // Lets the catch tell a missing session, which needs no expiry toast, from a real refresh
        // failure.
        var shouldShowToast = true;
        
        try
        {
            var jwt = await SecureStorage.GetAsync(GlobalConstants.JWT_KEY);
            var refreshToken = await SecureStorage.GetAsync(GlobalConstants.REFRESH_TOKEN_KEY);

            // Only the JWT's presence is checked; a missing refresh token is still sent,
            // serialized as null.
            if (string.IsNullOrEmpty(jwt))
            {
                shouldShowToast = false;
                // Throwing sends the no-session case through the same logout path in the catch,
                // with the toast suppressed.
                throw new Exception();
            }

            var httpClient = _httpClientFactory.CreateClient("UmbracoApi");

            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { refreshToken }), Encoding.UTF8,
                "application/json");

            var response = await httpClient.PostAsync("User/RefreshToken", content);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception();
            }

            var data = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<ApiResultModel<JwtAccessToken>>(data);

            if (result == null)
            {
                throw new Exception();
            }

            // Both tokens are replaced only after a non-null result; a null Data makes this
            // dereference throw, which the catch treats like any other failure.
            await SecureStorage.SetAsync(GlobalConstants.JWT_KEY, result.Data.Token);
            await SecureStorage.SetAsync(GlobalConstants.REFRESH_TOKEN_KEY, result.Data.RefreshToken);

            return result;
        }
        catch (Exception e)
        {
            // Logout happens only when internet access is reported, so a refresh that fails
            // offline leaves the stored session in place.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                await _authenticationState.LogOutAsync();
                
                if (shouldShowToast)
                    _toastService.ShowToast("info", "Bilgilendirme",
                        "Oturumunuzun süresi doldu. Lütfen tekrar giriş yapınız.", 5000);
            }
        }

        // Reached only from the catch, so every failure returns null.
        return null;
    }
}
