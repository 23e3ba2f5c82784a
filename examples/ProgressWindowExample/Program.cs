// Shows the progress dialog over a simulated batch of invoices: status, progress and detail for
// each, one countdown as after a rate-limit (429) answer, then the completed state. Pressing
// Anuluj stops the batch early.
using System;
using System.Threading;
using System.Threading.Tasks;
using KSeFBatch.Services;

internal static class Program
{
    private static async Task<int> Main()
    {
        var invoices = new[] { "FV/2026/02/001", "FV/2026/02/002", "FV/2026/02/003", "FV/2026/02/004", "FV/2026/02/005" };
        using var window = new ProgressWindow();
        window.Show("KSeFBatch - wysyłka faktur");
        try
        {
            window.UpdateStatus("Wysyłanie faktur do KSeF...");
            for (var i = 0; i < invoices.Length; i++)
            {
                window.UpdateProgress(i, invoices.Length, $"Faktura {invoices[i]}");
                Console.WriteLine($"{i} / {invoices.Length}: {invoices[i]}");
                await Task.Delay(1000, window.CancelToken);
                if (i == 2)
                {
                    Console.WriteLine("429: waiting 3 s");
                    await window.ShowCountdownAsync(3000, "Zbyt wiele zapytań, ponowienie po przerwie", window.CancelToken);
                }
            }
            window.UpdateProgress(invoices.Length, invoices.Length);
            window.SetCompleted($"Wysłano {invoices.Length} faktur");
            Console.WriteLine("Completed");
            await Task.Delay(3000);
            return 0;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("Cancelled (Anuluj)");
            return 1;
        }
    }
}
