/*
 * Lists the four states an operation can be in.
 */
namespace MAUI.Blazor.Models;

public enum OcrOperationStatus
{
    Pending,
    Processing,
    Completed,
    Failed
}
