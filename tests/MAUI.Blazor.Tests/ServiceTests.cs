using MAUI.Blazor.Constants;
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Data;
using MAUI.Blazor.Models;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using Xunit;

namespace MAUI.Blazor.Tests;

/// <summary>The app's services against the web API stand-in, joined as MauiProgram joins them.</summary>
public class ServiceTests : IDisposable
{
    /// <summary>
    /// xUnit disposes a new instance after each test, so EndTest runs after every test.
    /// </summary>
    public void Dispose() => TestApp.EndTest();

    [Fact]
    public async Task LoginStoresTheSessionAndAWrongPasswordToasts()
    {
        var services = TestApp.Services();
        var toasts = new List<string>();
        // Each toast is recorded as "type: message", so the type and the text are checked
        // together.
        services.GetRequiredService<ToastService>().OnShow += (type, _, message, _) => toasts.Add(type + ": " + message);

        var failed = await services.GetRequiredService<UserService>().Login(TestApp.Email, "wrong");
        Assert.False(failed.IsSuccessful);
        Assert.StartsWith("error: ", Assert.Single(toasts));
        // The MissingPathClients factory yields a 404 with an empty body. The error toast then
        // carries the status reason, "Not Found".
        var notFound = await new UserService(new MissingPathClients(), services.GetRequiredService<ToastService>(), null).Login(TestApp.Email, TestApp.Password);
        Assert.False(notFound.IsSuccessful);
        Assert.Equal("error: Not Found", toasts.Last());

        await TestApp.SignIn(services);
        // A fresh AuthenticationState must rebuild the session from what SignIn stored in
        // SecureStorage.
        var restored = new AuthenticationState(null);
        await restored.InitializeAsync();
        Assert.True(restored.IsLoggedIn);
        Assert.Equal(("Deneme Kullanıcı", TestApp.Email), (restored.UserName, restored.Email));
    }

    [Fact]
    public async Task RefreshRenewsTheTokenAndAnExpiredOneIsRefreshedBeforeACall()
    {
        var services = TestApp.Services();
        await TestApp.SignIn(services);
        var first = await SecureStorage.GetAsync(GlobalConstants.JWT_KEY);

        var refreshed = await services.GetRequiredService<UserService>().RefreshToken();
        var second = await SecureStorage.GetAsync(GlobalConstants.JWT_KEY);
        Assert.True(refreshed.IsSuccessful);
        Assert.NotEqual(first, second);

        // The stored expiry is set one minute in the past. The next OcrService call must refresh
        // first, which gives a different token and an expiry in the future.
        await SecureStorage.SetAsync(GlobalConstants.JWT_EXPIRATION_KEY, DateTime.UtcNow.AddMinutes(-1).ToString());
        await services.GetRequiredService<OcrService>().GetPendingOperations();
        Assert.NotEqual(second, await SecureStorage.GetAsync(GlobalConstants.JWT_KEY));
        Assert.True(DateTime.Parse(await SecureStorage.GetAsync(GlobalConstants.JWT_EXPIRATION_KEY)) > DateTime.UtcNow);
    }

    [Fact]
    public void RegisterSignsUpANewUserAndRefusesATakenEmail()
    {
        var users = TestApp.Services().GetRequiredService<UserService>();
        // A new GUID in the address makes the first registration succeed on any run. Reusing the
        // address must fail with a message.
        var email = $"new-{Guid.NewGuid():N}@example.com";

        Assert.True(users.Register("Yeni Kullanıcı", email, "secret").IsSuccessful);
        var taken = users.Register("Başka", email, "other");
        Assert.False(taken.IsSuccessful);
        Assert.NotEmpty(taken.ErrorMessage);
    }

    [Fact]
    public async Task TranslationsLoadAndFallBackToTheCachedFileWhenTheApiRefusesOrIsDown()
    {
        var services = TestApp.Services();
        // Each load starts without last_update.txt. The Turkish "Welcome" text must come through
        // when the API answers, when it returns 404 and when it is down.
        File.Delete(Path.Combine(FileSystem.AppDataDirectory, "last_update.txt"));
        var online = services.GetRequiredService<LocalizationService>();
        await online.LoadTranslationsAsync();
        Assert.Equal("Hoş Geldiniz", online.T("Welcome"));

        var refused = new LocalizationService(new MissingPathClients());
        await refused.LoadTranslationsAsync();
        Assert.Equal("Hoş Geldiniz", refused.T("Welcome"));

        TestApp.StopBackend();
        File.Delete(Path.Combine(FileSystem.AppDataDirectory, "last_update.txt"));
        var offline = new LocalizationService(services.GetRequiredService<IHttpClientFactory>());
        await offline.LoadTranslationsAsync();
        Assert.Equal("Hoş Geldiniz", offline.T("Welcome"));
    }

    [Fact]
    public async Task AnUpdateIsReportedOnlyWhenTheApiHasAHigherVersion()
    {
        Assert.False((await TestApp.Services().GetRequiredService<UpdateService>().HasUpdate()).IsUpdateAvailable);
        // Only a version above the app's own is reported as an update.
        var update = await TestApp.Services("1.2.0").GetRequiredService<UpdateService>().HasUpdate();
        Assert.True(update.IsUpdateAvailable);
        Assert.Equal("1.2.0", update.LatestVersion);
        TestApp.StopBackend();
    }

