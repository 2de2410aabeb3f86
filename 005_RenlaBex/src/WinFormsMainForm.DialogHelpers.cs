/*
 * Holds the state and event handlers behind several dialogs of the main form. Each class gets its
 * form, controls and flags through fields and reacts to clicks, timers or API replies. The VIP
 * transfer dialog runs a two-step exchange: a preview request built from the typed phone number,
 * then a confirm that resends the stored pending request. The playlist picker adds its checked
 * songs to a personal playlist. The membership notice applies an API restriction on the UI thread
 * only while the session that hit it is still current. The About beta state shows or hides a beta
 * button from a server check, tied to the dialog's lifetime and the login generation.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RenlaBex
{
    public sealed partial class WinFormsMainForm : ThemedForm
    {
        private sealed partial class ManagerVipTransferDialog
        {
            /// <summary>
            /// With confirm false this asks for a preview of sending VIP from source to the typed
            /// phone; with confirm true it resends the request held in pending. A busy, stale,
            /// broken or completed dialog ignores the call.
            /// </summary>
            internal async Task ManagerTransferVipAsync(bool confirm)
            {
                if (busy || !IsCurrentSession() || broken || completed) return;
                string targetPhone = phone.Text.Trim();
                // The pattern needs a 1 followed by ten digits, so 13800000000 passes and the
                // ten-digit 1380000000 fails. It is only checked for previews, since a confirm
                // reuses the pending request.
                if (!confirm && !Regex.IsMatch(targetPhone, "^1[0-9]{10}$")) { Warning("请输入接收账号的完整11位手机号。"); return; }
                JsonElement request = confirm ? pending.Value
                    : JsonSerializer.SerializeToElement(new { sourceId = source.Id, targetPhone });
                // busy is set before the first await so that a second click returns at the guard
                // above; the finally block clears it.
                busy = true; UpdateStatus();
                try
                {
                    string raw = await form.ExecuteAuthenticatedRequestAsync(
                        async (session, token) => (await form._apiClient.ManagerVipTransferAsync(session, confirm ? "confirm" : "preview", request, token))
                            .GetRawText());
                    // The session or the dialog may have changed during the await, and then the
                    // reply is dropped without any message.
                    if (!IsCurrentSession() || page.IsDisposed) return;
                    if (raw == null) throw new InvalidOperationException("登录已失效，请重新登录后核对原操作。");
                    using JsonDocument document = JsonDocument.Parse(raw);
                    JsonElement root = document.RootElement;
                    if (!root.GetProperty("ok").GetBoolean()) throw new InvalidDataException("未取得转移结果。");
                    JsonElement result = root.GetProperty(confirm ? "receipt" : "preview");
                    // On confirm the receipt is validated against the request that was sent; a
                    // preview is validated with no request.
                    VipTransfer.Validate(result, confirm ? request : default(JsonElement?));
                    // The reply must echo the same source id and, for a preview, the same phone,
                    // or it is rejected as a mismatch.
                    if (result.GetProperty("sourceId").GetInt32() != source.Id
                        || (!confirm && JsonText(result, "targetPhone") != targetPhone))
                        throw new InvalidDataException("转移账号不匹配。");
                    if (confirm)
                    {
                        // The stored request at path is cleared and completed is set, so later
                        // calls are ignored and the dialog closes at the end.
                        VipTransfer.Clear(path, request);
                        preview = pending = null; completed = true;
                        Warning("VIP转移成功");
                    }
                    else
                    {
                        // Clone keeps the preview readable after the JsonDocument is disposed when
                        // the try block ends.
                        preview = result.Clone();
                        status.Text = "接收账号：" + JsonText(result, "targetLabel")
                            + "\r\n性别：" + AccountProfile.GenderLabel(JsonText(result, "targetGender"))
                            + "\r\n当前VIP：" + ManagerVipExpiryText(JsonLong(result, "targetExpires"))
                            + "\r\n转移后VIP到期：" + ManagerVipExpiryText(JsonLong(result, "targetAfter"));
                        status.Focus();
                    }
                }
                catch (Exception exception)
                {
                    if (!IsCurrentSession() || page.IsDisposed) return;
                    // A 409 whose message reports a changed membership state, while a request is
                    // pending, means the stored request is stale. It is cleared, and if clearing
                    // throws, broken blocks any further attempt.
                    if (exception is HaoZhuiApiClient.ApiException api && api.Code == 409
                        && exception.Message.Contains("会员状态已变化", StringComparison.Ordinal) && pending.HasValue)
                    {
                        JsonElement current = pending.GetValueOrDefault();
                        try { VipTransfer.Clear(path, current); preview = pending = null; }
                        catch { broken = true; }
                    }
                    // The retry hint is added only while a pending request remains, because only
                    // then can confirm be pressed again.
                    Warning(exception.Message + (pending.HasValue ? " 可再次点确认转移核对原操作结果。" : ""));
                }
                finally
                {
                    busy = false;
                    if (!page.IsDisposed) UpdateStatus();
                }
                // The close happens after the finally block, so busy is already reset and the
                // status already updated.
                if (completed && !page.IsDisposed) page.Close();
            }
        }

        /// <summary>
        /// list items share indexes with songs; the caller fills every field before wiring these
        /// handlers.
        /// </summary>
        private sealed class PlaylistSongPicker
        {
            public AccessibleCheckList list;
            public MusicSong[] songs;
            public int generation;
            public WinFormsMainForm form;
            public CommandKeyForm page;
            public Label status;
            public Button add;

            internal void CheckAll(object sender, EventArgs e)
            {
                for (int index = 0; index < songs.Length; index++)
                    list.SetItemChecked(index, true);
            }

            internal void UncheckAll(object sender, EventArgs e)
            {
                for (int index = 0; index < songs.Length; index++)
                    list.SetItemChecked(index, false);
            }

            internal async void AddChecked(object sender, EventArgs e)
            {
                // A changed login generation means the account switched after the picker opened,
                // so it closes instead of adding songs.
                if (generation != Volatile.Read(ref form._accountLoginGeneration))
                {
                    page.Close();
                    return;
                }
                // Each checked index maps straight to songs, which relies on the two staying in
                // the same order.
                MusicSong[] selected = list.CheckedIndices.Select(index => songs[index]).ToArray();
                if (selected.Length == 0)
                {
                    status.Text = "请先勾选要加入歌单的歌曲。";
                    form.Announce(status.Text);
                    list.Focus();
                    return;
                }
                // The button stays disabled during the await to stop duplicate adds, and is
                // re-enabled only if the picker is still open.
                add.Enabled = false;
                try
                {
                    await form.ShowPersonalPlaylistsAsync(null, page, selected, false, null, null);
                }
                finally
                {
                    if (!page.IsDisposed)
                    {
                        add.Enabled = true;
                        list.Focus();
                    }
                }
            }

            internal void FocusList(object sender, EventArgs e)
            {
                list.Focus();
            }
        }

        private sealed class MembershipRestrictionCheck
        {
            public WinFormsMainForm form;
            public CancellationToken cancellation;
            public Func<UserSession> currentSession;

            /// <summary>
            /// Reads the form's session field at the time of the call.
            /// </summary>
            internal UserSession CurrentSession()
            {
                return form._userSession;
            }
        }

        private sealed class MembershipRestrictionNotice
        {
            public UserSession session;
            public HaoZhuiApiClient.ApiException exception;
            public MembershipRestrictionCheck owner;
            public Action apply;

            internal void Schedule()
            {
                // RunOnUi carries Apply over to the UI thread, where it touches form state.
                owner.form.RunOnUi(Apply);
            }

            internal void Apply()
            {
                // A notice from a session whose access token or refresh credential no longer
                // matches the form's current session is ignored.
                if (!AccountSessionPolicy.MatchesAccessToken(owner.form._userSession, session.Token)
                    || !AccountSessionPolicy.SameRefreshCredential(owner.form._userSession, session))
                    return;
                // Playback access for the token is revoked first. Then an account restriction goes
                // to ban handling, a 401 clears the session, and anything else stops online
                // playback and refreshes the list.
                PlaybackAccess.Revoke(session.Token);
                if (exception.IsAccountRestriction)
                {
                    owner.form.HandleAccountBan(session.Token, exception);
                    return;
                }
                if (exception.Code == 401)
                {
                    owner.form.ClearUserSessionAndInvalidateLiveCatalog();
                    return;
                }
                owner.form.StopOnlinePlaybackForMembershipRestriction();
                owner.form.RefreshMineList(false);
            }
        }

        private sealed partial class AboutBetaState
        {
            public WinFormsMainForm form;
            public Form about;
            public CancellationTokenSource lifetime;
            public int generation;
            public bool checking;
            public Button button;
            public CancellationTokenSource download;
            public System.Windows.Forms.Timer timer;
            public bool busy;
            public EventHandler cancelClick;
            public FormClosingEventHandler closing;

            internal bool CanShowBeta()
            {
                // All five conditions must hold: app open, dialog alive, lifetime not cancelled,
                // signed in, and the same login as when the dialog opened.
                return !form._appClosing && !about.IsDisposed && !lifetime.IsCancellationRequested
                    && form._userSession != null && generation == form._accountLoginGeneration;
            }

            internal async Task RefreshBetaButtonAsync()
            {
                // checking stops overlapping checks from the timer, Shown and recheck handlers.
                if (checking)
                    return;
                if (!CanShowBeta())
                {
                    button.Visible = false;
                    download?.Cancel();
                    return;
                }
                checking = true;
                bool allowed = false;
                try
                {
                    HaoZhuiApiClient apiClient = form._apiClient;
                    UserSession session = await GetSessionAsync();
                    // Any failure, including cancellation, is swallowed and leaves allowed false,
                    // so the button is hidden.
                    allowed = await apiClient.GetBetaAccessAsync(session.Token, lifetime.Token);
                }
                catch
                {
                }
                finally
                {
                    checking = false;
                }
                if (about.IsDisposed)
                    return;
                // CanShowBeta is tested again because login or dialog state may have changed
                // during the await; hiding the button also cancels a running download.
                button.Visible = CanShowBeta() && allowed;
                if (!button.Visible)
                    download?.Cancel();
            }

            internal async void OnRecheck(object sender, EventArgs e)
            {
                await RefreshBetaButtonAsync();
            }

            internal async void OnShown(object sender, EventArgs e)
            {
                timer.Start();
                await RefreshBetaButtonAsync();
            }

            internal void OnClosed(object sender, FormClosedEventArgs e)
            {
                timer.Stop();
                timer.Dispose();
                // Cancelling lifetime ends a beta check still in flight, and its token is also
                // what stops CanShowBeta from passing afterwards.
                lifetime.Cancel();
                download?.Cancel();
            }

            internal void OnCancelDownloadClick(object sender, EventArgs e)
            {
                download.Cancel();
            }

            internal void OnDownloadFormClosing(object sender, FormClosingEventArgs e)
            {
                download.Cancel();
            }
        }
    }
}
