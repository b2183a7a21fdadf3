/*
 * Envelope for an API reply: the status, a success flag, error text and a typed Data payload.
 */
namespace MAUI.Blazor.Entities;

public class ApiResultModel<T>
{
    public int StatusCode { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsSuccessful { get; set; }
    public T Data { get; set; }
}
