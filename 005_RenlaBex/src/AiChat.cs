/*
 * Keeps a local AI chat history and turns it into size-limited requests. It also provides a dialog
 * that lists, pages, creates, opens and deletes server-side AI conversations. BuildRequest checks
 * a new message, trims the history to fit the limits and keeps at most one image. AddExchange
 * re-checks that request with ValidateRequest before storing the user message and the answer. The
 * list form sends its server calls through the account's RequestAsync with a lifetime token, uses
 * _busy so one operation runs at a time, and rechecks Current after awaits before changing state.
 */
using System.Buffers;
using System.Text;
namespace RenlaBex;
public sealed class AiChatSession{
 /// <summary>
 /// Holds user/assistant pairs added by AddExchange and is capped at 40 entries, so a trim never
 /// splits a pair.
 /// </summary>
 readonly List<AiChatMessage> _history=new();
 public static IReadOnlyList<string> Models{get;}=Array.AsReadOnly(new[]{"glm-4-flash","glm-4.6v-flash","glm-4v-flash"});
 public IReadOnlyList<AiChatMessage> Rows=>_history.AsReadOnly();
 public static bool SupportsImages(string model)=>model is "glm-4.6v-flash" or "glm-4v-flash";
 public static bool RequiresImage(string model)=>model=="glm-4v-flash";
 public AiChatRequest BuildRequest(string model,string text,string? imageDataUrl=null,bool allowServerImage=false){
  text=(text??"").Trim();
  if(!Models.Contains(model))throw new InvalidOperationException("请选择支持的 AI 模型。");
  if(text.Length==0)throw new InvalidOperationException("请输入消息内容。");
  if(TextLength(text)>4000)throw new InvalidOperationException("每条消息最多4000字。");
  imageDataUrl=string.IsNullOrEmpty(imageDataUrl)?null:imageDataUrl;
  if(imageDataUrl!=null&&!SupportsImages(model))throw new InvalidOperationException("这个模型仅支持文字，请先移除图片。");
  if(imageDataUrl!=null)ValidateImage(imageDataUrl);
  // AddExchange never caps answer length, so each stored text is cut to 4000 code points to stay
  // within ValidateRequest's per-message limit.
  var all=_history.Select(m=>m with{Text=ContextText(m.Text)}).ToList();all.Add(new AiChatMessage("user",text,imageDataUrl));
  int imageIndex=all.FindLastIndex(m=>m.ImageDataUrl!=null);
  // With 40 stored entries plus the new message, the count is 41 and start is 22, giving 19
  // messages. An odd count makes start even, so the window begins with a user message.
  int start=Math.Max(0,all.Count-19);
  // Drops the oldest pair while the window is over 24000 code points, but keeps at least the new
  // message. With 41 entries, start can rise to 40 and leave only that message.
  while(all.Skip(start).Sum(m=>TextLength(m.Text))>24000&&start+2<all.Count){start+=2;}
  // An image index below start means the only image fell out of the window.
  if(RequiresImage(model)&&imageIndex<start&&!allowServerImage)throw new InvalidOperationException("这个模型需要图片，请重新添加图片。");
  // Keeps just the latest image, and none for text-only models.
  for(int i=start;i<all.Count;i++)if(!SupportsImages(model)||i!=imageIndex)all[i]=all[i] with{ImageDataUrl=null};
  return new AiChatRequest(model,all.Skip(start).ToArray());
 }
 /// <summary>
 /// TextLength(answer) is called only for its lone-surrogate check. When the new user message
 /// carries an image, earlier images are cleared, so the history never holds more than one image.
 /// </summary>
 public void AddExchange(AiChatRequest request,string answer){ValidateRequest(request);if(string.IsNullOrWhiteSpace(answer))throw new InvalidOperationException("AI 暂未返回有效内容，请重试。");TextLength(answer);var user=request.Messages[^1];if(user.ImageDataUrl!=null)for(int i=0;i<_history.Count;i++)_history[i]=_history[i] with{ImageDataUrl=null};_history.Add(user);_history.Add(new AiChatMessage("assistant",answer,null));if(_history.Count>40)_history.RemoveRange(0,_history.Count-40); }
 public void Clear()=>_history.Clear();
 /// <summary>
 /// Mirrors BuildRequest's output rules: an odd count from 1 to 19, roles alternating from user,
 /// per-text and total length limits, and one image at most, on a user message.
 /// </summary>
 internal static void ValidateRequest(AiChatRequest? request,bool allowServerImage=false){if(request==null||!Models.Contains(request.Model)||request.Messages.Count<1||request.Messages.Count>19||request.Messages.Count%2==0)throw new InvalidOperationException("AI 消息内容无效，请重新发送。");int totalTextLength=0,imageCount=0;for(int i=0;i<request.Messages.Count;i++){var message=request.Messages[i];if(message==null||message.Role!=(i%2==0?"user":"assistant")||string.IsNullOrWhiteSpace(message.Text))throw new InvalidOperationException("AI 消息内容无效，请重新发送。");int textLength=TextLength(message.Text);totalTextLength+=textLength;if(textLength>4000||totalTextLength>24000)throw new InvalidOperationException("AI 消息过长，请清空后重新发送。");if(message.ImageDataUrl!=null){if(message.Role!="user"||!SupportsImages(request.Model)||++imageCount>1)throw new InvalidOperationException("图片内容无效，请重新添加图片。");ValidateImage(message.ImageDataUrl);}}if(RequiresImage(request.Model)&&imageCount==0&&!allowServerImage)throw new InvalidOperationException("这个模型需要图片，请先添加图片。");}
 /// <summary>
 /// Counts code points rather than UTF-16 units, so "a😀" counts as 2. An unpaired surrogate throws.
 /// </summary>
 static int TextLength(string text){int n=0;for(int index=0;index<text.Length;n++){int used=char.IsSurrogatePair(text,index)?2:1;if(used==1&&char.IsSurrogate(text[index]))throw new InvalidOperationException("消息含有无效字符，请重新输入。");index+=used;}return n;}
 /// <summary>
 /// Cuts the text after its first 4000 code points without splitting a surrogate pair.
 /// </summary>
 static string ContextText(string text){int n=0,length=0;while(length<text.Length){if(n++==4000)break;length+=char.IsSurrogatePair(text,length)?2:1;}return text[..length];}
 /// <summary>
 /// The length cap is the base64 size of 2 MiB, 699051*4 = 2796204, plus 96 for the prefix.
 /// Re-encoding the decoded bytes must reproduce the data exactly, which rejects non-canonical
 /// base64. FormatException is turned into the same user-facing error.
 /// </summary>
 static void ValidateImage(string image){string? prefix=new[]{"data:image/jpeg;base64,","data:image/png;base64,","data:image/webp;base64,"}.FirstOrDefault(p=>image.StartsWith(p,StringComparison.Ordinal));if(prefix==null||image.Length>(2_097_152+2)/3*4+96)throw new InvalidOperationException("图片内容无效或过大，请重新选择。");try{string data=image[prefix.Length..];byte[] bytes=Convert.FromBase64String(data);if(bytes.Length==0||bytes.Length>2_097_152||Convert.ToBase64String(bytes)!=data)throw new FormatException();}catch(FormatException){throw new InvalidOperationException("图片内容无效或过大，请重新选择。");}}
}
internal sealed class AiConversationListForm:ThemedForm{
 readonly AiConversationAccount _account;readonly Action<string>? _sound;readonly Func<long,string?> _model;readonly Action<long,string> _modelChanged;readonly ListBox _list=new(){Name="conversations",Dock=DockStyle.Fill,AccessibleName="AI会话",IntegralHeight=false,HorizontalScrollbar=true,TabIndex=0};
 readonly Button _new=new(){Text="新建会话",AccessibleName="新建会话",AutoSize=true,TabIndex=0},_open=new(){Text="打开会话",AccessibleName="打开会话",AutoSize=true,TabIndex=1},_delete=new(){Text="删除会话",AccessibleName="删除会话",AutoSize=true,TabIndex=2},_refresh=new(){Text="刷新列表",AccessibleName="刷新列表",AutoSize=true,TabIndex=3},_older=new(){Text="更早会话",AccessibleName="更早会话",AutoSize=true,TabIndex=4};
 /// <summary>
 /// _beforeId is the paging cursor from the last load; 0 disables the older-page button.
 /// </summary>
 readonly Label _status=new(){Text="正在读取会话。",AutoSize=true,TabStop=false,Dock=DockStyle.Bottom};readonly List<AiConversation> _items=[];long _beforeId;bool _busy;readonly CancellationTokenSource _lifetime=new();
 internal AiConversationListForm(AiConversationAccount account,Action<string>? sound=null,Func<long,string?>? model=null,Action<long,string>? modelChanged=null){
  _account=account;_sound=sound;_model=model??(_=>null);_modelChanged=modelChanged!;
  Text="AI会话";Size=new Size(780,530);MinimumSize=new Size(600,400);StartPosition=FormStartPosition.CenterParent;AutoScaleMode=AutoScaleMode.Font;
  var close=new Button{Text="关闭",AccessibleName="关闭",AutoSize=true,TabIndex=5,DialogResult=DialogResult.Cancel};var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,TabStop=false,TabIndex=1};buttons.Controls.AddRange(new Control[]{_new,_open,_delete,_refresh,_older,close});
  Controls.Add(_list);Controls.Add(_status);Controls.Add(buttons);CancelButton=close;
  _new.Click+=async(_,_)=>await CreateAsync();_open.Click+=(_,_)=>OpenSelected();_delete.Click+=async(_,_)=>await DeleteSelectedAsync();_refresh.Click+=async(_,_)=>await LoadAsync(false);_older.Click+=async(_,_)=>await LoadAsync(true);_list.SelectedIndexChanged+=(_,_)=>UpdateButtons();
  // Enter opens the selection and Delete asks before deleting. A single left click on an item
  // opens it straight away.
  _list.KeyDown+=async(_,e)=>{if(e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;OpenSelected();}else if(e.KeyData==Keys.Delete){e.Handled=e.SuppressKeyPress=true;await DeleteSelectedAsync();}};_list.MouseClick+=(_,e)=>{if(e.Button==MouseButtons.Left&&_list.IndexFromPoint(e.Location)>=0)OpenSelected();};Shown+=async(_,_)=>{_list.Focus();await LoadAsync(false);};FormClosing+=(_,_)=>_lifetime.Cancel();UpdateButtons();
 }
 /// <summary>
 /// False once the form is closing or disposed, or when the account is no longer the current one.
 /// Async handlers check this after each await.
 /// </summary>
 bool Current=>!IsDisposed&&!Disposing&&!_lifetime.IsCancellationRequested&&_account.IsCurrent;AiConversation? Selected=>_list.SelectedItem as AiConversation;
 void UpdateButtons(){bool ready=!_busy&&Current;_new.Enabled=_refresh.Enabled=ready;_open.Enabled=_delete.Enabled=ready&&Selected!=null;_older.Enabled=ready&&_beforeId>0;}
 /// <summary>
 /// Keeps the selected item and the top visible row by Id across the refresh. If an Id is no longer
 /// present, FindIndex gives -1, which clears the selection or scrolls back to the top.
 /// </summary>
 void Render(long selectedId=0){if(selectedId==0)selectedId=Selected?.Id??0;long topId=_list.Items.Count>0?((AiConversation)_list.Items[_list.TopIndex]).Id:0;_list.BeginUpdate();try{DesktopListRefresh.UpdateRows(_list,_items.Cast<object>().ToArray());_list.SelectedIndex=_items.FindIndex(i=>i.Id==selectedId);if(_list.Items.Count>0)_list.TopIndex=Math.Max(0,_items.FindIndex(i=>i.Id==topId));}finally{_list.EndUpdate();}_status.Text=_items.Count==0?"暂无会话，可新建会话。":$"已读取 {_items.Count} 个会话。";}
 /// <summary>
 /// Errors from a banned account leave the status unchanged.
 /// </summary>
 void Failed(Exception error){if(error is HaoZhuiApiClient.ApiException{IsAccountBanned:true})return;_status.Text="操作未完成："+error.Message;}
 /// <summary>
 /// A refresh replaces the list, while older=true adds the next page. Items are de-duplicated by Id
 /// and sorted by Id, newest first, before NextBeforeId becomes the new cursor.
 /// </summary>
 internal async Task LoadAsync(bool older){if(_busy||!Current||(older&&_beforeId==0))return;_busy=true;UpdateButtons();long selected=Selected?.Id??0;try{var page=await _account.RequestAsync((s,t)=>_account.Api.ListAiConversationsAsync(s,older?_beforeId:0,t),_lifetime.Token);if(!Current)return;if(!older)_items.Clear();foreach(var item in page.Items){_items.RemoveAll(i=>i.Id==item.Id);_items.Add(item);}_items.Sort((a,b)=>b.Id.CompareTo(a.Id));_beforeId=page.NextBeforeId;Render(selected);}catch(Exception e){if(Current)Failed(e);}finally{_busy=false;if(!IsDisposed)UpdateButtons();}}
 /// <summary>
 /// The name limit counts code points through the UTF-32 byte count divided by 4. The new
 /// conversation goes to the top, is selected, and opens once _busy is cleared.
 /// </summary>
 internal async Task CreateAsync(){if(_busy||!Current)return;using var prompt=new ThemedForm{Name="newConversation",Text="新建会话",ClientSize=new Size(420,150),AutoScaleMode=AutoScaleMode.Font,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false};var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(12),AutoScroll=true};var name=new TextBox{Name="conversationName",AccessibleName="会话名称",Dock=DockStyle.Top,TabIndex=0};var ok=new Button{Text="创建",AccessibleName="创建",AutoSize=true,TabIndex=0};var cancel=new Button{Text="取消",AccessibleName="取消",AutoSize=true,TabIndex=1,DialogResult=DialogResult.Cancel};var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,TabIndex=1};buttons.Controls.AddRange(new Control[]{ok,cancel});layout.Controls.Add(new Label{Text="会话名称（1至30个字）",AutoSize=true,TabStop=false});layout.Controls.Add(name);layout.Controls.Add(buttons);prompt.Controls.Add(layout);prompt.AcceptButton=ok;prompt.CancelButton=cancel;ok.Click+=(_,_)=>{string entered=name.Text.Trim();if(entered.Length==0||Encoding.UTF32.GetByteCount(entered)/4>30){ThemedMessageBox.Show(prompt,"请输入1至30个字的会话名称。","新建会话",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);name.Focus();return;}prompt.DialogResult=DialogResult.OK;};prompt.Shown+=(_,_)=>name.Focus();if(prompt.ShowDialog(this)!=DialogResult.OK||!Current){if(Current)_new.Focus();return;}string title=name.Text.Trim();_busy=true;UpdateButtons();AiConversation? created=null;try{created=await _account.RequestAsync((s,t)=>_account.Api.CreateAiConversationAsync(s,t,title),_lifetime.Token);if(!Current)return;_items.Insert(0,created);Render(created.Id);}catch(Exception e){if(Current)Failed(e);}finally{_busy=false;if(!IsDisposed)UpdateButtons();}if(created!=null&&Current)OpenSelected();
 }
 /// <summary>
 /// Shows the chat modally with the model stored for this conversation. The list entry is replaced
 /// with the chat's CloudConversation, if one is present, so the title and other details are
 /// refreshed.
 /// </summary>
 internal void OpenSelected(){if(_busy||!Current||Selected is not {} conversation)return;using var chat=new AiChatForm(_account,conversation,_sound,_model(conversation.Id),choice=>_modelChanged?.Invoke(conversation.Id,choice),null);chat.ShowDialog(this);if(!Current)return;int index=_items.FindIndex(i=>i.Id==conversation.Id);if(index>=0&&chat.CloudConversation is {} updated)_items[index]=updated;Render(conversation.Id);UpdateButtons();_list.Focus();
 }
 /// <summary>
 /// After the delete, the item at the same position is selected, clamped to the end of the list, so
 /// focus stays near the removed entry.
 /// </summary>
 internal async Task DeleteSelectedAsync(){if(_busy||!Current||Selected is not {} conversation)return;if(ThemedMessageBox.Show(this,$"删除会话“{conversation.Title}”及其全部消息？","删除会话",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;if(!Current)return;_busy=true;UpdateButtons();try{await _account.RequestAsync((s,t)=>_account.Api.DeleteAiConversationAsync(s,conversation.Id,t),_lifetime.Token);if(!Current)return;int removedAt=_items.FindIndex(i=>i.Id==conversation.Id);_items.RemoveAll(i=>i.Id==conversation.Id);Render();if(_items.Count>0)_list.SelectedIndex=Math.Min(Math.Max(0,removedAt),_items.Count-1);_list.Focus();}catch(Exception e){if(Current)Failed(e);}finally{_busy=false;if(!IsDisposed)UpdateButtons();}
 }
 /// <summary>
 /// Cancels any pending requests before disposing the token source.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){if(!_lifetime.IsCancellationRequested)_lifetime.Cancel();_lifetime.Dispose();}base.Dispose(disposing);}
}
