/*
 * Records 16 kHz mono microphone audio to a WAV file and turns it into text, imports audio files
 * for transcription with optional speaker labels, and stores each result as a versioned transcript
 * that can be enhanced through an LLM service and edited with a debounced auto-save. The recording
 * mode is chosen at start. On the live path a VAD segmenter cuts audio into windows that a single
 * background consumer decodes from a BlockingCollection. The buffered path decodes all samples
 * once at stop, and the realtime-session path decodes as buffers arrive. The audio callback, the
 * stop handler and the partial timer share the writer, session and sample lists under
 * recorderLock, and results return to the UI thread through the Dispatcher. Text set by code goes
 * through SetTranscriptText so TextChanged skips auto-save, and activeTranscriptId and
 * activeVersionId decide which stored version receives edits and new versions.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using NAudio.Wave;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Scribe0.Models;
using Scribe0_WinUI_App.Services.Llm;
using Scribe0_WinUI_App.Services.Speech;
using Scribe0_WinUI_App.Storage;
using Scribe0_WinUI_App.Views;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Scribe0_WinUI_App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Capture rate, WAV rate and the divisor that turns sample counts into seconds; for example
    /// 240000 samples / 16000 = 15 s and 8000 samples = 0.5 s.
    /// </summary>
    private const int SampleRate = 16000;
    /// <summary>
    /// Folder names ResolveModelDir probes under each candidate "models" root, after any preferred
    /// name passed to it.
    /// </summary>
    private static readonly string[] DefaultModelFolders =
    [
        "sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8"
    ];
    /// <summary>
    /// Every edit restarts the auto-save timer, so a body is written only once 800 ms pass without
    /// another change.
    /// </summary>
    private static readonly TimeSpan AutoSaveDebounce = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Non-null exactly while a download task runs; it guards StartModelDownload against a second
    /// start and backs IsModelDownloadRunning.
    /// </summary>
    private CancellationTokenSource? modelDownloadCts;
    /// <summary>
    /// Non-null from recording start until cleanup; many handlers treat it as the "recording in
    /// progress" flag.
    /// </summary>
    private WaveInEvent? waveIn;
    /// <summary>
    /// Written by the audio callback and disposed by cleanup, both under recorderLock; once null,
    /// the callback drops further buffers.
    /// </summary>
    private WaveFileWriter? writer;
    /// <summary>
    /// Loaded lazily by EnsureTranscriber and shared by recording, import and the live consumer;
    /// only CleanupRecorder disposes it.
    /// </summary>
    private ITranscriptionProvider? transcriber;
    /// <summary>
    /// Created for every recording, but fed audio only when the transcriber is not in offline
    /// chunked mode.
    /// </summary>
    private IRealtimeTranscriptionSession? realtimeSession;
    private SpeakerDiarizer? diarizer;
    /// <summary>
    /// Toggled by DiarizeButton and read only by the import path, never while recording.
    /// </summary>
    private bool diarizeEnabled;
    private VadSegmenter? vadSegmenter;
    /// <summary>
    /// Persisted user choice; vadActiveThisRecording is the per-recording decision derived from it
    /// at start.
    /// </summary>
    private bool liveEnabled;
    private bool vadActiveThisRecording;
    /// <summary>
    /// A new queue for each live recording; completing it at stop ends the consumer's loop once the
    /// queued requests drain.
    /// </summary>
    private BlockingCollection<LiveDecodeRequest>? liveQueue;
    private Task? vadConsumer;
    /// <summary>
    /// Thread-pool timer that asks for a preview decode of the pending window every
    /// LivePartialIntervalMs.
    /// </summary>
    private Timer? livePartialTimer;
    /// <summary>
    /// 0 or 1, changed only with Interlocked; 1 means a partial is queued or decoding, so the timer
    /// skips further requests until the consumer resets it.
    /// </summary>
    private int livePartialInFlight;
    /// <summary>
    /// Incremented under recorderLock for each committed window, so finals carry 1, 2, 3 and so on;
    /// a partial carries the value current at snapshot time.
    /// </summary>
    private int liveGenCounter;
    /// <summary>
    /// Gen of the last final committed on the UI thread; SetLivePartial drops any partial with a
    /// lower gen.
    /// </summary>
    private int liveLastFinalGen;
    private const int LivePartialIntervalMs = 1200;
    // Minimum audio to bother decoding for a partial preview. Too short and the model
    // returns garbage / echoes other words of the utterance.
    private const int LiveMinPartialSamples = 8000; // 0.5 s @ 16 kHz
    // Force a segment commit if VAD hasn't detected speech-end after this long — bounds
    // worst-case finalize latency on sustained-speech / noisy-mic input. 15 s.
    private const int LiveForceCommitSamples = 240000;
    /// <summary>
    /// Audio since the last committed window, guarded by recorderLock: the callback appends, the
    /// partial timer copies it, and the stop handler takes the tail.
    /// </summary>
    private readonly List<float> livePendingSamples = [];
    /// <summary>
    /// Committed live text joined by single spaces; at stop it becomes the transcript in place of
    /// finalText.
    /// </summary>
    private readonly StringBuilder vadTranscript = new();
    /// <summary>
    /// Preview text shown after vadTranscript; cleared whenever a final commits.
    /// </summary>
    private string livePartialText = string.Empty;
    /// <summary>
    /// WAV path of the current recording or the path of an imported file; this window only logs it
    /// and clears it.
    /// </summary>
    private string? currentOutputPath;
    /// <summary>
    /// Null until a folder is found or downloaded; UpdateUiState enables Record and Import only
    /// when it is set.
    /// </summary>
    private string? modelDir;
    /// <summary>
    /// Filled only on the buffered path; the stop handler decodes a snapshot of it in one call.
    /// </summary>
    private readonly List<float> recordedSamples = [];
    private DispatcherTimer? recordingTimer;
    private DateTime recordingStartedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Guards writer, waveIn, realtimeSession, recordedSamples, livePendingSamples and
    /// liveGenCounter across the audio, timer, consumer and UI threads.
    /// </summary>
    private readonly object recorderLock = new();

    /// <summary>
    /// Transcript shown in the workbench; null means the text on screen is not yet stored.
    /// </summary>
    private Guid? activeTranscriptId;
    /// <summary>
    /// Version that auto-save writes into; null disables auto-save.
    /// </summary>
    private Guid? activeVersionId;
    /// <summary>
    /// Cached list behind the version chips; FlushAutoSave patches its Body so switching chips
    /// shows the saved edit without a reload.
    /// </summary>
    private List<TranscriptVersion> activeVersions = [];
    /// <summary>
    /// True only while SetTranscriptText assigns text, so TextChanged can tell code updates from
    /// typing.
    /// </summary>
    private bool suppressTextChanged;
    private DispatcherTimer? autoSaveTimer;
    /// <summary>
    /// True while ReloadPromptComboBox refills the combo, so its selection changes are not saved as
    /// the user's pick.
    /// </summary>
    private bool suppressPromptComboChange;
    /// <summary>
    /// Created on the first visit to the History tab and reloaded on later visits.
    /// </summary>
    private HistoryView? historyView;

    public MainWindow()
    {
        // Must run first: every call below touches named XAML controls.
        InitializeComponent();
        Closing += MainWindow_Closing;
        // Applies font settings now and again on each Settings.Changed event.
        ApplySettings();
        App.Settings.Changed += (_, _) =>
        {
            // Settings file changed externally (another window) — refresh what we can
            // without disturbing any in-flight transcript binding.
            ApplySettings();
            ReloadPromptComboBox();
        };
        // Selecting index 0 raises SelectionChanged, which fills the settings pane with the first
        // category's view.
        SettingsCategoryList.SelectedIndex = 0;
        ReloadPromptComboBox();
        // Default first launch: download the curated int8 Parakeet (~631 MB).
        EnsureSpeechModelAvailable();
        // Restores the live toggle and may start a background VAD download.
        InitializeLiveTranscription();
        InitializeWaveform();
    }

    /// <summary>
    /// One bar per level, and each level is the peak of one audio buffer, so the strip shows the
    /// last 48 callbacks.
    /// </summary>
    private const int WaveformBars = 48;
    /// <summary>
    /// Maximum bar height in pixels; bars range from 2 to 24.
    /// </summary>
    private const double WaveformHeight = 24;
    private readonly float[] waveformLevels = new float[WaveformBars];
    private Rectangle[]? waveformBars;

    /// <summary>
    /// Builds the bars once, after InitializeComponent, because it adds them to WaveformStrip; all
    /// bars share one brush from resources.
    /// </summary>
    private void InitializeWaveform()
    {
        waveformBars = new Rectangle[WaveformBars];
        var fill = (Brush)Application.Current.Resources["TealActiveBrush"];
        for (int i = 0; i < WaveformBars; i++)
        {
            var bar = new Rectangle
            {
                Width = 3,
                Height = 2,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Margin = new Thickness(1, 0, 1, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = fill
            };
            waveformBars[i] = bar;
            WaveformStrip.Children.Add(bar);
        }
    }

    /// <summary>Peak |s16| across a PCM buffer, normalized to 0..1. All CPU (this is the audio thread).</summary>
    private static float ComputePeak(byte[] buffer, int bytesRecorded)
    {
        int peak = 0;
        // Reads little-endian 16-bit pairs; the i + 1 test skips a trailing odd byte. For bytes
        // 0x00, 0x80 the short is -32768, its absolute value as int is 32768, and the result is
        // 1.0.
        for (int i = 0; i + 1 < bytesRecorded; i += 2)
        {
            int s = (short)(buffer[i] | (buffer[i + 1] << 8));
            int a = s < 0 ? -s : s;
            if (a > peak) peak = a;
        }
        return peak / 32768f;
    }

    /// <summary>Posts a level (0..1) to the dispatcher, which scrolls the window and redraws the bars.</summary>
    private void UpdateWaveformLevel(float level)
    {
        if (waveformBars is null) return;
        // BeginInvoke rather than Invoke, so the audio thread never waits on the UI thread.
        Dispatcher.BeginInvoke(() => PushWaveformLevel(level));
    }

    /// <summary>
    /// Runs on the UI thread; posts can queue up behind other UI work, but each one shifts the
    /// window by exactly one level.
    /// </summary>
    private void PushWaveformLevel(float level)
    {
        if (waveformBars is null) return;
        // Scroll: drop oldest, append newest at the end.
        Array.Copy(waveformLevels, 1, waveformLevels, 0, waveformLevels.Length - 1);
        // The newest level goes in the last slot, so new audio appears at the right edge.
        waveformLevels[^1] = level;

        for (int i = 0; i < waveformBars.Length; i++)
        {
            // sqrt curve so quiet speech still shows up; keep a tiny nonzero floor so the strip reads as "live".
            double v = Math.Sqrt(Math.Clamp(waveformLevels[i], 0f, 1f));
            // Example: level 0.25 gives sqrt 0.5, so the height is 2 + 0.5 * 22 = 13 px; level 0
            // stays at the 2 px floor.
            waveformBars[i].Height = 2 + (v * (WaveformHeight - 2));
        }
    }

    /// <summary>
    /// Hiding also zeroes the levels and heights, so the next recording starts from a flat strip.
    /// </summary>
    private void ShowWaveform(bool visible)
    {
        WaveformStrip.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible && waveformBars is not null)
        {
            Array.Clear(waveformLevels, 0, waveformLevels.Length);
            foreach (var bar in waveformBars) bar.Height = 2;
        }
    }

    /// <summary>
    /// Reads the saved live choice; when it is on and the VAD model is absent, the download runs
    /// fire-and-forget, with errors logged inside.
    /// </summary>
    private void InitializeLiveTranscription()
    {
        liveEnabled = App.Settings.Current.LiveTranscriptionEnabled;
        ApplyLiveButtonStyle();
        if (liveEnabled && !App.VadModel.IsInstalled()) _ = PrefetchVadModelAsync();
    }

    /// <summary>
    /// A failed prefetch leaves liveEnabled on; each recording checks IsInstalled at start and
    /// falls back to the buffered path.
    /// </summary>
    private async Task PrefetchVadModelAsync()
    {
        try
        {
            await App.VadModel.EnsureAvailableAsync();
            LogInfo("VAD model ready (live transcription default-on).", ("folder", App.VadModel.ModelFolder));
        }
        catch (Exception ex)
        {
            LogWarning("VAD model prefetch failed; live transcription unavailable until retried.",
                ("error", ex.Message));
        }
    }

    /// <summary>
    /// A save failure is logged only; the in-memory choice stays in effect for this session.
    /// </summary>
    private void PersistLivePreference()
    {
        App.Settings.Current.LiveTranscriptionEnabled = liveEnabled;
        try { App.Settings.Save(); }
        catch (Exception ex) { LogWarning("Saving live transcription preference failed.", ("error", ex.Message)); }
    }

    /// <summary>
    /// Handles Ctrl shortcuts in the preview phase, before the focused text box sees the keys. Each
    /// shortcut checks its button's IsEnabled, so a shortcut works only when the matching click
    /// would.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Ignores keys already handled elsewhere and any key pressed without Ctrl.
        if (e.Handled || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (e.Key)
        {
            case Key.R when RecordButton.IsEnabled:
                RecordButton_Click(RecordButton, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.E when EnhanceButton.IsEnabled:
                EnhanceButton_Click(EnhanceButton, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.I when ImportButton.IsEnabled:
                ImportButton_Click(ImportButton, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.L when LiveButton.IsEnabled:
                LiveButton_Click(LiveButton, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.S when SaveButton.IsEnabled:
                SaveButton_Click(SaveButton, new RoutedEventArgs());
                e.Handled = true;
                break;
            // Shift is required, so plain Ctrl+C still copies the text box selection.
            case Key.C when shift && CopyButton.IsEnabled:
                CopyButton_Click(CopyButton, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.OemComma:
                // Selects the tab at index 2 whatever its state.
                MainTabControl.SelectedIndex = 2;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// A folder that exists but fails ValidateModelDirectory is treated like a missing one and
    /// starts the download.
    /// </summary>
    private void EnsureSpeechModelAvailable()
    {
        var folder = ResolveExistingParakeetFolder();
        if (folder is not null && SherpaParakeetProvider.ValidateModelDirectory(folder, out _))
        {
            modelDir = folder;
            UpdateUiState(RecorderStatus.Ready);
            LogInfo("Speech model resolved.", ("modelDir", modelDir));
            return;
        }

        modelDir = null;
        StartModelDownload();
    }

    /// <summary>
    /// Installed speech model folder, if any. Otherwise auto-detect the curated default
    /// under a "models" directory. Returns null if neither is present on disk yet.
    /// </summary>
    private string? ResolveExistingParakeetFolder()
    {
        // An installed model wins; otherwise the models directories are searched, and the caller
        // validates whatever comes back.
        if (App.SpeechModel.IsInstalled())
        {
            return App.SpeechModel.ModelFolder;
        }
        return ResolveModelDir(preferredFolderName: App.SpeechModel is not null ? "sherpa-onnx-nemo-parakeet-tdt-0.6b-v2-int8" : null);
    }

    /// <summary>
    /// Public entry to fetch the speech model in the background; a call while a download is running
    /// returns at once.
    /// </summary>
    public void StartModelDownload()
    {
        if (modelDownloadCts is not null)
        {
            return;
        }

        modelDownloadCts = new CancellationTokenSource();
        var ct = modelDownloadCts.Token;

        // ModelMissing keeps Record and Import disabled for the whole download.
        UpdateUiState(RecorderStatus.ModelMissing, "Preparing to download speech model (~631 MB)...");
        LogInfo("Speech model download starting.",
            ("target", App.SpeechModel.ModelFolder));

        // Progress<T> reports on the synchronization context it is created on, so this callback
        // can update status controls directly.
        var progress = new Progress<ModelDownloadProgress>(p =>
        {
            // Both counts are bytes divided by 1048576; for example 330301440 bytes displays as
            // 315 MB.
            var mb = p.TotalBytes / (1024.0 * 1024.0);
            var totalMb = p.TotalSize / (1024.0 * 1024.0);
            UpdateUiState(RecorderStatus.ModelMissing,
                $"Downloading speech model {p.PercentComplete:0.0}% ({mb:0} / {totalMb:0} MB) — {p.CurrentFile}");
        });

        // The token goes to the download only, not to Task.Run, so even a cancel before the task
        // starts runs the finally and clears modelDownloadCts.
        _ = Task.Run(async () =>
        {
            try
            {
                await App.SpeechModel.EnsureAvailableAsync(progress, ct);
                // The task runs on the thread pool, so fields and controls are touched only
                // through the Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    modelDir = App.SpeechModel.ModelFolder;
                    UpdateUiState(RecorderStatus.Ready, "Speech model downloaded.");
                    LogInfo("Speech model download complete.", ("modelDir", modelDir));
                });
            }
            catch (OperationCanceledException)
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateUiState(RecorderStatus.ModelMissing, "Speech model download cancelled.");
                    LogWarning("Speech model download cancelled.");
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateUiState(RecorderStatus.ModelMissing, $"Model download failed: {ex.Message}");
                    LogError("Speech model download failed.", ex);
                });
            }
            finally
            {
                // Clearing the source on the UI thread lets a new StartModelDownload succeed after
                // any outcome: success, cancel or failure.
                Dispatcher.Invoke(() =>
                {
                    modelDownloadCts?.Dispose();
                    modelDownloadCts = null;
                });
            }
        });
    }

    /// <summary>
    /// A no-op when nothing runs; cancellation reaches the OperationCanceledException branch of the
    /// download task.
    /// </summary>
    public void CancelModelDownload() => modelDownloadCts?.Cancel();

    /// <summary>
    /// True from StartModelDownload until the task's finally clears the source.
    /// </summary>
    public bool IsModelDownloadRunning => modelDownloadCts is not null;

    /// <summary>
    /// Toggles recording. A second click only calls StopRecording; all finalizing happens in the
    /// RecordingStopped handler attached below.
    /// </summary>
    private void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (waveIn is not null)
        {
            UpdateUiState(RecorderStatus.Stopping, "Stopping...");
            waveIn.StopRecording();
            return;
        }

        try
        {
            // Blocks recording until a validated or downloaded model folder is known.
            if (modelDir is null)
            {
                UpdateUiState(RecorderStatus.ModelMissing, "Model is not configured. Select a model folder first.");
                return;
            }

            // Throws if the model cannot load; the catch below maps the exception to a status
            // message and cleans up.
            EnsureTranscriber();
            var outputDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Scribe0");
            Directory.CreateDirectory(outputDir);
            currentOutputPath = Path.Combine(outputDir, $"recording-{DateTime.Now:yyyyMMdd-HHmmss}.wav");

            // WaveFormat(rate, channels) is 16-bit PCM, which ComputePeak, ConvertPcm16ToFloat and
            // the byte-to-sample math at stop all assume.
            waveIn = new WaveInEvent
            {
                WaveFormat = new WaveFormat(SampleRate, 1)
            };
            LogMicDiagnostics(waveIn);
            writer = new WaveFileWriter(currentOutputPath, waveIn.WaveFormat);
            // Created on every path, so cleanup always has a session to dispose.
            realtimeSession = transcriber!.CreateRealtimeSession();
            // A pending auto-save is flushed before the text is cleared, or it would save the
            // cleared text into the bound version.
            if (autoSaveTimer?.IsEnabled == true) FlushAutoSave();
            // waveIn is already set here, so TextChanged skips auto-save for this clear as well.
            TranscriptTextBox.Text = string.Empty;
            // The callback writes this list under the same lock, so it is cleared under it too.
            lock (recorderLock)
            {
                recordedSamples.Clear();
            }

            // Live transcription: only when the engine supports offline-chunked decode,
            // the user toggled it on, and the VAD model is on disk. Otherwise leave the
            // legacy recordedSamples path in charge of finalize decode.
            vadActiveThisRecording = liveEnabled && transcriber.UsesOfflineChunkedMode
                && App.VadModel.IsInstalled();

            // Resets all live state before the device starts, so nothing from the previous
            // recording leaks into the new gens or text.
            if (vadActiveThisRecording)
            {
                EnsureVadSegmenter();
                vadSegmenter!.Reset();
                vadTranscript.Clear();
                livePartialText = string.Empty;
                liveLastFinalGen = 0;
                Interlocked.Exchange(ref livePartialInFlight, 0);
                lock (recorderLock)
                {
                    livePendingSamples.Clear();
                    // Reset under the lock because the audio callback increments it while holding
                    // the lock.
                    liveGenCounter = 0;
                }
                liveQueue = new BlockingCollection<LiveDecodeRequest>();
                // The consumer starts before the timer, so the first partial request already has a
                // reader.
                StartLiveConsumer();
                StartLivePartialTimer();
            }

            // Runs on the device's capture thread for each buffer.
            waveIn.DataAvailable += (_, args) =>
            {
                // Always feed the waveform — even if a downstream exception is
                // about to crash recording — so the preview reacts right away.
                UpdateWaveformLevel(ComputePeak(args.Buffer, args.BytesRecorded));
                try
                {
                    string? partial = null;
                    // Holding the lock through write, convert and decode means stop cleanup cannot
                    // dispose the writer or session in the middle of a buffer.
                    lock (recorderLock)
                    {
                        // After cleanup, late buffers are dropped instead of written to a disposed
                        // writer.
                        if (writer is null)
                        {
                            return;
                        }
                        writer.Write(args.Buffer, 0, args.BytesRecorded);
                        // Flushing after each buffer keeps the WAV file on disk current while
                        // recording continues.
                        writer.Flush();

                        var floatSamples = ConvertPcm16ToFloat(args.Buffer, args.BytesRecorded);
                        if (transcriber!.UsesOfflineChunkedMode)
                        {
                            if (vadActiveThisRecording)
                            {
                                // Live path: append to growing pending window, feed VAD,
                                // and enqueue a Final decode on segment close OR when the
                                // window has grown past LiveForceCommitSamples without speech-
                                // end (bounds finalize latency on noisy mics / sustained
                                // speech with no trailing silence).
                                livePendingSamples.AddRange(floatSamples);
                                // Any entry returned by Accept counts as a closed speech segment;
                                // only the count is used, not the segments themselves.
                                bool vadFired = vadSegmenter!.Accept(floatSamples).Count > 0;
                                // 240000 samples is 15 s at 16 kHz; example: 15 s of speech with
                                // no pause commits a window even though VAD has not fired.
                                bool forced = livePendingSamples.Count >= LiveForceCommitSamples;
                                if (vadFired || forced)
                                {
                                    // The whole pending window is decoded, not just VAD's segment,
                                    // and the segmenter is reset so the next window starts with
                                    // fresh state.
                                    var window = livePendingSamples.ToArray();
                                    livePendingSamples.Clear();
                                    vadSegmenter.Reset();
                                    liveGenCounter++;
                                    liveQueue!.Add(new LiveDecodeRequest(LiveDecodeKind.Final, window, liveGenCounter));
                                }
                            }
                            else
                            {
                                // Legacy path: accumulate for a single finalize decode.
                                recordedSamples.AddRange(floatSamples);
                            }
                        }
                        else
                        {
                            if (realtimeSession is null)
                            {
                                return;
                            }
                            // Returns the current hypothesis, or null when there is nothing to
                            // show; the lock is released before the text box update.
                            partial = realtimeSession.AcceptAndDecode(floatSamples);
                        }
                    }

                    if (partial is null)
                    {
                        return;
                    }

                    // Assigned directly rather than through SetTranscriptText; waveIn is set, so
                    // TextChanged still skips auto-save.
                    Dispatcher.BeginInvoke(() => TranscriptTextBox.Text = partial);
                }
                catch (Exception ex)
                {
                    // Stopping the device raises RecordingStopped, whose handler still runs the
                    // finalize and cleanup steps.
                    LogError("Audio callback failed.", ex);
                    Dispatcher.BeginInvoke(() => UpdateUiState(RecorderStatus.Error, "Recording failed while processing audio."));
                    try
                    {
                        waveIn?.StopRecording();
                    }
                    catch
                    {
                        // Best effort.
                    }
                }
            };

            // The device posts this handler to the UI thread; the final decode and the wait for
            // the live consumer run on the thread pool so the window stays responsive.
            waveIn.RecordingStopped += (_, args) => Task.Run(() =>
            {
                string finalText = string.Empty;
                // Set when the device stopped with an error; a decode failure below fills it only
                // when the device reported none.
                Exception? stopException = args.Exception;

                float[] recordedSnapshot = [];

                // Capture whether we were on the VAD path before cleanup resets the flag.
                bool finalizeFromVad = vadActiveThisRecording;

                try
                {
                    // On the live path recordedSamples stays empty, so the snapshot is empty and
                    // only the count matters.
                    long recordedSampleCount;
                    lock (recorderLock)
                    {
                        // On the live path recordedSamples is never filled, so the length comes
                        // from the WAV writer, which every path fills: 16-bit mono, 2 bytes a sample.
                        recordedSnapshot = recordedSamples.ToArray();
                        // Example: a writer length of 320000 bytes gives 160000 samples, shown as
                        // 10.0 s.
                        recordedSampleCount = (writer?.Length ?? 0) / 2;
                    }

                    var elapsedSeconds = recordedSampleCount / (double)SampleRate;
                    // Invoke, not BeginInvoke: this handler runs off the UI thread, and the
                    // timer must stop before the status text changes.
                    Dispatcher.Invoke(() =>
                    {
                        StopRecordingTimer();
                        UpdateUiState(RecorderStatus.Stopping, $"Transcribing {elapsedSeconds:0.0} s of audio...");
                    });
                    LogInfo("Beginning final decode.",
                        ("samples", recordedSampleCount.ToString()),
                        ("seconds", elapsedSeconds.ToString("0.00")));

                    // Live path: flushes the tail, closes the queue and waits for the consumer,
                    // then vadTranscript replaces finalText below.
                    if (stopException is null && finalizeFromVad)
                    {
                        // Live path: decode whatever audio sits in the pending window
                        // (the sub-second tail that hadn't closed a segment yet), enqueue
                        // it as a final, complete the queue, and wait for the consumer
                        // to drain. Partial-timer is stopped first so no new partials
                        // get enqueued after we flush.
                        try
                        {
                            // Disposed first so the timer stops queueing; a callback already
                            // running either sees IsAddingCompleted or has its Add fail and caught
                            // in RequestLivePartial.
                            livePartialTimer?.Dispose();
                            livePartialTimer = null;
                        }
                        catch (Exception ex)
                        {
                            LogWarning("Live partial timer stop failed.", ("error", ex.Message));
                        }

                        try
                        {
                            float[] tail;
                            int gen;
                            // The tail is taken and its gen assigned under the lock, exactly as a
                            // VAD commit does, so ordering against earlier finals holds.
                            lock (recorderLock)
                            {
                                tail = livePendingSamples.ToArray();
                                livePendingSamples.Clear();
                                gen = ++liveGenCounter;
                            }
                            // An empty tail is skipped; no extra final reaches the consumer.
                            if (tail.Length > 0)
                            {
                                liveQueue!.Add(new LiveDecodeRequest(LiveDecodeKind.Final, tail, gen));
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWarning("Live flush failed.", ("error", ex.Message));
                        }

                        // After CompleteAdding, GetConsumingEnumerable returns the remaining
                        // requests and then ends the consumer's loop.
                        liveQueue?.CompleteAdding();
                        // The wait is capped at 60 s; when it returns, the consumer has already
                        // posted every CommitLiveFinal, and those run before the BeginInvoke below
                        // at the same priority.
                        try { vadConsumer?.Wait(TimeSpan.FromSeconds(60)); }
                        catch (Exception ex) { LogWarning("Live consumer wait failed.", ("error", ex.Message)); }

                        // vadTranscript now holds every committed segment. Falls through
                        // to the shared persist + UI-update path below.
                        LogInfo("Live finalize complete.");
                    }
                    else if (stopException is null && transcriber!.UsesOfflineChunkedMode)
                    {
                        // An empty snapshot leaves finalText empty, and PersistTranscript later
                        // skips blank text.
                        if (recordedSnapshot.Length > 0)
                        {
                            var decodeStopwatch = Stopwatch.StartNew();
                            // The whole recording is decoded in one call on this pool thread.
                            finalText = transcriber.TranscribeBuffer(recordedSnapshot);
                            decodeStopwatch.Stop();
                            LogInfo("Final decode complete.",
                                ("decodeMs", decodeStopwatch.ElapsedMilliseconds.ToString()),
                                ("textLength", finalText.Length.ToString()));
                        }
                    }
                    else if (stopException is null && realtimeSession is not null)
                    {
                        // Returns the session's final text for the realtime path.
                        finalText = realtimeSession.Finish();
                    }
                }
                catch (Exception ex)
                {
                    // An earlier device error is kept in preference to the decode error.
                    if (stopException is null)
                    {
                        stopException = ex;
                    }

                    LogError("Finalize decode failed during stop.", ex);
                }
                finally
                {
                    // Disposal under recorderLock means a callback already inside the lock
                    // finishes its buffer first, and later ones see writer as null.
                    lock (recorderLock)
                    {
                        writer?.Dispose();
                        writer = null;
                        waveIn?.Dispose();
                        waveIn = null;
                        realtimeSession?.Dispose();
                        realtimeSession = null;
                    }
                    // Reset only after finalizeFromVad has captured the value for the UI step
                    // below.
                    vadActiveThisRecording = false;
                    livePartialTimer?.Dispose();
                    livePartialTimer = null;
                    // The consumer task holds its own reference to the queue; the field is nulled
                    // here for the next recording.
                    liveQueue?.Dispose();
                    liveQueue = null;
                    vadConsumer = null;
                    // Cleared so the first partial of the next recording is not blocked by a flag
                    // left at 1.
                    Interlocked.Exchange(ref livePartialInFlight, 0);
                    lock (recorderLock)
                    {
                        livePendingSamples.Clear();
                    }
                }

                // Runs on the UI thread after cleanup, so waveIn is null and buttons enable
                // normally.
                Dispatcher.BeginInvoke(() =>
                {
                    ShowWaveform(false);

                    if (stopException is null)
                    {
                        // The live path uses the committed segments; the other paths use the
                        // decoded finalText.
                        string transcript = finalizeFromVad ? vadTranscript.ToString() : finalText;
                        // Replacements apply only to this final text; text shown during live
                        // recording is raw.
                        var replaced = ApplyTextReplacements(transcript);
                        UpdateUiState(RecorderStatus.Stopped, "Recording stopped.");
                        // Set without TextChanged's auto-save, which would write this text into
                        // the version still bound from before the recording.
                        SetTranscriptText(replaced);
                        LogInfo("Recording stopped successfully.", ("outputPath", currentOutputPath ?? string.Empty));
                        // Stores the text as a new transcript and binds it, so later edits
                        // auto-save into this new Original.
                        PersistTranscript(replaced);
                    }
                    else
                    {
                        // MapRecorderException turns the exception type into a user-facing status
                        // message.
                        UpdateUiState(RecorderStatus.Error, MapRecorderException(stopException));
                        LogError("Recording stopped with error.", stopException);
                    }
                });
            });

            // Both handlers are attached before capture begins, so no buffer arrives without them.
            waveIn.StartRecording();
            recordingStartedAtUtc = DateTime.UtcNow;
            // The timer rewrites the status every 500 ms with the elapsed clock.
            StartRecordingTimer();
            ShowWaveform(true);
            UpdateUiState(RecorderStatus.Recording,
                vadActiveThisRecording
                    ? "Recording 0:00 — live transcribing as you speak."
                    : "Recording 0:00 — transcribes when you stop.");
            LogInfo("Recording started.", ("outputPath", currentOutputPath));
        }
        catch (Exception ex)
        {
            // A failed start also disposes the transcriber, diarizer and segmenter through
            // CleanupRecorder, so the next attempt loads them again.
            StopRecordingTimer();
            ShowWaveform(false);
            UpdateUiState(RecorderStatus.Error, MapRecorderException(ex));
            LogError("Could not start recording.", ex);
            CleanupRecorder();
        }
    }

    /// <summary>
    /// Transcribes a chosen audio file off the UI thread and stores it as a new transcript; all
    /// failures end in the catch below.
    /// </summary>
    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        // A file decode would share the transcriber with the live recording, so import is refused
        // while recording.
        if (waveIn is not null)
        {
            UpdateUiState(RecorderStatus.Error, "Stop recording before importing a file.");
            return;
        }
        if (modelDir is null)
        {
            UpdateUiState(RecorderStatus.ModelMissing, "Speech model isn't ready yet — wait for the download to finish.");
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Import audio file",
            Filter = "Audio files (*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac;*.aiff)|*.wav;*.mp3;*.m4a;*.aac;*.wma;*.flac;*.aiff|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog() != true) return;
        var path = dialog.FileName;

        // Stopping disables Record, Import, Diarize and Live until the final UpdateUiState.
        UpdateUiState(RecorderStatus.Stopping, $"Transcribing {Path.GetFileName(path)}...");
        try
        {
            EnsureTranscriber();
            // The diarization models download on first use; a download failure propagates to the
            // catch below.
            if (diarizeEnabled) await EnsureDiarizationModelsAsync();

            var (text, segments, seconds, decodeMs) = await Task.Run(() =>
            {
                // Produces mono 16 kHz floats, the format TranscribeBuffer and Diarize take.
                float[] audio = AudioFileLoader.LoadMono16k(path);
                double secs = audio.Length / (double)SampleRate;
                var sw = Stopwatch.StartNew();

                // With diarization on, label speakers and align the transcript to who said
                // what. Any failure to segment falls back to a clean whole-file
                // transcription — diarization is strictly additive, never the floor.
                if (diarizeEnabled && App.DiarizationModel.IsInstalled())
                {
                    // Loads the diarizer on the first diarized import, on this pool thread.
                    EnsureDiarizer();
                    var spans = diarizer!.Diarize(audio);
                    // TranscribeBuffer is passed as a delegate, so each speaker span is decoded by
                    // the same transcriber.
                    var diarized = DiarizedTranscriptBuilder.Build(audio, spans, transcriber!.TranscribeBuffer, SampleRate);
                    // An empty segment list falls through to the plain whole-file decode below.
                    if (diarized.Count > 0)
                    {
                        sw.Stop();
                        return (DiarizedTranscriptBuilder.ToLabeledText(diarized), diarized, secs, sw.ElapsedMilliseconds);
                    }
                }
                string plain = transcriber!.TranscribeBuffer(audio);
                sw.Stop();
                return (plain, new List<TranscriptSegment>(), secs, sw.ElapsedMilliseconds);
            });

            var replaced = ApplyTextReplacements(text);
            // The old binding is cleared before the text is set, so the import cannot be saved
            // into the previously bound version; PersistTranscript then binds the new one.
            currentOutputPath = path;
            activeTranscriptId = null;
            activeVersionId = null;
            SetTranscriptText(replaced);
            PersistTranscript(replaced, segments);
            // Counts distinct tags; for example segment tags "A", "B", "A" give ", 2 speaker(s)".
            var speakerNote = segments.Count > 0 ? $", {CountSpeakers(segments)} speaker(s)" : string.Empty;
            UpdateUiState(RecorderStatus.Stopped, $"Imported {Path.GetFileName(path)} ({seconds:0.0} s of audio{speakerNote}).");
            LogInfo("Audio file imported.",
                ("file", path),
                ("seconds", seconds.ToString("0.00")),
                ("decodeMs", decodeMs.ToString()),
                ("diarized", (segments.Count > 0).ToString()),
                ("segments", segments.Count.ToString()),
                ("textLength", replaced.Length.ToString()));
        }
        catch (Exception ex)
        {
            // Status and log report the error; the transcript text and binding are left as they
            // were.
            UpdateUiState(RecorderStatus.Error, $"Import failed: {ex.Message}");
            LogError("Audio file import failed.", ex, ("file", path));
        }
    }

    /// <summary>
    /// Counts distinct non-blank speaker tags with ordinal comparison, so "a" and "A" count as two.
    /// </summary>
    private static int CountSpeakers(IReadOnlyList<TranscriptSegment> segments)
    {
        var tags = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in segments)
            if (!string.IsNullOrWhiteSpace(s.SpeakerTag)) tags.Add(s.SpeakerTag!);
        return tags.Count;
    }

    /// <summary>
    /// Flips speaker labelling for imports and shows the state through the button style and
    /// tooltip; recordings are unaffected.
    /// </summary>
    private void DiarizeButton_Click(object sender, RoutedEventArgs e)
    {
        diarizeEnabled = !diarizeEnabled;
        DiarizeButton.Style = (Style)Application.Current.Resources[
            diarizeEnabled ? "ToolbarIconButton" : "ToolbarIconButtonNeutral"];
        DiarizeButton.ToolTip = diarizeEnabled
            ? "Identifying speakers on import (on) — click to turn off"
            : "Identify speakers (diarization) on imported audio";
        var note = diarizeEnabled
            ? (App.DiarizationModel.IsInstalled()
                ? "Speaker identification on — imports will be labeled by speaker."
                : "Speaker identification on — models (~46 MB) download on first import.")
            : "Speaker identification off.";
        // Keeps the Recording status when toggled mid-recording, otherwise Ready or ModelMissing
        // by modelDir.
        UpdateUiState(waveIn is not null ? RecorderStatus.Recording
                      : (modelDir is null ? RecorderStatus.ModelMissing : RecorderStatus.Ready), note);
        LogInfo("Diarization toggled.", ("enabled", diarizeEnabled.ToString()));
    }

    /// <summary>
    /// Returns at once when the models are on disk; there is no cancellation, and errors propagate
    /// to the caller.
    /// </summary>
    private async Task EnsureDiarizationModelsAsync()
    {
        if (App.DiarizationModel.IsInstalled()) return;
        UpdateUiState(RecorderStatus.Stopping, "Downloading speaker models (~46 MB)...");
        var progress = new Progress<ModelDownloadProgress>(p =>
        {
            double mb = p.TotalBytes / (1024.0 * 1024.0), totalMb = p.TotalSize / (1024.0 * 1024.0);
            UpdateUiState(RecorderStatus.Stopping, $"Downloading speaker models {p.PercentComplete:0.0}% ({mb:0} / {totalMb:0} MB)...");
        });
        await App.DiarizationModel.EnsureAvailableAsync(progress);
        LogInfo("Diarization models ready.", ("folder", App.DiarizationModel.ModelFolder));
    }

    /// <summary>
    /// Reuses one instance and calls Load again only when it is not loaded; CleanupRecorder
    /// disposes it and nulls the field.
    /// </summary>
    private void EnsureDiarizer()
    {
        if (diarizer is not null && diarizer.IsLoaded) return;
        diarizer ??= new SpeakerDiarizer();
        diarizer.Load(App.DiarizationModel.SegmentationModelPath, App.DiarizationModel.EmbeddingModelPath);
    }

    /// <summary>
    /// Toggles live transcription and saves the choice at once; when the VAD model is missing, it
    /// downloads it and turns the choice back off on failure.
    /// </summary>
    private async void LiveButton_Click(object sender, RoutedEventArgs e)
    {
        // vadActiveThisRecording is fixed at recording start, so the toggle is refused
        // mid-recording.
        if (waveIn is not null)
        {
            UpdateUiState(RecorderStatus.Error, "Stop recording before changing live transcription.");
            return;
        }

        // The choice is saved before the VAD download; if that download fails, the choice is
        // turned off and saved again.
        liveEnabled = !liveEnabled;
        ApplyLiveButtonStyle();
        PersistLivePreference();

        if (!liveEnabled)
        {
            UpdateUiState(modelDir is null ? RecorderStatus.ModelMissing : RecorderStatus.Ready,
                "Live transcription off.");
            LogInfo("Live transcription toggled.", ("enabled", "False"));
            return;
        }

        if (App.VadModel.IsInstalled())
        {
            UpdateUiState(modelDir is null ? RecorderStatus.ModelMissing : RecorderStatus.Ready,
                "Live transcription on — text appears as you speak.");
            LogInfo("Live transcription toggled.", ("enabled", "True"));
            return;
        }

        try
        {
            // Disabled during the download so a second click cannot start another toggle.
            LiveButton.IsEnabled = false;
            UpdateUiState(RecorderStatus.Stopping, "Downloading VAD model (~0.6 MB)...");
            await App.VadModel.EnsureAvailableAsync();
            UpdateUiState(modelDir is null ? RecorderStatus.ModelMissing : RecorderStatus.Ready,
                "Live transcription on — text appears as you speak.");
            LogInfo("VAD model ready.", ("folder", App.VadModel.ModelFolder));
        }
        catch (Exception ex)
        {
            // Reverts both the in-memory and the saved choice.
            liveEnabled = false;
            ApplyLiveButtonStyle();
            PersistLivePreference();
            UpdateUiState(RecorderStatus.Error, $"Couldn't get the VAD model: {ex.Message}");
            LogError("VAD model download failed.", ex);
        }
        finally
        {
            // Enabled again only when no recording has started since.
            LiveButton.IsEnabled = waveIn is null;
        }
    }

    /// <summary>
    /// Style key and tooltip both follow liveEnabled.
    /// </summary>
    private void ApplyLiveButtonStyle()
    {
        LiveButton.Style = (Style)Application.Current.Resources[
            liveEnabled ? "ToolbarIconButton" : "ToolbarIconButtonNeutral"];
        LiveButton.ToolTip = liveEnabled ? "Live transcription on (near-realtime) — click to turn off (Ctrl+L)"
                                         : "Live transcription while recording (near-realtime) (Ctrl+L)";
    }

    /// <summary>
    /// Loads the segmenter on the first live recording and reuses it after that; Reset is called
    /// per recording and per window.
    /// </summary>
    private void EnsureVadSegmenter()
    {
        if (vadSegmenter is not null && vadSegmenter.IsLoaded) return;
        vadSegmenter ??= new VadSegmenter();
        vadSegmenter.Load(App.VadModel.ModelPath);
    }

    /// <summary>
    /// A single consumer, so requests are decoded and committed in queue order. The queue is
    /// captured in a local, which keeps the task working after cleanup nulls the field.
    /// </summary>
    private void StartLiveConsumer()
    {
        var queue = liveQueue!;
        vadConsumer = Task.Run(() =>
        {
            // Blocks waiting for requests; ends only after CompleteAdding and a drained queue.
            foreach (var req in queue.GetConsumingEnumerable())
            {
                string text;
                try
                {
                    text = transcriber!.TranscribeBuffer(req.Samples).Trim();
                }
                catch (Exception ex)
                {
                    // A failed request is skipped; for a Partial the in-flight flag is cleared so
                    // the timer can ask again.
                    LogError("Live decode failed.", ex, ("kind", req.Kind.ToString()));
                    if (req.Kind == LiveDecodeKind.Partial) Interlocked.Exchange(ref livePartialInFlight, 0);
                    continue;
                }

                if (req.Kind == LiveDecodeKind.Final)
                {
                    // Finals are committed on the UI thread, where vadTranscript is read and
                    // written.
                    Dispatcher.BeginInvoke(() => CommitLiveFinal(text, req.Gen));
                }
                else
                {
                    Dispatcher.BeginInvoke(() => SetLivePartial(text, req.Gen));
                    // Cleared after the post, so the next partial request can be accepted.
                    Interlocked.Exchange(ref livePartialInFlight, 0);
                }
            }
        });
    }

    /// <summary>
    /// The first callback fires after 1200 ms, then every 1200 ms until disposed.
    /// </summary>
    private void StartLivePartialTimer()
    {
        livePartialTimer = new Timer(_ => RequestLivePartial(),
            null, LivePartialIntervalMs, LivePartialIntervalMs);
    }

    /// <summary>
    /// Runs on a thread-pool thread; queues at most one partial decode at a time.
    /// </summary>
    private void RequestLivePartial()
    {
        // Claims the flag atomically; if a partial is already queued or decoding, this tick does
        // nothing.
        if (Interlocked.CompareExchange(ref livePartialInFlight, 1, 0) != 0) return;

        float[]? snapshot = null;
        int gen = 0;
        lock (recorderLock)
        {
            // Skips when the queue is gone or closed, or when less than 0.5 s is pending; for
            // example 4800 samples (0.3 s) queue nothing.
            if (liveQueue is null || liveQueue.IsAddingCompleted || livePendingSamples.Count < LiveMinPartialSamples)
            {
                snapshot = null;
            }
            else
            {
                snapshot = livePendingSamples.ToArray();
                // The partial takes the gen of the last committed final; example: after final 2
                // commits, a partial carries 2 and survives, but a partial taken before final 2
                // carries 1 and is dropped.
                gen = liveGenCounter;
            }
        }

        if (snapshot is null)
        {
            // Releases the claim on every path that queues nothing.
            Interlocked.Exchange(ref livePartialInFlight, 0);
            return;
        }
        // Add can fail when the queue completes between the check and this call; the claim is
        // released so later ticks are not blocked.
        try { liveQueue!.Add(new LiveDecodeRequest(LiveDecodeKind.Partial, snapshot, gen)); }
        catch (Exception) { Interlocked.Exchange(ref livePartialInFlight, 0); }
    }

    /// <summary>
    /// An empty decode still advances liveLastFinalGen and clears the preview; example: "hello"
    /// then "world" gives "hello world".
    /// </summary>
    private void CommitLiveFinal(string text, int gen)
    {
        if (text.Length > 0)
        {
            if (vadTranscript.Length > 0) vadTranscript.Append(' ');
            vadTranscript.Append(text);
        }
        liveLastFinalGen = gen;
        livePartialText = string.Empty;
        RenderLiveTranscript();
    }

    /// <summary>
    /// Runs on the UI thread; a kept partial replaces the previous preview.
    /// </summary>
    private void SetLivePartial(string text, int gen)
    {
        // Drop stale partials that landed after their corresponding final committed.
        if (gen < liveLastFinalGen) return;
        livePartialText = text;
        RenderLiveTranscript();
    }

    /// <summary>
    /// Example: committed "hello world" and preview "how are" render as "hello world how are".
    /// </summary>
    private void RenderLiveTranscript()
    {
        var baseText = vadTranscript.ToString();
        var combined = livePartialText.Length == 0
            ? baseText
            : (baseText.Length == 0 ? livePartialText : baseText + " " + livePartialText);
        SetTranscriptText(combined);
    }

    /// <summary>
    /// Same stop path as RecordButton's second click; does nothing when not recording.
    /// </summary>
    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (waveIn is null)
        {
            return;
        }

        UpdateUiState(RecorderStatus.Stopping, "Stopping...");
        waveIn.StopRecording();
    }

    /// <summary>
    /// Copies the trimmed text; the text box itself is unchanged.
    /// </summary>
    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        var text = TranscriptTextBox.Text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(text);
            UpdateUiState(RecorderStatus.Idle, $"Copied {text.Length} chars to clipboard.");
        }
        catch (Exception ex)
        {
            LogError("Clipboard copy failed.", ex);
            UpdateUiState(RecorderStatus.Error, "Could not copy to clipboard.");
        }
    }

    /// <summary>
    /// Rebuilds the menu on each click from the enabled snippets; items carry the snippet Id, which
    /// the click handler looks up again.
    /// </summary>
    private void SnippetsButton_Click(object sender, RoutedEventArgs e)
    {
        var enabled = App.Snippets.GetAll().Where(s => s.Enabled).ToList();
        if (enabled.Count == 0)
        {
            UpdateUiState(RecorderStatus.Idle, "No snippets yet — add one in Settings → Snippets.");
            return;
        }

        var menu = new ContextMenu { PlacementTarget = SnippetsButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var snippet in enabled)
        {
            var item = new MenuItem
            {
                Header = snippet.Title,
                ToolTip = string.IsNullOrWhiteSpace(snippet.Description) ? null : snippet.Description,
                Tag = snippet.Id
            };
            item.Click += SnippetMenuItem_Click;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Inserts the snippet at the caret; setting Text directly counts as a user edit, so a bound
    /// version gets auto-saved.
    /// </summary>
    private void SnippetMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Any sender without a Guid tag is ignored.
        if (sender is not MenuItem { Tag: Guid id }) return;
        var snippet = App.Snippets.GetAll().FirstOrDefault(s => s.Id == id);
        if (snippet is null) return;

        // Insert the snippet body at the caret.
        var caret = TranscriptTextBox.CaretIndex;
        var current = TranscriptTextBox.Text ?? string.Empty;
        // Clamping keeps Insert in range; example: text "abc", caret 1, body "XY" gives "aXYbc"
        // with the caret at 3.
        var insertAt = Math.Clamp(caret, 0, current.Length);
        var inserted = current.Insert(insertAt, snippet.Body);
        TranscriptTextBox.Text = inserted;
        TranscriptTextBox.CaretIndex = insertAt + snippet.Body.Length;
        TranscriptTextBox.Focus();
        UpdateUiState(RecorderStatus.Idle, $"Inserted snippet: {snippet.Title}.");
    }

    /// <summary>
    /// Only reports a status message.
    /// </summary>
    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateUiState(RecorderStatus.Idle, "Send — coming soon.");
    }

    /// <summary>
    /// Empties the box and unbinds the transcript; SetTranscriptText keeps the empty text out of
    /// the previously bound version.
    /// </summary>
    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        if (waveIn is not null)
        {
            UpdateUiState(RecorderStatus.Error, "Stop recording before clearing transcript.");
            return;
        }

        SetTranscriptText(string.Empty);
        currentOutputPath = null;
        activeTranscriptId = null;
        activeVersionId = null;
        // With no bound transcript this hides the chip strip and empties the cached versions.
        RebuildVersionChips();

        if (modelDir is null)
        {
            UpdateUiState(RecorderStatus.ModelMissing, "Model not configured.");
        }
        else
        {
            UpdateUiState(RecorderStatus.Ready, "Transcript cleared.");
        }

        LogInfo("Transcript cleared by user.");
    }

    /// <summary>
    /// Writes the box text to a chosen .txt file; the stored transcript is not changed.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TranscriptTextBox.Text))
        {
            UpdateUiState(RecorderStatus.Error, "Nothing to save. Transcript is empty.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"transcript-{DateTime.Now:yyyyMMdd-HHmmss}",
            DefaultExt = ".txt",
            Filter = "Text files (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            await File.WriteAllTextAsync(dialog.FileName, TranscriptTextBox.Text);
            UpdateUiState(RecorderStatus.Ready, "Transcript saved.");
            LogInfo("Transcript saved to disk.", ("filePath", dialog.FileName));
        }
        catch (Exception ex)
        {
            UpdateUiState(RecorderStatus.Error, $"Could not save transcript: {ex.Message}");
            LogError("Could not save transcript.", ex);
        }
    }

    /// <summary>
    /// Null until a model folder is resolved or downloaded.
    /// </summary>
    public string? CurrentSpeechModelFolder => modelDir;

    /// <summary>
    /// Runs on every Text change, including those made by code; button states update every time.
    /// </summary>
    private void TranscriptTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Save is gated on non-empty body and idle recorder; Enhance additionally requires
        // a transcript to enhance, so it tracks the same condition.
        bool hasText = !string.IsNullOrWhiteSpace(TranscriptTextBox.Text);
        SaveButton.IsEnabled = waveIn is null && hasText;
        EnhanceButton.IsEnabled = waveIn is null && hasText;

        // Debounced auto-save: skipped for programmatic text updates and while recording,
        // and only when there's a bound transcript version.
        if (suppressTextChanged || waveIn is not null)
        {
            return;
        }
        // Unstored text has nothing to save into, so nothing is scheduled.
        if (activeVersionId is null)
        {
            return;
        }
        ScheduleAutoSave();
    }

    /// <summary>
    /// The timer is created once; Stop then Start restarts the interval. Example: edits at 0, 500
    /// and 900 ms give one save at 1700 ms.
    /// </summary>
    private void ScheduleAutoSave()
    {
        if (autoSaveTimer is null)
        {
            autoSaveTimer = new DispatcherTimer { Interval = AutoSaveDebounce };
            autoSaveTimer.Tick += (_, _) => FlushAutoSave();
        }
        autoSaveTimer.Stop();
        autoSaveTimer.Start();
    }

    /// <summary>
    /// Called on the timer tick, before a recording clears the box, before switching versions and
    /// on close. It stops the timer first so a pending tick cannot save again.
    /// </summary>
    private void FlushAutoSave()
    {
        autoSaveTimer?.Stop();
        if (activeVersionId is null)
        {
            return;
        }

        var body = TranscriptTextBox.Text ?? string.Empty;
        try
        {
            // Writes the whole current box text, not a diff, into the bound version.
            App.TranscriptVersions.UpdateBody(activeVersionId.Value, body);
            // Keeps the cached chip list in step with storage.
            var idx = activeVersions.FindIndex(v => v.Id == activeVersionId.Value);
            if (idx >= 0)
            {
                activeVersions[idx].Body = body;
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged; the edit stays on screen and the next change schedules
            // another save.
            LogError("Auto-save failed.", ex);
        }
    }

    /// <summary>
    /// Builds a new view for each selection, so a category re-reads its data every time it is
    /// opened.
    /// </summary>
    private void SettingsCategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged fires multiple times during window init before XAML controls are
        // loaded; guard so we don't NRE on a null content host.
        if (SettingsContentHost is null)
        {
            return;
        }

        if (SettingsCategoryList.SelectedItem is not ListBoxItem item)
        {
            return;
        }

        // An untagged item or unknown tag shows the placeholder.
        var tag = item.Tag as string ?? string.Empty;
        SettingsContentHost.Content = tag switch
        {
            "prompts" => new PromptPresetsView(),
            "snippets" => new SnippetsView(),
            "text-replacements" => new TextReplacementsView(),
            "appearance" => new AppearanceView(),
            "transcription" => new TranscriptionView(),
            "connection" => new ConnectionView(),
            "logs" => new LogsView(),
            "about" => new AboutView(),
            _ => MakePlaceholder("Select a category.")
        };
    }

    /// <summary>
    /// Centered muted text used when no category view matches.
    /// </summary>
    private TextBlock MakePlaceholder(string text) => new()
    {
        Text = text,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 14,
        FontWeight = FontWeights.Medium,
        Foreground = (Brush)Application.Current.Resources["TealMutedBrush"]
    };

    /// <summary>
    /// Flushes pending edits first, then releases the device and the loaded models.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        FlushAutoSave();
        CleanupRecorder();
    }

    /// <summary>
    /// Shared by window close and a failed recording start. Stops the device, disposes recording
    /// objects under recorderLock, closes the live queue, and disposes every loaded model, so the
    /// next use reloads them.
    /// </summary>
    private void CleanupRecorder()
    {
        try
        {
            waveIn?.StopRecording();
        }
        catch
        {
            // Ignore; cleanup should continue regardless.
        }

        lock (recorderLock)
        {
            writer?.Dispose();
            writer = null;
            waveIn?.Dispose();
            waveIn = null;
            realtimeSession?.Dispose();
            realtimeSession = null;
        }

        livePartialTimer?.Dispose();
        livePartialTimer = null;
        // Best effort, so the remaining cleanup steps run even if closing the queue fails.
        try { liveQueue?.CompleteAdding(); } catch { /* best-effort */ }
        liveQueue = null;
        vadConsumer = null;
        vadActiveThisRecording = false;
        Interlocked.Exchange(ref livePartialInFlight, 0);
        lock (recorderLock)
        {
            livePendingSamples.Clear();
        }
        // The Ensure methods recreate these on next use.
        transcriber?.Dispose();
        transcriber = null;
        diarizer?.Dispose();
        diarizer = null;
        vadSegmenter?.Dispose();
        vadSegmenter = null;
        LogInfo("Recorder resources cleaned up.");
    }

    /// <summary>
    /// Reads the current settings and applies configurable visual knobs (font family, size).
    /// Called at startup and whenever any settings change event fires.
    /// </summary>
    private void ApplySettings()
    {
        // Only the transcript box font family and size follow settings here.
        ScribeSettings current = App.Settings.Current;
        TranscriptTextBox.FontFamily = Settings.FontDesignResolver.Resolve(current.FontDesign);
        TranscriptTextBox.FontSize = current.FontSize;
    }

    /// <summary>
    /// Stores a finished transcript as a new Transcript row with an Original version (and
    /// speaker segments, if any), then binds it as the active transcript. Blank text is skipped.
    /// </summary>
    private void PersistTranscript(string text, IReadOnlyList<TranscriptSegment>? segments = null)
    {
        // Blank text creates no row and leaves the current binding in place.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            // Model records the speech model folder name, from ResolveSelectedSpeechModelLabel.
            var transcript = new Transcript
            {
                CreatedAt = DateTime.UtcNow,
                Model = ResolveSelectedSpeechModelLabel()
            };
            App.Transcripts.Insert(transcript);

            var original = new TranscriptVersion
            {
                TranscriptId = transcript.Id,
                Kind = TranscriptVersionKind.Original,
                Title = "Original",
                Body = text.Trim(),
                SortOrder = 0
            };
            App.TranscriptVersions.Insert(original);

            if (segments is not null && segments.Count > 0)
            {
                App.TranscriptSegments.InsertMany(transcript.Id, segments);
            }

            // Binding to the new Original makes later edits auto-save into it; with one version
            // the chip strip stays hidden.
            activeTranscriptId = transcript.Id;
            activeVersionId = original.Id;
            RebuildVersionChips();
            LogInfo("Transcript persisted.",
                ("length", text.Length.ToString()),
                ("segments", (segments?.Count ?? 0).ToString()));
        }
        catch (Exception ex)
        {
            // A failure is only logged, and the previous binding stays.
            LogError("Failed to persist transcript.", ex);
        }
    }

    /// <summary>
    /// Last path segment of modelDir, or "(unknown)" before a model is set.
    /// </summary>
    private string ResolveSelectedSpeechModelLabel()
        => modelDir is not null ? Path.GetFileName(modelDir) : "(unknown)";

    // ---------- Transcript versioning ----------

    private async void EnhanceButton_Click(object sender, RoutedEventArgs e)
    {
        // Sends the box text to the configured LLM provider and stores the reply as a new Enhanced
        // version of the bound transcript, creating the transcript first if the text is unstored.
        var body = TranscriptTextBox.Text;
        if (string.IsNullOrWhiteSpace(body))
        {
            UpdateUiState(RecorderStatus.Error, "Nothing to enhance — record or load a transcript first.");
            return;
        }

        // May be null; then "default prompt" is shown and a null prompt goes to EnhanceAsync.
        var prompt = ResolvePromptForEnhancement();
        var promptLabel = prompt?.Name ?? "default prompt";
        EnhanceButton.IsEnabled = false;
        UpdateUiState(RecorderStatus.Idle, "Enhancing with " + promptLabel + "...");

        try
        {
            // A prompt's own ModelId overrides the model from settings.
            var model = string.IsNullOrWhiteSpace(prompt?.ModelId)
                ? App.Settings.Current.LlmModel
                : prompt!.ModelId;

            // Also returns the provider used, which appears in the status and log.
            var (service, usedProvider) = LlmServiceFactory.CreateFromSettings(
                App.Settings.Current.LlmProvider, model);

            var enhanced = await service.EnhanceAsync(body, prompt);
            // Promotes unstored text to a transcript with an Original version, so the enhancement
            // has a parent.
            EnsureActiveTranscript(body);
            var version = new TranscriptVersion
            {
                TranscriptId = activeTranscriptId!.Value,
                Kind = TranscriptVersionKind.Enhanced,
                Title = "Enhanced • " + promptLabel,
                Body = enhanced,
                PromptId = prompt?.Id,
                SortOrder = App.TranscriptVersions.NextSortOrder(activeTranscriptId.Value)
            };
            App.TranscriptVersions.Insert(version);
            // The new version is bound and shown; SetTranscriptText keeps this from triggering an
            // auto-save.
            activeVersionId = version.Id;
            SetTranscriptText(enhanced);
            RebuildVersionChips();
            UpdateUiState(RecorderStatus.Ready, $"Enhanced with {promptLabel} via {usedProvider} ({enhanced.Length} chars).");
            LogInfo("Enhancement succeeded.",
                ("prompt", promptLabel),
                ("provider", usedProvider.ToString()),
                ("model", model),
                ("length", enhanced.Length.ToString()));
        }
        catch (Exception ex)
        {
            // Puts back the text captured before the call.
            SetTranscriptText(body);
            UpdateUiState(RecorderStatus.Error, "Enhance failed: " + ex.Message);
            LogError("Enhancement failed.", ex);
        }
        finally
        {
            // Enables the button again using the same rule as TextChanged.
            EnhanceButton.IsEnabled = waveIn is null && !string.IsNullOrWhiteSpace(TranscriptTextBox.Text);
        }
    }

    /// <summary>
    /// Apply every enabled <see cref="TextReplacement"/> as a case-insensitive whole-word
    /// replace, in stored order. One regex per source term; best-effort so one bad pattern
    /// can't sink the whole pipeline. Blank source terms are skipped.
    /// </summary>
    private string ApplyTextReplacements(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        try
        {
            // Rules are read on each call, so changes in Settings apply to the next transcript.
            var rules = App.TextReplacements.GetAll().Where(r => r.Enabled).ToList();
            if (rules.Count == 0)
            {
                return input;
            }

            var output = input;
            var appliedCount = 0;
            foreach (var rule in rules)
            {
                foreach (var sourceTerm in rule.SourceTerms)
                {
                    if (string.IsNullOrWhiteSpace(sourceTerm))
                    {
                        continue;
                    }

                    // Example: source "gpt" and target "GPT" give the pattern \bgpt\b, which with
                    // IgnoreCase changes "use Gpt now" to "use GPT now" but leaves "gpts" alone.
                    var pattern = "\\b" + System.Text.RegularExpressions.Regex.Escape(sourceTerm) + "\\b";
                    var regex = new System.Text.RegularExpressions.Regex(
                        pattern,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var before = output;
                    // Rules run in sequence, so a later rule sees the output of earlier ones.
                    output = regex.Replace(output, rule.TargetText);
                    // Counts each source term that changed the text, not the number of matches.
                    if (!ReferenceEquals(before, output) && before != output)
                    {
                        appliedCount++;
                    }
                }
            }

            if (appliedCount > 0)
            {
                LogInfo("Applied text replacements.", ("count", appliedCount.ToString()));
            }

            return output;
        }
        catch (Exception ex)
        {
            // Any failure returns the untouched input, dropping replacements already applied in
            // this call.
            LogWarning("Text replacement failed.", ("error", ex.Message));
            return input;
        }
    }

    /// <summary>
    /// Prefer the user's explicit prompt pick (dropdown / Settings); fall back to starred; return null if none.
    /// </summary>
    private Prompt? ResolvePromptForEnhancement()
    {
        // Preferred id first, then the first starred prompt, else null; a preferred id that no
        // longer exists falls through to the starred one.
        var all = App.Prompts.GetAll();
        if (App.Settings.Current.PreferredPromptId is { } preferredId)
        {
            var preferred = all.Find(p => p.Id == preferredId);
            if (preferred is not null)
                return preferred;
        }

        return all.Find(p => p.IsStarred);
    }

    /// <summary>
    /// Rebuilds the main-window prompt dropdown from persisted prompts. Selection follows
    /// <see cref="ScribeSettings.PreferredPromptId"/>; if that id no longer exists, fall back
    /// to the starred prompt row so Enhance still behaves like before.
    /// </summary>
    private void ReloadPromptComboBox()
    {
        // Also runs from the Settings.Changed handler; the null check covers a combo that does not
        // exist yet.
        if (PromptComboBox is null)
        {
            return;
        }

        var prompts = App.Prompts.GetAll();
        var preferredId = App.Settings.Current.PreferredPromptId;

        // Clearing and refilling raise SelectionChanged; the flag stops those from writing
        // PreferredPromptId.
        suppressPromptComboChange = true;
        try
        {
            PromptComboBox.Items.Clear();
            foreach (var prompt in prompts)
            {
                PromptComboBox.Items.Add(new PromptComboItem(prompt.Id, prompt.Name));
            }

            PromptComboItem? selected = null;
            foreach (PromptComboItem item in PromptComboBox.Items)
            {
                if (preferredId is { } pid && item.Id == pid)
                {
                    selected = item;
                    break;
                }
            }

            if (selected is null)
            {
                var fallback = ResolvePromptForEnhancement();
                selected = fallback is null
                    ? null
                    : PromptComboBox.Items.Cast<PromptComboItem>()
                        .FirstOrDefault(i => i.Id == fallback.Id);
            }

            // Null leaves the combo with no selection when no prompt qualifies.
            PromptComboBox.SelectedItem = selected;
        }
        finally
        {
            suppressPromptComboChange = false;
        }
    }

    /// <summary>
    /// Saves the user's pick as PreferredPromptId, which ResolvePromptForEnhancement reads on the
    /// next Enhance.
    /// </summary>
    private void PromptComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppressPromptComboChange)
        {
            return;
        }

        if (PromptComboBox.SelectedItem is not PromptComboItem item)
        {
            return;
        }

        // Choosing the already preferred prompt skips the save.
        if (App.Settings.Current.PreferredPromptId is { } existing && existing == item.Id)
        {
            return;
        }

        App.Settings.Current.PreferredPromptId = item.Id;
        try
        {
            App.Settings.Save();
        }
        catch (Exception ex)
        {
            LogWarning("Failed to persist preferred prompt.", ("error", ex.Message));
        }
    }

    /// <summary>
    /// ToString returns Label, so the combo displays the prompt name.
    /// </summary>
    private sealed record PromptComboItem(Guid Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Loads all versions of <paramref name="transcriptId"/> into the workbench and binds
    /// the latest version for editing.
    /// </summary>
    public void LoadTranscriptIntoWorkbench(Guid transcriptId)
    {
        // The last element of the returned list is bound and shown; an empty list changes nothing.
        var versions = App.TranscriptVersions.GetForTranscript(transcriptId);
        if (versions.Count == 0)
        {
            return;
        }

        var latest = versions[^1];
        activeTranscriptId = transcriptId;
        activeVersionId = latest.Id;
        // SetTranscriptText, so loading a version does not save it back.
        SetTranscriptText(latest.Body);

        RebuildVersionChips();
        // Switch to the workbench tab so the user can take over from there.
        if (MainTabControl is not null)
        {
            MainTabControl.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// TextChanged fires during the Text assignment, while the flag is still true, so code updates
    /// never schedule auto-save.
    /// </summary>
    private void SetTranscriptText(string text)
    {
        suppressTextChanged = true;
        try
        {
            TranscriptTextBox.Text = text;
        }
        finally
        {
            suppressTextChanged = false;
        }
    }

    /// <summary>
    /// Reloads versions from storage on each call, replacing the cached list, and builds one chip
    /// per version with the bound one styled as active.
    /// </summary>
    private void RebuildVersionChips()
    {
        VersionChipList.Items.Clear();

        if (activeTranscriptId is null)
        {
            activeVersions.Clear();
            VersionChipList.Visibility = Visibility.Collapsed;
            return;
        }

        activeVersions = App.TranscriptVersions.GetForTranscript(activeTranscriptId.Value);
        // Only a single Original version? Hide the chip strip — nothing to switch between.
        if (activeVersions.Count <= 1)
        {
            VersionChipList.Visibility = Visibility.Collapsed;
            return;
        }

        VersionChipList.Visibility = Visibility.Visible;
        foreach (var version in activeVersions)
        {
            var isActive = activeVersionId is not null && version.Id == activeVersionId.Value;
            // A blank Title falls back to the Kind name, for example "Enhanced".
            var label = string.IsNullOrWhiteSpace(version.Title) ? version.Kind.ToString() : version.Title!;
            var styleKey = isActive ? "VersionChipButtonActive" : "VersionChipButton";
            var button = new Button
            {
                Content = label,
                Style = (Style)Application.Current.Resources[styleKey],
                Tag = version.Id
            };
            button.Click += VersionChip_Click;
            VersionChipList.Items.Add(button);
        }
    }

    /// <summary>
    /// Switches the bound version; edits made before the switch are flushed to the old version
    /// first.
    /// </summary>
    private void VersionChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid versionId })
        {
            return;
        }

        // A pending auto-save is flushed first, while the edited version is still bound, so
        // its edits are saved to it and to the cached list.
        var version = activeVersions.Find(v => v.Id == versionId);
        if (version is null)
        {
            return;
        }

        // Flushed while the old id is still bound, so pending edits go to the version they were
        // typed into.
        if (autoSaveTimer?.IsEnabled == true) FlushAutoSave();
        activeVersionId = version.Id;
        SetTranscriptText(version.Body);
        RebuildVersionChips();
    }

    /// <summary>
    /// Called by EnhanceButton_Click before it inserts the enhanced version; no speaker segments
    /// are stored on this path.
    /// </summary>
    private void EnsureActiveTranscript(string body)
    {
        // If this is the first enhance of an unsaved transcript, promote it to a versioned
        // entity: insert the Transcript row + an Original version row, then treat the
        // just-added enhancement as a follow-up version.
        if (activeTranscriptId is not null)
        {
            return;
        }

        var transcript = new Transcript
        {
            CreatedAt = DateTime.UtcNow,
            Model = ResolveSelectedSpeechModelLabel()
        };
        App.Transcripts.Insert(transcript);

        var original = new TranscriptVersion
        {
            TranscriptId = transcript.Id,
            Kind = TranscriptVersionKind.Original,
            Title = "Original",
            Body = body,
            SortOrder = 0
        };
        App.TranscriptVersions.Insert(original);

        activeTranscriptId = transcript.Id;
        activeVersionId = original.Id;
    }

    /// <summary>
    /// Matches the tab by its header text "History"; the view is built on first visit and reloaded
    /// on later ones.
    /// </summary>
    private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HistoryContentHost is null || MainTabControl is null)
        {
            return;
        }

        if (MainTabControl.SelectedItem is not TabItem { Header: string header } || header != "History")
        {
            return;
        }

        if (historyView is null)
        {
            historyView = new HistoryView();
            HistoryContentHost.Content = historyView;
        }
        else
        {
            historyView.Reload();
        }
    }

    /// <summary>
    /// Maps the status to a label and brush key, then recomputes every toolbar button's enabled
    /// state. Example: Stopping disables Record, Import, Diarize, Live, Clear, Save, Enhance and
    /// Copy.
    /// </summary>
    private void UpdateUiState(RecorderStatus status, string? details = null)
    {
        var (label, indicatorKey) = status switch
        {
            RecorderStatus.Idle => ("Idle", "TealMutedBrush"),
            RecorderStatus.Ready => ("Ready", "BadgeGreenBrush"),
            RecorderStatus.Recording => ("Recording", "StatusRedBrush"),
            RecorderStatus.Stopping => ("Stopping", "StatusAmberBrush"),
            RecorderStatus.Stopped => ("Stopped", "TealMutedBrush"),
            RecorderStatus.ModelMissing => ("Model not configured", "StatusAmberBrush"),
            RecorderStatus.Error => ("Error", "StatusRedBrush"),
            _ => ("Unknown", "TealMutedBrush")
        };

        // Example: Ready with details "Transcript cleared." shows "Ready — Transcript cleared.".
        StatusTextBlock.Text = string.IsNullOrWhiteSpace(details) ? label : $"{label} — {details}";
        StatusIndicatorDot.Fill = (Brush)Application.Current.Resources[indicatorKey];

        // Recording toggle: while recording, the same button shows a stop glyph in the
        // recording style; otherwise it shows the microphone glyph.
        bool hasModel = modelDir is not null;
        bool isRecording = status == RecorderStatus.Recording;
        bool isBusy = isRecording || status == RecorderStatus.Stopping;
        if (isRecording)
        {
            RecordButton.Style = (Style)Application.Current.Resources["ToolbarIconButtonRecording"];
            RecordButton.Content = "\uE71A"; // Stop glyph
            RecordButton.ToolTip = "Stop";
            // While recording, the same button acts as Stop and is enabled only while a device
            // exists.
            RecordButton.IsEnabled = waveIn is not null;
        }
        else
        {
            RecordButton.Style = (Style)Application.Current.Resources["ToolbarIconButton"];
            RecordButton.Content = "\uE720"; // Microphone glyph
            RecordButton.ToolTip = "Record";
            // Record needs a model and an idle recorder.
            RecordButton.IsEnabled = hasModel && !isBusy;
        }
        ImportButton.IsEnabled = !isBusy && hasModel;
        DiarizeButton.IsEnabled = !isBusy;
        LiveButton.IsEnabled = !isBusy;
        // Read from the box as it is now, so callers that set text after this call see button
        // states from the earlier text.
        bool hasText = !string.IsNullOrWhiteSpace(TranscriptTextBox.Text);
        ClearButton.IsEnabled = !isBusy && hasText;
        SaveButton.IsEnabled = !isBusy && hasText;
        // Enhance is only meaningful once there's something to enhance.
        EnhanceButton.IsEnabled = !isBusy && hasText;
        CopyButton.IsEnabled = !isBusy && hasText;
    }

    /// <summary>
    /// Creates the transcriber once and loads it from modelDir whenever it is not loaded; the
    /// exception for a missing modelDir maps to the "Model files are missing" message.
    /// </summary>
    private void EnsureTranscriber()
    {
        if (transcriber is not null && transcriber.IsLoaded)
        {
            return;
        }

        if (modelDir is null)
        {
            throw new DirectoryNotFoundException("Model directory is not configured.");
        }

        transcriber ??= new SherpaParakeetProvider();
        transcriber.Load(modelDir);
    }

    /// <summary>
    /// Little-endian 16-bit to float in [-1, 1); example: bytes 0x00, 0x40 give 16384 and 0.5. A
    /// trailing odd byte is dropped.
    /// </summary>
    private static float[] ConvertPcm16ToFloat(byte[] buffer, int bytesRecorded)
    {
        var sampleCount = bytesRecorded / 2;
        var samples = new float[sampleCount];
        for (var i = 0; i < sampleCount; i++)
        {
            var value = BitConverter.ToInt16(buffer, i * 2);
            samples[i] = value / 32768f;
        }

        return samples;
    }

    /// <summary>
    /// Returns the first existing directory; for each folder name it checks the base directory,
    /// directories four and five levels above it, and then the current directory. The folder
    /// contents are not checked here.
    /// </summary>
    private static string? ResolveModelDir(string? preferredFolderName = null)
    {
        var candidateFolders = string.IsNullOrWhiteSpace(preferredFolderName)
            ? DefaultModelFolders
            : new[] { preferredFolderName }.Concat(DefaultModelFolders).ToArray();
        var baseDir = AppContext.BaseDirectory;

        foreach (var folderName in candidateFolders)
        {
            var candidates = new[]
            {
                Path.Combine(baseDir, "models", folderName),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "..", "models", folderName)),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "models", folderName)),
                Path.Combine(Environment.CurrentDirectory, "models", folderName)
            };

            foreach (var path in candidates)
            {
                if (Directory.Exists(path))
                {
                    return path;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A 500 ms tick keeps the shown clock within half a second; example: 75 s shows "1:15", and 65
    /// minutes shows "65:00" since minutes are not wrapped.
    /// </summary>
    private void StartRecordingTimer()
    {
        StopRecordingTimer();
        recordingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        recordingTimer.Tick += (_, _) =>
        {
            var elapsed = DateTime.UtcNow - recordingStartedAtUtc;
            var minutes = (int)elapsed.TotalMinutes;
            var seconds = elapsed.Seconds;
            UpdateUiState(RecorderStatus.Recording,
                vadActiveThisRecording
                    ? $"Recording {minutes}:{seconds:D2} — live transcribing as you speak."
                    : $"Recording {minutes}:{seconds:D2} — transcribes when you stop.");
        };
        recordingTimer.Start();
    }

    /// <summary>
    /// Safe to call when no timer exists; it also runs at the start of StartRecordingTimer.
    /// </summary>
    private void StopRecordingTimer()
    {
        recordingTimer?.Stop();
        recordingTimer = null;
    }

    /// <summary>
    /// Log the selected capture device + the format requested from NAudio, so a "mic"
    /// silently routing to the wrong endpoint shows up in the log without a debugger.
    /// Best-effort — never throws.
    /// </summary>
    private void LogMicDiagnostics(WaveInEvent device)
    {
        try
        {
            var deviceCount = WaveInEvent.DeviceCount;
            var idx = device.DeviceNumber;
            string deviceName = "(unknown)";
            int deviceChannels = 0;
            try
            {
                // An index outside the device range leaves the name as "(unknown)" and the channel
                // count as 0.
                if (idx >= 0 && idx < deviceCount)
                {
                    var caps = WaveInEvent.GetCapabilities(idx);
                    deviceName = caps.ProductName;
                    deviceChannels = caps.Channels;
                }
            }
            catch { /* device may have been unplugged between calls */ }

            LogInfo("Mic capture configured.",
                ("deviceCount", deviceCount.ToString()),
                ("deviceIndex", idx.ToString()),
                ("device", deviceName),
                ("deviceChannels", deviceChannels.ToString()),
                ("requestedSampleRate", device.WaveFormat.SampleRate.ToString()),
                ("requestedChannels", device.WaveFormat.Channels.ToString()),
                ("requestedBits", device.WaveFormat.BitsPerSample.ToString()),
                ("requestedEncoding", device.WaveFormat.Encoding.ToString()));
        }
        catch (Exception ex)
        {
            LogWarning("Mic diagnostics failed.", ("error", ex.Message));
        }
    }

    /// <summary>
    /// Thin wrappers over AppLogger, so call sites pass key/value pairs as tuples.
    /// </summary>
    private void LogInfo(string message, params (string Key, string? Value)[] fields)
        => AppLogger.Info(message, fields);

    private void LogWarning(string message, params (string Key, string? Value)[] fields)
        => AppLogger.Warning(message, fields);

    private void LogError(string message, Exception ex, params (string Key, string? Value)[] fields)
        => AppLogger.Error(message, ex, fields);

    /// <summary>
    /// The first matching case wins; InvalidOperationException shows its own message, and any other
    /// type gets the "Recorder failed" prefix.
    /// </summary>
    private static string MapRecorderException(Exception exception)
    {
        return exception switch
        {
            DirectoryNotFoundException or FileNotFoundException => "Model files are missing. Select a valid model folder.",
            InvalidOperationException => exception.Message,
            UnauthorizedAccessException => "Microphone access was denied. Check Windows privacy permissions.",
            _ => $"Recorder failed: {exception.Message}"
        };
    }

    /// <summary>
    /// Samples is an array made by ToArray, so the consumer decodes it while the callback keeps
    /// appending to the pending list.
    /// </summary>
    private readonly record struct LiveDecodeRequest(LiveDecodeKind Kind, float[] Samples, int Gen);

    /// <summary>
    /// Final requests append to vadTranscript; Partial requests only replace the preview.
    /// </summary>
    private enum LiveDecodeKind
    {
        Partial,
        Final
    }

    /// <summary>
    /// Outer status machine for the recorder and transcript workbench.
    /// </summary>
    private enum RecorderStatus
    {
        Idle,
        Ready,
        Recording,
        /// <summary>
        /// Also used while importing and while downloading speaker or VAD models, which disables
        /// the busy-sensitive buttons.
        /// </summary>
        Stopping,
        Stopped,
        /// <summary>
        /// Shown while the speech model is absent or downloading; Record and Import stay disabled
        /// because modelDir is null.
        /// </summary>
        ModelMissing,
        Error
    }
}
