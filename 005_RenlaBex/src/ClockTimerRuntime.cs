/*
 * Runs a saved clock timer from a WinForms timer that fires every 200 ms and passes every state
 * change through a one-slot semaphore. Start, StartQuick, Pause, Stop, Change and the tick all go
 * through Commit. Commit runs the store mutation on the thread pool, then runs a follow-up that
 * plays sounds or speaks, but only if the runtime is not retired and the caller's check still
 * holds. Ticks are skipped while any command is pending. RetireAsync stops the ticker and audio,
 * then waits for the semaphore before finishing a running record as interrupted.
 */
namespace RenlaBex;

internal sealed class ClockTimerRuntime:IDisposable{
  internal readonly ClockTimerStore Store;
  internal string Error="";
  internal string SyncStatus="登录后自动同步时钟、项目、记录和音效。";
  internal string SpeechStatus="尚未请求播报计时状态。";
  internal Action? RequestSync;
  internal static string Root=>Path.Combine(HaozhuiClockMaterialRepository.RootDirectory,"Timer");
  private readonly System.Windows.Forms.Timer ticker=new(){Interval=200};
  private readonly Action<string> statusSpeak;
  private readonly SemaphoreSlim commands=new(1,1);
  private readonly ClockTimerAudio audio;
  private readonly ClockTimerAudio startAudio;
  private volatile bool retired;
  private int commandPending;
  private Task? retirement;
  /// <summary>
  /// Values outside 1..3 become 3. Bit 1 turns sounds on and bit 2 turns speech on, so 3 means
  /// both.
  /// </summary>
  private int AlertMode{get{var value=Store.AlertMode;return value<1||value>3?3:value;}}
  /// <summary>
  /// With sound on, the text goes to the cue only when speech is also on. With sound off, mode 2
  /// speaks the text with no sound.
  /// </summary>
  private void Cue(ClockTimerAudio output,int which,string text){if((AlertMode&1)!=0)output.Cue(Store.Sounds[which],which,(AlertMode&2)!=0?text:"");else if((AlertMode&2)!=0)SpeakTransition(text);}
  private string Description(ClockTimerRun r,string action)=>ClockTimerPolicy.Describe(r,action,Environment.TickCount64);
  private void Complete(ClockTimerRun r){if((AlertMode&2)!=0)audio.Completed(Description(r,"结束"));}
  internal ClockTimerRuntime(Action<string> speak,Action stop,string? storePath=null):this(speak,stop,storePath,null){}
  internal ClockTimerRuntime(Action<string> speak,Action stop,string? storePath,Func<string,(int Generation,string Region)>? command):this(speak,stop,ReadStore(storePath),command){}
  private static ClockTimerStore ReadStore(string? path){var store=new ClockTimerStore(path??Path.Combine(Root,"timer.json"));store.RecoverInterrupted(DateTimeOffset.Now.ToUnixTimeMilliseconds());return store;}
  internal ClockTimerRuntime(Action<string> speak,Action stop,ClockTimerStore store,Func<string,(int Generation,string Region)>? command){
    statusSpeak=speak;
    Store=store;
    audio=new ClockTimerAudio(speak,stop,message=>Error=message,command);
    startAudio=new ClockTimerAudio(static _=>{},static()=>{},message=>Error=message,command);
    ticker.Tick+=(_,_)=>_=Tick();
    ticker.Start();
  }
  internal bool Retired=>retired;
  internal bool Busy=>Volatile.Read(ref commandPending)!=0;
  internal Task Change(Action<ClockTimerState> change,Func<bool>? current=null)=>Commit(change,null,current);
  private async Task Commit(Action<ClockTimerState> change,Action? committed,Func<bool>? current=null){
    // This check comes before the pending count rises, so a rejected call never makes Busy true,
    // and the returned task ends canceled.
    if(retired||current?.Invoke()==false)throw new OperationCanceledException();
    Interlocked.Increment(ref commandPending);
    // entered makes sure the finally releases the semaphore only if it was taken, while the
    // pending count is always decremented.
    var entered=false;
    try{
      await commands.WaitAsync();
      entered=true;
      // Retirement and the caller's check are tested again here because either can change while
      // waiting for the semaphore.
      await Task.Run(()=>Store.Change(m=>{if(retired||current?.Invoke()==false)throw new OperationCanceledException();change(m);}));
      if(!retired&&(current?.Invoke()??true))committed?.Invoke();
    }finally{if(entered)commands.Release();Interlocked.Decrement(ref commandPending);}
  }
  /// <summary>
  /// The timestamps are taken before queueing. The project must be the same instance that is still
  /// in the store's list, otherwise an IOException asks for a new selection.
  /// </summary>
  internal Task Start(ClockTimerProject p,bool down){var now=Environment.TickCount64;long wall=DateTimeOffset.Now.ToUnixTimeMilliseconds();return Commit(m=>{if(m.Projects.FirstOrDefault(x=>x.Id==p.Id)!=p)throw new IOException("项目已改变，请重新选择。");m.Start(p,down,now,wall);},Started);}
  internal Task StartQuick(string duration){ClockTimerPolicy.QuickDuration(duration);var now=Environment.TickCount64;long wall=DateTimeOffset.Now.ToUnixTimeMilliseconds();return Commit(m=>m.StartQuick(duration,now,wall),Started);}
  private void Started(){
    Error="";
    audio.Stop();
    startAudio.Stop();
    var r=Store.Current;
    // No start cue is given if the run already reached its length, e.g. a 60-second project at
    // position 60000 ms.
    if(r==null||r.Position(Environment.TickCount64)>=r.Project.Seconds*1000L)return;
    if((AlertMode&1)!=0)startAudio.Cue(Store.Sounds[0],0,"");
    SpeakTransition(Description(r,"开始"));
  }
  internal string Status=>ClockTimerPolicy.Status(Store.Current,Environment.TickCount64);
  internal void ReportStatus(){
    if(retired)return;
    var status=Status;
    try{
      statusSpeak(status);
      SpeechStatus="已请求播报："+status;
    }catch(Exception error){
      SpeechStatus="播报失败："+error.Message;
    }
  }
  private void SpeakTransition(string text){
    if((AlertMode&2)==0||string.IsNullOrEmpty(text))return;
    try{statusSpeak(text);SpeechStatus="已请求播报："+text;}catch{SpeechStatus="计时语音播报失败，请检查语音设置。";}
  }
  internal Task Pause(){
    var prior=Store.Current;
    if(prior==null)return Task.CompletedTask;
    var now=Environment.TickCount64;
    long wall=DateTimeOffset.Now.ToUnixTimeMilliseconds();
    var changed=false;ClockTimerRun? next=null;
    // The change applies only if the run id and paused flag still match the snapshot, so a
    // repeated click that was already applied changes nothing. If no run remains afterwards, the
    // prior run is announced as completed.
    return Commit(m=>{var current=m.Run;if(current==null||current.Id!=prior.Id||current.Paused!=prior.Paused)return;m.Pause(now,wall);changed=true;next=m.Run;},()=>{
    if(!changed)return;
    if(next==null)Complete(prior);
    else{audio.Stop();startAudio.Stop();SpeakTransition(Description(next,next.Paused?"暂停":"继续"));}
  });
  }
  /// <summary>
  /// An empty result means nothing was stopped, so the follow-up does nothing.
  /// </summary>
  internal Task Stop(string runId){var prior=Store.Current;if(prior==null||prior.Id!=runId)return Task.CompletedTask;var now=Environment.TickCount64;long wall=DateTimeOffset.Now.ToUnixTimeMilliseconds();string result="";return Commit(m=>result=m.Stop(runId,now,wall),()=>{
    if(result.Length==0)return;
    if(result=="完成")Complete(prior);
    else{audio.Stop();SpeakTransition(Description(prior,"停止，记录已保留"));}
    startAudio.Stop();
  });}
  /// <summary>
  /// Without committing, the tick returns early unless one of these holds: time is up, the 5-second
  /// final cue is due (unplayed, project at least 5 s), the reminder count was passed, or 30 s
  /// passed since the last checkpoint. Example: interval 1, reminder 0, position 61000 gives
  /// 61000/60000=1&gt;0, so it commits. Cancellation is ignored; other failures set Error and
  /// silence both outputs.
  /// </summary>
  private async Task Tick(){if(retired||Busy)return;var r=Store.Current;if(r==null||r.Paused)return;long now=Environment.TickCount64,p=r.Position(now),left=r.Project.Seconds*1000L-p;if(left>0&&(r.FinalPlayed||r.Project.Seconds<5||left>5000)&&p/(r.Project.Interval*60000L)<=r.Reminder&&p-r.Checkpoint<30000L)return;try{var cue="";long wall=DateTimeOffset.Now.ToUnixTimeMilliseconds();await Commit(m=>{var x=m.Run;if(x==null||x.Paused||x.Id!=r.Id)return;cue=m.Tick(now,wall);if(m.Run is {} y)y.Checkpoint=y.Position(now);},()=>{if(cue=="complete")Complete(r);else if(cue=="final")Cue(audio,2,Description(r,""));else if(cue=="interval")Cue(audio,1,Description(r,""));});}catch(OperationCanceledException){}catch{if(!retired){Error="计时保存失败，请检查存储后重试。";audio.Stop();startAudio.Stop();}}}
  /// <summary>
  /// Repeated calls return the same task. The timestamps are captured now, and the wait lets an
  /// in-flight command finish first.
  /// </summary>
  internal Task RetireAsync(){if(retirement is not null)return retirement;retired=true;ticker.Stop();ticker.Dispose();audio.Dispose();startAudio.Dispose();long now=Environment.TickCount64,wall=DateTimeOffset.Now.ToUnixTimeMilliseconds();return retirement=Retire();async Task Retire(){await commands.WaitAsync().ConfigureAwait(false);try{await Task.Run(()=>FinishInterrupted(now,wall)).ConfigureAwait(false);}finally{commands.Release();}}}
  /// <summary>
  /// A failure while finishing is swallowed so FlushSelection still runs.
  /// </summary>
  private void FinishInterrupted(long now,long wall){try{if(Store.Current is not null)Store.Change(m=>m.Finish("中断",now,wall));}catch{}Store.FlushSelection();}
  /// <summary>
  /// The retirement task is not awaited here.
  /// </summary>
  public void Dispose()=>RetireAsync();
}
