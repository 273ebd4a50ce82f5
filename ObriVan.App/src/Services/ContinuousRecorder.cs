/*
 * Records the camera continuously into a private buffer folder of short video pieces through an
 * FFmpeg process, optionally fed by a GPU recorder process, and cuts per-order clips out of those
 * pieces. The constructor builds the pipe feeders and the FFmpeg arguments, and StartAsync must
 * run before anything is recorded. StartAsync starts the feeders, the processes, a command thread
 * and a piece watcher, then waits for the first encoded frame. Setters store the latest desired
 * filter state per kind under _stateLock and mark it dirty, and CommandLoop sends the dirty kinds
 * to FFmpeg over ZMQ or to the GPU process. WatchPiecesAsync and FinishOrderAsync both read the
 * segment list into the timeline under _timelineLock, and FinishOrderAsync joins the covering
 * pieces into the order file.
 */
using System.Diagnostics;
using System.IO;
using OpenCvSharp;
using ObriVan.App.Gpu;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

internal sealed partial class ContinuousRecorder : IAsyncDisposable
{
	/// <summary>
	/// Seconds added after an order's stop time, in recording time, before the clip is cut.
	/// </summary>
	const double EndMargin = 0.4;
	/// <summary>
	/// Used as seconds: FinishOrderAsync stops waiting for the timeline to cover the stop point
	/// after this long and cuts whatever is there.
	/// </summary>
	const double KeepWithoutOrders = 20;

