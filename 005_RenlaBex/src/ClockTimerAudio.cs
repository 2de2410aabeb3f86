/*
 * Plays timer cue sounds through the Windows MCI string interface, checks and stores PCM WAV
 * files, and throttles repeated activity sends. Cue stops any earlier cue, records a generation
 * token and starts PlayAsync. PlayAsync runs one playback at a time behind a semaphore, opens the
 * sound under a fresh alias and polls its status until it stops. Stop bumps the generation under
 * the shared lock, so a running playback sees a stale token and quits. CurrentActivityThrottle
 * stands apart: callers ask Delay, then call Begin and either Sent or Failed.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenlaBex;

sealed class ClockTimerAudio:IDisposable
{
    readonly Action<string>speak;
    readonly Action stopSpeech;
    readonly Action<string>reportError;
    readonly object gate=new();
    readonly SemaphoreSlim serial=new(1);
    string alias="";
    /// <summary>
    /// Incremented by Stop; a playback whose captured token no longer matches gives up its alias,
    /// error reports and queued speech.
    /// </summary>
    int generation;
    /// <summary>
    /// Text to speak when the current playback ends; pending stays true from Cue until that
    /// playback finishes or Stop runs, and makes Completed defer its speech.
    /// </summary>
    string after="";
    bool pending;
    CancellationTokenSource?cancellation;
    /// <summary>
    /// Injected sender that defaults to NativeCommand; it returns the MCI error code and reply
    /// text.
    /// </summary>
    readonly Func<string,(int Code,string Result)>command;
    [DllImport("winmm.dll",EntryPoint="mciSendStringW",CharSet=CharSet.Unicode)]static extern int MciSendString(string command,StringBuilder result,int length,IntPtr callback);
    public ClockTimerAudio(Action<string>speak,Action stopSpeech,Action<string>error,Func<string,(int Code,string Result)>?send=null)
    {this.speak=speak;this.stopSpeech=stopSpeech;reportError=error;command=send??NativeCommand;}
    /// <summary>
    /// Reads the reply into a 64-character buffer and returns it with the MCI error code, where
    /// zero means success.
    /// </summary>
    internal static(int Code,string Result)NativeCommand(string command)
    {var result=new StringBuilder(64);return(MciSendString(command,result,result.Capacity,IntPtr.Zero),result.ToString());}
    /// <summary>
    /// Turns a nonzero code into an IOException naming the stage, which PlayAsync then reports.
    /// </summary>
    string Send(string value,string stage)
    {var response=command(value);if(response.Code!=0)throw new IOException($"计时音效{stage}失败（错误码{response.Code}）。");return response.Result;}
    /// <summary>
    /// Ignores the codes of stop and close, and does nothing for an empty alias.
    /// </summary>
    void CloseSound(string value)
    {if(value.Length>0){command("stop "+value);command("close "+value);}}
    static string DefaultSound(int which)
    {
        // which is 0, 1 or 2; any other value throws IndexOutOfRangeException.
        var resource=new[]{"timer_start","timer_interval","timer_final"}[which];
        using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream($"RenlaBex.Assets.Sounds.{resource}.wav")??throw new IOException("默认音效缺失。");
        using var bytes=new MemoryStream();
        stream.CopyTo(bytes);
        var data=bytes.ToArray();
        var hash=Convert.ToHexString(SHA256.HashData(data));
        Directory.CreateDirectory(ClockTimerRuntime.Root);
        var path=Path.Combine(ClockTimerRuntime.Root,"default-"+hash+".wav");
        // The file name carries the content hash, and the file is rewritten only when it is
        // missing or its bytes hash differently.
        if(!File.Exists(path)||!SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(data)))File.WriteAllBytes(path,data);
        return path;
    }
    internal static string Custom(string name)
    {
        // validate the name before it is joined to the sound folder.
        if(!new Regex(@"^timer-sound-[a-f0-9-]+\.wav$").IsMatch(name))throw new IOException("音效路径无效。");
        return Path.Combine(ClockTimerRuntime.Root,name);
    }
    // parse the wave header directly to get the exact duration.
    internal static double WaveDuration(Stream stream)
    {
        using var reader=new BinaryReader(stream,Encoding.ASCII,true);
        // Rejects files under 44 bytes, the smallest header, or over 20971520 bytes.
        if(reader.BaseStream.Length<44||reader.BaseStream.Length>20971520||new string(reader.ReadChars(4))!="RIFF")throw new IOException("请选择不超过20MB的PCM WAV音效。");
        // The RIFF size counts everything after the first 8 bytes; adding 8UL avoids uint
        // overflow, so trailing or missing bytes fail here.
        if((long)(reader.ReadUInt32()+8UL)!=reader.BaseStream.Length||new string(reader.ReadChars(4))!="WAVE")throw new IOException("不是完整WAV音效。");
        uint rate=0,byteRate=0;long data=0;ushort channels=0,block=0,bits=0;bool format=false;
        while(reader.BaseStream.Position+8<=reader.BaseStream.Length)
        {
            // Chunks are padded to even length: a 3-byte chunk whose body starts at 100 sets next
            // to 100+3+1=104.
            var id=new string(reader.ReadChars(4));uint size=reader.ReadUInt32();long next=reader.BaseStream.Position+size+(size&1);if(next>reader.BaseStream.Length)throw new IOException("音效文件不完整。");
            if(id=="fmt ")
            {if(format||size<16||reader.ReadUInt16()!=1)throw new IOException("请使用PCM格式的WAV音效。");format=true;channels=reader.ReadUInt16();rate=reader.ReadUInt32();byteRate=reader.ReadUInt32();block=reader.ReadUInt16();bits=reader.ReadUInt16();}
            // Sizes of all data chunks are summed.
            if(id=="data")data+=size;
            reader.BaseStream.Position=next;
        }
        // Example: 44100 Hz stereo 16-bit gives block 4 and byteRate 176400, so 1764000 data bytes
        // last 10 seconds; anything over 120 seconds is rejected.
        if(!format||channels<1||channels>2||rate<8000||rate>192000||bits is not(8 or 16 or 24 or 32)||block!=channels*bits/8||byteRate!=rate*block||data<=0||data%block!=0||(double)data/byteRate>120)
            throw new IOException("音效须为可播放且不超过2分钟的PCM WAV。");
        // Rewinds for the caller; the reader was opened with leaveOpen.
        stream.Position=0;
        return(double)data/byteRate;
    }
    internal static string Import(string source)
    {
        // Validate the source, then validate the stored copy as well.
        using(var original=File.OpenRead(source))WaveDuration(original);
        Directory.CreateDirectory(ClockTimerRuntime.Root);
        var name="timer-sound-"+Guid.NewGuid()+".wav";
        // A GUID's default form is lowercase hex with hyphens, so the name passes the Custom
        // pattern; any failure deletes the copy and rethrows.
        try{File.Copy(source,Custom(name));using(var saved=File.OpenRead(Custom(name)))WaveDuration(saved);return name;}
        catch{Discard(name);throw;}
    }
    /// <summary>
    /// Swallows every error, including an invalid name.
    /// </summary>
    internal static void Discard(string name){try{File.Delete(Custom(name));}catch{}}
    internal void Cue(string name,int which,string text)
    {
        // When quiet, the cue text is spoken at once instead of after a sound.
        if(AppSoundPolicy.Quiet){Stop();if(text.Length>0)TrySpeak(text);return;}
        Stop();
        var lifetime=new CancellationTokenSource();
        int token;
        // Stop has just bumped generation, so this token marks the new session.
        lock(gate){token=generation;after=text;pending=true;cancellation=lifetime;}
        _=PlayAsync(name,which,lifetime,token);
    }
    async Task PlayAsync(string name,int which,CancellationTokenSource lifetime,int token)
    {
        // Only one PlayAsync proceeds at a time; finally releases the semaphore.
        await serial.WaitAsync();
        var owned="";
        // lifetime.Cancel is handed to AppSoundPolicy.Watch, and the returned object is disposed
        // when the method exits.
        using var sharedMute=AppSoundPolicy.Watch(lifetime.Cancel);
        try
        {
            if(AppSoundPolicy.Quiet)return;
            lifetime.Token.ThrowIfCancellationRequested();
            // decode the selected sound off the ui thread.
            var(path,length)=await Task.Run(()=>
            {
                lifetime.Token.ThrowIfCancellationRequested();
                var sound=name.Length==0?DefaultSound(which):Custom(name);
                using var stream=File.OpenRead(sound);
                return(sound,WaveDuration(stream));
            });
            lifetime.Token.ThrowIfCancellationRequested();
            lock(gate)
            {
                // Stop may have run during decoding; a stale token returns before opening.
                if(token!=generation)return;
                // A fresh alias each time keeps a late finally from closing a newer session's
                // sound.
                alias="pririria_timer_"+Guid.NewGuid().ToString("N");
                owned=alias;
                Send("open \""+Utils.EscapeMci(path)+"\" type mpegvideo alias "+owned,"打开");
                Send("play "+owned,"播放");
            }
            // Poll the status until stopped, bounded by the measured length plus a margin.
            var deadline=Environment.TickCount64+(long)Math.Ceiling(length*1000)+10000;
            while(true)
            {
                lifetime.Token.ThrowIfCancellationRequested();
                string mode;
                lock(gate)
                {
                    if(token!=generation)return;
                    mode=Send("status "+owned+" mode","状态读取");
                }
                if(mode.Equals("stopped",StringComparison.OrdinalIgnoreCase))break;
                if(Environment.TickCount64>=deadline)throw new IOException("计时音效播放超时。");
                await Task.Delay(50,lifetime.Token);
            }
        }
        catch(OperationCanceledException){}
        catch(Exception e)
        {lock(gate)if(token==generation)reportError(e is IOException?e.Message:"计时音效播放失败，请重试或更换音效。");}
        finally
        {
            lock(gate)
            {
                // close only if no newer session took over the alias.
                if(alias==owned)CloseSound(owned);
                if(token==generation)
                {
                    alias="";pending=false;cancellation=null;
                    // skip speech if user stopped/restarted.
                    if(after.Length>0)TrySpeak(after);after="";
                }
            }
            lifetime.Dispose();
            serial.Release();
        }
    }
    void TrySpeak(string text){try{speak(text);}catch{reportError("计时语音播报失败，请检查语音设置。");}}
    internal void Completed(string text="计时结束")
    {
        lock(gate)
        {
            // completion speech waits for pending audio to end.
            if(pending)after=text;else TrySpeak(text);
        }
    }
    internal void Stop()
    {
        // Cancelling wakes the polling delay, and bumping generation makes the running playback
        // skip its error report and queued speech.
        lock(gate){ generation++; pending=false;after=""; cancellation?.Cancel(); cancellation=null;CloseSound(alias); alias=""; stopSpeech(); }
    }
    public void Dispose(){Stop();}
}
sealed class CurrentActivityThrottle
{
    long owner=long.MinValue,nextAttempt,lastSent,beganAt;
    string last="";int failures;
    internal long Delay(long generation,string fingerprint,long now)
    {
        // A new generation clears all history.
        if(owner!=generation){owner=generation;nextAttempt=lastSent=0;failures=0;last="";}
        if(now<nextAttempt)return nextAttempt-now;
        // -1 means skip because the same fingerprint was sent under 30 seconds ago, 0 means send
        // now, and a positive value is the wait in milliseconds.
        return fingerprint==last&&now-lastSent<30000?-1:0;
    }
    /// <summary>
    /// Each attempt blocks the next one for at least a second.
    /// </summary>
    internal void Begin(long now)
    {beganAt=now;nextAttempt=now+1000;}
    /// <summary>
    /// lastSent takes the start time recorded by Begin, not now.
    /// </summary>
    internal void Sent(string fingerprint,long now)
    {last=fingerprint;lastSent=beganAt;failures=0;}
    /// <summary>
    /// Shift binds looser than minus, so failures 1, 2 and 3 give 5000, 10000 and 20000 ms; the
    /// fourth would be 40000 but is capped at 30000.
    /// </summary>
    internal void Failed(long now)
    {failures=Math.Min(4,failures+1);nextAttempt=now+Math.Min(30000,5000<<failures-1);}
}
