using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Veldalix
{
	// Owns every Piper process. The game thread queues plain text and gets
	// audio back; the Piper model never stalls a frame. Each crew voice has
	// its own process and can read while the others talk. Piper only turns
	// prepared words into waveform. Everything it needs is verified before
	// it is first started.
	public sealed class RuntimeVoice : IDisposable
	{
		/// <summary>
		/// What a caller gets back for one request: a clip on success, or an error with no clip.
		/// </summary>
		public sealed class Result
		{
			public AudioClip clip;
			public string error;      // why nothing was heard this time
			/// <summary>
			/// Both are milliseconds from the moment of the request, queueToReadyMs up to handing
			/// the result to the callback and piperMs up to Piper's answer line.
			/// </summary>
			public float queueToReadyMs; public float piperMs;
			public string spoken;
		}

		private sealed class Job
		{
			/// <summary>
			/// cacheKey is the kind and the spoken text joined by a newline, so one text spoken by
			/// two voices is cached twice.
			/// </summary>
			public string id, spoken, wavPath, cacheKey;
			public double pitchSt;
			public Action<Result> done;     // null = not wanted, only used or dropped
			public Stopwatch sw;
			public float piperMs;
			public float[] samples;
			public string error;
			/// <summary>
			/// Copied from the instance's generation at request time; Tick drops the callback when
			/// the two differ.
			/// </summary>
			public int generation;
			public string warmKind;     // set only by Warm: the kind to mark warm
		}

		// One Piper process, started with the model and delivery of one kind.
		private sealed class Worker
		{
			public RuntimeDelivery delivery;
			public Process proc;
			public Stream stdin;
			public Thread reader, errReader;
			public volatile bool dead;
			public string lastErr;
			/// <summary>
			/// Bumped from useCounter on every start and every reuse, so the crew worker with the
			/// smallest value is the one least recently used.
			/// </summary>
			public long lastUsed;   // counter, not clock: close clicks can share a tick
			/// <summary>
			/// Jobs written to this process's stdin and still awaiting their answer line, in the
			/// order they were written.
			/// </summary>
			public readonly Queue<Job> pending = new Queue<Job>();
		}

		private readonly Dictionary<string, Worker> workers = new Dictionary<string, Worker>();
		private readonly Queue<Job> finished = new Queue<Job>();
		private readonly object gate = new object();
		/// <summary>
		/// Filled from the game thread and drained by the dispatcher thread, so process start-up
		/// and pipe writes never run on the game thread.
		/// </summary>
		private readonly Queue<KeyValuePair<string, Job>> requests = new Queue<KeyValuePair<string, Job>>();
		private readonly AutoResetEvent wake = new AutoResetEvent(false);
		private readonly HashSet<string> warmPending = new HashSet<string>();
		private long useCounter;
		private Thread dispatcher;
		// RuntimeDelivery.Kinds minus "mc" is the crew-voice count.
		public static readonly int MaxCrewWorkers = RuntimeDelivery.Kinds.Length - 1;
		private int counter;
		private volatile bool disposed;
		private static string root, tempDir, platform;

		// Finished speech per kind and text, bounded by sample count and entries.
		private const int SpeechCacheSamples = 4194304;
		private readonly Dictionary<string, float[]> speechCache = new Dictionary<string, float[]>();
		private readonly Queue<string> speechCacheOrder = new Queue<string>();
		private int speechCacheSize;

		// "Is anything usable" is asked before nearly every callout; the answer
		// is kept for a few seconds per kind.
		private static readonly Dictionary<string, KeyValuePair<float, string>> missingCache
			= new Dictionary<string, KeyValuePair<float, string>>();

		public RuntimeVoice() { Init(); }

		public static void Init()
		{
			// Runs once; every later call, and every static property below, sees the stored paths.
			if (root != null) return;
			tempDir = Path.Combine(KSPUtil.ApplicationRootPath,
				"GameData/Veldalix/PluginData/RuntimeTemp");
			// Unity's Application.platform decides which Piper build runs.
			switch (Application.platform) {
				case RuntimePlatform.LinuxPlayer: platform = "linux"; break;
				case RuntimePlatform.OSXPlayer: platform = "macos"; break;
				default: platform = "windows"; break;
			}
			root = Path.Combine(KSPUtil.ApplicationRootPath,
				"GameData/Veldalix/PluginData/Runtime");
		}

		public static string Root { get { Init(); return root; } }
		public static string TempDir { get { Init(); return tempDir; } }
		public static string Platform { get { Init(); return platform; } }
		public static string Binary {
			get { return Path.Combine(Path.Combine(Root, Platform),
				Platform == "windows" ? "piper.exe" : "piper"); }
		}
		public static string VoicePath(string voice) {
			return Path.Combine(Path.Combine(Root, "voices"), voice + ".onnx");
		}

		// The one Shared instance, created on first use and reused for the rest
		// of the process, so the workers and models stay warm between callouts.
		// A disposed instance is replaced; DisposeShared() is the one explicit
		// way to tear it down early.
		public static RuntimeVoice Shared {
			get {
				if (shared == null || shared.disposed) shared = new RuntimeVoice();
				return shared;
			}
		}

		public static void DisposeShared() {
			if (shared != null) shared.Dispose();
			shared = null;
		}

		private static RuntimeVoice shared;

		private int generation;

		// Requests made before this call still finish, but their callbacks are
		// no longer invoked.
		public void DropCallbacks() { generation++; }

		// True while a kind has a live, running Piper ready to answer: started and not
		// dead. False before it has ever been started, after LRU eviction, and once its
		// process has died. A warm() still in flight counts as loaded.
		public bool Loaded(string kind)
		{
			// A warm-up still in flight counts as loaded, so Warm does not queue a second one for
			// the same kind.
			if (warmPending.Contains(kind)) return true;
			lock (workers)
			{
				Worker w;
				return workers.TryGetValue(kind, out w) && !w.dead && w.proc != null && !w.proc.HasExited;
			}
		}

		// Why a kind cannot be played right now, or null when it can. Cached for
		// 5s per kind.
		public static string Missing(string kind) {
			// TickCount is in milliseconds and wraps after about 24.9 days of uptime; the 5 s
			// window below compares against it.
			float now = Environment.TickCount / 1000f;
			lock (missingCache) {
				KeyValuePair<float, string> hit;
				if (missingCache.TryGetValue(kind, out hit) && now - hit.Key < 5f) return hit.Value;
			}
			string why = MissingNow(kind);
			lock (missingCache) { missingCache[kind] = new KeyValuePair<float, string>(now, why); }
			return why;
		}

		// The uncached check itself.
		private static string MissingNow(string kind) {
			if (!File.Exists(Binary)) return "no Piper binary at " + Binary;
			RuntimeDelivery d = RuntimeDelivery.For(kind);
			if (d == null) return "unknown speaker kind " + kind;
			if (!File.Exists(VoicePath(d.Voice))) return "no voice " + VoicePath(d.Voice);
			if (!File.Exists(VoicePath(d.Voice) + ".json")) return "no voice config " + VoicePath(d.Voice) + ".json";
			return null;
		}

		// Load a kind's Piper model into memory now, so the first real callout of
		// that voice does not pay the cold-start cost. The warmup request has no
		// callback, so its audio is dropped.
		public void Warm(string kind) {
			// warmPending is touched only here and in Tick, which both run on the game thread.
			if (Missing(kind) != null || Loaded(kind)) return;
			warmPending.Add(kind);
			Request(kind, "Hola.", null, kind);
		}

		public void Request(string kind, string spanishTemplate,
			Action<Result> done)
		{
			Request(kind, spanishTemplate, done, null);
		}

		private void Request(string kind, string spanishTemplate,
			Action<Result> done, string warmKind)
		{
			var job = new Job {
				id = "rt" + Interlocked.Increment(ref counter),
				spoken = RuntimeSpeech.Spoken(spanishTemplate),
				done = done,
				sw = Stopwatch.StartNew(),
				generation = generation,
				warmKind = warmKind,
			};
			// The job is built first so the counter still advances; after Dispose nothing is
			// queued and no callback ever runs.
			if (disposed) return;
			job.cacheKey = kind + "\n" + job.spoken;
			// Warm-ups pass a null callback and skip the cache, so they always reach Piper and
			// load the model.
			if (done != null) {
				float[] hit;
				// A cache hit goes straight to the finished queue and reaches the caller on the
				// next Tick without touching Piper.
				lock (gate) { if (speechCache.TryGetValue(job.cacheKey, out hit)) { job.samples = hit; finished.Enqueue(job); return; } }
			}
			lock (requests)
			{
				requests.Enqueue(new KeyValuePair<string, Job>(kind, job));
				// The dispatcher thread is started on the first request, inside the lock, so at
				// most one is ever created.
				if (dispatcher == null)
				{
					dispatcher = new Thread(Dispatch) { IsBackground = true, Name = "Veldalix Piper dispatch" };
					dispatcher.Start();
				}
			}
			wake.Set();
		}

		private void Dispatch()
		{
			while (!disposed)
			{
				KeyValuePair<string, Job> request;
				bool hasRequest;
				lock (requests)
				{
					hasRequest = requests.Count > 0;
					request = hasRequest ? requests.Dequeue() : default(KeyValuePair<string, Job>);
				}
				if (!hasRequest)
				{
					// The one-second timeout lets the loop see disposed even if a wake signal is
					// missed.
					wake.WaitOne(1000);
					continue;
				}
				Send(request.Key, request.Value);
			}
		}

		private void Send(string kind, Job job)
		{
			// Missing is checked again here because a file can vanish between the request and the
			// send.
			string why = Missing(kind);
			Worker w = null;
			if (why == null) why = GetWorker(kind, out w);
			if (why != null)
			{
				job.error = why;
				lock (gate) finished.Enqueue(job);
				return;
			}
			job.pitchSt = w.delivery.PitchSt;
			// Forward slashes keep the path free of backslashes that would otherwise need escaping
			// inside the JSON line.
			job.wavPath = Path.Combine(TempDir, job.id + "_" + kind + ".wav")
				.Replace('\\', '/');
			string json = "{\"text\": " + RuntimeSpeech.Json(job.spoken)
				+ ", \"output_file\": " + RuntimeSpeech.Json(job.wavPath) + "}\n";
			byte[] line = new UTF8Encoding(false).GetBytes(json);
			try
			{
				// Queued before the write, because ReadLoop may see Piper's answer line before
				// Write returns.
				lock (w.pending) w.pending.Enqueue(job);
				w.stdin.Write(line, 0, line.Length);
				w.stdin.Flush();
			}
			catch (Exception e)
			{
				w.dead = true;
				lock (w.pending)
				{
					// Only this job is taken back, and only if it is still at the head; if
					// ReadLoop already took it, it is not queued twice.
					if (w.pending.Count > 0 && (object)w.pending.Peek() == (object)job) w.pending.Dequeue();
				}
				job.error = "write to Piper failed: " + e.Message;
				lock (gate) finished.Enqueue(job);
			}
		}

		private string GetWorker(string kind, out Worker w)
		{
			lock (workers)
			{
				return GetWorkerLocked(kind, out w);
			}
		}

		private string GetWorkerLocked(string kind, out Worker w)
		{
			// A live worker is reused and marked as most recently used.
			if (workers.TryGetValue(kind, out w) && !w.dead && w.proc != null && !w.proc.HasExited)
			{  w.lastUsed = ++useCounter; return null; }
			if (w != null)
			{
				// A dead or exited worker is stopped and removed first, so the new process
				// replaces it under the same kind.
				Stop(w);
				workers.Remove(kind);
			}
			// "mc" never counts toward the crew limit and is never evicted by it.
			if (kind != "mc")
			{
				List<string> crew = new List<string>();
				foreach (KeyValuePair<string, Worker> pair in workers)
					if (pair.Key != "mc") crew.Add(pair.Key);
				// Evicts the least recently used crew worker until there is room for one more.
				// Example: with MaxCrewWorkers 4 and four crew voices running, one is stopped
				// before the fifth starts.
				while (crew.Count >= MaxCrewWorkers)
				{
					string evict = crew[0];
					foreach (string k in crew)
						if (workers[k].lastUsed < workers[evict].lastUsed) evict = k;
					lock (workers[evict].pending)
						if (workers[evict].pending.Count > 0) break;
					Log.Info("Runtime voice: stopping Piper " + evict
						+ " (more than " + MaxCrewWorkers + " crew voices)");
					Stop(workers[evict]);
					workers.Remove(evict);
					crew.Remove(evict);
				}
			}
			RuntimeDelivery d = RuntimeDelivery.For(kind);
			Worker made = new Worker { delivery = d, lastUsed = ++useCounter };
			w = made;
			try
			{
				Directory.CreateDirectory(TempDir);
				string exe = Binary;
				string runDir = Path.GetDirectoryName(exe);
				// Runs on every start on Linux and macOS, not only the first.
				if (Platform != "windows") MakeExecutable(exe);
				var start = new ProcessStartInfo(exe) {
					Arguments = "--model \"" + VoicePath(d.Voice) + "\""
						+ " --json-input --quiet --length_scale "
						+ d.LengthScale.ToString("0.0000", CultureInfo.InvariantCulture)
						+ " --noise_scale " + d.NoiseScale.ToString("0.000", CultureInfo.InvariantCulture)
						+ " --noise_w " + d.NoiseW.ToString("0.000", CultureInfo.InvariantCulture)
						+ " --sentence_silence 0.12"
						+ " --espeak_data \"" + Path.Combine(runDir, "espeak-ng-data") + "\"",
					WorkingDirectory = runDir,
					UseShellExecute = false,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true,
				};
				// Makes the dynamic loader look for Piper's shared libraries next to the binary.
				if (Platform == "linux") start.EnvironmentVariables["LD_LIBRARY_PATH"] = runDir;
				if (Platform == "macos") start.EnvironmentVariables["DYLD_LIBRARY_PATH"] = runDir;
				Stopwatch started = Stopwatch.StartNew();
				w.proc = Process.Start(start);
				// Below normal, so rendering a line does not preempt the game mid-frame.
				try { w.proc.PriorityClass = ProcessPriorityClass.BelowNormal; }
				catch (Exception e) { Log.Info("Runtime voice: Piper priority not lowered (" + e.Message + ")"); }
				w.stdin = w.proc.StandardInput.BaseStream;
				Worker wk = w;
				w.reader = new Thread(() => ReadLoop(wk)) { IsBackground = true,
					Name = "Veldalix Piper " + kind };
				w.reader.Start();
				w.errReader = new Thread(() => ErrLoop(wk)) { IsBackground = true,
					Name = "Veldalix Piper err " + kind };
				w.errReader.Start();
				// Registered only after the process and both reader threads are up; a failed start
				// leaves nothing in workers.
				workers[kind] = w;
				Log.Info("Runtime voice: started Piper for " + kind + " (" + d.Voice
					+ ", length scale " + d.LengthScale.ToString("0.000")
					+ ", noise " + d.NoiseScale.ToString("0.000") + ") in "
					+ started.ElapsedMilliseconds + " ms");
				return null;
			}
			catch (Exception e)   // Win32Exception when the binary will not launch
			{
				w.dead = true;
				return "Piper did not start: " + e.Message;
			}
		}

		// Packages can lose permissions. Set +x and wait at most two seconds,
		// so chmod can never freeze KSP.
		private static void MakeExecutable(string path)
		{
			try {
				var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") {
					UseShellExecute = false, CreateNoWindow = true });
				if (chmod != null) chmod.WaitForExit(2000);
			}
			catch (Exception) {}
		}

		private void ReadLoop(Worker w)
		{
			try
			{
				StreamReader outLine = w.proc.StandardOutput;
				string line;
				// Piper prints one line per finished utterance; each non-empty line completes the
				// oldest pending job, because the jobs were written in that order.
				while (!disposed && (line = outLine.ReadLine()) != null)
				{
					line = line.Trim();
					if (line.Length == 0) continue;
					Job job;
					lock (w.pending)
						job = w.pending.Count > 0 ? w.pending.Dequeue() : null;
					if (job == null) continue;
					job.piperMs = (float)job.sw.Elapsed.TotalMilliseconds;
					try
					{
						byte[] bytes = ReadWhenClosed(job.wavPath);
						job.samples = RuntimeSpeech.FromPiperWav(bytes, job.pitchSt);
						if (job.samples == null) job.error = "Piper WAV had no speech";
					}
					catch (Exception e) { job.error = "reading the Piper WAV failed: " + e.Message; }
					// The temporary WAV is removed whether reading it worked or not.
					try { File.Delete(job.wavPath); } catch (Exception) { }
					lock (gate) finished.Enqueue(job);
				}
			}
			catch (Exception e) { w.lastErr = e.Message; }
			// Reached on end of stream, on Dispose, or on a read error; Send and GetWorker then
			// treat this worker as dead.
			w.dead = true;
			// Anything still waiting on a process that just died is turned
			// into a job with an error, so no callout silently disappears.
			lock (w.pending)
			{
				while (w.pending.Count > 0)
				{
					Job job = w.pending.Dequeue();
					job.error = "Piper stopped" + (w.lastErr != null ? ": " + w.lastErr : "");
					lock (gate) finished.Enqueue(job);
				}
			}
		}

		// Windows can still hold the file for a moment after the line arrives.
		private static byte[] ReadWhenClosed(string path)
		{
			for (int attempt = 0; ; attempt++)
			{
				try { return File.ReadAllBytes(path); }
				catch (IOException) { if (attempt >= 25) throw; Thread.Sleep(20); }
			}
		}

		private void ErrLoop(Worker w)
		{
			try
			{
				StreamReader err = w.proc.StandardError;
				for (string line; !disposed && (line = err.ReadLine()) != null;)
					if (line.Trim().Length > 0) w.lastErr = line.Trim();
			}
			catch (Exception) { }
		}

		/// <summary>Completes every finished job on the game thread: caches its
		/// audio, builds the clip and invokes the callback.</summary>
		public void Tick()
		{
			while (true)
			{
				Job job;
				lock (gate)
				{
					if (finished.Count == 0) break;
					job = finished.Dequeue();
				}
				// Done before the generation check so a dropped warm-up still clears warmPending.
				if (job.warmKind != null) {
					warmPending.Remove(job.warmKind);
				}
				if (job.generation != generation) job.done = null;
				// A clip longer than the whole cache budget is never cached.
				if (job.error == null && job.samples != null && job.warmKind == null && job.samples.Length <= SpeechCacheSamples)
					lock (gate) if (!speechCache.ContainsKey(job.cacheKey)) {
						// Evicts the oldest entries in first-in-first-out order until the new clip
						// fits in the sample budget and fewer than 128 entries remain.
						while (speechCacheOrder.Count > 0 && (speechCacheSize + job.samples.Length > SpeechCacheSamples || speechCacheOrder.Count >= 128)) {
							string old = speechCacheOrder.Dequeue(); speechCacheSize -= speechCache[old].Length; speechCache.Remove(old);
						}
						speechCache[job.cacheKey] = job.samples; speechCacheOrder.Enqueue(job.cacheKey); speechCacheSize += job.samples.Length;
					}
				var result = new Result {
					error = job.error,
					spoken = job.spoken,
					piperMs = job.piperMs,
				};
				if (job.error == null && job.samples != null && job.done != null)
				{
					// Mono at 44100 Hz, so the sample count equals the clip length in frames.
					result.clip = AudioClip.Create(job.id,
						job.samples.Length, 1, 44100, false);
					result.clip.SetData(job.samples, 0);
				}
				result.queueToReadyMs = (float)job.sw.Elapsed.TotalMilliseconds;
				if (result.error != null) Log.Warn("Runtime voice: " + result.error);
				// A throwing callback is logged and does not stop the remaining jobs from being
				// delivered.
				try { if (job.done != null) job.done(result); }
				catch (Exception e) { Log.Warn("Runtime voice: callback failed: " + e.Message); }
			}
		}

		/// <summary>Closes a worker's input and kills its process if it has not
		/// exited within half a second.</summary>
		private static void Stop(Worker w)
		{
			w.dead = true;
			try { if (w.stdin != null) w.stdin.Close(); } catch (Exception) { }
			try { if (w.proc != null && !w.proc.HasExited && !w.proc.WaitForExit(500)) w.proc.Kill(); }
			catch (Exception) { }
		}

		/// <summary>Stops the dispatcher and every Piper process. Safe to call
		/// more than once.</summary>
		public void Dispose()
		{
			// Set first so ReadLoop, ErrLoop and Dispatch all stop at their next check.
			disposed = true;
			wake.Set();  // lets the dispatcher notice and stop
			lock (workers)
			{
				foreach (Worker w in workers.Values) Stop(w);
				workers.Clear();
			}
		}
	}

	// Warms every voice once per game session, and drives Tick from the game
	// thread. Logs only when voices are missing or warm-up starts.
	[KSPAddon(KSPAddon.Startup.SpaceCentre, true)]
	public sealed class RuntimeVoiceHost : MonoBehaviour
	{
		// Every kind the addons ask for; kept in one place so the count and the
		// warm-up list cannot drift apart.
		public static readonly string[] SessionKinds = RuntimeDelivery.Kinds;

		void Awake()
		{
			DontDestroyOnLoad(gameObject);
			Log.SetMainThread();
		}

		void Start()
		{
			try
			{
				// Only "mc" is checked; if even it cannot play, no voice is warmed.
				string why = RuntimeVoice.Missing("mc");
				if (why != null)
				{
					Log.Info("Runtime voice: no voices loaded at the save start (" + why + ")");
					return;
				}
				RuntimeVoice voice = RuntimeVoice.Shared;
				foreach (string kind in SessionKinds) voice.Warm(kind);
				Log.Info("Runtime voice: loading " + SessionKinds.Length
					+ " Piper voices for this game session");
			}
			catch (Exception e)
			{
				Log.Exception("RuntimeVoiceHost.Start", e);
			}
		}

		void Update()
		{
			Log.Flush();
			try {
				RuntimeVoice.Shared.Tick();
			} catch (Exception e) {
				Log.Exception("RuntimeVoiceHost.Tick", e);
			}
		}

		void OnApplicationQuit()
		{
			try { RuntimeVoice.DisposeShared(); }
			catch (Exception) { }
		}
	}
}
