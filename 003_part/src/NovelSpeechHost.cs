/*
 * A console speech host that reads tab-separated commands from stdin on a background thread and
 * posts each one to the UI thread through a hidden control. On the UI thread, commands are spoken
 * with the chosen ISpeech engine, and status lines go back on stdout: READY or UNTRACKED, then
 * PROGRESS, ACCEPTED, CANCELLED, DONE or ERROR. Plain mode speaks one request at a time. Shared
 * and xiangqi modes let the highest revision number win, and the reader thread advances it
 * atomically. A 20 ms timer polls the engine, or the SpeechSynthesizer events report progress, to
 * detect when speaking is finished. In xiangqi mode, move narrations are queued and spoken in
 * order, and a single browse text is held for when the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MireRia.API_Speech;
using Timer = System.Windows.Forms.Timer;

internal static class NovelSpeechHost
{
    private static ISpeech engine;
    private static SpeechSynthesizer synthesizer;
    /// <summary>
    /// Holds the prompt currently being spoken, so synthesizer events raised for an older, replaced
    /// prompt are ignored.
    /// </summary>
    private static Prompt prompt;
    /// <summary>
    /// Hidden control whose BeginInvoke is the only route from other threads onto the UI thread.
    /// </summary>
    private static Control dispatcher;
    private static ApplicationContext context;
    private static Timer timer;
    /// <summary>
    /// Move narrations wait here in arrival order, while gameBrowse holds only the latest browse
    /// text and each new one replaces the last.
    /// </summary>
    private static readonly Queue<string> gameMoves = new Queue<string>();
    private static bool speaking;
    /// <summary>
    /// Set once the engine reports Speaking, so an Idle state seen before speech has begun is not
    /// taken as completion.
    /// </summary>
    private static bool started;
    /// <summary>
    /// Volatile because the reader thread writes it while the UI thread reads it.
    /// </summary>
    private static volatile bool quitting;
    private static DateTime requested;
    private static bool shared;
    private static bool offline;
    private static bool xiangqi;
    private static bool gameNarration;
    /// <summary>
    /// When set, engine state is not polled, and each text the engine accepts is treated as
    /// finished straight away.
    /// </summary>
    private static bool gameUntracked;
    private static string gameBrowse;
    /// <summary>
    /// Highest revision accepted so far; it is changed only through AdvanceShared's
    /// compare-and-swap, because both threads update it.
    /// </summary>
    private static long sharedRevision;
    private static long gameStopRevision;

    [STAThread]
    private static void Main(string[] args)
    {
        xiangqi = Array.IndexOf(args, "--xiangqi-speech") >= 0;
        shared = Array.IndexOf(args, "--shared-speech") >= 0;
        offline = Array.IndexOf(args, "--offline-speech") >= 0;
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        dispatcher = new Control();
        // Reading Handle creates the window handle, so the BeginInvoke below can queue Initialize
        // before Application.Run starts pumping messages.
        IntPtr createHandle = dispatcher.Handle;
        context = new ApplicationContext();
        timer = new Timer();
        timer.Interval = 20;
        timer.Tick += delegate { Poll(); };
        dispatcher.BeginInvoke(new Action(Initialize));
        try
        {
            Application.Run(context);
        }
        finally
        {
            // Raising quitting first makes late posted callbacks return early; Stop and Close each
            // have their own try, so a failing Stop cannot skip Close.
            quitting = true;
            timer.Stop();
            timer.Dispose();
            if (engine != null)
            {
                try
                {
                    engine.Stop();
                }
                catch
                {
                }
                try
                {
                    engine.Close();
                }
                catch
                {
                }
            }
            dispatcher.Dispose();
            context.Dispose();
        }
    }

    private static void Initialize()
    {
        try
        {
            Function_API.Config.Read();
            string preferred = Function_API.Config.Con.DefaultEngine;
            // Offline mode tries two named engines in turn; otherwise a configured default is used
            // on its own with no fallback, and only an empty setting tries the three-engine chain.
            engine = offline
                ? (Function_API.GetSpeech("讯飞AisoundTTS") ?? Function_API.GetSpeech("VVTTS"))
                : (!string.IsNullOrEmpty(preferred) ? Function_API.GetSpeech(preferred) : Function_API.GetSpeech("讯飞AisoundTTS") ?? Function_API.GetSpeech("VVTTS") ?? Function_API.GetSpeech("微软MicrosoftTTS"));
            if (engine == null) throw new IOException("所选语音无法启动，请检查统一语音设置。");
            if (engine is ITTS tts) Function_API.Config.GetTTSConfig(tts);
            MicrosoftTTS microsoft = engine as MicrosoftTTS;
            if (microsoft != null)
            {
                // Reflection reads the MicrosoftTTS synthesizer, so completion comes from its
                // events instead of from polling state.
                FieldInfo field = typeof(MicrosoftTTS).GetField("_speech", BindingFlags.Instance | BindingFlags.NonPublic);
                synthesizer = (SpeechSynthesizer)field.GetValue(microsoft);
                // Both handlers post their work to the UI thread so they change state on the same
                // thread as everything else, and they drop events whose prompt is no longer
                // current.
                synthesizer.SpeakProgress += delegate(object sender, SpeakProgressEventArgs e)
                {
                    Post(delegate { if (!xiangqi && !quitting && speaking && ReferenceEquals(e.Prompt, prompt)) Reply("PROGRESS\t" + e.CharacterPosition.ToString()); });
                };
                synthesizer.SpeakCompleted += delegate(object sender, SpeakCompletedEventArgs e)
                {
                    Post(delegate {
                        if (quitting || !speaking || !ReferenceEquals(e.Prompt, prompt)) return;
                        if (e.Error != null) Fail("所选语音朗读失败：" + e.Error.Message);
                        else if (e.Cancelled) Fail("朗读已取消。");
                        else Complete();
                    });
                };
            }
            // In xiangqi mode without events, a starting state other than Idle or Speaking means
            // the reported state cannot be relied on; for AisoundTTS, a missing or null private
            // field means the same.
            if (xiangqi && synthesizer == null)
            {
                States initialState = engine.GetState();
                gameUntracked = initialState != States.Idle && initialState != States.Speaking;
                if (engine.GetType().Name == "AisoundTTS")
                {
                    FieldInfo speakingField = engine.GetType().GetField("_isSpeakingNative", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (speakingField == null || speakingField.GetValue(engine) == null) gameUntracked = true;
                }
            }
            Reply(shared || synthesizer != null || engine is VVTTS ? "READY" : "UNTRACKED");
            // The reader starts only after the engine is ready, so no command can arrive before it
            // exists; as a background thread it does not keep the process alive.
            Thread commands = new Thread(ReadCommands);
            commands.IsBackground = true;
            commands.Start();
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
            Quit();
        }
    }

    private static void ReadCommands()
    {
        try
        {
            string line;
            // End of input is handled like Q after the loop.
            while ((line = Console.ReadLine()) != null)
            {
                if (line == "Q")
                {
                    quitting = true;
                    Post(Quit);
                    return;
                }
                // The stop command S\t<revision> is obeyed only when its revision is at least the
                // current one: with sharedRevision at 5, S\t7 stops and moves it to 7, while S\t4
                // is ignored.
                if (shared && line.StartsWith("S\t", StringComparison.Ordinal))
                {
                    long revision;
                    if (long.TryParse(line.Substring(2), out revision) && AdvanceShared(revision))
                    {
                        // The stop is checked again on the UI thread, because a newer request may
                        // have raised the revision since the command was posted.
                        if (xiangqi) Post(delegate { if (revision >= Interlocked.Read(ref sharedRevision)) { gameStopRevision = revision; StopGame(); } });
                        else try { engine.Stop(); } catch { }
                    }
                    continue;
                }
                if (xiangqi && line.StartsWith("G\t", StringComparison.Ordinal))
                {
                    string[] parts = line.Split(new char[] { '\t' }, 5);
                    long stopTicket;
                    long revision;
                    // Format G\t<stopTicket>\t<revision>\t<N|R>\t<base64>, with 0 ≤ stopTicket ≤
                    // revision; N is a move narration and R a browse text. Malformed lines are
                    // skipped silently.
                    if (parts.Length != 5 || !long.TryParse(parts[1], out stopTicket) || !long.TryParse(parts[2], out revision) || stopTicket < 0L || stopTicket > revision || (parts[3] != "N" && parts[3] != "R")) continue;
                    bool move = parts[3] == "N";
                    string gamePayload = parts[4];
                    long gameStopTicket = stopTicket;
                    long gameRevision = revision;
                    Post(delegate { ReadGame(gameRevision, gamePayload, move, gameStopTicket); });
                    continue;
                }
                // In shared mode R is a browse text and N (xiangqi only) a move; both pass epoch
                // 0, which never exceeds gameStopRevision, so they never trigger a stop.
                if (shared && (line.StartsWith("R\t", StringComparison.Ordinal) || xiangqi && line.StartsWith("N\t", StringComparison.Ordinal)))
                {
                    string[] parts = line.Split(new char[] { '\t' }, 3);
                    long revision;
                    if (parts.Length != 3 || !long.TryParse(parts[1], out revision)) continue;
                    bool move = line[0] == 'N';
                    string sharedPayload = parts[2];
                    long sharedRevisionValue = revision;
                    Post(delegate { if (xiangqi) ReadGame(sharedRevisionValue, sharedPayload, move, 0L); else ReadShared(sharedRevisionValue, sharedPayload); });
                    continue;
                }
                // In plain mode only R\t<base64> is accepted, and any other line is ignored.
                if (!line.StartsWith("R\t", StringComparison.Ordinal)) continue;
                string request = line;
                Post(delegate { Read(request); });
            }
        }
        catch
        {
        }
        quitting = true;
        Post(Quit);
    }

    private static void Post(Action action)
    {
        // Posting after the control is disposed is swallowed, so a host that is shutting down does
        // not crash the reader thread.
        try { if (!dispatcher.IsDisposed) dispatcher.BeginInvoke(action); } catch { }
    }

    private static void ReadShared(long revision, string payload)
    {
        if (quitting) return;
        try
        {
            // The revision is checked again here because a newer request or stop may have come in
            // after this one was posted; an equal revision still passes.
            if (!AdvanceShared(revision)) { Reply("CANCELLED"); return; }
            string speechText = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            if (speechText.Length == 0 || speechText.Length > 16000) throw new IOException("语音文本长度不正确。");
            if (!engine.Speak(speechText, true)) throw new IOException("所选语音未接受朗读请求。");
            // If a newer revision arrived while Speak was running, the speech just started is
            // stopped at once but is still reported as accepted.
            if (quitting || revision < Interlocked.Read(ref sharedRevision)) engine.Stop();
            Reply("ACCEPTED");
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private static void StopGame()
    {
        gameMoves.Clear();
        gameBrowse = null;
        speaking = gameNarration = false;
        timer.Stop();
        engine.Stop();
    }

    private static void ReadGame(long revision, string payload, bool move, long epoch = 0L)
    {
        if (quitting) return;
        try
        {
            if (!AdvanceShared(revision)) { Reply("CANCELLED"); return; }
            // A stop ticket newer than the last one applied clears everything first: with
            // gameStopRevision at 3, ticket 5 stops and records 5, and a later ticket 5 does not
            // stop again.
            if (epoch > gameStopRevision) { gameStopRevision = epoch; StopGame(); }
            string speechText = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            if (speechText.Length == 0 || speechText.Length > 16000) throw new IOException("语音文本长度不正确。");
            // A new move discards any pending browse text.
            if (move) { gameMoves.Enqueue(speechText); gameBrowse = null; }
            else gameBrowse = speechText;
            // Browse speech is cut off by any new request, but a move narration plays to the end
            // and the new text waits.
            if (speaking && !gameNarration)
            {
                engine.Stop();
                speaking = false;
                timer.Stop();
            }
            DrainGame();
            Reply("ACCEPTED");
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private static void DrainGame()
    {
        // Moves come before browse text, and a browse text is taken once and then cleared, so it
        // is never repeated.
        if (quitting || speaking) return;
        gameNarration = gameMoves.Count > 0;
        string text = gameNarration ? gameMoves.Dequeue() : gameBrowse;
        if (!gameNarration) gameBrowse = null;
        if (text == null) return;
        speaking = true;
        started = false;
        requested = DateTime.UtcNow;
        if (synthesizer != null)
        {
            prompt = synthesizer.SpeakAsync(text);
            timer.Start();
        }
        else if (!engine.Speak(text, !gameUntracked))
        {
            throw new IOException("所选语音未接受朗读请求。");
        }
        else if (gameUntracked)
        {
            speaking = false;
            DrainGame();
        }
        else timer.Start();
    }

    private static void PollGame()
    {
        if (!speaking) return;
        if (synthesizer == null)
        {
            States state = engine.GetState();
            if (state == States.Speaking) started = true;
            else if (state == States.Idle && started) { Complete(); return; }
            else if (state != States.Idle)
            {
                // Rather than failing, an unexpected state switches the game to untracked mode and
                // carries on with the queue.
                gameUntracked = true;
                speaking = false;
                timer.Stop();
                DrainGame();
                return;
            }
        }
        // An engine that has not reported Speaking within 8 seconds is an error; after speech
        // starts, the limit is 900 seconds.
        if ((DateTime.UtcNow - requested).TotalSeconds > (synthesizer == null && !started ? 8 : 900)) throw new IOException("所选语音未报告朗读状态，请检查语音设置。");
    }

    private static bool AdvanceShared(long revision)
    {
        // Compare-and-swap loop: it retries if the other thread changed the value between the read
        // and the swap, and an equal or higher revision wins.
        while (true)
        {
            long current = Interlocked.Read(ref sharedRevision);
            if (revision < current) return false;
            if (Interlocked.CompareExchange(ref sharedRevision, revision, current) == current) return true;
        }
    }

    private static void Read(string line)
    {
        if (quitting) return;
        try
        {
            // In plain mode a new request is refused while one is still being spoken, and the text
            // limit is 8,000,000 characters instead of 16,000.
            if (speaking) throw new IOException("上一段朗读尚未结束。");
            string text = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(2)));
            if (text.Length == 0 || text.Length > 8000000) throw new IOException("朗读正文长度不正确。");
            speaking = true;
            started = false;
            requested = DateTime.UtcNow;
            if (synthesizer != null)
            {
                prompt = synthesizer.SpeakAsync(text);
                timer.Start();
                return;
            }
            if (!engine.Speak(text, true)) throw new IOException("所选语音未接受朗读请求。");
            if (quitting) return;
            // Only VVTTS is polled for completion; other engines get UNTRACKED and are marked as
            // finished straight away.
            if (engine is VVTTS) timer.Start(); else { speaking = false; Reply("UNTRACKED"); }
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private static void Poll()
    {
        if (quitting) { Quit(); return; }
        if (!speaking) return;
        try
        {
            if (xiangqi) { PollGame(); return; }
            if (synthesizer == null)
            {
                States state = engine.GetState();
                if (state == States.Speaking) started = true;
                else if (state == States.Idle && started)
                {
                    Complete();
                    return;
                }
                else if (state != States.Idle) throw new IOException("语音状态异常，请检查统一语音设置。");
            }
            // Uses the same 8-second limit before speech starts and 900-second limit after it as
            // PollGame.
            if ((DateTime.UtcNow - requested).TotalSeconds > (!(synthesizer == null && !started) ? 900 : 8)) throw new IOException("语音引擎未确认朗读完成，请重试。");
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    private static void Complete()
    {
        speaking = false;
        timer.Stop();
        // In game mode, completion moves on to the next queued text instead of sending DONE.
        if (xiangqi) DrainGame();
        else if (!quitting) Reply("DONE");
    }

    private static void Quit()
    {
        quitting = true;
        timer.Stop();
        // Ending the message loop lets Application.Run return, so Main's finally block does the
        // cleanup.
        context.ExitThread();
    }

    private static void Fail(string message)
    {
        speaking = false;
        timer.Stop();
        gameMoves.Clear();
        gameBrowse = null;
        // The message is base64-encoded so tabs or line breaks in it cannot break the one-line
        // reply format.
        if (!quitting) Reply("ERROR\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(message)));
    }

    private static void Reply(string value)
    {
        Console.WriteLine(value);
        // Flushing after each reply lets the reading process see it at once.
        Console.Out.Flush();
    }
}
