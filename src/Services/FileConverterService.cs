namespace MAUI.Blazor.Services;

/// <summary>
/// Turns Word and PDF documents into multi-page TIFFs through the web API.
/// </summary>
public class FileConverterService
{
    private readonly IHttpClientFactory _httpClientFactory;

    public FileConverterService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public Task<HttpResponseMessage> ConvertWordToTiff(MultipartFormDataContent content) =>
        _httpClientFactory.CreateClient("UmbracoApi").PostAsync("FileConverter/ConvertWordToTiff", content);

    public Task<HttpResponseMessage> ConvertPdfToTiff(MultipartFormDataContent content) =>
        _httpClientFactory.CreateClient("UmbracoApi").PostAsync("FileConverter/ConvertPdfToTiff", content);
}
