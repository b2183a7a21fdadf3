namespace MAUI.Blazor.Services;

/// <summary>
/// Hands toast messages to the ToastComponent that listens to OnShow.
/// </summary>
public class ToastService
{
    public event Action<string, string, string, int> OnShow;

    public void ShowToast(string type, string title, string message, int duration)
    {
        OnShow?.Invoke(type, title, message, duration);
    }
}
