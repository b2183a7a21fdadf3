namespace MAUI.Blazor;

/// <summary>
/// The MAUI application: its one window shows MainPage.
/// </summary>
public class App : Application
{
    public App()
    {
        MainPage = new MainPage();
    }
}
