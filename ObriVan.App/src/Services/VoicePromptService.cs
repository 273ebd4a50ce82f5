/*
 * Plays short spoken prompts one at a time on a dedicated background thread. Enqueue only adds to
 * a bounded queue, and the worker drains it in order. For each prompt it plays a recorded MP3 for
 * the cue and language if one exists, and otherwise synthesizes the text with the first voice
 * whose language matches. Each prompt runs until it ends, fails or hits a ten-second limit before
 * the next one starts. Dispose stops new prompts and waits briefly for the worker.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace ObriVan.App.Services;

internal sealed class VoicePromptService : IDisposable
{
    /// <summary>
    /// TryAdd with no timeout returns false at once when the 16 slots are full, so extra prompts
    /// are dropped and the caller never blocks.
    /// </summary>
    private readonly BlockingCollection<VoicePrompt> _queue = new(new ConcurrentQueue<VoicePrompt>(), 16);
    private readonly Thread _worker;
    /// <summary>
    /// Set to 1 through Interlocked so Dispose runs its body only once.
    /// </summary>
    private int _disposed;

    public VoicePromptService()
    {
        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "Wukong voice prompts",
            Priority = ThreadPriority.BelowNormal
        };
        _worker.Start();
    }

    public void Enqueue(VoicePromptCue cue, string text, string language)
    {
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrWhiteSpace(text)) return;
        // TryAdd throws InvalidOperationException if Dispose calls CompleteAdding between the
        // check above and this call, so the prompt is simply dropped.
        try { _queue.TryAdd(new VoicePrompt(cue, text, language)); } catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _queue.CompleteAdding();
        // The queue is disposed only if the worker finished within two seconds, so a worker still
        // playing never touches a disposed collection.
        if (_worker.Join(TimeSpan.FromSeconds(2))) _queue.Dispose();
    }

    internal static VoiceInformation? FindVoice(string language) =>
        SpeechSynthesizer.AllVoices.FirstOrDefault(voice => string.Equals(voice.Language, language, StringComparison.OrdinalIgnoreCase));

    private void WorkerLoop()
    {
        // The loop ends only after CompleteAdding and an empty queue, so prompts already queued
        // still play during shutdown.
        foreach (var prompt in _queue.GetConsumingEnumerable())
        {
            // Blocking on each prompt keeps playback sequential, and swallowing errors keeps the
            // thread alive after a failed prompt.
            try { PlayAsync(prompt).GetAwaiter().GetResult(); }
            catch (Exception) { }
        }
    }

    internal static string? RecordingPath(VoicePromptCue cue, string language)
    {
        // The file name is "Voice" plus the cue's ToString text, under a folder named exactly by
        // the language string.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Voice", language, $"Voice{cue}.mp3");
        return File.Exists(path) ? path : null;
    }

    private static async Task PlayAsync(VoicePrompt prompt)
    {
        var recorded = RecordingPath(prompt.Cue, prompt.Language);
        if (recorded is not null)
        {
            using var source = MediaSource.CreateFromUri(new Uri(recorded));
            await PlayToEndAsync(source);
            return;
        }

        var voice = FindVoice(prompt.Language);
        // If no installed voice matches, the prompt is skipped silently.
        if (voice is null) return;
        using var synthesizer = new SpeechSynthesizer { Voice = voice };
        using var stream = await synthesizer.SynthesizeTextToStreamAsync(prompt.Text);
        using var mediaSource = MediaSource.CreateFromStream(stream, stream.ContentType);
        await PlayToEndAsync(mediaSource);
    }

    private static async Task PlayToEndAsync(MediaSource source)
    {
        using var player = new MediaPlayer { Source = source, Volume = 1 };
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.MediaEnded += (_, _) => completion.TrySetResult();
        // A failure also completes the wait, so a broken source does not hang the worker until the
        // timeout.
        player.MediaFailed += (_, _) => completion.TrySetResult();
        player.Play();
        // If neither event fires, WaitAsync throws TimeoutException after ten seconds, and
        // WorkerLoop swallows it.
        await completion.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private sealed record VoicePrompt(VoicePromptCue Cue, string Text, string Language);
}
