/*
 * Relays an OCR completion for an id: CompleteOcr first awaits OcrService processing finished
 * transactions, then raises OcrCompleted with that id.
 */
using System;

namespace MAUI.Blazor.Services.SignalR
{
    public class SignalRService
    {
        private readonly OcrService _ocrService;
        // Olay tanımlıyoruz
        public event Action<string> OcrCompleted;

        public SignalRService(OcrService ocrService)
        {
            _ocrService = ocrService;
        }

        public async void CompleteOcr(string id)
        {
            await _ocrService.ProcessAllFinishedTransactions();
            // OcrCompleted olayını tetikliyoruz
            OcrCompleted?.Invoke(id);
        }
    }
}
