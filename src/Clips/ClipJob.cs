/*
 * Runs one clip-generation pass against an open iRacing replay. It connects to the replay SDK and
 * to the recorder, launching the recorder if needed, then analyzes the replay and picks events,
 * optionally letting the user change the picks through the review callback. Each event window is
 * recorded in real time, and its conversion is chained behind the previous one, so encoding
 * overlaps the next recording. Finished outputs collect in a dictionary keyed by clip number,
 * which then feeds one summary video per format. Progress, warnings and errors go through the
 * report callback, and the method returns the list of files it made rather than letting exceptions
 * out of its try block.
 */
using System.Globalization;
using EvsaZo.Localization;

namespace EvsaZo.Clips;

/// <summary>
/// One instance serves one run: `_streamExtra` is set inside `RunAsync` before any recording
/// starts, and `OutputPath`, `IsStreamOnly` and `BuildSummariesAsync` all read it afterwards.
/// </summary>
public class ClipJob
{
    private readonly ClipSettings _settings;
    private readonly Action<ClipProgress> _report;
    /// <summary>
    /// Optional. When it is null, the review step is skipped even if `ReviewBeforeRecording` is
    /// set. When the callback returns null, the run ends with nothing produced.
    /// </summary>
    private readonly Func<ClipReviewRequest, Task<ClipReviewResult?>>? _review;

    /// <summary>
    /// True when a stream summary is wanted but "pc" is not among the chosen formats. In that case
    /// PC versions are encoded only to feed that summary, are written under `StreamClipsDir`, and
    /// are kept out of the returned list.
    /// </summary>
    private bool _streamExtra;
    /// <summary>
    /// Length of the cover recording, centred on the cover moment; the frame is taken at its
    /// midpoint.
    /// </summary>
    private const double CoverSeconds = 3;

    public ClipJob(ClipSettings settings, Action<ClipProgress> report,
        Func<ClipReviewRequest, Task<ClipReviewResult?>>? review = null)
    {
        _settings = settings.Clone();
        _report = report;
        _review = review;
    }

    /// <summary>
    /// An index and total of 0 mean the message has no clip position.
    /// </summary>
    private void Report(string step, string message, int index = 0, int total = 0,
        IReadOnlyList<string>? paths = null)
        => _report(new ClipProgress(step, message, index, total, Paths: paths));