    [Fact]
    public async Task ImageOcrGivesAPdfWithItsWordsAndCharges()
    {
        var services = TestApp.Services();
        await TestApp.SignIn(services);
        var ocr = services.GetRequiredService<OcrService>();

        var response = await ocr.GetOcrResultAsync(TestApp.Upload("invoice.png"));
        var result = JsonConvert.DeserializeObject<OcrResult>(await response.Content.ReadAsStringAsync());
        Assert.Contains("INVOICE ZEBRA", result.OcrText);
        // A balance below the session's credits shows that the OCR was charged.
        Assert.True(result.BalanceLeft < services.GetRequiredService<AuthenticationState>().Credits);
        var pdf = await (await ocr.DownloadWithToken(result.Token)).Content.ReadAsStringAsync();
        // The download by the result's token must be a PDF, which starts with "%PDF".
        Assert.StartsWith("%PDF", pdf);
    }

    [Fact]
    public async Task ALongOperationIsListedThenSavedAndStoredAfterItsNotice()
    {
        var services = TestApp.Services();
        await TestApp.SignIn(services);
        var ocr = services.GetRequiredService<OcrService>();
        var completed = new TaskCompletionSource<string>();
        var token = await SecureStorage.GetAsync(GlobalConstants.JWT_KEY);
        // The hub connection uses the stored token and subscribes before the upload, so the
        // OcrCompleted notice cannot be missed.
        await using var hub = new HubConnectionBuilder().WithUrl(GlobalConstants.HUB_URL, o => o.AccessTokenProvider = () => Task.FromResult(token)).Build();
        hub.On<string>("OcrCompleted", id => completed.TrySetResult(id));
        await hub.StartAsync();

        var response = await ocr.GetTiffOcrResultAsync(TestApp.Upload("letter.tiff"));
        var operation = JsonConvert.DeserializeObject<LongOcrResult>(await response.Content.ReadAsStringAsync());
        // The two-page TIFF must appear among the pending operations with its page count.
        Assert.Contains(await ocr.GetPendingOperations(), o => o.Id == operation.Id && o.PageCount == 2);

        // The notice carries the operation's id.
        Assert.Equal(operation.Id.ToString(), await completed.Task.WaitAsync(TimeSpan.FromSeconds(60)));
        // Two windows (or Connected and OcrCompleted at once) race for it: the PDF is saved once.
        await Task.WhenAll(ocr.ProcessAllFinishedTransactions(), ocr.ProcessAllFinishedTransactions());
        var directory = await services.GetRequiredService<StorageService>().GetOrSetDefaulDirectory();
        // Only one file after the two concurrent runs shows that the PDF was saved once.
        var saved = Assert.Single(Directory.GetFiles(directory));
        Assert.Matches(@"letter-\d\d\.\d\d\.\d{4}-\d\d\.\d\d\.ocr\.pdf$", saved);
        // "PURPLE" comes from the saved PDF's text, so the new row is indexed. The second term is
        // left empty.
        var found = await services.GetRequiredService<SqliteHelper>().Search("PURPLE", "");
        Assert.Single(found, r => r.FullPath == saved);
    }

    [Fact]
    public async Task AUserWithoutCreditsIsRefused()
    {
        var services = TestApp.Services();
        await TestApp.SignInWithoutCredits(services);

        var response = await services.GetRequiredService<OcrService>().GetTiffOcrResultAsync(TestApp.Upload("letter.tiff"));
        // The refused upload gives 400 and leaves nothing pending.
        Assert.Equal(400, (int)response.StatusCode);
        Assert.Empty(await services.GetRequiredService<OcrService>().GetPendingOperations());
    }

    [Fact]
    public async Task WordAndPdfBecomeMultiPageTiffsAndATextFileIsRefused()
    {
        var services = TestApp.Services();
        await TestApp.SignIn(services);
        var converter = services.GetRequiredService<FileConverterService>();

        // Both the Word and the PDF input must become two-page TIFFs. notes.docx must be refused
        // with 400.
        foreach (var tiff in new[] { await converter.ConvertWordToTiff(TestApp.Upload("letter.docx")), await converter.ConvertPdfToTiff(TestApp.Upload("letter.pdf")) })
        {
            Assert.Equal("image/tiff", tiff.Content.Headers.ContentType.MediaType);
            Assert.Equal(2, CountTiffPages(await tiff.Content.ReadAsByteArrayAsync()));
        }
        Assert.Equal(400, (int)(await converter.ConvertWordToTiff(TestApp.Upload("notes.docx"))).StatusCode);
    }

    /// <summary>Clients of a path the web API stand-in does not serve: 404 with an empty body.</summary>
    sealed class MissingPathClients : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new() { BaseAddress = new Uri("http://127.0.0.1:5080/missing/") };
    }

    /// <summary>Counts the images of a little-endian TIFF by following its chain of IFDs.</summary>
    static int CountTiffPages(byte[] tiff)
    {
        // "II*\0" is a TIFF header that declares little-endian byte order. Bytes 4 to 7 hold the
        // offset of the first image's directory.
        Assert.Equal("II*\0", System.Text.Encoding.ASCII.GetString(tiff, 0, 4));
        var pages = 0;
        // Each directory has a 2-byte entry count, 12-byte entries, then the 4-byte offset of the
        // next directory, with 0 ending the chain. For example, a directory at 8 with 10 entries
        // has its next offset at 8 + 2 + 120 = 130. Every step counts one page.
        for (var offset = BitConverter.ToUInt32(tiff, 4); offset != 0; pages++)
        {
            offset = BitConverter.ToUInt32(tiff, (int)offset + 2 + 12 * BitConverter.ToUInt16(tiff, (int)offset));
        }
        return pages;
    }
}
