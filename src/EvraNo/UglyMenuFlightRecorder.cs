/*
 * Writes a timestamped lag and error trace to a fresh text file for each gameplay session. Start
 * subscribes once to process-wide exception and exit events, and SetGameplaySession, which does
 * nothing before Start, opens or closes the session. Callers on any thread format lines through
 * Write into a bounded queue under Sync and signal Wake; a background thread drains that queue to
 * the file and flushes at least every two seconds. Turning runtimeEnabled off drops all further
 * lines and ends any open session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader;

namespace EvraNo
{
    internal static class UglyMenuFlightRecorder
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds at most 20000 formatted lines; EnqueueLocked drops the oldest once that is
        /// exceeded.
        /// </summary>
        private static readonly Queue<string> Pending = new Queue<string>();
        private static readonly AutoResetEvent Wake = new AutoResetEvent(false);
        private static volatile bool initialized;
        private static volatile bool runtimeEnabled = true;
        private static volatile bool sessionActive;
        private static volatile bool stopWriter;
        private static volatile string currentStage = "BOOT";
        /// <summary>
        /// Counts Stage calls since the session began and is reported in FRAME_GAP lines; a
        /// lastFrameStamp of zero means no frame has been seen yet this session.
        /// </summary>
        private static long stageSequence;
        private static long lastFrameStamp;
        private static readonly Stopwatch uptime = new Stopwatch();
        private static string currentPath = "";
        private static string buildName = "";
        private static StreamWriter writer;
        private static Thread writerThread;

        internal static string CurrentPath { get { return currentPath ?? ""; } }
        internal static bool SessionActive { get { return sessionActive; } }

        internal static void SetRuntimeEnabled(bool enabled)
        {
            if (runtimeEnabled == enabled)
                return;

            runtimeEnabled = enabled;
            if (!enabled && sessionActive)
                StopSession("flight recorder loop disabled");
        }

        internal static void Start(string build)
        {
            if (initialized)
                return;

            initialized = true;
            buildName = build ?? "";
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        internal static void SetGameplaySession(bool active)
        {
            if (!initialized)
                return;

            if (!runtimeEnabled)
            {
                if (sessionActive)
                    StopSession("flight recorder loop disabled");
                return;
            }

            if (active)
            {
                if (!sessionActive)
                    StartSession();
                return;
            }

            if (sessionActive)
                StopSession("gameplay world left");
        }

        /// <summary>
        /// The first frame of a session only stores its timestamp. Later gaps are converted from
        /// Stopwatch ticks to milliseconds; example: with a frequency of 10,000,000 and 500,000
        /// ticks elapsed, ms is 50, which is at least 40, so a FRAME_GAP line is written.
        /// </summary>
        internal static void ObserveFrame()
        {
            if (!runtimeEnabled || !sessionActive)
                return;

            long now = Stopwatch.GetTimestamp();
            long previous = Interlocked.Exchange(ref lastFrameStamp, now);
            if (previous == 0L)
                return;

            double ms = ((double)(now - previous) * 1000.0) / (double)Stopwatch.Frequency;
            if (ms >= 40.0d)
                Write("FRAME_GAP ms=" + ms.ToString("0.000") + " stage=" + (currentStage ?? "<null>") + " seq=" + Interlocked.Read(ref stageSequence).ToString());
        }

        /// <summary>
        /// A zero result marks a timing begun while disabled; the EndTiming methods return 0 for it
        /// without logging.
        /// </summary>
        internal static long BeginTiming()
        {
            return runtimeEnabled ? Stopwatch.GetTimestamp() : 0L;
        }

        /// <summary>
        /// Returns the elapsed milliseconds even with no session open, but logs only inside a
        /// session and at or above thresholdMs. Example: with the default threshold of 1, 3.2 ms
        /// logs "TIMING scope ms=3.200", and 12 ms logs as SPIKE because it reaches 8.
        /// </summary>
        internal static double EndTiming(string scope, long startedAt, double thresholdMs = 1.0d, string detail = null)
        {
            if (!runtimeEnabled || startedAt == 0L)
                return 0d;

            double ms = ((double)(Stopwatch.GetTimestamp() - startedAt) * 1000.0d) / (double)Stopwatch.Frequency;
            if (sessionActive && ms >= thresholdMs)
            {
                string line = (ms >= 8.0d ? "SPIKE " : "TIMING ")
                    + scope + " ms=" + ms.ToString("0.000");
                if (!string.IsNullOrWhiteSpace(detail))
                    line += " " + detail;
                Write(line);
            }
            return ms;
        }

        /// <summary>
        /// Same measurement as EndTiming but without a threshold, so every call inside a session
        /// logs a line, labelled PERIODIC below 8 ms and SPIKE from 8 ms.
        /// </summary>
        internal static double EndTimingAlways(string scope, long startedAt, string detail = null)
        {
            if (!runtimeEnabled || startedAt == 0L)
                return 0d;

            double ms = ((double)(Stopwatch.GetTimestamp() - startedAt) * 1000.0d) / (double)Stopwatch.Frequency;
            if (sessionActive)
            {
                string line = (ms >= 8.0d ? "SPIKE " : "PERIODIC ")
                    + scope + " ms=" + ms.ToString("0.000");
                if (!string.IsNullOrWhiteSpace(detail))
                    line += " " + detail;
                Write(line);
            }
            return ms;
        }

        /// <summary>
        /// Only changes the stage label and counter while a session is open; a blank name is
        /// recorded as "&lt;empty&gt;".
        /// </summary>
        internal static void Stage(string stage)
        {
            if (!runtimeEnabled || !sessionActive)
                return;

            string label = string.IsNullOrWhiteSpace(stage) ? "<empty>" : stage;
            currentStage = label;
            Interlocked.Increment(ref stageSequence);
        }

        internal static void Begin(string stage)
        {
            Stage(stage);
            Write("BEGIN " + currentStage);
        }

        /// <summary>
        /// The stage becomes the name with ".done" appended, while the END line carries the name as
        /// given.
        /// </summary>
        internal static void End(string stage)
        {
            Stage(stage + ".done");
            Write("END " + stage);
        }

        internal static void Event(string message)
        {
            if (!runtimeEnabled)
                return;
            Write("EVENT " + message);
        }

        internal static void Error(string scope, Exception ex)
        {
            if (!runtimeEnabled)
                return;
            // Uses the innermost exception's message and folds the stack trace onto one line, so
            // each exception is a single trace line.
            string detail = ex == null
                ? "<null exception>"
                : ex.GetType().FullName + ": " + ex.GetBaseException().Message + " | " + (ex.StackTrace ?? "").Replace('\r', ' ').Replace('\n', ' ');
            Write("EXCEPTION " + scope + " | " + detail);
        }

        private static void StartSession()
        {
            if (!runtimeEnabled)
                return;

            lock (Sync)
            {
                if (sessionActive)
                    return;

                try
                {
                    string dir = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "UglyMenu", "AutoLogs");
                    Directory.CreateDirectory(dir);
                    // Runs before the new file exists, so it keeps the five newest old traces and
                    // the new one makes six.
                    Prune(dir);
                    currentPath = Path.Combine(dir, "UglyMenu_LagTrace_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                    // Names have one-second resolution, so FileMode.Create replaces a trace from
                    // the same second; FileShare.ReadWrite lets other programs read the file while
                    // it is open.
                    writer = new StreamWriter(new FileStream(currentPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8, 65536);
                    writer.AutoFlush = false;
                    Pending.Clear();
                    currentStage = "GAMEPLAY_SESSION_START";
                    stageSequence = 0L;
                    Interlocked.Exchange(ref lastFrameStamp, 0L);
                    uptime.Restart();
                    stopWriter = false;
                    // Must be set before the START lines below, because Write drops every line
                    // while no session is active.
                    sessionActive = true;
                    writerThread = new Thread(WriterLoop);
                    writerThread.IsBackground = true;
                    writerThread.Name = "UglyMenu Lag Trace Writer";
                    writerThread.Start();
                    Write("START build=" + buildName + " pid=" + Process.GetCurrentProcess().Id.ToString());
                    Write("INFO UglyMenu session profiler active until gameplay world is left.");
                    Write("INFO SPIKE=timed scope >=8ms; FRAME_GAP=OnUpdate gap >=40ms; PERIODIC=known repeating subsystem probe.");
                    UglyMenuQuietLog.Msg("[UGLY NPC LAG TRACE] " + currentPath);
                }
                catch (Exception ex)
                {
                    // Any failure leaves the recorder with no session and no writer, so a later
                    // SetGameplaySession(true) can try again.
                    sessionActive = false;
                    stopWriter = true;
                    try { if (writer != null) writer.Dispose(); } catch { }
                    writer = null;
                    try { MelonLogger.Warning("[UGLY NPC LAG TRACE] start failed: " + ex.GetBaseException().Message); } catch { }
                }
            }
        }

        private static void StopSession(string reason)
        {
            Thread joinThread = null;
            lock (Sync)
            {
                if (!sessionActive)
                    return;
                // Queued directly while Sync is still held and before sessionActive is cleared, so
                // STOP is the last line the writer receives.
                EnqueueLocked(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + uptime.ElapsedMilliseconds.ToString("D8") + "ms] STOP reason=" + reason);
                sessionActive = false;
                stopWriter = true;
                joinThread = writerThread;
                Wake.Set();
            }

            // The join waits at most 1.5 seconds and happens outside the lock, because the writer
            // thread needs Sync to drain and finish; it is skipped when StopSession runs on the
            // writer thread itself.
            try
            {
                if (joinThread != null && joinThread.IsAlive && !object.ReferenceEquals(joinThread, Thread.CurrentThread))
                    joinThread.Join(1500);
            }
            catch
            {
            }
        }

        private static void WriterLoop()
        {
            long lastFlush = Environment.TickCount64;
            try
            {
                do
                {
                    // Wakes on each Write or after at most 250 ms, so the stop flag is checked
                    // within that time.
                    Wake.WaitOne(250);
                    DrainPending();
                    long now = Environment.TickCount64;
                    if (now - lastFlush >= 2000L)
                    {
                        try { if (writer != null) writer.Flush(); } catch { }
                        lastFlush = now;
                    }
                }
                while (!stopWriter);
                // A last drain picks up lines queued between the final wait and the stop flag,
                // including STOP.
                DrainPending();
            }
            catch
            {
            }
            finally
            {
                try { if (writer != null) writer.Flush(); } catch { }
                try { if (writer != null) writer.Dispose(); } catch { }
                // Clears the shared writer and thread references under Sync, so StartSession and
                // StopSession see a finished writer.
                lock (Sync)
                {
                    writer = null;
                    writerThread = null;
                    stopWriter = false;
                }
            }
        }

        private static void DrainPending()
        {
            while (true)
            {
                string line = null;
                lock (Sync)
                {
                    if (Pending.Count == 0)
                        break;
                    // Takes one line per lock and writes it outside the lock, so producers are
                    // never blocked behind file I/O; a failed write loses only that line.
                    line = Pending.Dequeue();
                }

                try { if (writer != null) writer.WriteLine(line); }
                catch { }
            }
        }

        private static void Write(string text)
        {
            if (!runtimeEnabled || !sessionActive)
                return;

            // Formatted before locking; example line: 14:03:07.125 [00012345ms] EVENT opened, with
            // uptime padded to eight digits.
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " [" + uptime.ElapsedMilliseconds.ToString("D8") + "ms] " + text;
            lock (Sync)
            {
                // Checked again under Sync because StopSession may have ended the session after
                // the first check; this keeps lines from following STOP.
                if (!sessionActive)
                    return;
                EnqueueLocked(line);
            }
            Wake.Set();
        }

        /// <summary>
        /// Callers must hold Sync; a null line is stored as empty.
        /// </summary>
        private static void EnqueueLocked(string line)
        {
            Pending.Enqueue(line ?? "");
            while (Pending.Count > 20000)
                Pending.Dequeue();
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Non-Exception objects thrown across the AppDomain are logged with ToString under
            // FATAL instead of the EXCEPTION format.
            Exception ex = e == null ? null : e.ExceptionObject as Exception;
            if (ex != null)
                Error("AppDomain.UnhandledException", ex);
            else
                Write("FATAL AppDomain.UnhandledException object=" + (e == null || e.ExceptionObject == null ? "<null>" : e.ExceptionObject.ToString()));
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            if (e != null && e.Exception != null)
                Error("TaskScheduler.UnobservedTaskException", e.Exception);
        }

        private static void OnProcessExit(object sender, EventArgs e)
        {
            // Stopping on exit lets the writer drain and flush before the process ends, within the
            // 1.5-second join.
            try { StopSession("process exit"); }
            catch { }
        }

        private static void Prune(string dir)
        {
            try
            {
                // Sorted newest first by last write time; every file from the sixth on is deleted,
                // and a file that cannot be deleted is skipped.
                List<FileInfo> files = new DirectoryInfo(dir).GetFiles("UglyMenu_LagTrace_*.txt").OrderByDescending(delegate(FileInfo f) { return f.LastWriteTimeUtc; }).ToList();
                for (int i = 5; i < files.Count; i++)
                {
                    try { files[i].Delete(); }
                    catch { }
                }
            }
            catch
            {
            }
        }
    }
}
