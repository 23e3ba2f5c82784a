/*
 * Runs a small progress dialog on its own STA background thread with its own message loop, so a
 * caller on any thread can report status while it works. Show builds the form on that thread and
 * waits up to five seconds for it to appear. Every later update is marshalled through InvokeOnUI
 * and is dropped without error if the form has no handle yet or is already gone. The cancel button
 * and any external token feed one linked source, which is exposed as CancelToken. The window's
 * close button only minimizes the window, and Dispose is the one path that really closes it and
 * ends the thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace KSeFBatch.Services;

public class ProgressWindow : IDisposable
{
    private Form? _form;
    private Label? _statusLabel;
    private Label? _detailLabel;
    private ProgressBar? _progressBar;
    private Label? _counterLabel;
    private Button? _cancelButton;
    private readonly ManualResetEventSlim _ready = new(false);
    private Thread? _uiThread;
    /// <summary>
    /// Created in Show, so CancelToken is CancellationToken.None before Show is called. Once
    /// Dispose has run, reading Token from the disposed source throws ObjectDisposedException.
    /// </summary>
    private CancellationTokenSource? _linkedCts;
    private bool _disposed;
    /// <summary>
    /// Set only inside Dispose, on the UI thread, so that the FormClosing handler lets that one
    /// close go through.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// These keep the last values shown before a countdown, and ShowCountdownAsync writes them back
    /// when it finishes.
    /// </summary>
    private string _lastStatus = "";
    private string _lastCounter = "";
    private string _lastDetail = "";

    public CancellationToken CancelToken => _linkedCts?.Token ?? CancellationToken.None;

    public void Show(string title, CancellationToken externalToken = default)
    {
        // Because the sources are linked, cancelling the caller's token also cancels CancelToken.
        // The cancel button cancels only this linked source and leaves the caller's token
        // untouched.
        _linkedCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);

        // WinForms controls must be created and used on one STA thread that pumps messages.
        // Application.Run at the end of this lambda is that pump, and it returns only when the
        // form really closes.
        _uiThread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            _form = new Form
            {
                Text = title,
                Width = 500,
                Height = 230,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true
            };

            _statusLabel = new Label
            {
                Text = "Inicjalizacja...",
                Left = 20,
                Top = 15,
                Width = 450,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = false
            };

            _progressBar = new ProgressBar
            {
                Left = 20,
                Top = 50,
                Width = 445,
                Height = 28,
                Minimum = 0,
                Maximum = 100,
                Style = ProgressBarStyle.Continuous
            };

            _counterLabel = new Label
            {
                Text = "",
                Left = 20,
                Top = 85,
                Width = 445,
                Font = new Font("Segoe UI", 9),
                AutoSize = false
            };

            _detailLabel = new Label
            {
                Text = "",
                Left = 20,
                Top = 110,
                Width = 340,
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray,
                AutoSize = false
            };

            _cancelButton = new Button
            {
                Text = "Anuluj",
                Left = 380,
                Top = 150,
                Width = 85,
                Height = 30,
                Font = new Font("Segoe UI", 9)
            };

            // Runs on the UI thread. The button is disabled so repeated clicks do nothing more,
            // and the work stops only when it observes CancelToken.
            _cancelButton.Click += (_, _) =>
            {
                _linkedCts?.Cancel();
                _cancelButton.Enabled = false;
                _cancelButton.Text = "Anulowano";
                if (_statusLabel != null)
                    _statusLabel.Text = "Anulowanie...";
            };

            _form.Controls.Add(_statusLabel);
            _form.Controls.Add(_progressBar);
            _form.Controls.Add(_counterLabel);
            _form.Controls.Add(_detailLabel);
            _form.Controls.Add(_cancelButton);

            _form.Shown += (_, _) =>
            {
                // Sprowadź na front — Activate z TopMost zapobiega chowaniu za innymi oknami
                _form.WindowState = FormWindowState.Normal;
                _form.Activate();
                // Releases the wait in Show only once the form is on screen and its handle exists,
                // so updates sent right after Show are not dropped.
                _ready.Set();
            };

            // Minimize to taskbar instead of closing
            _form.FormClosing += (_, e) =>
            {
                if (!_allowClose)
                {
                    e.Cancel = true;
                    _form.WindowState = FormWindowState.Minimized;
                }
            };

            Application.Run(_form);
        });

        _uiThread.SetApartmentState(ApartmentState.STA);
        // As a background thread, it does not keep the process alive when the caller exits without
        // calling Dispose.
        _uiThread.IsBackground = true;
        _uiThread.Start();

        // The wait's result is ignored. After five seconds Show returns even if the form never
        // appeared, and updates are dropped until the form's handle exists.
        _ready.Wait(5000);
    }

    public void Hide()
    {
        InvokeOnUI(() =>
        {
            if (_form != null)
                _form.Visible = false;
        });
    }

    public void Unhide()
    {
        InvokeOnUI(() =>
        {
            if (_form != null)
                _form.Visible = true;
        });
    }

    public void UpdateStatus(string text)
    {
        // Recorded before marshalling, even when the form cannot show it yet, so a later countdown
        // restores the latest requested status.
        _lastStatus = text;
        InvokeOnUI(() =>
        {
            if (_statusLabel != null)
                _statusLabel.Text = text;
        });
    }

    public void UpdateProgress(int current, int total, string detail = "")
    {
        InvokeOnUI(() =>
        {
            if (_progressBar != null)
            {
                // Maximum is reset on every call, so total may change between calls. Value is
                // capped at total, so current 25 of total 20 simply fills the bar.
                _progressBar.Maximum = total;
                _progressBar.Value = Math.Min(current, total);
            }
            if (_counterLabel != null)
            {
                // The percentage is truncated: 7 of 20 gives 35%, and 1 of 3 gives 33%. A total of
                // 0 shows 0% instead of dividing by zero.
                int pct = total > 0 ? (int)((double)current / total * 100) : 0;
                _counterLabel.Text = $"{current} / {total}  ({pct}%)";
                // Unlike _lastStatus, the counter and detail are remembered only when the update
                // actually reaches the form.
                _lastCounter = _counterLabel.Text;
            }
            // An empty detail keeps the previous detail text instead of clearing it.
            if (_detailLabel != null && !string.IsNullOrEmpty(detail))
            {
                _detailLabel.Text = detail;
                _lastDetail = detail;
            }
        });
    }

    public async Task ShowCountdownAsync(int waitMs, string reason, CancellationToken cancellationToken = default)
    {
        // Uses wall-clock time, and the label shows whole seconds with the fraction dropped. For
        // 3000 ms the loop shows 2s, 1s and 0s, one each second, and then ends.
        var endTime = DateTime.Now.AddMilliseconds(waitMs);
        // If cancellation is seen by this loop test, the method exits normally and restores the
        // labels. If it happens during the delay below, TaskCanceledException leaves the method
        // and the restore step does not run.
        while (DateTime.Now < endTime && !cancellationToken.IsCancellationRequested)
        {
            var remaining = endTime - DateTime.Now;
            if (remaining.TotalSeconds <= 0) break;

            InvokeOnUI(() =>
            {
                if (_statusLabel != null)
                    _statusLabel.Text = $"Oczekiwanie na odpowiedź serwera (429) {(int)remaining.TotalSeconds}s";
                if (_detailLabel != null)
                    _detailLabel.Text = reason;
            });

            // ConfigureAwait(false): zegar odmierza w tle, bez powrotu do kontekstu UI.
            await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
        }

        // Puts back the status, counter and detail recorded before the wait, so a rate-limit pause
        // leaves the earlier display as it was.
        InvokeOnUI(() =>
        {
            if (_statusLabel != null) _statusLabel.Text = _lastStatus;
            if (_counterLabel != null) _counterLabel.Text = _lastCounter;
            if (_detailLabel != null) _detailLabel.Text = _lastDetail;
        });
    }

    public void SetCompleted(string message)
    {
        InvokeOnUI(() =>
        {
            if (_statusLabel != null)
                _statusLabel.Text = message;
            if (_progressBar != null)
                _progressBar.Value = _progressBar.Maximum;
            if (_detailLabel != null)
                _detailLabel.Text = "Zakończono";
            if (_cancelButton != null)
            {
                // With the button disabled, the window's own close button is the only thing left
                // to press, and it only minimizes the window until Dispose runs.
                _cancelButton.Enabled = false;
                _cancelButton.Text = "Zamknij";
            }
        });
    }

    private void InvokeOnUI(Action action)
    {
        try
        {
            // Invoke blocks the caller until the action has run on the UI thread. Calls made
            // before the handle exists or after disposal are dropped.
            if (_form != null && _form.IsHandleCreated && !_form.IsDisposed)
            {
                _form.Invoke(action);
            }
        }
        catch (ObjectDisposedException)
        {
            // Ignore — form was closed
        }
        catch (InvalidOperationException)
        {
            // Ignore — handle not yet available or form is being closed
        }
    }

    public void Dispose()
    {
        // Repeated calls return here, so the token source and the event are disposed only once.
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_form != null && _form.IsHandleCreated && !_form.IsDisposed)
            {
                // Close must run on the UI thread. Setting _allowClose in the same delegate lets
                // FormClosing pass, which ends Application.Run and with it the UI thread.
                _form.Invoke(() =>
                {
                    _allowClose = true;
                    _form.Close();
                });
            }
        }
        catch
        {
            // Ignore — form may already be closed
        }
        _linkedCts?.Dispose();
        _ready.Dispose();
    }
}
