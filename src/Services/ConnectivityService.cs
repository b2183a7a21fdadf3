/*
 * While started, checks at once and then every 30 seconds. Each check raises the network state,
 * then whether a plain GET of the API's base address returned a success status, then the time of
 * the check. The handlers run on a thread-pool thread from the timer, not on the UI thread.
 */
namespace MAUI.Blazor.Services;

/// <summary>
/// Checks the network and the web API periodically while monitoring, and reports each result.
/// </summary>
public class ConnectivityService : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    private readonly IHttpClientFactory _httpClientFactory;
    private Timer _timer;

    public event Action<bool> OnConnectivityChanged;
    public event Action<bool> OnApiStatusChecked;
    public event Action<DateTime> OnCheckCompleted;

    public ConnectivityService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public void StartMonitoring()
    {
        // The ??= keeps a second call from starting another timer, and the due time of zero makes
        // the first check run immediately.
        _timer ??= new Timer(async _ => await CheckAsync(), null, TimeSpan.Zero, CheckInterval);
    }

    public void StopMonitoring()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => StopMonitoring();

    private async Task CheckAsync()
    {
        OnConnectivityChanged?.Invoke(Connectivity.NetworkAccess == NetworkAccess.Internet);

        var isApiUp = false;
        try
        {
            // An exception here is only logged and leaves isApiUp false, so the API status and
            // completion events are still raised.
            var response = await _httpClientFactory.CreateClient("UmbracoApi").GetAsync("");
            isApiUp = response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"API check failed: {ex.Message}");
        }
        OnApiStatusChecked?.Invoke(isApiUp);
        OnCheckCompleted?.Invoke(DateTime.Now);
    }
}
