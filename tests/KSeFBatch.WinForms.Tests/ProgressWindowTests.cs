using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using KSeFBatch.Services;
using Xunit;

namespace KSeFBatch.WinForms.Tests;

/// <summary>
/// Drives the ProgressWindow dialog and reads its controls back. Control reads go through
/// form.Invoke so they run on the thread that owns the form. The dialog has three labels in a fixed
/// order: status, counter and detail. Each test gives its dialog a unique title, so the form can be
/// found in Application.OpenForms. The tests cover progress text, cancellation, the rate-limit
/// countdown, the completed state, and how hiding and closing behave.
/// </summary>
public class ProgressWindowTests
{
    /// <summary>The dialog's form, found among the open forms by its title.</summary>
    private static Form FormTitled(string title) =>
        Application.OpenForms.Cast<Form>().Single(f => !f.IsDisposed && f.Text == title);

    /// <summary>
    /// Runs the read on the form's thread and returns its result.
    /// </summary>
    private static T OnUi<T>(Form form, Func<T> read) => (T)form.Invoke(read);

    private static string[] Labels(Form form) =>
        OnUi(form, () => form.Controls.OfType<Label>().Select(l => l.Text).ToArray());

    /// <summary>
    /// This helper does not marshal, so it is only called inside OnUi.
    /// </summary>
    private static Button Button(Form form) => form.Controls.OfType<Button>().Single();

    [Fact]
    public void Shows_status_and_progress_and_Anuluj_cancels()
    {
        using var window = new ProgressWindow();
        window.Show("Wysyłka 1");
        var form = FormTitled("Wysyłka 1");

        window.UpdateStatus("Wysyłanie faktur");
        window.UpdateProgress(7, 20, "FV/7");

        // The counter shows the percentage of the current value over the total: 7 of 20 gives 35%.
        Assert.Equal(new[] { "Wysyłanie faktur", "7 / 20  (35%)", "FV/7" }, Labels(form));
        Assert.Equal((7, 20), OnUi(form, () => { var bar = form.Controls.OfType<ProgressBar>().Single(); return (bar.Value, bar.Maximum); }));
        Assert.False(window.CancelToken.IsCancellationRequested);

        // Clicking the button cancels CancelToken and turns the button into a disabled
        // "Anulowano".
        OnUi(form, () => { Button(form).PerformClick(); return 0; });

        Assert.True(window.CancelToken.IsCancellationRequested);
        Assert.Equal(("Anulowano", false), OnUi(form, () => (Button(form).Text, Button(form).Enabled)));
    }

    [Fact]
    public void Counter_shows_zero_percent_for_zero_total_and_an_empty_detail_keeps_the_last()
    {
        using var window = new ProgressWindow();
        window.Show("Wysyłka 2");
        var form = FormTitled("Wysyłka 2");

        window.UpdateProgress(1, 3, "FV/1");
        // A zero total shows 0% rather than dividing by zero. Leaving out the detail keeps "FV/1",
        // and the status still shows its initial text.
        window.UpdateProgress(0, 0);

        Assert.Equal(new[] { "Inicjalizacja...", "0 / 0  (0%)", "FV/1" }, Labels(form));
    }

    [Fact]
    public async Task Countdown_shows_seconds_then_restores_the_earlier_texts()
    {
        using var window = new ProgressWindow();
        window.Show("Wysyłka 3");
        var form = FormTitled("Wysyłka 3");
        window.UpdateStatus("Wysyłanie faktur");
        window.UpdateProgress(2, 4, "FV/2");

        var countdown = window.ShowCountdownAsync(1500, "Limit zapytań");
        await Task.Delay(300);

        // During the wait, the status shows the 429 message with the seconds left and the detail
        // shows the reason, while the counter stays as it was.
        Assert.Equal(new[] { "Oczekiwanie na odpowiedź serwera (429) 1s", "2 / 4  (50%)", "Limit zapytań" }, Labels(form));
        await countdown;
        // After the wait ends, the earlier status and detail come back.
        Assert.Equal(new[] { "Wysyłanie faktur", "2 / 4  (50%)", "FV/2" }, Labels(form));
    }

    [Fact]
    public void Callers_token_cancels_CancelToken()
    {
        using var caller = new CancellationTokenSource();
        using var window = new ProgressWindow();
        window.Show("Wysyłka 4", caller.Token);

        caller.Cancel();

        // Cancelling the caller's token passed to Show also cancels CancelToken.
        Assert.True(window.CancelToken.IsCancellationRequested);
    }

    [Fact]
    public void Completed_dialog_offers_a_disabled_Zamknij()
    {
        using var window = new ProgressWindow();
        window.Show("Wysyłka 5");
        var form = FormTitled("Wysyłka 5");
        window.UpdateProgress(3, 10, "FV/3");

        window.SetCompleted("Wysłano");

        Assert.Equal(new[] { "Wysłano", "3 / 10  (30%)", "Zakończono" }, Labels(form));
        // On completion the bar is filled to its maximum while the counter text stays at 3 / 10.
        Assert.Equal(10, OnUi(form, () => form.Controls.OfType<ProgressBar>().Single().Value));
        Assert.Equal(("Zamknij", false), OnUi(form, () => (Button(form).Text, Button(form).Enabled)));
    }

    [Fact]
    public void Close_button_does_not_close_Hide_hides_and_Dispose_closes()
    {
        var window = new ProgressWindow();
        window.Show("Wysyłka 6");
        var form = FormTitled("Wysyłka 6");

        // Under Xvfb no window manager minimizes the window; the close is refused all the same.
        OnUi(form, () => { form.Close(); return 0; });
        Assert.Equal((false, true), OnUi(form, () => (form.IsDisposed, form.Visible)));

        window.Hide();
        Assert.False(OnUi(form, () => form.Visible));
        window.Unhide();
        Assert.True(OnUi(form, () => form.Visible));

        window.Dispose();
        // Disposal is polled for up to 5000 ms instead of being asserted at once.
        Assert.True(SpinWait.SpinUntil(() => form.IsDisposed, 5000));
        Assert.DoesNotContain(form, Application.OpenForms.Cast<Form>());
    }
}
