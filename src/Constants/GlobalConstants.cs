/*
 * Shared static strings: keys for stored values, several of which AuthenticationState uses with
 * SecureStorage, plus two addresses that stay empty until assigned; none of the fields is
 * readonly.
 */
namespace MAUI.Blazor.Constants
{
    public static class GlobalConstants
    {
        public static string JWT_KEY = "JWT";
        public static string JWT_EXPIRATION_KEY = "JWT_EXPIRATION";
        // Set at start from the settings ApiBaseUrl and HubUrl.
        public static string REFRESH_ENDPOINT = "";
        public static string HUB_URL = "";
        public static string REFRESH_TOKEN_KEY = "REFRESH_TOKEN";
        public static string CREDITS_KEY = "CREDITS";
        public static string DEFAULT_DIRECTORY = "DEFAULT_DIRECTORY";
    }
}
