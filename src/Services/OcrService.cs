using MAUI.Blazor.Data;
using MAUI.Blazor.Models;
using Newtonsoft.Json;

namespace MAUI.Blazor.Services;

/// <summary>
/// Calls the web API's OCR endpoints, and saves the PDFs of finished long operations into the
/// default directory.
/// </summary>
public class OcrService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly StorageService _storageService;
    private readonly SqliteHelper _sqliteHelper;

    public OcrService(IHttpClientFactory httpClientFactory, StorageService storageService, SqliteHelper sqliteHelper)
    {
        _httpClientFactory = httpClientFactory;
        _storageService = storageService;
        _sqliteHelper = sqliteHelper;
    }

    private HttpClient Client => _httpClientFactory.CreateClient("UmbracoApi");

    public Task<HttpResponseMessage> GetOcrResultAsync(MultipartFormDataContent content) => Client.PostAsync("Ocr/GetOcrResult", content);

    public Task<HttpResponseMessage> DownloadWithToken(string token) => Client.GetAsync($"Ocr/DownloadWithToken?token={Uri.EscapeDataString(token)}");

    public Task<HttpResponseMessage> GetTiffOcrResultAsync(MultipartFormDataContent content) => Client.PostAsync("Ocr/GetTiffOcrResult", content);

    public Task<List<OcrOperation>> GetPendingOperations() => GetOperations("Ocr/GetPendingOperations");

    /// <summary>
    /// Downloads the PDF of each finished operation into the default directory, named
    /// {file-name}-{date}.ocr.pdf as the converter pages name theirs, and adds its text.
    /// </summary>
    public async Task ProcessAllFinishedTransactions()
    {
        var directory = await _storageService.GetOrSetDefaulDirectory();
        foreach (var operation in await GetOperations("Ocr/GetFinishedOperations"))
        {
            var response = await Client.GetAsync($"Ocr/DownloadOperation?id={operation.Id}");
            if (!response.IsSuccessStatusCode)
            {
                continue;
            }

            string dt = DateTime.Now.ToString("dd.MM.yyyy-HH.mm");
            string newFileName = Path.GetFileNameWithoutExtension(operation.FilePath) + "-" + dt + ".ocr.pdf";
            string savePath = Path.Combine(directory, newFileName);
            await File.WriteAllBytesAsync(savePath, await response.Content.ReadAsByteArrayAsync());
            _sqliteHelper.AddOcrToSql(Path.GetFileNameWithoutExtension(newFileName), savePath, operation.ExtractedText ?? string.Empty);
        }
    }

    /// <summary>
    /// A refused call (signed out, API down) gives an empty list.
    /// </summary>
    private async Task<List<OcrOperation>> GetOperations(string path)
    {
        try
        {
            var response = await Client.GetAsync(path);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<List<OcrOperation>>(await response.Content.ReadAsStringAsync()) ?? new();
            }
        }
        catch (HttpRequestException ex)
        {
            Console.WriteLine($"Operations could not be read: {ex.Message}");
        }
        return new List<OcrOperation>();
    }
}
