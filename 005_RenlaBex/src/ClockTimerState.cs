/*
 * Holds persisted timer settings, history and at most one active run, and moves that run through
 * start, pause/resume, tick and finish. Elapsed time is measured from the `now` argument, while
 * `wall` is stored only as the start and end stamps. Finishing a run appends a history record and
 * clears `Run`.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
namespace RenlaBex;
public sealed record ClockTimerRun(string Id,ClockTimerProject Project,bool Down,long Started,long Anchor){public bool Paused{get;set;}
public bool FinalPlayed{get;set;}
public long Accumulated{get;set;}
public long Reminder{get;set;}
public long Checkpoint{get;set;}
/// <summary>
/// Elapsed time is the accumulated time plus the time since the anchor, capped at the duration. For
/// example, Accumulated=10000 and now−Anchor=5000 give 15000.
/// </summary>
public long Position(long now)=>Math.Min(Project.Seconds*1000L,Accumulated+(Paused?0L:Math.Max(0L,now-Anchor)));
/// <summary>
/// Countdown seconds round up, so 14500 ms remaining shows as 15.
/// </summary>
public string Display(long now)=>(Down?"剩余":"计时")+ClockTimerPolicy.Time(Down?(Project.Seconds*1000L-Position(now)+999L)/1000L:Position(now)/1000L);}
public sealed record ClockTimerRecord(string Id,ClockTimerProject Project,long Started,long Ended,long Elapsed,string Status,bool Down);
public sealed class ClockTimerState{
public int Version{get;set;}=1;
public List<ClockTimerProject> Projects{get;set;}=[];
public List<ClockTimerRecord> History{get;set;}=[];
public string Selected{get;set;}="";
public bool Down{get;set;}=true;
public int AlertMode{get;set;}=3;
public string[] Sounds{get;set;}=[ "","", ""];
public JsonObject Clock{get;set;}=new(){["scheme"]=0,["start"]=7,["end"]=22,["twelve"]=true};
public int UiSection{get;set;}
public bool QuickEntry{get;set;}
public bool QuickMinutes{get;set;}
public JsonObject? Sync{get;set;}
public ClockTimerRun? Run{get;set;}
public void Start(ClockTimerProject project,bool down,long now,long wall){
if(Run!=null) throw new InvalidOperationException("已有计时，请先停止当前计时。");
Run=new(Guid.NewGuid().ToString(),project,down,wall,now);
Selected=project.Id;
Down=down;
}
public void StartQuick(string duration,long now,long wall){
// Quick runs are always countdowns.
var quick=new ClockTimerProject(Guid.NewGuid().ToString(),"快速倒计时",ClockTimerPolicy.QuickDuration(duration),9999,0L){CommissionEntered=false};
var selected=Selected;
var down=Down;
Start(quick,true,now,wall);
// Restores the user's selection and mode, which `Start` overwrote.
Selected=selected;
Down=down;
}
public void Pause(long now,long wall=0){
var run=Run;
if(run==null)return;
var position=run.Position(now);
if(!run.Paused&&position>=run.Project.Seconds*1000L){Finish("完成",now,wall);return;}
// Each toggle folds the elapsed time into `Accumulated` and re-anchors at `now`, so paused time
// never counts.
Run=run with{Accumulated=position,Checkpoint=position,Anchor=now,Paused=!run.Paused};
}
public void Finish(string status,long now,long wall){
var run=Run;
if(run==null)return;
History.Add(new ClockTimerRecord(run.Id,run.Project,run.Started,wall,run.Position(now),status,run.Down));
Run=null;
}
public string Stop(string expectedId,long now,long wall){
var run=Run;
if(run==null||run.Id!=expectedId)return "";
// A run stopped while paused is recorded as stopped even if it reached the full duration.
var status=!run.Paused&&run.Position(now)>=run.Project.Seconds*1000L?"完成":"停止";
Finish(status,now,wall);
return status;
}
public string Tick(long now,long wall){
var run=Run;
if(run==null||run.Paused)return "";
var position=run.Position(now);
var remaining=run.Project.Seconds*1000L-position;
if(remaining<=0){Finish("完成",now,wall);return "complete";}
// `FinalPlayed` is set on the live run, so the final alert fires once.
if(!run.FinalPlayed&&run.Project.Seconds>=5&&remaining<=5000){run.FinalPlayed=true;return "final";}
var intervalId=position/(run.Project.Interval*60000L);
// With Interval=5, position 610000 gives index 2. The index still advances inside the final 5 s,
// so a skipped reminder is not sent later.
if(intervalId>run.Reminder){run.Reminder=intervalId;if(remaining>5000)return "interval";}
return "";
}}
