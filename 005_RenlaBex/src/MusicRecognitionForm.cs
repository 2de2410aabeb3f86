/*
 * Lets the user pick an audio file, passes it to an injected recognition function, and lists the
 * matches or a status line in the list box. Each pick cancels any running request and stores a new
 * token source in _request. Completions, start cues and errors only touch the UI while that same
 * source is still current and uncancelled. Sound cues come from embedded resources through a
 * replaceable callback, and closing or disposing the form cancels the request.
 */
using System.Media;
namespace RenlaBex;

internal sealed class MusicRecognitionForm:ThemedForm
{
 readonly Button _choose,_cancel,_close;
 readonly ListBox _results=new(){Dock=DockStyle.Fill,AccessibleName="识别结果",TabIndex=1,IntegralHeight=false,HorizontalScrollbar=true};
 readonly Func<string,Action?,CancellationToken,Task<IReadOnlyList<MusicRecognitionMatch>>> _recognize;
 readonly Func<IWin32Window,string?> _pickFile;
 readonly Action<string?> _soundCue;
 /// <summary>
 /// _request is the single live request, and null means idle. The player, stream and _quietCue
 /// belong to the last cue and are released before the next one starts.
 /// </summary>
 SoundPlayer? _soundPlayer;Stream? _soundStream;CancellationTokenSource? _request;IDisposable? _quietCue;
 internal MusicRecognitionForm(Func<string,Action?,CancellationToken,Task<IReadOnlyList<MusicRecognitionMatch>>> recognize,Func<IWin32Window,string?>? pickFile=null,Action<string?>? soundCue=null){
  _choose=new Button{Text="选择音频文件",AccessibleName="选择音频文件",AutoSize=true,TabIndex=0};
  _cancel=new Button{Text="取消识别",AccessibleName="取消识别",AutoSize=true,TabIndex=2,Enabled=false};
  _close=new Button{Text="关闭",AccessibleName="关闭",AutoSize=true,TabIndex=3,DialogResult=DialogResult.Cancel};
  _recognize=recognize;_pickFile=pickFile??PickFile;_soundCue=soundCue??PlaySound;
  Text="听歌识曲";Size=new(650,420);MinimumSize=new(480,320);StartPosition=FormStartPosition.CenterParent;
  var top=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Padding=new(10),TabStop=false,TabIndex=0};
  top.Controls.Add(new Label{AutoSize=true,MaximumSize=new(580,0),Text="适合识别原唱歌曲，自唱或哼唱可能无法识别。选择后上传短音频片段识别。",TabStop=false});
  top.Controls.Add(_choose);
  var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,Padding=new(10),TabStop=false,TabIndex=2};
  bottom.Controls.AddRange([_cancel,_close]);
  Controls.Add(_results);Controls.Add(top);Controls.Add(bottom);CancelButton=_close;
  _results.Items.Add("请选择音频文件。");
  _choose.Click+=async(_,_)=>await ChooseFileAsync();
  _cancel.Click+=(_,_)=>{CancelRecognition();ShowRows(["已取消识别。"]); };
  FormClosing+=(_,_)=>CancelRecognition();
  Shown+=(_,_)=>_choose.Focus();
 }
 static string? PickFile(IWin32Window owner)
 {
  using var dialog=new OpenFileDialog{Title="选择音频文件",Filter="音频文件|*.mp3;*.wav;*.m4a;*.flac;*.ogg;*.aac;*.opus;*.wma;*.aif;*.aiff",CheckFileExists=true,Multiselect=false};
  return dialog.ShowDialog(owner)==DialogResult.OK?dialog.FileName:null;
 }
 internal async Task ChooseFileAsync()
 {
  // A cancelled dialog yields null here, so the running recognition is left untouched.
  var path=_pickFile(this);if(string.IsNullOrWhiteSpace(path))return;
  CancelRecognition();var request=new CancellationTokenSource();
  try
  {
   _request=request;_cancel.Enabled=true;ShowRows(["正在识别，请稍候。"]);
   try
   {
    // The start cue plays only if this request is still current, so a request that was superseded
    // stays silent.
    var matches=await _recognize(path,()=>{if(IsCurrentRequest())TrySoundCue("recognition_start.wav");},request.Token);
    // If another file was picked or the user cancelled in the meantime, this stale result is
    // dropped.
    if(!IsCurrentRequest())return;
    ShowRows(matches.Count==0?["没有找到匹配的歌曲，请换一段原唱音频重试。"]:matches.Select(item=>item.ToString()));
    TrySoundCue("recognition_complete.wav");
    // Focus moves to the results only from the choose button or the list itself, so it is never
    // taken from the other buttons or another window.
    if(ActiveForm==this&&(_choose.Focused||_results.Focused))_results.Focus();
   }
   catch(OperationCanceledException)when(request.IsCancellationRequested){}
   catch(Exception ex){if(IsCurrentRequest())ShowRows(["识别失败："+ex.Message]);}
   finally{if(ReferenceEquals(_request,request)){_request=null;if(!IsDisposed&&!Disposing)_cancel.Enabled=false;}}
  }finally{request.Dispose();}
  // This check runs after every await, because cancellation or disposal can happen while the
  // recognition is pending.
  bool IsCurrentRequest()=>ReferenceEquals(_request,request)&&!request.IsCancellationRequested&&!IsDisposed&&!Disposing;
 }
 void ShowRows(IEnumerable<string> rows)
 {
  if(IsDisposed||Disposing)return;
  _results.Items.Clear();
  foreach(var row in rows)_results.Items.Add(row);
  if(_results.Items.Count>0)_results.SelectedIndex=0;
 }
 internal void CancelRecognition()
 {
  // _request is cleared before Cancel so that the pending call already sees itself as stale. The
  // null cue stops any sound that is playing.
  var old=_request;_request=null;old?.Cancel();TrySoundCue(null);
  if(!IsDisposed&&!Disposing)_cancel.Enabled=false;
 }
 /// <summary>
 /// Cue errors, such as a missing resource, are swallowed so that they never abort recognition or
 /// cancellation.
 /// </summary>
 void TrySoundCue(string? name){try{_soundCue(name);}catch{}}
 void PlaySound(string? name)
 {
  _quietCue?.Dispose();_quietCue=null;
  _soundPlayer?.Stop();_soundPlayer?.Dispose();_soundPlayer=null;
  _soundStream?.Dispose();_soundStream=null;
  // A null name only stops the current cue, and quiet mode also plays nothing.
  if(name is null||AppSoundPolicy.Quiet)return;
  _soundStream=typeof(MusicRecognitionForm).Assembly.GetManifestResourceStream("RenlaBex.Assets.Sounds."+name)?? throw new InvalidOperationException("识曲提示音不可用。");
  _soundPlayer=new SoundPlayer(_soundStream);_quietCue=AppSoundPolicy.Watch(()=>_soundPlayer?.Stop());_soundPlayer.Load();_soundPlayer.Play();
 }
 /// <summary>
 /// Cancelling first releases the pending request and cue resources before base disposal.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing)CancelRecognition();base.Dispose(disposing);}
}
