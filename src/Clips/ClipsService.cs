using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvsaZo.Localization;

namespace EvsaZo.Clips;

/// <summary>
/// Instancia única de la función en el proceso. Centraliza ajustes, marcha y progreso para que varias pantallas vean lo
/// mismo y no puedan lanzar dos análisis a la vez.
/// </summary>
public sealed class ClipsService
{
    /// <summary>
    /// The constructor is private, so this is the only instance in the process.
    /// </summary>
    public static ClipsService Instance { get; } = new();

    public ClipSettingsService SettingsService { get; } = new();

    /// <summary>Pasos de la marcha, para la ventana de progreso.</summary>
    public ObservableCollection<ClipProgress> Steps { get; } = new();

    public bool IsRunning { get; private set; }
    public bool IsCapturing { get; private set; }

    public event Action? StateChanged;
    public event Action<ClipProgress>? Progress;

    private CancellationTokenSource? _cts;

    private ClipsService() { }

    /// <summary>Realiza el proceso de los clips. Devuelve los mensajes del proceso; vacío si ya había uno en marcha.</summary>
    public async Task<List<string>> RunAsync(Func<ClipReviewRequest, Task<ClipReviewResult>>? review = null)
    {
        // Returning early here is what keeps two runs from overlapping; the check and the set
        // below both run on the calling thread before the first await.
        if (IsRunning) return new List<string>();
        var settings = SettingsService.Load();
        _cts = new CancellationTokenSource();
        IsRunning = true;
        Steps.Clear();
        StateChanged?.Invoke();

        // El proceso puede tardar: se avisa por la bandeja al empezar y al acabar.
        NotifyTray(L.T("Generando clips"), L.T("No toques iRacing hasta que termine. Te aviso al acabar."));

        // La marcha corre fuera del hilo de la interfaz (que Stop se ha de poder pulsar); los pasos y la revisión van por el Dispatcher: los pasos que lleva la ventana de progreso, la revisión que abre la suya, y los avisos de la bandeja.
        try
        {
            // The review callback runs on the UI thread and its returned Task is unwrapped, so the
            // job waits for the user's answer, not only for the dialog to be dispatched.
            Func<ClipReviewRequest, Task<ClipReviewResult>>? reviewOnUi = review == null ? null
                : request => Application.Current!.Dispatcher.InvokeAsync(() => review(request)).Task.Unwrap();
            // Progress uses a blocking Invoke, so the job does not go on until the step is shown;
            // if there is no Application any more the report is dropped.
            var job = new ClipJob(settings, p => Application.Current?.Dispatcher.Invoke(() => OnProgress(p)), reviewOnUi);
            return await Task.Run(() => job.RunAsync(_cts.Token));
        }
        finally
        {
            // The finally runs on success, error and cancellation alike, so IsRunning and
            // IsCapturing are always reset and a new run can start.
            IsRunning = false;
            IsCapturing = false;
            _cts.Dispose();
            _cts = null;
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Does nothing when no run is active, because _cts is null outside RunAsync.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    private void OnProgress(ClipProgress p)
    {
        // "scan" actualiza la última fila en vez de añadir, para no llenar la lista de pasos de escaneo.
        if (p.Step == "scan" && Steps.Count > 0 && Steps[^1].Step == "scan") Steps[^1] = p;
        else Steps.Add(p);

        // Capture starts with "recording" and stays on through any other step until one of
        // "recorded", "clip_failed", "error" or "done" arrives.
        bool recording = p.Step == "recording" || (IsCapturing && p.Step is not ("recorded" or "clip_failed" or "error" or "done"));
        // StateChanged fires only on a real change, not on every step.
        if (recording != IsCapturing)
        {
            IsCapturing = recording;
            StateChanged?.Invoke();
        }

        if (p.Step == "done") NotifyTray(L.T("Clips generados"), p.Message);
        else if (p.Step == "error") NotifyTray(L.T("No se han podido generar los clips"), p.Message);
        Progress?.Invoke(p);
    }

    private static void NotifyTray(string title, string text)
    {
        // Does nothing when the current application is not App, as under tests or at shutdown.
        if (Application.Current is App app) app.ShowNotification(title, text);
    }
}