    /// <summary>Analiza la repetición abierta, graba los momentos interesantes y
    /// convierte cada uno a los formatos elegidos. Devuelve los archivos creados.</summary>
    public async Task<List<string>> RunAsync(CancellationToken token)
    {
        // Every exit returns this list. The early returns hand back an empty list, because files
        // are added only after recording and conversion.
        var produced = new List<string>();
        Report("start", L.T("Generando clips de la repetición abierta"));

        ReplaySdk? sdk = null;
        IRecorder? recorder = null;
        try
        {
            // `Connect` blocks, so it runs on the thread pool with a 10 s limit. A null result
            // means no usable session.
            sdk = await Task.Run(() => ReplaySdk.Connect(TimeSpan.FromSeconds(10), token), token);
            if (sdk == null)
            {
                Report("error", L.T("iRacing no está abierto o no tiene ninguna sesión cargada"));
                return produced;
            }
            if (sdk.IsOnTrack)
            {
                Report("error", L.T("Estás en pista: sal del coche y abre la repetición antes de generar clips"));
                return produced;
            }
            Report("iracing", L.T("iRacing conectado con una sesión cargada"));

            // `ConnectRecorderAsync` reports its own error, so a null result only needs to end the
            // run.
            recorder = await ConnectRecorderAsync(token);
            if (recorder == null)
                return produced;
            FocusIRacing();

            // No se graba si la grabadora ya está emitiendo o grabando.
            var busy = RecorderBusyMessage(recorder.Name, await recorder.IsStreamingAsync(token),
                await recorder.IsRecordingAsync(token));
            if (busy != null)
            {
                Report("error", busy);
                return produced;
            }

            Report("analyze", L.T("Analizando la repetición: no toques iRacing hasta que termine"));
            var analyzer = new ReplayAnalyzer(sdk, _settings, _report, token);
            // `Analyze` is synchronous and runs on the thread pool; the analyzer reports its own
            // progress through the same callback.
            var detected = await Task.Run(analyzer.Analyze, token);
            // `candidates` holds every eligible event, and `Select` keeps at most `MaxClips` of
            // them. Review can still choose from the full candidate list.
            var candidates = EventSelection.Candidates(detected, _settings, analyzer.PlayerCarIdx, sdk.CarClasses());
            var selected = EventSelection.Select(candidates, _settings.MaxClips);
            // The count shown to the user leaves out `race_start` entries.
            var sessionCount = detected.Count(e => e.Type != "race_start");
            Report("selection", L.F("{0} momentos encontrados, {1} clips seleccionados", sessionCount, selected.Count));
            // Returns only when there are no candidates at all. An empty selection with candidates
            // present still reaches review, and is checked again further down.
            if (candidates.Count == 0)
                return produced;

            var createSummary = _settings.CreateSummary;
            // Titles come from the first selected event, or from the first candidate when nothing
            // was selected. `candidates[0]` exists because of the check above.
            var titleLines = DefaultTitleLines(sdk, selected.FirstOrDefault() ?? candidates[0]);
            if (_settings.ReviewBeforeRecording && _review != null)
            {
                Report("review", L.T("Elige qué momentos grabar"));
                var reviewed = await _review(new ClipReviewRequest(candidates, selected,
                    titleLines, createSummary));
                if (reviewed == null)
                {
                    Report("error", L.T("Generación de clips cancelada en la revisión"));
                    return produced;
                }
                // The reviewed events are re-sorted by session and time, so recording moves
                // forward through the replay whatever order the review returned.
                selected = reviewed.Selected.OrderBy(e => e.SessionNum).ThenBy(e => e.Time).ToList();
                createSummary = reviewed.CreateSummary;
                titleLines = reviewed.TitleLines.ToList();
                Report("selection", L.F("{0} clips elegidos para grabar", selected.Count));
            }
            if (selected.Count == 0)
                return produced;

            // Los vídeos de cada formato viven aparte para que el resumen
            // de un formato no arrastre los clips de los demás formatos.
            var formats = ClipFormats.Normalize(_settings.OutputFormats);
            // An empty or unrecognised format list falls back to vertical.
            if (formats.Count == 0)
                formats.Add("vertical");
            var exporter = new VideoExporter(_settings);

            // El resumen para el directo usa el PC: si no se eligió entre los formatos
            // de los clips, se genera igual aparte, marcado para que no se suba.
            _streamExtra = createSummary && _settings.StreamSummary
                           && exporter.HasFfmpeg && !formats.Contains("pc");
            // Only the encoding gets the extra "pc". `formats` stays the user's list for the
            // ffmpeg warning and the final message. For example, chosen [vertical] with
            // `_streamExtra` set encodes [vertical, pc], and the pc file goes to the stream
            // folder.
            var encodeFormats = _streamExtra
                ? formats.Append("pc").ToList()
                : formats;

            // Without ffmpeg, a warning is shown as soon as any chosen format is not "pc".
            if (!exporter.HasFfmpeg && formats.Any(f => f != "pc"))
                Report("warning", L.T("No se encuentra ffmpeg: solo se podrá exportar el formato PC"));
            // With music audio, the message turns into a warning when the music folder has no
            // tracks; otherwise the encoder in use is reported.
            if (_settings.Audio == "music" && exporter.HasFfmpeg)
                Report(exporter.TrackCount > 0 ? "encoder" : "warning",
                    exporter.TrackCount > 0
                    ? L.F("Música al azar entre {0} canciones, sin el sonido del juego", exporter.TrackCount)
                    : L.F("No hay canciones en {0}: los vídeos irán sin sonido", _settings.MusicDir));
            else if (exporter.HasFfmpeg)
                Report("encoder", L.F("Conversión con {0}", VideoExporter.EncoderLabel(await exporter.EncoderAsync(token))));

            // Keyed by 1-based clip number, so summaries follow selection order. Clips whose
            // recording or conversion failed have no entry.
            var converted = new SortedDictionary<int, List<string>>();
            // Tail of the conversion chain. Each new conversion awaits the one stored here.
            Task done = Task.CompletedTask;
            string? coverImagePath = null;
            // One timestamp is shared by every clip and summary name in this run.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

            // Se conmuta a la escena de los clips y se restaura al acabar, cancele o falle.
            var replayScene = await SwitchSceneAsync(recorder, token);
            try
            {
                // Counts positions in the selection, failures included, so the numbers in file
                // names and messages match the clip's position.
                var index = 0;
                foreach (var e in selected)
                {
                    token.ThrowIfCancellationRequested();
                    Report("clip_start", $"Clip {index + 1}/{selected.Count}: {e.Description}",
                        index + 1, selected.Count);
                    string? recorded;
                    try
                    {
                        // A recording error that is not a cancellation is reported and the loop
                        // moves to the next event; a cancellation leaves the loop and ends the
                        // run.
                        recorded = await RecordEventAsync(sdk, recorder, e, index, token);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Report("clip_failed", L.F("Clip {0}/{1} con error: {2}",
                            index + 1, selected.Count, ex.Message), index + 1, selected.Count);
                        index++;
                        continue;
                    }
                    // Null means `ClipPlanning` found no window for this event.
                    if (recorded == null)
                    {
                        Report("clip_failed", L.F("Clip {0}/{1} no se ha podido grabar", index + 1, selected.Count), index + 1, selected.Count);
                        index++;
                        continue;
                    }

                    // La grabación ya ocupa la pista: se convierte en paralelo con la siguiente.
                    var name = $"clip_{stamp}_{index:00}_{e.Type}.mp4";
                    // Captures the current tail so the new conversion starts only after it, which
                    // keeps conversions one at a time while the loop goes on to record.
                    var previous = done;
                    done = ConvertAfterAsync(previous, exporter, recorded, e, name, index + 1, selected.Count,
                        encodeFormats, converted, token);
                    index++;
                }

                // Portada del resumen (solo con ffmpeg).
                if (createSummary && exporter.HasFfmpeg && analyzer.CoverMoment is { } cover)
                    coverImagePath = await RecordCoverAsync(sdk, recorder, exporter,
                        cover.SessionNum, cover.Time, analyzer.PlayerCarIdx, token);
            }
            finally
            {
                // Restores with `CancellationToken.None` so it still runs after a cancel. Any
                // failure here is ignored.
                if (replayScene != null)
                {
                    try
                    {
                        await recorder.SetSceneAsync(replayScene, CancellationToken.None);
                        Report("scene", L.F("Escena restaurada: {0}", replayScene));
                    }
                    catch { }
                }
                // Leaves the replay paused however the loop ended.
                try { sdk.Pause(); } catch { }
            }
            Report("recorded_all", L.T("Grabación terminada; terminando de convertir..."));
            // Waits for every conversion. A cancellation thrown by the last one surfaces here and
            // is handled by the cancel catch below.
            await done;
            // Flattens the per-clip outputs in clip order and drops the files made only for the
            // stream.
            produced.AddRange(converted.Values.SelectMany(list => list).Where(p => !IsStreamOnly(p)));
            // Summaries need ffmpeg and at least one converted clip.
            if (createSummary && converted.Count > 0 && exporter.HasFfmpeg)
                produced.AddRange(await BuildSummariesAsync(exporter, converted, encodeFormats,
                    titleLines, stamp, coverImagePath, token));

            // Lo que solo se generó para el directo vive en su carpeta aparte: no debe
            // acumularse entre ejecuciones.
            if (_streamExtra)
            {
                // Removes the stream-only clips so they don't pile up from run to run.
                try { Directory.Delete(ClipSettings.StreamClipsDir, true); }
                catch { /* ya no estaba o sigue en uso */ }
            }
            if (coverImagePath != null)
            {
                // The cover image is needed only while the summaries are being built.
                try { File.Delete(coverImagePath); }
                catch { /* ya no estaba o sigue en uso */ }
            }
            Report("done", L.F("Terminado: {0} vídeos en {1} ({2})", produced.Count, _settings.OutputDir,
                string.Join(", ", formats)), paths: produced);
            return produced;
        }
        catch (OperationCanceledException)
        {
            Report("error", L.T("Generación de clips cancelada"));
            return produced;
        }
        catch (Exception e)
        {
            Report("error", L.F("Error generando clips: {0}", e.Message));
            return produced;
        }
        finally
        {
            // Runs on every exit, early returns included: it pauses the replay, then releases the
            // recorder and the SDK.
            try { sdk?.Pause(); } catch { /* iRacing puede haberse cerrado */ }
            recorder?.Dispose();
            sdk?.Dispose();
        }
    }

