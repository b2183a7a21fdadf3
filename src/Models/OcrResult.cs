/*
 * OCR reply carrying the extracted text, a token and the balance left.
 */
namespace MAUI.Blazor.Models;

public class OcrResult
{
    public string Token { get; set; }
    public string OcrText { get; set; }
    public int BalanceLeft { get; set; }
}
