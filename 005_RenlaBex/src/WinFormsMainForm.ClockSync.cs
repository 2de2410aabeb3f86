using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private bool ShowManagerVipTransfer(Form owner, ManagerUser source) {
        string account=_userSession?.Username??"";int generation=Volatile.Read(ref _accountLoginGeneration);
        using CommandKeyForm page=new CommandKeyForm{Text="VIP转移",Width=620,Height=430,StartPosition=FormStartPosition.CenterParent};
        Label intro=new Label{Left=16,Top=16,Width=565,Height=40,Text=$"转出账号：{source.Nickname}（{source.Phone}）"};
        Label label=new Label{Left=16,Top=64,Width=130,Text="接收手机号"};
        TextBox phone=new TextBox{Left=152,Top=60,Width=290,AccessibleName="接收手机号",TabIndex=0};
        Button search=new Button{Left=452,Top=58,Width=100,Text="查询",TabIndex=1};
        TextBox status=new TextBox{Left=16,Top=108,Width=565,Height=160,Multiline=true,ReadOnly=true,AccessibleName="接收方信息",TabIndex=2};
        Button action=new Button{Left=16,Top=286,Width=150,Text="确认转移",TabIndex=3};Button back=new Button{Left=452,Top=286,Width=100,Text="返回",TabIndex=4};
        page.Controls.AddRange(new Control[]{intro,label,phone,search,status,action,back});
        string path=VipTransfer.JournalPath(_dataStore.DataDir,account,source.Id);JsonElement?preview=null,pending=null;bool busy=false,broken=false,completed=false;
        // The journal for this source account is read before the dialog opens. If it cannot be
        // parsed, or if it belongs to another source ID, the dialog sets broken, and every action
        // stays disabled until the dialog is closed.
        try { if(File.Exists(path)){using JsonDocument document=JsonDocument.Parse(File.ReadAllText(path));pending=document.RootElement.Clone();if(pending.Value.GetProperty("sourceId").GetInt32()!=source.Id)throw new InvalidDataException();} } catch{broken=true;status.Text="转移记录无法读取，请联系管理员核对。";}
        // Any edit to the number discards the preview, so confirming a transfer always needs a
        // fresh query of the number now shown.
        phone.TextChanged += (_,_)=>{ if(broken||busy)return;preview=null;page.AcceptButton=null;UpdateActions();if(pending!=null)status.Text="已有转移记录待继续，请点击查询。";};
        back.Click += (_,_)=>page.Close();
        // Closing is refused while a query or transfer is running, so the journal and completed
        // flag cannot be abandoned mid-operation.
        page.FormClosing += (_,e)=>{if(busy)e.Cancel=true;};
        page.SetCommandKeyHandler(keys => CloseDialogOnEscape(page, keys));
        // An async result is applied only while the same login generation and user are active and
        // the main form is visible. Otherwise it is dropped without touching the UI.
        bool Current()=>Volatile.Read(ref _accountLoginGeneration)==generation&&SameAccount(_userSession?.Username??"",account)&&Visible;
        void UpdateActions(){phone.Enabled=search.Enabled=!broken&&!busy;action.Enabled=!broken&&!busy&&preview!=null;}
        void Apply(JsonElement snapshot){status.Text=$"账号\r\n昵称：{Js(snapshot.GetProperty("nickname"),"—")}\r\n手机号：{Js(snapshot.GetProperty("phone"),"—")}\r\n用户ID：{Js(snapshot.GetProperty("userId"),"—")}\r\n到期：{Js(snapshot.GetProperty("vipExpireTime"),"未查询")}\r\n剩余天数：{(snapshot.GetProperty("vipDaysLeft").ValueKind==JsonValueKind.Number?snapshot.GetProperty("vipDaysLeft").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture):"—")}\r\n\r\n记录：{(snapshot.TryGetProperty("createdAt",out JsonElement c)?Js(c,"未记录"):"未记录")}，{(snapshot.TryGetProperty("logout",out JsonElement logout)&&logout.GetBoolean()?"已退出":"仍在线")}，{(snapshot.TryGetProperty("deleted",out JsonElement d)&&d.GetBoolean()?"账号不存在":"账号存在")}，{(snapshot.TryGetProperty("frozen",out JsonElement f)&&f.GetBoolean()?"已冻结":"未冻结")}，{(snapshot.TryGetProperty("abnormal",out JsonElement bad)&&bad.GetBoolean()?"异常":"未异常")}，积分{(snapshot.TryGetProperty("integralCount",out JsonElement n)&&n.ValueKind==JsonValueKind.Number?n.GetInt64().ToString(System.Globalization.CultureInfo.InvariantCulture):"未记录")}，{(snapshot.TryGetProperty("hasDevice",out JsonElement device)&&device.GetBoolean()?"有设备":"无设备")}";}
        search.Click += async (_,_)=>{
            if(broken||busy||!Current())return;
            // A pending transfer is resumed only when the masked form of the typed number equals
            // the journal's targetMask. In that case the stored targetPhone and targetUserId are
            // used instead of the raw input.
            string input=phone.Text.Trim();JsonElement pendingValue=pending??default;bool resume=pending!=null&&VipTransfer.ObfuscatedPhone(input)==pendingValue.GetProperty("targetMask").GetString();
            string targetPhone=resume?pendingValue.GetProperty("targetPhone").GetString()??"":input,userId=resume?pendingValue.GetProperty("targetUserId").GetInt64().ToString(System.Globalization.CultureInfo.InvariantCulture):"";
            // Only new transfers are validated: an 11-digit number starting 13–19 that differs
            // from the source phone. Resumed transfers skip this check because they reuse the
            // stored number.
            if(!resume&&(!Regex.IsMatch(targetPhone,@"^(13|14|15|16|17|18|19)\d{9}$")||targetPhone==source.Phone)){Announce("请输入有效且不同的接收手机号。");return;}
            string token=_userSession!.AccessToken;
            busy=true;search.Enabled=action.Enabled=phone.Enabled=false;page.AcceptButton=null;status.Text="正在查询接收方…";
            // The snapshot is cloned because the preview outlives the call that produced it.
            try{JsonElement snapshot=await Task.Run(async()=>await VipTransfer.PreviewAsync(token,targetPhone,userId));if(!Current())return;preview=snapshot.Clone();Apply(snapshot);status.Text+=resume?"\r\n这是正在进行的转移，请再核对后继续。":"";page.AcceptButton=action;action.Enabled=true;}
            catch(Exception ex){if(Current())Announce("查询失败:"+ex.Message);}
            finally{busy=false;if(Current()){phone.Enabled=!broken;action.Enabled=!broken&&preview!=null;search.Enabled=!broken;}}
        };
        // The transfer runs to completion before this handler returns, so the dialog takes no
        // other input. Back, ControlBox and the busy flag stay off until the call finishes or
        // fails.
        action.Click += (_,_)=>{if(broken||busy||preview==null||!Current())return;string token=_userSession!.AccessToken;busy=true;phone.Enabled=search.Enabled=action.Enabled=back.Enabled=false;page.ControlBox=false;page.AcceptButton=null;Result<bool> result;try{result=Task.Run(async()=>await VipTransfer.ExecuteAsync(token,source.Id,preview.Value,pending,path)).GetAwaiter().GetResult();}catch(Exception ex){result=new Result<bool>{Error=ex.Message};}finally{busy=false;page.ControlBox=true;if(Current())back.Enabled=true;}
            if(result.Ok){completed=true;if(Current()){Announce("VIP转移成功");page.Close();}}else if(Current())Announce("VIP转移失败："+result.Error);
        };
        UpdateActions();
        // When a journal already exists, the recorded transfer is checked and continued as soon as
        // the dialog appears. A default preview is passed, so ExecuteAsync works from the pending
        // record alone.
        page.Shown+=async(_,_)=>{if(pending==null||busy||!Current())return;string token=_userSession!.AccessToken;busy=true;search.Enabled=back.Enabled=false;page.ControlBox=false;status.Text="正在核查已有转移记录…";Result<bool> result;try{result=await Task.Run(async()=>await VipTransfer.ExecuteAsync(token,source.Id,default,pending,path));}catch(Exception ex){result=new Result<bool>{Error=ex.Message};}finally{busy=false;page.ControlBox=true;if(Current())back.Enabled=true;}if(result.Ok){completed=true;if(Current()){Announce("VIP转移成功");page.Close();}}else if(Current())Announce("VIP转移失败："+result.Error);};
        // Returns true only when a transfer or resumption reported success.
        page.ShowDialog(owner);return completed;
    }
    private void ConfigureMainAppearance() {
        MainPageStyle.Mark(this,MainPageStyle.Role.Page);
        MainPageStyle.Mark(_mainPageHost,MainPageStyle.Role.Page);
        foreach(Panel panel in new[]{_haozhuiTab,_haokanTab,_haotingTab,_toolsTab,_mineTab}){panel.Padding=new Padding(12,0,12,12);MainPageStyle.Mark(panel,MainPageStyle.Role.Page);foreach(Control child in panel.Controls)MainPageStyle.Mark(child,MainPageStyle.Role.Page);}
        foreach(Label heading in new[]{_label,_haokanHeading,_musicHeading}){
            MainPageStyle.Mark(heading,MainPageStyle.Role.Heading);heading.Padding=new Padding(12,8,12,6);heading.Height=Math.Max(38,heading.Font.Height+heading.Padding.Vertical);heading.FontChanged+=(_,_)=>heading.Height=Math.Max(38,heading.Font.Height+heading.Padding.Vertical);
        }
        _status.BorderStyle=BorderStyle.None;_status.Height=Math.Max(20,Font.Height+12);MainPageStyle.Mark(_status,MainPageStyle.Role.Secondary);
        MainPageStyle.Mark(_musicNowPlaying,MainPageStyle.Role.Secondary);MainPageStyle.Mark(_mainNavigation,MainPageStyle.Role.Surface);
        _mainNavigation.Width=138;foreach(MainNavigationButton button in _mainNavigationButtons){button.Width=126;button.Height=Math.Max(42,button.Font.Height+16);MainPageStyle.Mark(button,MainPageStyle.Role.Surface);}
    }
    private async Task ShowMusicBatchAddToPlaylistAsync() {
        MusicSong[] songs=_musicResults.Where(MusicClient.IsPlayableMusicResult).ToArray();
        if(songs.Length==0){Announce("当前页没有可加入歌单的歌曲。");return;}
        int generation=Volatile.Read(ref _accountLoginGeneration);
        using var page=new CommandKeyForm{Text="批量加入歌单",Width=560,Height=480,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false};
        var list=new AccessibleCheckList{Dock=DockStyle.Fill,AccessibleName="选择要加入歌单的歌曲",TabIndex=0};
        foreach(var song in songs)list.Items.Add(MusicClient.MusicSongTitle(song),true);
        var status=new Label{Dock=DockStyle.Top,AutoSize=true,Text="选择当前页歌曲后，点击加入歌单。"};
        var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,TabIndex=1};
        Button all=new Button{Text="全选",AutoSize=true,TabIndex=0},none=new Button{Text="取消全选",AutoSize=true,TabIndex=1},add=new Button{Text="加入歌单",AutoSize=true,TabIndex=2},close=new Button{Text="返回",AutoSize=true,DialogResult=DialogResult.Cancel,TabIndex=3};
        all.Click+=(_,_)=>{for(int index=0;index<list.Items.Count;index+=1)list.SetItemChecked(index,true);};
        none.Click+=(_,_)=>{for(int index=0;index<list.Items.Count;index+=1)list.SetItemChecked(index,false);};
        add.Click+=async(_,_)=>{
            var selected=new List<MusicSong>();
            // Checked indices map straight into songs, because the list was filled from songs in
            // the same order.
            for(int index=0;index<list.CheckedIndices.Count;index+=1)selected.Add(songs[list.CheckedIndices[index]]);
            // Left out: a batch add through playlist-id calls nothing holds; the built batch add is
            // the personal playlist window's (ShowPersonalPlaylistsAsync with batchAdding).
#if NEVER_DEFINED_OWNED_PLAYLIST_IDS
            Result<long[]> playlists;
            try{playlists=await MusicClient.OwnedPlaylistIds(_userSession!.AccessToken).ConfigureAwait(true);}
            catch(Exception ex){Announce("暂时无法读取歌单："+ex.Message);return;}
            // The results are dropped if the account changed or the dialog was closed while
            // waiting.
            if(generation!=Volatile.Read(ref _accountLoginGeneration)||page.IsDisposed)return;
            if(!playlists.Ok||playlists.Data==null||playlists.Data.Length==0){Announce(playlists.Error.Length>0?"暂时无法创建或选择歌单："+playlists.Error:"请先创建歌单。");return;}
            status.Text="正在加入歌单…";Result<BatchResult> result;
            // All owned playlist IDs are passed, with a final argument of at most 4.
            try{result=await MusicClient.AddSongsToPlaylists(_userSession!.AccessToken,playlists.Data,selected,0,Math.Min(4,playlists.Data.Length)).ConfigureAwait(true);}
            catch(OperationCanceledException){return;}
            catch(Exception ex){result=new Result<BatchResult>{Error=ex.Message};}
            if(generation!=Volatile.Read(ref _accountLoginGeneration)||page.IsDisposed)return;
            string detail=result.Data==null?result.Error:$"成功 {result.Data.Succeeded} 首，失败 {result.Data.Failed} 首。";
            status.Text=result.Ok?detail:"歌单修改失败。";ThemedMessageBox.Show(page,detail,"歌单",MessageBoxButtons.OK,MessageBoxIcon.Information);
#else
            // The songs go into a playlist the account picks in the personal playlist window, as
            // long as the account and this dialog stay.
            await ShowPersonalPlaylistsAsync(parent:page,batchAdding:selected,stillNeeded:()=>generation==Volatile.Read(ref _accountLoginGeneration)&&!page.IsDisposed);
#endif
        };
        actions.Controls.AddRange(new Control[]{all,none,add,close});
        page.Controls.Add(list);page.Controls.Add(status);page.Controls.Add(actions);page.CancelButton=close;
        page.Shown+=(_,_)=>{if(list.Items.Count>0)list.SelectedIndex=0;};
        ApplyTheme(page);page.ShowDialog(this);await Task.CompletedTask;
    }
    private void AttachBetaUpdates(Form about,Button button) {
        // The button stays hidden until a check finds a version. Checks and downloads are tied to
        // the login generation at attach time and stop when the about form closes.
        button.Visible=false;int generation=_accountLoginGeneration;CancellationTokenSource lifetime=new();HttpResponseMessage? download=null;
        var timer=new System.Windows.Forms.Timer{Interval=15000};bool checking=false,busy=false;
        // The timer polls every 15 s. The checking flag skips a tick while the previous check is
        // still running, and errors leave the button state unchanged.
        timer.Tick+=async(_,_)=>{if(checking||generation!=_accountLoginGeneration)return;checking=true;try{var result=await UpdateClient.CheckAvailableUpdate(generation,_musicApiBaseUrl,lifetime.Token).ConfigureAwait(true);if(generation!=_accountLoginGeneration)return;bool available=result.Ok&&result.Data?.Available==true;if(available)button.Text="更新到 "+result.Data!.Version!;button.Visible=available;}catch(Exception){}finally{checking=false;}};
        about.Shown+=(_,_)=>timer.Start();
        about.FormClosed+=(_,_)=>{timer.Stop();timer.Dispose();lifetime.Cancel();download?.Dispose();};
        button.Click+=async(_,_)=>{
            if(busy||generation!=_accountLoginGeneration||_appClosing){return;}busy=true;button.Enabled=false;UpdatePrepareResult? result=null;bool startedApply=false;
            try{
                var downloaded=await UpdateClient.Download(generation,_musicApiBaseUrl,lifetime.Token).ConfigureAwait(true);download=downloaded.Data!;
                // A failed first download is disposed and tried once more before the error is
                // shown.
                if(downloaded.Ok==false){(download as IDisposable)?.Dispose();downloaded=await UpdateClient.Download(generation, _musicApiBaseUrl, lifetime.Token).ConfigureAwait(true);download=downloaded.Data!;}
                var stage=UpdateClient.AllocateStage();
                if(!downloaded.Ok){stage.TryDelete();MessageBox.Show(this,downloaded.Error.Length>0?downloaded.Error:"下载失败，请稍后重试。","测试版更新");return;}
                // If Prepare throws, the stage directory is deleted before the exception is
                // reported.
                try{result=await UpdateClient.Prepare(generation,_dataStore.DataDir,download,stage,lifetime.Token).ConfigureAwait(true);}catch{stage.TryDelete();throw;}
            }catch(Exception ex){MessageBox.Show(this,"下载失败："+ex.Message,"测试版更新");return;}finally{(download as IDisposable)?.Dispose();download=null;}
            if(result is null||!result.Ok||generation!=_accountLoginGeneration||lifetime.IsCancellationRequested){MessageBox.Show(this,"下载失败，请稍后重试。","测试版更新");return;}
            // Installation continues only if every running operation agrees to shut down.
            // Otherwise the staged update stays prepared and the user is asked to retry.
            if(!await PrepareShutdown("更新")){MessageBox.Show(this,"当前仍有正在进行的操作，请稍后重试更新。","测试版更新");return;}
            // startedApply is set before StartVerifiedApply. Once applying may have begun, a later
            // exception no longer rolls the prepared update back or ends the shutdown.
            try{result=await UpdateClient.VerifyPreparedAfterShutdown(generation,_dataStore.DataDir,result.Target,result.Config).ConfigureAwait(true);startedApply=true;UpdateClient.StartVerifiedApply(result.Target,result.Config,result.Journal,_dataStore.DataDir);}
            catch(Exception ex){if(!startedApply){UpdateClient.RollbackPreparedBeforeApply(result.Config,_dataStore.DataDir);EndShutdown();}MessageBox.Show(this,"更新准备失败："+ex.Message+"，请稍后重试。","测试版更新");return;}
            // After the apply has started, the app marks itself closing and exits at once.
            _appClosing=true;Close();Environment.Exit(0);
        };
    }
    /// <summary>
    /// A missing or blank username maps to "guest".
    /// </summary>
    private string ClockAccount=>_userSession?.Username.Trim() is {Length:>0} account?account:"guest";
    private string ClockAccountPath(string owner,out bool useLegacySettings) {
        // The account name is hashed to 64 lowercase hex characters, so file names never contain
        // the raw username.
        string id=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).ToLowerInvariant();
        string marker=Path.Combine(_dataStore.DataDir,"clock-legacy-owner.txt");
        string current=File.Exists(marker)?File.ReadAllText(marker):"";
        // The marker file records which account owns the pre-account settings and timer data. The
        // first signed-in account claims it, and only that account, or any account while it is
        // unclaimed, uses the legacy settings.
        useLegacySettings=current.Length==0||current==id;
        // Once the marker is claimed, guest gets a "-new" file, so a later guest does not reuse
        // data already migrated to the claiming account.
        string path=Path.Combine(_dataStore.DataDir,"clock-timer-"+id+(owner=="guest"&&current.Length>0?"-new":"")+".json");
        if(File.Exists(path))return path;
        string guest=Path.Combine(ClockTimerRuntime.Root,"timer.json");
        if(owner!="guest"&&current.Length==0){Directory.CreateDirectory(_dataStore.DataDir);WriteClockMigrationFile(marker,Encoding.UTF8.GetBytes(id));current=id;}
        // The claiming account also adopts an older guest file stored in the data directory, if
        // one exists.
        if(owner!="guest"&&current==id){
            string oldGuest=Path.Combine(_dataStore.DataDir,"clock-timer-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("guest"))).ToLowerInvariant()+".json");
            if(File.Exists(oldGuest))guest=oldGuest;
        }
        // A run in progress during migration is paused at its last checkpoint and closed as "中断"
        // with zero extra time. Sync state is cleared, so the migrated data is sent as fresh local
        // changes.
        if((current.Length==0||current==id)&&File.Exists(guest)){var migrated=JsonSerializer.Deserialize<ClockTimerState>(File.ReadAllText(guest))??throw new IOException("旧计时数据无效。");if(migrated.Run is {} oldRun){migrated.Run=oldRun with{Paused=true,Accumulated=oldRun.Checkpoint};migrated.Finish("中断",0,DateTimeOffset.Now.ToUnixTimeMilliseconds());}migrated.Sync=null;WriteClockMigrationFile(path,JsonSerializer.SerializeToUtf8Bytes(migrated));}
        return path;
    }
    private static void WriteClockMigrationFile(string path,byte[] bytes) {
        string temporary=path+".migration";
        // The bytes are flushed to disk before the move, so the target either is absent or holds
        // complete data. File.Move fails if the target already exists, and finally removes any
        // leftover temporary file.
        try{using(FileStream stream=new(temporary,FileMode.Create,FileAccess.Write)){stream.Write(bytes);stream.Flush(true);}File.Move(temporary,path);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    private void ApplyClockSettings(ClockTimerStore store,bool deferred=false) {
        JsonObject clock=store.Clock;
        // All four clock keys must be present in the store. A missing key throws here rather than
        // falling back to a default.
        AppSettings next=_settings with{ClockAutomaticScheme=clock["scheme"]!.GetValue<int>(),ClockStartHour=clock["start"]!.GetValue<int>(),ClockEndHour=clock["end"]!.GetValue<int>(),ClockTwelveHour=clock["twelve"]!.GetValue<bool>()};
        // A deferred save failure is reported only if the same runtime, store, settings object,
        // login generation and user are still current. Otherwise the message would land on an
        // unrelated session.
        if(next!=_settings){_settings=next;if(deferred){var runtime=_clockTimer;var account=_userSession;int generation=Volatile.Read(ref _accountLoginGeneration);_dataStore.SaveSettingsDeferred(next,error=>{if(!_appClosing&&runtime!=null&&ReferenceEquals(runtime,_clockTimer)&&ReferenceEquals(runtime.Store,store)&&ReferenceEquals(_settings,next)&&generation==Volatile.Read(ref _accountLoginGeneration)&&(account==null?_userSession==null:IsCurrentUserSession(account)))runtime.Error="时钟设置保存失败，请检查存储后重新保存设置。";});}else _dataStore.SaveSettings(_settings);ReconcileHaozhuiClockSchedule(false);}
    }
    private async Task CaptureClockSettingsAsync() {
        string owner=ClockAccount;int generation=Volatile.Read(ref _accountLoginGeneration);
        JsonObject desired=new(){["scheme"]=_settings.ClockAutomaticScheme,["start"]=_settings.ClockStartHour,["end"]=_settings.ClockEndHour,["twelve"]=_settings.ClockTwelveHour};
        var runtime=await PrepareClockTimerAsync();
        bool Current()=>!_appClosing&&ReferenceEquals(runtime,_clockTimer)&&owner==ClockAccount&&generation==Volatile.Read(ref _accountLoginGeneration);
        // The clock settings are written into the synced store first. Settings are applied and
        // saved only after that, and a change of account or runtime meanwhile cancels the rest.
        await Task.Run(()=>runtime.Store.Change(current=>current.Clock=(JsonObject)desired.DeepClone()));
        if(!Current())throw new OperationCanceledException();
        ApplyClockSettings(runtime.Store,true);await _dataStore.SaveSettingsAsync(_settings);
        if(!Current())throw new OperationCanceledException();
    }
    private void QueueClockSync() {
        if(IsDisposed||_appClosing)return;
        if(InvokeRequired) {
            try{BeginInvoke(new Action(QueueClockSync));}catch(InvalidOperationException){}
            return;
        }
        // Each call bumps the queue generation, so only the most recent request keeps waiting.
        int generation=++_clockSyncQueue;
        async void Begin() {
            if(IsDisposed||_appClosing||generation!=_clockSyncQueue)return;
            // The loop waits up to 60 × 500 ms = 30 s for a session and for any running sync to
            // finish. One final attempt is made after that.
            for(int attempt=0;attempt<60;attempt+=1) {
                if(_userSession!=null&&!_clockSyncBusy){_=SyncClockAsync();return;}
                try{await Task.Delay(500);}catch(Exception){return;}
                if(IsDisposed||_appClosing||generation!=_clockSyncQueue)return;
            }
            if(!IsDisposed&&!_appClosing&&generation==_clockSyncQueue&&_userSession!=null&&!_clockSyncBusy)_=SyncClockAsync();
        }
        Begin();
    }
    private async void ClockAccountChanged(){
        if(InvokeRequired){BeginInvoke(new Action(ClockAccountChanged));return;}
        if(_clockTimer!=null&&_clockTimerOwner==ClockAccount)return;
        string owner=ClockAccount;int generation=Volatile.Read(ref _accountLoginGeneration);
        bool Current()=>!_appClosing&&!IsDisposed&&owner==ClockAccount&&generation==Volatile.Read(ref _accountLoginGeneration);
        try{await PrepareClockTimerAsync();}catch(OperationCanceledException){return;}catch(Exception ex){if(Current())Announce("时钟账号数据读取失败："+ex.Message);}
        if(!Current())return;
        _=SyncClockAsync();SyncReadingAsync();
    }
    private async Task SyncClockAsync() {
        if(_clockSyncBusy||_smokeTestMode||_appClosing||_userSession==null)return;
        _clockSyncBusy=true;var owner=_userSession!;
        int generation=Volatile.Read(ref _accountLoginGeneration);ClockTimerRuntime? runtime=null;
        bool Current()=>ReferenceEquals(owner,_userSession)&&owner.Username==ClockAccount&&!_smokeTestMode&&!_appClosing&&generation==Volatile.Read(ref _accountLoginGeneration);
        // At most 16 rounds are run per call. Custom sounds are uploaded first, and each sound
        // value is replaced with its SHA-256 hash, so the server sees only hashes. If more remains
        // after 16 rounds, the IOException ends in the unsynced status while local edits are kept.
        try{runtime=await PrepareClockTimerAsync();runtime.SyncStatus="正在同步…";bool conflict=false;for(int rounds=0;rounds<16;rounds+=1){if(!Current())return;var request=await Task.Run(()=>runtime.Store.SyncRequest());if(!Current())return;foreach(var operation in request["operations"]!.AsArray()){var op=operation!.AsObject();if(op["key"]!.GetValue<string>().StartsWith("sound.")){string name=op["value"]!.GetValue<string>();if(name!=null&&name.Length>0){byte[]bytes=await Task.Run(()=>{using var stream=File.OpenRead(ClockTimerAudio.Custom(name));_=ClockTimerAudio.WaveDuration(stream);return File.ReadAllBytes(ClockTimerAudio.Custom(name));});string hash=Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();await ClockSoundTransfer.Upload(Post,hash,bytes);op["value"]=hash;}}}var reply=await Post("/api/clock/sync",request);foreach(var entry in reply["entries"]!.AsObject())if(entry.Key.StartsWith("sound.")){string hash=entry.Value!["value"]!.GetValue<string>();if(hash!=null&&hash.Length>0)await ClockSoundTransfer.Download(Post,hash);}if(!Current())return;await Task.Run(()=>runtime.Store.Accept(request,reply));if(!Current())return;ApplyClockSettings(runtime.Store,true);conflict|=reply["conflicts"]!.AsArray().Count>0;if(!reply["more"]!.GetValue<bool>()&&!runtime.Store.HasPendingSync){runtime.SyncStatus=conflict?"已同步；冲突项采用云端较新的修改。":"已同步";return;}}throw new IOException("同步记录较多，将继续同步。");}
        catch{if(Current()&&runtime!=null)runtime.SyncStatus="暂未同步，已保留本机修改；联网后自动重试。";}finally{_clockSyncBusy=false;if(!Current()&&_userSession!=null&&!_appClosing)QueueClockSync();}
    }
    private void RetireClockTimer() {
        var form=_clockTimerForm;_clockTimerForm=null;var runtime=_clockTimer;_clockTimer=null;_clockTimerOwner="";
        // Retirement tasks are combined, so an earlier retirement that is still running is awaited
        // together with the new one.
        if(runtime!=null){runtime.Store.Changed-=QueueClockSync;var task=runtime.RetireAsync();_clockRetirement=_clockRetirement==null?task:Task.WhenAll(_clockRetirement,task);}
        form?.Close();
    }
    private bool HandleClockTimerShortcut(Keys keys){foreach(string action in new[]{ShortcutTimerStart,ShortcutTimerStop,ShortcutTimerReport})if(ShortcutMatches(action,keys)){ExecuteClockTimerControl(action);return true;}return false;}
    private async void ExecuteClockTimerControl(string action){
        if(_appClosing||_startupGate!=null||_timerCommandBusy||_timerShortcutCapture)return;_timerCommandBusy=true;
        try{var runtime=await PrepareClockTimerAsync();if(runtime.Busy)return;if(action==ShortcutTimerReport){runtime.ReportStatus();return;}
        // Start never begins a second run. With a run active it only reports status. Otherwise it
        // uses the selected project, or the first one if none is selected.
        if(action==ShortcutTimerStart){if(runtime.Store.Current!=null)runtime.ReportStatus();else{var(projects,selectedId,stopwatch)=runtime.Store.Catalog;var project=projects.FirstOrDefault(item=>item.Id==selectedId)??projects.FirstOrDefault();if(project==null)Announce("请先在好追时钟添加计时项目。");else await runtime.Start(project,stopwatch);}return;}
        // Stopping goes through the open clock window's confirmation when there is one. Otherwise
        // a temporary form is created just to show the confirmation.
        if(action==ShortcutTimerStop){if(runtime.Store.Current==null)runtime.ReportStatus();else if(_clockTimerForm is{IsDisposed:false}existing)existing.ConfirmStop();else using(var stopForm=new ClockTimerForm(runtime,ShowHaozhuiClockChimeSettings))using(var confirmation=stopForm.CreateStopConfirmation())confirmation?.ShowDialog(Form.ActiveForm??this);}
        }
        catch(OperationCanceledException){}
        catch(Exception ex){if(!_appClosing&&!IsDisposed)Announce("计时操作失败："+ex.Message);}finally{_timerCommandBusy=false;}
    }
    private async void ShowHaozhuiClockDialog() {
        if(_clockTimerForm is{IsDisposed:false}existing){existing.Activate();return;}
        if(_clockDialogOpening||_appClosing||IsDisposed)return;
        _clockDialogOpening=true;int pageIndex=_mainNavigationIndex;object? selectedTool=_toolsList.SelectedItem;
        // The dialog opens only if the user is still on the same page and tool that was selected
        // when opening began.
        bool Current()=>!_appClosing&&!IsDisposed&&_mainNavigationIndex==pageIndex&&Equals(_toolsList.SelectedItem,selectedTool);
        // _clockTimerForm is cleared only if it still refers to this form, so a newer window is
        // never forgotten.
        try{var runtime=await PrepareClockTimerAsync();if(!Current())return;SyncClockAsync();using var form=new ClockTimerForm(runtime,ShowHaozhuiClockChimeSettings,ShowShortcutSettingsDialog,HandleClockTimerShortcut);_clockTimerForm=form;try{form.ShowDialog(this);}finally{if(ReferenceEquals(_clockTimerForm,form))_clockTimerForm=null;}}
        catch(OperationCanceledException){}catch(Exception ex){if(!_appClosing&&!IsDisposed&&Current())ThemedMessageBox.Show(this,"无法读取或保存计时数据，原数据已保留。"+ex.Message,"好追时钟",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);}finally{_clockDialogOpening=false;}
    }
    /// <summary>
    /// The previous search is cancelled, and its ID can no longer match the new request.
    /// </summary>
    private int NextMusicSearchRequest(){_musicSearchCts?.Cancel();return ++_musicSearchRequestId;}
    private int NextVideoSearchRequest(){_videoSearchCts?.Cancel();return ++_videoSearchRequestId;}
    private string DownloadOrganizationForTask=>string.IsNullOrEmpty(_activeDownloadOrganization)?DownloadPathPolicy.NormalizeOrganization(_settings?.MusicDownloadOrganization):_activeDownloadOrganization;
    private string DownloadRootForTask=>_activeDownloadRootDir.Length>0?_activeDownloadRootDir:ResolveDownloadRootDir(_settings);
    public string PlayerBackend => _playerBackend;
    public string SmokeStatus => $"backend={_playerBackend}, processAlive={_playerProcess?.HasExited == false}";
    public bool IsPlayingActive => IsPlayingActiveInternal();
    public int CurrentLiveLineIndexForSmokeTest => _currentLiveLineIndex;
    public int LiveAutoSwitchGenerationForSmokeTest => _liveAutoSwitchGeneration;
    public Rectangle PlayerVideoScreenBoundsForSmokeTest => _playerForm?.VideoScreenBounds ?? Rectangle.Empty;
    public string LiveFrameWatchStatusForSmokeTest => $"state={_liveFrameWatchState},probes={_liveFrameWatchProbeCount},unchangedMs={_liveFrameWatchUnchangedMs},black={_liveFrameWatchBlackCount},switch={_lastLiveSwitchOutcome}";
    public void PrepareForSmokeTest()=>_smokeTestMode=true;
    public async Task<(bool Observed,bool Buffering)> LiveBufferingStatusForSmokeTestAsync() {
        // Buffering is observable only with the mpv backend and a known IPC path. Any failure is
        // reported as not observed.
        if(_playerBackend!="mpv"||string.IsNullOrWhiteSpace(_mpvIpcPath))return (false,false);
        try{return(true,await IsMpvBufferingAsync(_mpvIpcPath,CancellationToken.None).ConfigureAwait(false));}catch{return(false,false);}
    }
    public void BringPlayerToFrontForSmokeTest() {
        if(_playerForm==null||_playerForm.IsDisposed)return;if(_playerForm.WindowState==FormWindowState.Minimized)_playerForm.WindowState=FormWindowState.Normal;
        _playerForm.TopMost=true;_playerForm.Show();_playerForm.BringToFront();_playerForm.Activate();SetForegroundWindow(_playerForm.Handle);
    }
}