    /// <summary>
    /// Builds the three default title lines: the session label (or "Carrera" when it is blank), the
    /// track name, and the event date as dd/MM/yyyy. Today's date is used when the SDK date can't
    /// be parsed with invariant culture.
    /// </summary>
    private static List<string> DefaultTitleLines(ReplaySdk sdk, ClipEvent first)
    {
        var date = DateTime.TryParse(sdk.EventDate, CultureInfo.InvariantCulture, out var eventDate)
            ? eventDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        return new List<string>
        {
            string.IsNullOrWhiteSpace(first.SessionLabel) ? L.T("Carrera") : first.SessionLabel,
            sdk.TrackName,
            date
        };
    }

    /// <summary>
    /// One link in the conversion chain. It waits for the previous link, then exports one recording
    /// to every format and stores the resulting paths under `index`.
    /// </summary>
    private async Task ConvertAfterAsync(Task previous, VideoExporter exporter, string recorded,
        ClipEvent e, string name, int index, int total, List<string> formats,
        SortedDictionary<int, List<string>> produced, CancellationToken token)
    {
        // An earlier failure or cancellation is swallowed so the chain can go on. A cancel still
        // reaches this link through its own token.
        try { await previous; }
        catch { /* el error ya se reportó en su propio clip */ }

        try
        {
            Report("convert", L.F("Convirtiendo clip {0}/{1} a {2}...", index, total, string.Join(", ", formats)), index, total);
            // Maps each format to its target path; with `_streamExtra`, the pc path points into
            // the stream folder.
            var outputs = formats.ToDictionary(f => f, f => OutputPath(f, name));
            var done = await exporter.ExportAsync(recorded, outputs, e.Caption,
                warning => Report("warning", warning), token);
            // Keeps `formats` order and only the formats the exporter produced. For example, with
            // [vertical, pc] and only vertical done, this yields one path.
            var donePaths = formats.Where(done.ContainsKey).Select(f => done[f]).ToList();
            if (donePaths.Count == 0)
            {
                Report("clip_failed", L.F("Clip {0}/{1}: no se ha podido convertir", index, total), index, total);
                return;
            }
            // Locked because each link resumes on its own continuation while the dictionary is
            // shared across the chain.
            lock (produced)
                produced[index] = donePaths;
            var pcPaths = donePaths.Where(p => !IsStreamOnly(p)).ToList();
            // The parent folder of each output is shown; `OutputPath` names that folder after the
            // format.
            var names = string.Join(", ", pcPaths.Select(p => Path.GetFileName(Path.GetDirectoryName(p)!)));
            Report("clip_done", L.F("Clip {0}/{1} listo: {2} ({3})", index, total, name, names),
                index, total, pcPaths);
            // The raw recording is deleted only when every format converted. In the partial
            // example above (1 of 2) it stays.
            if (_settings.DeleteRawRecording && donePaths.Count == formats.Count)
            {
                try { File.Delete(recorded); }
                catch { /* ya no estaba o sigue en uso */ }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Report("clip_failed", L.F("Clip {0}/{1}: error al convertir: {2}", index, total, ex.Message), index, total);
        }
    }

    /// <summary>
    /// For each format, takes each clip's output whose parent folder name equals the format, joins
    /// those clips into one summary, and returns only the summaries meant for the user.
    /// </summary>
    private async Task<List<string>> BuildSummariesAsync(VideoExporter exporter,
        SortedDictionary<int, List<string>> produced, List<string> formats,
        IReadOnlyList<string> titleLines, string stamp, string? coverImage, CancellationToken token)
    {
        var summaries = new List<string>();
        // Blank title lines are dropped, so the summary may get fewer than three lines.
        var lines = titleLines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        foreach (var format in formats)
        {
            var clips = produced.Values
                .Select(list => list.FirstOrDefault(p => Path.GetFileName(Path.GetDirectoryName(p)!) == format))
                .OfType<string>().ToList();
            // A format with no converted clip gets no summary.
            if (clips.Count == 0)
                continue;
            // A PC summary built only for the stream is kept out of the result and is moved, not
            // copied, when published.
            var streamOnly = _streamExtra && format == "pc";
            Report("summary", L.F("Creando el vídeo resumen ({0}) con {1} clips...", format, clips.Count));
            var output = OutputPath(format, "resumen_" + stamp + ".mp4");
            if (await exporter.BuildSummaryAsync(clips, lines, output, token, coverImage))
            {
                if (!streamOnly)
                {
                    summaries.Add(output);
                    Report("summary", L.F("Resumen listo: {0} ({1})", Path.GetFileName(output), format), paths: new[] { output });
                }
                // The PC summary is also published to the fixed stream path: copied when the user
                // chose pc, moved when it exists only for the stream.
                if (format == "pc" && _settings.StreamSummary)
                    PublishStreamSummary(output, streamOnly);
            }
            else Report("warning", L.F("No se ha podido crear el vídeo resumen en {0}: {1}", format, exporter.LastError));
        }
        return summaries;
    }

    /// <summary>
    /// Routes stream-only PC files to `StreamClipsDir` and everything else to
    /// OutputDir/format/name; for example, format vertical goes to the vertical subfolder.
    /// </summary>
    private string OutputPath(string format, string name)
        => _streamExtra && format == "pc"
            ? Path.Combine(ClipSettings.StreamClipsDir, name)
            : Path.Combine(_settings.OutputDir, format, name);

    /// <summary>
    /// A case-insensitive prefix match on the stream folder. It is always false when `_streamExtra`
    /// is not set.
    /// </summary>
    private bool IsStreamOnly(string path)
        => _streamExtra && path.StartsWith(ClipSettings.StreamClipsDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>Copia el resumen del PC a la ruta fija del directo; si solo se generó
    /// para el directo, lo mueve.</summary>
    private void PublishStreamSummary(string summary, bool move)
    {
        // The target is the same on every run and is overwritten each time.
        var target = ClipSettings.StreamSummaryPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (move)
                File.Move(summary, target, overwrite: true);
            else
                File.Copy(summary, target, overwrite: true);
            Report("summary", L.F("Resumen para tu directo listo: {0}", target), paths: new[] { target });
        }
        catch (Exception e)
        {
            // La grabadora puede tener el mp4 abierto y el reemplazo falla.
            Report("warning", L.F("No se ha podido dejar el resumen para el directo ({0}): ciérralo en Streamlabs u OBS y vuelve a generar", e.Message));
        }
    }

    /// <summary>
    /// Launches the recorder if it isn't running, then retries `ConnectAsync` every 3 s until a
    /// deadline. The window is 60 s, or 120 s right after a launch. That is about 20 attempts in 60
    /// s if each attempt returns at once. It returns null, with the error reported, when the
    /// recorder can't be found or the deadline passes.
    /// </summary>
    private async Task<IRecorder?> ConnectRecorderAsync(CancellationToken token)
    {
        var name = _settings.IsStreamlabs ? "Streamlabs" : "OBS";
        var waitFor = TimeSpan.FromSeconds(60);
        if (!RecorderFactory.IsRunning(_settings))
        {
            Report("recorder", L.F("Abriendo {0}...", name));
            if (!RecorderFactory.Launch(_settings))
            {
                Report("error", L.F("No se encuentra {0}: revisa su ruta en la configuración", name));
                return null;
            }
            waitFor = TimeSpan.FromSeconds(120);   // recién abierta tarda más en aceptar conexiones
        }
        Report("recorder", L.F("Conectando con {0}...", name));
        var recorder = RecorderFactory.Create(_settings);
        var deadline = DateTime.UtcNow + waitFor;
        var waitingReported = false;
        // A cancel or a failed attempt while waiting releases the recorder too: the caller never
        // receives it.
        try
        {
            while (true)
            {
                if (await recorder.ConnectAsync(token))
                {
                    Report("recorder", L.F("Conectado con {0}", name));
                    return recorder;
                }
                if (DateTime.UtcNow >= deadline)
                    break;
                // The retry message is shown once, not on every attempt.
                if (!waitingReported)
                {
                    Report("recorder", L.F("{0} todavía no acepta conexiones, reintentando hasta {1} s...", name, (int)waitFor.TotalSeconds));
                    waitingReported = true;
                }
                await Task.Delay(3000, token);
            }
        }
        catch
        {
            recorder.Dispose();
            throw;
        }
        // Timed out: the unused recorder is released before the error is reported.
        recorder.Dispose();
        Report("error", L.F("No se ha podido conectar con {0}: revisa que el control remoto esté activado y el token o la contraseña", name));
        return null;
    }

    /// <summary>
    /// Called after connecting and again before each recording, because another window may have
    /// taken focus in between.
    /// </summary>
    private void FocusIRacing()
    {
        // Si iRacing se queda detrás de otra ventana el overlay deja de verse.
        if (!WindowFocus.BringIRacingToFront())
            Report("warning", L.T("No he podido traer iRacing al frente: pulsa en su ventana para seguir viendo el overlay (los clips se siguen generando)"));
    }

    /// <summary>null si la grabadora está libre; si no, el motivo para negarse a grabar.</summary>
    public static string? RecorderBusyMessage(string recorderName, bool? streaming, bool? recording)
    {
        // Streaming is checked first, so a recorder both streaming and recording gets the
        // streaming message. Null (unknown) counts as free.
        if (streaming == true)
            return L.F("Estás en directo con {0}: termina la emisión antes de generar clips (se vería la repetición y el cambio de escena)", recorderName);
        if (recording == true)
            return L.F("{0} ya está grabando: detén esa grabación antes de generar clips", recorderName);
        return null;
    }

    /// <summary>Conmuta la grabadora a la escena de los clips y devuelve la que había
    /// (null si no hay que restaurar). Si la escena no existe, lanza una excepción.</summary>
    private async Task<string?> SwitchSceneAsync(IRecorder recorder, CancellationToken token)
    {
        // A blank scene setting means no scene switch and nothing to restore.
        var scene = _settings.RecorderScene.Trim();
        if (scene.Length == 0)
            return null;
        var previous = await recorder.CurrentSceneAsync(token);
        if (!await recorder.SetSceneAsync(scene, token))
            throw new InvalidOperationException(L.F("La escena \"{0}\" no existe en {1}", scene, recorder.Name));
        Report("scene", L.F("Escena de grabación: {0}", scene));
        // Dejar recomponerse la salida antes de la primera grabación.
        // Without the token, so a cancel in this second still hands the previous scene back for
        // the finally block in RunAsync to restore.
        await Task.Delay(1000);
        // Returns null when the previous scene is unknown or is the same scene ignoring case, so
        // nothing is restored later.
        return previous is null || previous.Equals(scene, StringComparison.OrdinalIgnoreCase)
            ? null : previous;
    }

    private async Task<string?> RecordEventAsync(ReplaySdk sdk, IRecorder recorder, ClipEvent e, int index,
        CancellationToken token)
    {
        // A null window makes this return null, which `RunAsync` reports as a failed clip.
        var window = ClipPlanning.Window(e, _settings);
        if (window == null)
        {
            Report("warning", L.F("Se omite {0} en {1:F1}s: no hay suficiente repetición alrededor", e.Type, e.Time));
            return null;
        }
        // Camera groups depend on the clip position as well as the event.
        return await RecordWindowAsync(sdk, recorder, e.SessionNum, window.Value.start, window.Value.end,
            e.FocusCar, ClipPlanning.CameraGroups(e, index, _settings), token);
    }

    /// <summary>Graba unos segundos alrededor del momento de la portada y extrae un
    /// fotograma PNG para usarlo de fondo. null si no se ha podido.</summary>
    private async Task<string?> RecordCoverAsync(ReplaySdk sdk, IRecorder recorder,
        VideoExporter exporter, int session, double time, int? playerCar, CancellationToken token)
    {
        // Any failure other than a cancel becomes a warning and a null result, so the summary is
        // made with a plain background.
        try
        {
            Report("clip_start", L.T("Portada del resumen: tu paso por meta en la salida"));
            // For a cover moment at 100 s, this records from 98.5 s to 101.5 s, and the frame is
            // taken 1.5 s into the file.
            var recorded = await RecordWindowAsync(sdk, recorder, session,
                time - CoverSeconds / 2, time + CoverSeconds / 2, playerCar,
                new[] { "TV1", "TV2", "TV3", "Chase" }, token);
            if (recorded == null)
                return null;
            // A unique name in the temp folder, so runs don't overwrite each other's cover.
            var png = Path.Combine(Path.GetTempPath(), $"ixterel_portada_{Guid.NewGuid():N}.png");
            var ok = await exporter.ExtractFrameAsync(recorded, CoverSeconds / 2, png, token);
            // The raw cover recording is deleted whether or not the frame was extracted.
            try { File.Delete(recorded); }
            catch { /* ya no estaba o sigue en uso */ }
            if (!ok)
            {
                Report("warning", L.T("No se ha podido sacar la imagen de la portada: irá con fondo liso"));
                return null;
            }
            return png;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Report("warning", L.F("No se ha podido grabar la portada ({0}): irá con fondo liso", ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Seeks the replay, picks the camera, records while the replay plays at normal speed for the
    /// window's length, and then finds the new file by comparing the folder before and after. Seek,
    /// start, play and file-lookup failures throw.
    /// </summary>
    private async Task<string?> RecordWindowAsync(ReplaySdk sdk, IRecorder recorder, int session,
        double start, double end, int? focusCar, IReadOnlyList<string> cameras, CancellationToken token)
    {
        // Posiciona y prepara en iRacing
        var duration = end - start;
        var seeked = await Task.Run(() => sdk.Seek(session, start), token);
        if (!seeked)
            throw new InvalidOperationException(L.F("la repetición no llega a {0:F1}s", start));
        sdk.SwitchCamera(focusCar, cameras);
        await Task.Delay(500, token);

        // La grabación nueva se busca en el directorio de salida de la grabadora.
        var recordDir = await recorder.RecordDirectoryAsync(token)
                        ?? throw new InvalidOperationException(L.T("no se sabe dónde guarda los vídeos el grabador"));
        // A snapshot of the files that already exist, so the new recording can be found by
        // difference.
        var before = new HashSet<string>(RecordedFiles(recordDir), StringComparer.OrdinalIgnoreCase);
        var recordingStart = DateTime.Now;
        var started = false;

        try
        {
            // Ocultar el interfaz mientras se graba y restaurarlo en cualquier salida.
            using (_settings.HideIRacingUi ? sdk.HideUi() : null)
            {
                FocusIRacing();
                Report("recording", L.F("Grabando {0:F1}s con {1}...", duration, recorder.Name));
                if (!await recorder.StartRecordingAsync(token))
                    throw new InvalidOperationException(L.F("{0} no ha empezado a grabar (¿ya estaba grabando?)", recorder.Name));
                // Set only once the recorder has confirmed it started. From then on, a failure or
                // cancel makes the finally block stop the recording.
                started = true;
                if (!await Task.Run(() => sdk.Play(speed: 1, timeoutSeconds: 3), token))
                    throw new InvalidOperationException(L.T("iRacing no ha empezado a reproducir la repetición"));

                // Playback runs at speed 1, so waiting the window's length covers it in real time;
                // a 12.0 s window waits 12 s.
                await Task.Delay(TimeSpan.FromSeconds(duration), token);
                // Cleared before the stop call, so a stop that throws here is not retried in the
                // finally block.
                started = false;
                await recorder.StopRecordingAsync(token);
            }
        }
        finally
        {
            // The replay is paused on every exit from recording.
            sdk.Pause();
            if (started) // se ha cancelado o ha fallado a mitad: no dejar ninguna grabación encendida
            {
                try { await recorder.StopRecordingAsync(CancellationToken.None); }
                catch { /* OBS puede estar cerrándose */ }
            }
            Report("recorded", L.T("Grabación del clip terminada"));
        }

        // Espera a que la grabadora termine de escribir el archivo.
        await Task.Delay(3000, token);
        // Picks the newest file that is not in the snapshot and was written no earlier than 5 s
        // before recording started. If there is none, it throws.
        return RecordedFiles(recordDir)
                   .Where(f => !before.Contains(f) && File.GetLastWriteTime(f) >= recordingStart.AddSeconds(-5))
                   .OrderByDescending(File.GetLastWriteTime).FirstOrDefault()
               ?? throw new InvalidOperationException(L.F("{0} ha parado pero no ha creado ningún vídeo nuevo en {1}", recorder.Name, recordDir));
    }

    /// <summary>
    /// Looks only at these four extensions, in the top folder only. A missing folder gives an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<string> RecordedFiles(string dir)
        => Directory.Exists(dir)
            ? new[] { "*.mp4", "*.mkv", "*.flv", "*.mov" }.SelectMany(p => Directory.EnumerateFiles(dir, p))
            : Enumerable.Empty<string>();
}