	/// <summary>
	/// Each recorder makes its own GUID-named subfolder here; DeleteLeftovers removes subfolders
	/// not written for two minutes.
	/// </summary>
	static readonly string BufferRoot = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"ObriVan",
		"RecordingBuffer");

	/// <summary>
	/// How long one batch of ZMQ filter commands may wait for answers before the batch is retried.
	/// </summary>
	static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(1);
	/// <summary>
	/// Upper bound for StartAsync to see the first progress report with a frame count above zero.
	/// </summary>
	static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);

	/// <summary>
	/// Passed negated as the camera feeder's time offset, while the overlay feeders get PictureLead
	/// with a positive sign.
	/// </summary>
	static readonly TimeSpan CameraDelay = TimeSpan.FromMilliseconds(80);

	static readonly TimeSpan PictureLead = TimeSpan.FromMilliseconds(300);

	readonly ContinuousRecordingOptions _options;
	readonly VideoInputSettings _mainCamera;
	readonly RecordingClockOrigin _origin;
	readonly string _directory;
	readonly string _ffmpegPath;
	/// <summary>
	/// Only created in CPU mode; in GPU mode commands go to _gpuProcess instead and this stays
	/// null.
	/// </summary>
	readonly ZmqCommandClient? _commands;

	/// <summary>
	/// Non-null selects GPU mode for the whole lifetime; it is the pipe name FFmpeg reads the
	/// GPU-encoded video from.
	/// </summary>
	readonly string? _gpuOutputPipe;
	/// <summary>
	/// Latest text command per kind for the GPU process; only the last value set before CommandLoop
	/// runs is sent.
	/// </summary>
	readonly Dictionary<string, string> _gpuDesired = new(StringComparer.Ordinal);
	(bool Visible, int X, int Y, int Width, int Height) _gpuLabelPlace = (false, 0, 0, 0, 0);
	(double Brightness, double Contrast) _gpuLabelColor = (0, 1);
	/// <summary>
	/// Set in StartAsync; CommandLoop skips sending in GPU mode until it exists, so early settings
	/// are kept dirty and sent later.
	/// </summary>
	GpuRecorderProcess? _gpuProcess;
	readonly CameraFrameHistory _cameraFrames;
	readonly PipeFeeder _cameraFeeder;
	readonly PipeFeeder _remarkFeeder;
	readonly PipeFeeder _stampFeeder;
	/// <summary>
	/// Transparent PNG of the stamp size, shown whenever no stamp is set or a given PNG cannot be
	/// decoded.
	/// </summary>
	readonly byte[] _emptyStamp;
	readonly (int Width, int Height) _stampSize;
	/// <summary>
	/// Swapped with Volatile.Write by SetStamp and read by the stamp feeder's callback on another
	/// thread.
	/// </summary>
	byte[] _stamp;
	readonly PipeFeeder? _labelFeeder;
	readonly SystemAudioLoopbackSource? _systemAudio;
	readonly RecordingPieceTimeline _timeline;
	/// <summary>
	/// Guards _timeline, _listReadPosition, _piecesListed and _partialLine, which the watcher and
	/// FinishOrderAsync both touch.
	/// </summary>
	readonly object _timelineLock = new();
	/// <summary>
	/// Guards _desired, _gpuDesired, _dirty and the GPU label place and color.
	/// </summary>
	readonly object _stateLock = new();
	readonly Dictionary<string, IReadOnlyList<ContinuousFilterCommands.Command>> _desired = new(StringComparer.Ordinal);
	readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
	/// <summary>
	/// Wakes CommandLoop as soon as a setting changes instead of waiting for its 500 ms poll.
	/// </summary>
	readonly AutoResetEvent _commandSignal = new(false);
	readonly List<ContinuousOrderRecording> _orders = [];
	readonly CancellationTokenSource _stopping = new();
	/// <summary>
	/// Completes on the first report with Frame &gt; 0, or is faulted by Process_Exited if a
	/// recorder stops first.
	/// </summary>
	readonly TaskCompletionSource _firstProgress = new(TaskCreationOptions.RunContinuationsAsynchronously);
	readonly byte[] _emptyRemark;
	readonly (int Width, int Height) _remarkSize;
	readonly byte[] _labelPlaceholder;
	readonly IReadOnlyList<string> _arguments;

	byte[] _remark;
	byte[]? _lastLabelJpeg;
	long _labelSequence;
	CameraCaptureController? _label;
	RecorderProcess? _process;
	Thread? _commandThread;
	Task _watchTask = Task.CompletedTask;
	RecordingProgress? _latestProgress;
	/// <summary>
	/// Byte offset already consumed from the segment list, so each read only handles appended text.
	/// </summary>
	long _listReadPosition;
	int _piecesListed;
	/// <summary>
	/// Text after the last newline, held until the rest of that line is written.
	/// </summary>
	string _partialLine = string.Empty;
	/// <summary>
	/// 0 while live, 1 once DisposeAsync has begun; switched only through Interlocked.Exchange.
	/// </summary>
	int _disposed;

	public ContinuousRecorder(
		ContinuousRecordingOptions options,
		VideoInputSettings mainCamera,
		VideoInputSettings? labelCamera,
		RecordingClockOrigin? origin = null,
		bool gpu = false)
	{
		_options = options;
		_mainCamera = mainCamera;
		_ffmpegPath = FfmpegLocator.Find("ffmpeg.exe") ?? throw new FileNotFoundException("FFmpeg was not found.");
		// Runs before this recorder's own folder exists, so only older folders are candidates.
		DeleteLeftovers();
		_directory = Path.Combine(BufferRoot, Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(_directory);
		// GPU mode gets port 0 and no ZMQ client; the port is still passed to the argument
		// builder.
		int port = gpu ? 0 : ZmqCommandClient.FindFreePort();
		if (gpu)
		{
			_gpuOutputPipe = $"obrivan-gpuvideo-{Guid.NewGuid():N}";
		}
		else
		{
			_commands = new ZmqCommandClient(port);
		}

		RecordingSettings settings = options.Settings;
		_remarkSize = RemarkOverlayRenderer.Size(settings.OutputWidth);
		// A fully transparent BGRA image encoded once as PNG and reused for every cleared remark.
		using (var emptyRemark = new Mat(_remarkSize.Height, _remarkSize.Width, MatType.CV_8UC4, Scalar.All(0)))
		{
			_emptyRemark = emptyRemark.ImEncode(".png");
		}

		_remark = _emptyRemark;
		_stampSize = FfmpegCommandBuilder.StampSize(settings.OutputWidth);
		using (var emptyStamp = new Mat(_stampSize.Height, _stampSize.Width, MatType.CV_8UC4, Scalar.All(0)))
		{
			_emptyStamp = emptyStamp.ImEncode(".png");
		}

		_stamp = _emptyStamp;

		_origin = origin ?? RecordingClockOrigin.Now();
		// The timeline is anchored at the origin's Stopwatch time in seconds, the same clock Now()
		// returns.
		_timeline = new RecordingPieceTimeline((double)_origin.Stopwatch / Stopwatch.Frequency);

		_cameraFrames = new CameraFrameHistory(_origin);

		// The camera feeder pulls from the frame history by time instead of taking frames as they
		// are pushed.
		_cameraFeeder = new PipeFeeder("camera", mainCamera.FramesPerSecond, _origin, -CameraDelay, _cameraFrames.At);

		// Volatile.Read pairs with the Volatile.Write in SetRemark so the feeder sees a replaced
		// array.
		_remarkFeeder = new PipeFeeder("remark", 5, _origin, PictureLead, _ => System.Threading.Volatile.Read(ref _remark));
		_stampFeeder = new PipeFeeder("stamp", 5, _origin, PictureLead, _ => System.Threading.Volatile.Read(ref _stamp));

		if (labelCamera is not null)
		{
			// Math.Max keeps the black placeholder at least 2×2 even if the label camera reports a
			// size below that.
			using var placeholder = new Mat(Math.Max(2, labelCamera.Height), Math.Max(2, labelCamera.Width), MatType.CV_8UC3, Scalar.All(0));
			_labelPlaceholder = placeholder.ImEncode(".jpg");
			_labelFeeder = new PipeFeeder("label", mainCamera.FramesPerSecond, _origin, PictureLead, _ => NextLabelJpeg());
		}

		_systemAudio = settings.UsesSystemAudio
			? new SystemAudioLoopbackSource(_origin.Stopwatch)
			: null;

		var builder = new FfmpegCommandBuilder();
		// The argument list is built once here and reused when StartAsync creates the FFmpeg
		// process.
		_arguments = builder.BuildContinuousCaptureArguments(new ContinuousCaptureRequest(
			mainCamera, settings, options.Encoder,
			_directory,
			_cameraFeeder.PipePath,
			_remarkFeeder.PipePath, _remarkSize.Width, _remarkSize.Height, port,
			_labelFeeder?.PipePath, _systemAudio?.Input)
		{
			ClockOrigin = _origin.DirectShowMicroseconds,
			GpuVideoPipePath = _gpuOutputPipe is null ? null : @"\\.\pipe\" + _gpuOutputPipe,
			StampPipePath = _stampFeeder.PipePath
		});
	}

	public bool OnGpu => _gpuOutputPipe is not null;

	public string? GpuDescription { get; private set; }
	public ContinuousRecordingOptions Options => _options;
	/// <summary>
	/// True only after the first encoded frame, while FFmpeg is alive and before disposal begins.
	/// </summary>
	public bool IsRunning => _process is { HasExited: false } && _firstProgress.Task.IsCompleted && Volatile.Read(ref _disposed) == 0;
	public event EventHandler<string>? Failed;

	public void AttachLabel(CameraCaptureController label)
	{
		_label = label;
	}

	public void PushCameraFrame(byte[] jpeg)
	{
		_cameraFrames.Add(jpeg);
	}

	/// <summary>
	/// Order matters: feeders first, then the GPU process, whose output pipe FFmpeg is given as
	/// input, then FFmpeg, then the command thread and the watcher. If a recorder exits early,
	/// Process_Exited faults _firstProgress and the await rethrows that.
	/// </summary>
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		_cameraFeeder.Start();
		_remarkFeeder.Start();
		_stampFeeder.Start();
		_labelFeeder?.Start();

		if (_systemAudio is not null)
		{
			// Not awaited; failures are logged inside StartSystemAudioAsync and do not stop the
			// recording.
			StartSystemAudioAsync(_systemAudio);
		}

		if (_gpuOutputPipe is not null)
		{
			_gpuProcess = new GpuRecorderProcess(GpuRecorderProcess.Arguments(
				_mainCamera, _options.Settings,
				_cameraFeeder.PipePath, _labelFeeder?.PipePath, _remarkFeeder.PipePath,
				_gpuOutputPipe, _stampFeeder.PipePath));
			_gpuProcess.Exited += Gpu_Exited;
			GpuDescription = await _gpuProcess.StartAsync(cancellationToken);
		}

		_process = new RecorderProcess(_ffmpegPath, _arguments);
		_process.ProgressReported += Process_ProgressReported;
		_process.Exited += Process_Exited;
		_process.Start();

		_commandThread = new Thread(CommandLoop) { IsBackground = true, Name = "Recorder commands" };
		_commandThread.Start();

		_watchTask = Task.Run(() => WatchPiecesAsync(_stopping.Token));

		try
		{
			await _firstProgress.Task.WaitAsync(StartTimeout, cancellationToken);
		}
		catch (TimeoutException)
		{
			// A timeout becomes an InvalidOperationException that carries FFmpeg's last error
			// output.
			throw new InvalidOperationException($"The recorder did not start within {StartTimeout.TotalSeconds:0} s: {_process.ErrorTail}");
		}
	}

	public void SetZoom(double zoom, double centerX, double centerY)
	{
		if (OnGpu)
		{
			var area = ContinuousFilterCommands.DigitalZoomArea(_mainCamera.Width, _mainCamera.Height, zoom, centerX, centerY);
			// The GPU line gives corners, not size: an area at (100, 50) sized 800×450 becomes
			// "crop 100 50 900 500".
			DesireGpu("zoom", Line("crop", area.X, area.Y, area.X + area.Width, area.Y + area.Height));
		}
		else
		{
			Desire("zoom", ContinuousFilterCommands.DigitalZoom(_mainCamera.Width, _mainCamera.Height, zoom, centerX, centerY));
		}
	}

	public void SetRotation(bool rotated)
	{
		if (OnGpu)
		{
			DesireGpu("rotation", Line("rotate", rotated ? 1 : 0));
		}
		else
		{
			Desire("rotation", ContinuousFilterCommands.Rotation(rotated));
		}
	}

	public void SetImageAdjustments(
		bool forLabel,
		bool enabled,
		double brightness,
		double exposure,
		double contrast,
		double sharpness)
	{
		if (forLabel && _labelFeeder is null)
		{
			return;
		}

		if (OnGpu)
		{
			var color = ContinuousFilterCommands.ColorAdjustment(enabled, brightness, exposure, contrast);
			if (!forLabel)
			{
				// The third value is the sharpness clamped to 0..2, or 0 when adjustments are
				// disabled.
				DesireGpu("maincolor", Line("main", color.Brightness, color.Contrast, enabled ? Math.Clamp(sharpness, 0, 2) : 0));
			}
			else
			{
				// In GPU mode label color and placement share one "label" line, so both are stored
				// and re-sent together.
				lock (_stateLock)
				{
					_gpuLabelColor = (color.Brightness, color.Contrast);
				}
				DesireGpuLabel();
			}
			return;
		}

		// In FFmpeg mode the label and main color go to separate kinds, and main sharpening is a
		// third kind.
		Desire(forLabel ? "labelcolor" : "maincolor",
			ContinuousFilterCommands.ImageAdjustments(forLabel, enabled, brightness, exposure, contrast, sharpness));

		if (!forLabel)
		{
			Desire("sharpen", ContinuousFilterCommands.MainSharpen(enabled, sharpness));
		}
	}

	public void SetLabelPicture(bool visible, double x, double y, double width, double height)
	{
		if (_labelFeeder is null)
		{
			return;
		}

		if (OnGpu)
		{
			var area = ContinuousFilterCommands.LabelArea(_options.Settings.OutputWidth, _options.Settings.OutputHeight, x, y, width, height);
			lock (_stateLock)
			{
				_gpuLabelPlace = (visible, area.X, area.Y, area.Width, area.Height);
			}

			DesireGpuLabel();
			return;
		}

		Desire("label", ContinuousFilterCommands.LabelPicture(
			_options.Settings.OutputWidth, _options.Settings.OutputHeight, visible, x, y, width, height));
	}

	public void SetRemark(byte[]? png)
	{
		// A null or empty PNG clears the remark to the transparent image and hides its overlay.
		Volatile.Write(ref _remark, png is { Length: > 0 } ? FitRemark(png) : _emptyRemark);
		if (OnGpu)
		{
			DesireGpu("remark", Line("remark", png is { Length: > 0 } ? 1 : 0));
		}
		else
		{
			Desire("remark", ContinuousFilterCommands.RemarkVisible(png is { Length: > 0 }));
		}
	}

	public void SetStamp(byte[]? png)
	{
		// Non-empty stamps are fitted to the stamp size; an undecodable one becomes the empty
		// stamp but is still marked visible.
		Volatile.Write(ref _stamp, png is { Length: > 0 } ? Fit(png, _stampSize, _emptyStamp) : _emptyStamp);
		if (OnGpu)
		{
			DesireGpu("stamp", Line("stamp", png is { Length: > 0 } ? 1 : 0));
		}
		else
		{
			Desire("stamp", ContinuousFilterCommands.StampVisible(png is { Length: > 0 }));
		}
	}

	void DesireGpuLabel()
	{
		string line;
		lock (_stateLock)
		{
			var place = _gpuLabelPlace;
			// Builds "label visible x1 y1 x2 y2 brightness contrast" from the stored place and
			// color in one lock, so the two stay consistent.
			line = Line("label", place.Visible ? 1 : 0, place.X, place.Y,
				place.X + place.Width, place.Y + place.Height,
				_gpuLabelColor.Brightness, _gpuLabelColor.Contrast);
		}

		DesireGpu("label", line);
	}

	/// <summary>
	/// Formats numbers in invariant culture with at most four decimals, so Line("main", 1.5, 1, 0)
	/// gives "main 1.5 1 0".
	/// </summary>
	static string Line(string command, params double[] values) =>
		command + " " + string.Join(" ", values.Select(value => value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)));

	void DesireGpu(string kind, string line)
	{
		lock (_stateLock)
		{
			_gpuDesired[kind] = line;
			_dirty.Add(kind);
		}

		// Setters may run after DisposeAsync has disposed the event; that exception is ignored.
		try { _commandSignal.Set(); } catch (ObjectDisposedException) { }
	}

	/// <summary>
	/// The order's start uses the shared Stopwatch clock, and registering it makes progress reports
	/// reach it and keeps the buffer folder on disposal.
	/// </summary>
	public ContinuousOrderRecording StartOrder(string outputPath)
	{
		var order = new ContinuousOrderRecording(this, outputPath, Now(), Volatile.Read(ref _latestProgress));
		lock (_orders)
		{
			_orders.Add(order);
		}

		return order;
	}

	/// <summary>
	/// Polls every 100 ms, reading the segment list itself so it does not depend on the watcher's
	/// 200 ms tick. It cuts once the timeline covers stop plus EndMargin, once FFmpeg has exited,
	/// or after KeepWithoutOrders seconds, and always unregisters the order.
	/// </summary>
	internal async Task FinishOrderAsync(ContinuousOrderRecording order, double startedAt, double stoppedAt)
	{
		try
		{
			var startTimer = Stopwatch.StartNew();
			RecordingCut? cut;
			while (true)
			{
				ReadNewPieces();
				bool ended = _process is null || _process.HasExited;
				lock (_timelineLock)
				{
					double start = _timeline.ToRecordingTime(startedAt).Value;
					double stop = _timeline.ToRecordingTime(stoppedAt).Value + EndMargin;

					if (_timeline.Covers(stop) || ended || startTimer.Elapsed > TimeSpan.FromSeconds(KeepWithoutOrders))
					{
						cut = _timeline.Cut(start, stop);
						break;
					}
				}

				await Task.Delay(100);
			}

			if (cut is null)
			{
				// Reached when the timeline had no pieces for the requested span.
				throw new InvalidOperationException("No recorded video was found for this order.");
			}

			await JoinAsync(cut, order.OutputPath);
			DiagnosticLog.Info("recording", $"Joined {cut.Pieces.Count} pieces ({cut.Pieces[0].FileName} from {cut.Pieces[0].Start:0.00}s, {cut.Duration:0.0}s) into {order.OutputPath}, {startTimer.Elapsed.TotalSeconds:0.0}s after the stop");
		}
		finally
		{
			lock (_orders)
			{
				_orders.Remove(order);
			}
		}
	}

	/// <summary>
	/// Runs once. Events are unhooked first so shutting the processes down does not raise Failed.
	/// Then the watcher and command thread are stopped with two-second limits before the pipes and
	/// audio are released. The folder is kept while orders are still joining pieces from it.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
		{
			return;
		}

		if (_process is not null)
		{
			_process.Exited -= Process_Exited;
			_process.ProgressReported -= Process_ProgressReported;
			await _process.DisposeAsync();
		}

		if (_gpuProcess is not null)
		{
			_gpuProcess.Exited -= Gpu_Exited;
			await _gpuProcess.DisposeAsync();
		}

		_stopping.Cancel();
		// Wakes CommandLoop at once so it sees the cancellation instead of waiting out its 500 ms
		// poll.
		_commandSignal.Set();
		try
		{
			await _watchTask.WaitAsync(TimeSpan.FromSeconds(2));
		}
		catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { }

		_commandThread?.Join(TimeSpan.FromSeconds(2));
		_commands?.Dispose();
		_cameraFeeder.Dispose();
		_remarkFeeder.Dispose();
		_stampFeeder.Dispose();
		_labelFeeder?.Dispose();
		if (_systemAudio is not null)
		{
			await _systemAudio.DisposeAsync();
		}

		bool hasOrders;
		lock (_orders)
		{
			hasOrders = _orders.Count > 0;
		}

		if (!hasOrders)
		{
			TryDeleteDirectory(_directory);
		}

		// Disposed last; Desire and DesireGpu catch the ObjectDisposedException from later calls.
		_commandSignal.Dispose();
	}

	/// <summary>The shared recording clock in Stopwatch seconds.</summary>
	internal static double Now() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

	void Desire(string kind, IReadOnlyList<ContinuousFilterCommands.Command> commands)
	{
		lock (_stateLock)
		{
			_desired[kind] = commands;
			_dirty.Add(kind);
		}

		try { _commandSignal.Set(); }
		catch (ObjectDisposedException) { }
	}

	/// <summary>
	/// Wakes on the signal or every 500 ms and takes a snapshot of the dirty kinds under the lock,
	/// so sending happens outside it. In FFmpeg mode a batch with no answers is marked dirty again
	/// and retried after 300 ms. Answers are matched to commands by index, and any not starting
	/// with "0 " is logged.
	/// </summary>
	void CommandLoop()
	{
		CancellationToken stopping = _stopping.Token;
		while (!stopping.IsCancellationRequested)
		{
			_commandSignal.WaitOne(TimeSpan.FromMilliseconds(500));
			if (stopping.IsCancellationRequested)
			{
				return;
			}

			List<string> kinds;
			List<string> sent;
			lock (_stateLock)
			{
				if (_dirty.Count == 0)
				{
					continue;
				}

				if (OnGpu && _gpuProcess is null)
				{
					continue;
				}

				kinds = [.. _dirty];

				sent = OnGpu
					? [.. kinds.Select(kind => _gpuDesired[kind])]
					: [.. kinds.SelectMany(kind => _desired[kind]).Select(command => command.ToString())];
				_dirty.Clear();
			}

			if (_gpuProcess is not null)
			{
				_gpuProcess.Send(sent);
				continue;
			}

			var answers = _commands!.Send(sent, CommandTimeout);
			if (answers is null)
			{
				lock (_stateLock)
				{
					foreach (var kind in kinds)
					{
						_dirty.Add(kind);
					}
				}

				stopping.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(300));
				continue;
			}

			for (int index = 0; index < answers.Count; index++)
			{
				if (!answers[index].StartsWith("0 ", StringComparison.Ordinal))
				{
					DiagnosticLog.Warn("recording", $"Filter command '{sent[index]}' answered '{answers[index]}'");
				}
			}
		}
	}

	/// <summary>
	/// Every 200 ms it reads new pieces. Every 5 s it deletes old pieces and, once only, logs how
	/// far the newest recorded end lags behind the origin clock.
	/// </summary>
	async Task WatchPiecesAsync(CancellationToken cancellationToken)
	{
		using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
		var cleanUp = Stopwatch.StartNew();
		bool lagLogged = false;
		try
		{
			while (await timer.WaitForNextTickAsync(cancellationToken))
			{
				ReadNewPieces();
				if (cleanUp.Elapsed >= TimeSpan.FromSeconds(5))
				{
					cleanUp.Restart();
					DeleteOldPieces();

					if (!lagLogged)
					{
						double? end;
						lock (_timelineLock)
						{
							end = _timeline.LatestEnd;
						}

						if (end is double recorded)
						{
							lagLogged = true;
							DiagnosticLog.Info("recording", $"Recording runs {_origin.Elapsed.TotalSeconds - recorded:0.0}s behind the camera (pieces are 1 s)");
						}
					}
				}
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// stopping
		}
		catch (Exception ex)
		{
			DiagnosticLog.Error("recording", "Following the recording pieces failed", ex);
		}
	}

	/// <summary>
	/// Opened with ReadWrite and Delete sharing so FFmpeg can keep appending. For new text
	/// "a\nb\nc", lines a and b are parsed and "c" waits in _partialLine. Every piece in one read
	/// gets the same recordedAt. The first parsed piece is never added to the timeline. IO errors
	/// are ignored and the read is retried on the next call.
	/// </summary>
	void ReadNewPieces()
	{
		string listPath = Path.Combine(_directory, FfmpegCommandBuilder.SegmentListFileName);
		try
		{
			if (!File.Exists(listPath))
			{
				return;
			}

			using var stream = new FileStream(listPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			lock (_timelineLock)
			{
				if (stream.Length <= _listReadPosition)
				{
					return;
				}

				stream.Position = _listReadPosition;
				var bytes = new byte[stream.Length - _listReadPosition];
				stream.ReadExactly(bytes);
				_listReadPosition = stream.Length;

				string text = _partialLine + System.Text.Encoding.UTF8.GetString(bytes);
				double recordedAt = Now();

				int newline = text.LastIndexOf('\n');
				_partialLine = newline < 0 ? text : text[(newline + 1)..];
				if (newline < 0)
				{
					return;
				}

				foreach (string line in text[..newline].Split('\n'))
				{
					if (RecordingPieceTimeline.TryParseLine(line, out RecordingPiece piece))
                    {
						if (_piecesListed++ > 0)
						{
							_timeline.Add(piece, recordedAt);
						}
                    }
				}
			}
		}
		catch (IOException)
		{
		}
	}

	/// <summary>
	/// Writes a concat list in which each ' in a file name becomes '\'', then copies the streams
	/// without re-encoding, trimmed with -t to the cut's duration. -safe 0 lets the list name any
	/// path. The list file is deleted even on failure.
	/// </summary>
	async Task JoinAsync(RecordingCut cut, string outputPath)
	{
		string listPath = Path.Combine(_directory, $"order_{Guid.NewGuid():N}.txt");
		await File.WriteAllLinesAsync(listPath, cut.Pieces.Select(piece => "file '" + piece.FileName.Replace("'", "'\\''") + "'"));

		try
		{
			var start = new ProcessStartInfo(_ffmpegPath)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true,
				StandardErrorEncoding = System.Text.Encoding.UTF8
			};
			foreach (var argument in new[]
			{
				"-hide_banner", "-loglevel", "error", "-nostdin",
				"-f", "concat", "-safe", "0", "-i", listPath,
				"-t", cut.Duration.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
				"-map", "0", "-c", "copy", "-movflags", "+faststart", "-y", outputPath
			})
			{
				start.ArgumentList.Add(argument);
			}

			using var process = Process.Start(start) ?? throw new InvalidOperationException("Cannot start FFmpeg to save the order.");
			try
			{
				// Lowering the priority is best effort; if the process already exited or access is
				// denied, the join still runs.
				process.PriorityClass = ProcessPriorityClass.BelowNormal;
			}
			catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
			{
			}

			// Standard error is read to the end before waiting for exit, so a full error pipe
			// cannot block FFmpeg.
			string error = await process.StandardError.ReadToEndAsync();
			await process.WaitForExitAsync();
			if (process.ExitCode != 0 || !File.Exists(outputPath))
			{
				throw new InvalidOperationException($"Saving the order video failed ({process.ExitCode}): {error.Trim()}");
			}
		}
		finally
		{
			try
			{
				File.Delete(listPath);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
	}

	void Process_ProgressReported(object? sender, RecordingProgress progress)
	{
		Volatile.Write(ref _latestProgress, progress);
		if (progress.Frame > 0)
		{
			_firstProgress.TrySetResult();
		}

		ContinuousOrderRecording[] orders;
		lock (_orders)
		{
			// The orders are copied under the lock and reported outside it, so an order can finish
			// and remove itself meanwhile.
			orders = [.. _orders];
		}

		foreach (var order in orders)
		{
			order.ReportProgress(progress);
		}
	}

	void Gpu_Exited(object? sender, string error)
	{
		if (Volatile.Read(ref _disposed) != 0)
		{
			return;
		}

		// Marks GPU recording as failed before reporting, then goes through the same path as an
		// FFmpeg exit.
		GpuRecording.MarkFailed(error);
		Process_Exited(sender, "GPU recorder: " + error);
	}

	void Process_Exited(object? sender, string errorTail)
	{
		if (Volatile.Read(ref _disposed) != 0)
		{
			return;
		}

		DiagnosticLog.Error("recording", "The recorder stopped: " + errorTail);
		// Only affects a start still pending; after the first frame TrySetException does nothing
		// and only Failed reports the stop.
		_firstProgress.TrySetException(new InvalidOperationException("The recorder stopped: " + errorTail));
		Failed?.Invoke(this, errorTail);
	}

	/// <summary>
	/// Repeats the last label frame when no newer one is available, and uses the black placeholder
	/// until the first frame arrives.
	/// </summary>
	byte[] NextLabelJpeg()
	{
		if (_label is not null && _label.TryGetLatestJpeg(ref _labelSequence, out var jpeg))
		{
			_lastLabelJpeg = jpeg;
		}

		return _lastLabelJpeg ?? _labelPlaceholder;
	}

	byte[] FitRemark(byte[] png)
	{
		return Fit(png, _remarkSize, _emptyRemark);
	}

	/// <summary>
	/// Returns the empty image if the PNG cannot be decoded, and the input itself if it already has
	/// the target size with four channels. Otherwise gray or BGR input is converted to BGRA and
	/// stretched to the exact target size with area interpolation, without keeping the aspect
	/// ratio.
	/// </summary>
	static byte[] Fit(byte[] png, (int Width, int Height) size, byte[] empty)
	{
		using var decoded = Cv2.ImDecode(png, ImreadModes.Unchanged);
		if (decoded.Empty())
		{
			return empty;
		}

		if (decoded.Width == size.Width && decoded.Height == size.Height && decoded.Channels() == 4)
		{
			return png;
		}

		using var rgba = new Mat();
		if (decoded.Channels() == 4)
		{
			decoded.CopyTo(rgba);
		}
		else
		{
			Cv2.CvtColor(decoded, rgba, decoded.Channels() == 1 ? ColorConversionCodes.GRAY2BGRA : ColorConversionCodes.BGR2BGRA);
		}

		using var output = new Mat();
		Cv2.Resize(rgba, output, new OpenCvSharp.Size(size.Width, size.Height), 0, 0, InterpolationFlags.Area);
		return output.ImEncode(".png");
	}

	static async Task StartSystemAudioAsync(SystemAudioLoopbackSource source)
	{
		try
		{
			await source.StartAsync(CancellationToken.None);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			DiagnosticLog.Error("recording", "System audio capture for the continuous recording failed", ex);
		}
	}

	static void DeleteLeftovers()
	{
		if (!Directory.Exists(BufferRoot))
		{
			return;
		}

		foreach (var directory in Directory.EnumerateDirectories(BufferRoot))
		{
			// Only folders whose last write is more than two minutes old are removed, so a folder
			// still being written is left alone.
			if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(directory) > TimeSpan.FromMinutes(2))
			{
				TryDeleteDirectory(directory);
			}
		}
	}

	static void TryDeleteDirectory(string directory)
	{
		try
		{
			// Deletion is best effort; files still held open leave the folder in place.
			Directory.Delete(directory, recursive: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}
}
