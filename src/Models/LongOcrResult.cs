/*
 * Reply for a long OCR job, giving its id and the balance left.
 */
namespace MAUI.Blazor.Models;

public class LongOcrResult
{
    public Guid Id { get; set; }
    public int BalanceLeft { get; set; }
}
