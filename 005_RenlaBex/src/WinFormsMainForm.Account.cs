using System.Text.Json;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// The gate in front of every play and download. Without a login the login page opens with
    /// the playback banner; then the session is refreshed with the playback check, and only a
    /// server-confirmed playback allowance passes.
    /// </summary>
    private async Task<bool> EnsureVipForPlaybackOrDownloadAsync(IWin32Window owner)
    {
        if (_userSession is null || string.IsNullOrWhiteSpace(_userSession.Token))
        {
            await ShowLoginPageAsync(owner as Form, playbackRequired: true);
            if (_userSession is null || string.IsNullOrWhiteSpace(_userSession.Token)) return false;
        }
        var (session, refreshed) = await RefreshCurrentUserSessionAsync(owner as Form, showError: true, playbackCheck: true);
        // Only a fresh answer counts: a lease cached from an earlier answer never starts new playback.
        if (refreshed && PlaybackAccess.Permits(session)) return true;
        // A refresh that failed has shown its own message; a confirmed answer without VIP gets this one.
        if (refreshed && !_appClosing)
            ThemedMessageBox.Show(owner, "您还未开通 VIP，请联系开发者。", "需要开通 VIP", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    /// <summary>
    /// Reads the account from the server (with playbackCheck, an incomplete membership answer is
    /// an error) and applies it while the same login is current. Refreshed is false when there is
    /// no login, the login changed meanwhile or the request failed; a ban or takeover is handled
    /// by HandleAccountBan through the client's AccountBanned event.
    /// </summary>
    private async Task<(UserSession? Session, bool Refreshed)> RefreshCurrentUserSessionAsync(Form? owner = null, bool showError = true,
        bool playbackCheck = false)
    {
        var generation = Volatile.Read(ref _accountLoginGeneration);
        if (_userSession is null || string.IsNullOrWhiteSpace(_userSession.Token)) return (null, false);
        try
        {
            var updated = await ExecuteAuthenticatedRequestAsync((session, cancellation) =>
                _apiClient.GetCurrentUserAsync(session, cancellation, playbackCheck));
            if (updated is null || !IsCurrentAccountLoginGeneration(generation)
                || !AccountSessionPolicy.MatchesAccessToken(_userSession, updated.Token))
                return (_userSession, false);
            _userSession = updated;
            PersistUserSession(updated);
            new AccountSessionUpdate
            {
                updated = updated,
                state = new AccountTargetState { form = this, target = owner ?? this, generation = generation }
            }.Apply();
            return (updated, true);
        }
        catch (HaoZhuiApiClient.ApiException ex) when (!ex.IsAccountRestriction)
        {
            if (showError && IsCurrentAccountLoginGeneration(generation))
                ThemedMessageBox.Show(owner ?? this, AccountSessionPolicy.RefreshFailureMessage(ex), "账号状态", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return (_userSession, false);
        }
        catch (Exception ex) when (ex is not HaoZhuiApiClient.ApiException)
        {
            if (showError && IsCurrentAccountLoginGeneration(generation))
                ThemedMessageBox.Show(owner ?? this, AccountSessionPolicy.RefreshFailureMessage(ex), "账号状态", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return (_userSession, false);
        }
    }

    /// <summary>
    /// Runs request with the session the caller already read (a watch loop checks it against its
    /// generation; the overload without one reads a fresh one); a 401 renews it once, and an
    /// account restriction gives null.
    /// </summary>
    private async Task<T?> ExecuteAuthenticatedRequestAsync<T>(UserSession session, Func<UserSession, CancellationToken, Task<T>> request,
        CancellationToken cancellationToken) where T : class
    {
        try
        {
            return await request(session, cancellationToken);
        }
        catch (HaoZhuiApiClient.ApiException ex) when (ex.IsAccountRestriction)
        {
            return null;
        }
        catch (HaoZhuiApiClient.ApiException ex) when (ex.Code == 401)
        {
            var renewed = await RefreshAfterUnauthorizedAsync(session, cancellationToken);
            if (renewed is null) return null;
            try
            {
                return await request(renewed, cancellationToken);
            }
            catch (HaoZhuiApiClient.ApiException retry) when (retry.IsAccountRestriction)
            {
                return null;
            }
        }
    }

    /// <summary>A result belongs to the current login only while no login or logout happened since generation was read.</summary>
    private bool IsCurrentAccountLoginGeneration(int generation) =>
        !_appClosing && !IsDisposed && generation == Volatile.Read(ref _accountLoginGeneration);

    /// <summary>Keeps the session for the next start; a failed write leaves the login working for this run.</summary>
    private void PersistUserSession(UserSession session)
    {
        try { _dataStore.SaveSession(session); }
        catch (Exception ex) { _dataStore.AppendDiagnosticLog("account_session_save_failed", ex.GetType().Name); }
    }

    /// <summary>A definitive refresh failure ends the login only if no other refresh replaced the credential meanwhile.</summary>
    private void ClearUserSessionIfRefreshCredentialMatches(UserSession snapshot)
    {
        if (AccountSessionPolicy.SameRefreshCredential(_userSession, snapshot)) ClearUserSessionAndInvalidateLiveCatalog();
    }

    private static string VipDisplayText(UserSession session) =>
        PlaybackAccess.VipDisplayText(session.Token, session.VipText, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    /// <summary>Applies the playback allowance a restriction check renewed (or found lapsed).</summary>
    private void ApplyAccountRestrictions(UserSession checkedSession) =>
        new AccountSessionUpdate
        {
            updated = checkedSession,
            state = new AccountTargetState { form = this, target = this, generation = Volatile.Read(ref _accountLoginGeneration) }
        }.Apply();

    private void Logout(bool clearSession)
    {
        if (clearSession) ClearUserSessionAndInvalidateLiveCatalog();
        RefreshMineList(false);
    }

    private Task LogoutFromUserCenterAsync(Form dialog, UserSession accountOwner, int generation)
    {
        if (ThemedMessageBox.Show(dialog, "确定退出当前账号吗？", "退出账号", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return Task.CompletedTask;
        // The center may belong to a login that already ended; then only the dialog closes.
        if (IsCurrentAccountLoginGeneration(generation) && AccountSessionPolicy.MatchesAccessToken(_userSession, accountOwner.Token))
        {
            Logout(clearSession: true);
            Announce("已退出账号");
        }
        dialog.Close();
        return Task.CompletedTask;
    }

    private async Task<UserSession> ResolveUserSessionAsync(CancellationToken cancellationToken) =>
        await GetFreshUserSessionForBackgroundAsync(cancellationToken) ?? throw new InvalidOperationException("请先登录账号。");

    /// <summary>No start, setting or build lets a feature run without a checked account.</summary>
    private static bool IsAccountValidationBypassEnabled() => false;

    /// <summary>
    /// Checks with the server that the session still holds on this device (and, with
    /// requireHeartbeat, marks the device online) before a feature runs; a failure is announced.
    /// </summary>
    private async Task<bool> ValidateAccountSessionForCurrentDeviceAsync(string feature, bool requireHeartbeat, UserSession session)
    {
        try
        {
            var checkedSession = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.GetCurrentUserAsync(current, cancellation));
            if (checkedSession is null || _userSession is null
                || !_userSession.Username.Equals(session.Username, StringComparison.OrdinalIgnoreCase))
            {
                Announce("登录状态已变化，请重新登录后使用" + feature + "。");
                return false;
            }
            if (requireHeartbeat
                && await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.SendOnlineHeartbeatAsync(current, cancellation)) is null)
            {
                Announce("登录状态已变化，请重新登录后使用" + feature + "。");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Announce(AccountSessionErrorText(ex, feature));
            return false;
        }
    }

    private static string AccountSessionErrorText(Exception error, string feature) => error switch
    {
        HaoZhuiApiClient.ApiException { IsAccountRestriction: true } => error.Message,
        HaoZhuiApiClient.ApiException { Code: 401 } => "登录已失效，请重新登录后使用" + feature + "。",
        _ => feature + "失败：" + AccountSessionPolicy.RefreshFailureMessage(error)
    };

    private static bool SameAccount(string first, string second) => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    /// <summary>A reply counts as success unless it says "ok"/"success" false; message is its text.</summary>
    private static bool IsSuccessApiResponse(string response, out string message)
    {
        message = "";
        try
        {
            using var document = JsonDocument.Parse(response);
            var root = document.RootElement;
            message = JsonText(root, "message", "");
            return root.ValueKind == JsonValueKind.Object
                && !(root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                && !(root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // ---- profile ----

    /// <summary>The profile of account as the server holds it; null when the login changed or ended.</summary>
    private async Task<AccountProfileData?> LoadAccountProfileAsync(string account)
    {
        var json = await ExecuteAuthenticatedRequestAsync(async (session, cancellation) =>
            session.Username.Equals(account, StringComparison.OrdinalIgnoreCase)
                ? (await _apiClient.AccountProfileAsync(session, null, cancellation)).GetRawText() : null);
        if (json is null) return null;
        using var document = JsonDocument.Parse(json);
        return AccountProfileData.From(document.RootElement.GetProperty("user"));
    }

    /// <summary>
    /// Saves with the revision last read; the server refuses a stale revision (409
    /// profile_conflict), which comes back as a failed result, not an exception.
    /// </summary>
    private async Task<AccountProfileSaveResult> SaveAccountProfileAsync(string account, UpsertProfileRequest request)
    {
        try
        {
            var body = JsonSerializer.SerializeToElement(new { nickname = request.DisplayName, gender = request.Gender, profileRevision = request.ExpectedRevision });
            var json = await ExecuteAuthenticatedRequestAsync(async (session, cancellation) =>
                session.Username.Equals(account, StringComparison.OrdinalIgnoreCase)
                    ? (await _apiClient.AccountProfileAsync(session, body, cancellation)).GetRawText() : null);
            if (json is null) return new AccountProfileSaveResult(false, null, "请重新登录后修改资料。", "");
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return new AccountProfileSaveResult(true, AccountProfileData.From(root.GetProperty("user")), JsonText(root, "message", ""), "");
        }
        catch (HaoZhuiApiClient.ApiException ex) when (!ex.IsAccountRestriction)
        {
            return new AccountProfileSaveResult(false, null, ex.Message, ex.Error);
        }
    }

    private static bool IsStaleAccountProfileResult(AccountProfileSaveResult result) => result.Code == "profile_conflict";

    /// <summary>The saved nickname becomes the session's, so the 我的 page shows it at once.</summary>
    private Task SaveAccountProfileLocallyAsync(AccountProfileData profile)
    {
        if (_userSession is { } session)
        {
            var next = session with { Nickname = profile.DisplayName };
            _userSession = next;
            PersistUserSession(next);
            RefreshMineList(false);
        }
        return Task.CompletedTask;
    }

    // ---- manager centre ----

    private void ShowException(Exception error) =>
        ThemedMessageBox.Show(Form.ActiveForm ?? this, error.GetBaseException().Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);

    private static string DisplayManagerVipChannel(string channel) => channel switch
    {
        "" => "未记录",
        "manager" => "管理员开通",
        "register" => "注册赠送",
        "transfer" => "VIP转移",
        _ => channel
    };

    /// <summary>Asks the manager for a temporary password (6 to 128 characters, typed twice); null when cancelled.</summary>
    private string? PromptForTemporaryPassword(Form owner, string username)
    {
        using var dialog = new CommandKeyForm { Text = "重置密码", Width = 420, Height = 240, StartPosition = FormStartPosition.CenterParent };
        var password = new TextBox { Left = 120, Top = 50, Width = 260, UseSystemPasswordChar = true, AccessibleName = "临时密码", TabIndex = 0 };
        var confirm = new TextBox { Left = 120, Top = 90, Width = 260, UseSystemPasswordChar = true, AccessibleName = "确认密码", TabIndex = 1 };
        var ok = new Button { Left = 120, Top = 140, Width = 120, Text = "重置", TabIndex = 2 };
        var cancel = new Button { Left = 260, Top = 140, Width = 120, Text = "取消", DialogResult = DialogResult.Cancel, TabIndex = 3 };
        dialog.Controls.AddRange([
            new Label { Left = 16, Top = 16, Width = 370, Text = "为 " + username + " 设置临时密码" },
            new Label { Left = 16, Top = 54, Width = 100, Text = "临时密码" }, password,
            new Label { Left = 16, Top = 94, Width = 100, Text = "确认密码" }, confirm, ok, cancel
        ]);
        ok.Click += (_, _) =>
        {
            if (password.Text.Length is < 6 or > 128)
                ThemedMessageBox.Show(dialog, "密码长度必须为 6 到 128 位。", "重置密码");
            else if (!string.Equals(password.Text, confirm.Text, StringComparison.Ordinal))
                ThemedMessageBox.Show(dialog, "两次输入的密码不一致。", "重置密码");
            else
            {
                dialog.DialogResult = DialogResult.OK;
                return;
            }
            password.Focus();
        };
        dialog.CancelButton = cancel;
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        return dialog.ShowDialog(owner) == DialogResult.OK ? password.Text : null;
    }

    /// <summary>mode is "extend" (days), "forever" or "cancel"; a lost login is a failed result.</summary>
    private async Task<ManagerVipExtensionResult> ManagerVipUpdateWithResultAsync(ManagerUser user, string mode, int days)
    {
        var updated = await ExecuteAuthenticatedRequestAsync((session, cancellation) => _apiClient.ManagerOpenVipAsync(session, user, mode, days, cancellation));
        return updated is null
            ? new ManagerVipExtensionResult(false, null, "请重新登录后再操作。")
            : new ManagerVipExtensionResult(true, updated, mode == "cancel" ? "已取消VIP。" : "VIP到期：" + ManagerVipExpiryText(updated.VipExpireAt));
    }

    private async Task<ManagerVipExtensionResult> ManagerResetPasswordWithResultAsync(ManagerUser user, string password)
    {
        var message = await ExecuteAuthenticatedRequestAsync((session, cancellation) => _apiClient.ManagerResetPasswordAsync(session, user, password, cancellation));
        return message is null
            ? new ManagerVipExtensionResult(false, null, "请重新登录后再操作。")
            : new ManagerVipExtensionResult(true, user, message.Length > 0 ? message : "密码已重置。");
    }

    private async Task<ManagerDeleteResult> ManagerDeleteWithResultAsync(ManagerUser user)
    {
        var message = await ExecuteAuthenticatedRequestAsync((session, cancellation) => _apiClient.ManagerDeleteUserAsync(session, user, cancellation));
        return new ManagerDeleteResult(message is not null, message ?? "请重新登录后再操作。");
    }

    /// <summary>One row of the 开通历史 list.</summary>
    private static string ManagerVipHistoryText(ManagerVipHistoryItem item) =>
        $"{item.Nickname}，{item.Phone}，{ManagerTimeText(item.Time)}，{(item.Action == "forever" ? "永久VIP" : item.Action == "cancel" ? "取消VIP" : item.Days + "天")}，" +
        $"原到期：{ManagerVipExpiryText(item.OldVipExpireAt)}，新到期：{ManagerVipExpiryText(item.NewVipExpireAt)}{(item.UserExists ? "" : "，用户已删除")}";

    /// <summary>A JSON value as text for the VIP transfer page: null or an empty string give fallback.</summary>
    private static string Js(JsonElement value, string fallback) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() is { Length: > 0 } text ? text : fallback,
        JsonValueKind.Null or JsonValueKind.Undefined => fallback,
        _ => value.ToString()
    };

    /// <summary>A lost login is reported as the explicit permission error that returns to the login page.</summary>
    private async Task<JsonElement> ManagerSecondaryDevicesQueryAsync(ManagerUser target)
    {
        var json = await ExecuteAuthenticatedRequestAsync(async (session, cancellation) =>
            (await _apiClient.ManagerSecondaryDevicesAsync(session, target.Phone, target.Id, cancellation)).GetRawText());
        if (json is null) throw new HaoZhuiApiClient.ApiException(401, "unauthorized", "请重新登录管理号。", 0);
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    private async Task<JsonElement?> ManagerSecondaryDeviceMutationAsync(ManagerUser target, string action, string id, string platform = "", int days = 0)
    {
        var json = await ExecuteAuthenticatedRequestAsync(async (session, cancellation) =>
            (await _apiClient.ManagerSecondaryDeviceMutationAsync(session, target.Phone, target.Id, action, id, platform, days, cancellation)).GetRawText());
        if (json is null) return null;
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    /// <summary>days -1 makes the slot follow the main account's VIP.</summary>
    private async Task<ManagerVipExtensionResult> ManagerSecondaryDeviceExtendAsync(ManagerUser target, string id, int days)
    {
        var reply = await ManagerSecondaryDeviceMutationAsync(target, "extend", id, days: days);
        return reply is { } root
            ? new ManagerVipExtensionResult(true, null, JsonText(root, "message", "已开通。"))
            : new ManagerVipExtensionResult(false, null, "请重新登录后再操作。");
    }

    private async Task<ManagerDeleteResult> ManagerSecondaryDeviceCancelAsync(ManagerUser target, string id)
    {
        var reply = await ManagerSecondaryDeviceMutationAsync(target, "cancel", id);
        return reply is { } root
            ? new ManagerDeleteResult(true, JsonText(root, "message", "设备已取消。"))
            : new ManagerDeleteResult(false, "请重新登录后再操作。");
    }

    /// <summary>Lets the manager pick the slot's platform; null when cancelled.</summary>
    private Task<SecondaryPlatformUpdateResult?> openPlatformSelectionAsync(Form owner, JsonElement device)
    {
        using var dialog = new CommandKeyForm { Text = "更换平台", Width = 420, Height = 200, StartPosition = FormStartPosition.CenterParent };
        var platform = new ComboBox { Left = 120, Top = 30, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "登录平台", TabIndex = 0 };
        platform.Items.AddRange(["Windows 端", "Mac 端"]);
        platform.SelectedIndex = JsonText(device, "applyPlatform", "") == "macos" ? 1 : 0;
        var ok = new Button { Left = 120, Top = 90, Width = 120, Text = "保存更换", DialogResult = DialogResult.OK, TabIndex = 1 };
        var cancel = new Button { Left = 260, Top = 90, Width = 120, Text = "取消", DialogResult = DialogResult.Cancel, TabIndex = 2 };
        dialog.Controls.AddRange([new Label { Left = 16, Top = 34, Width = 100, Text = "登录平台" }, platform, ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        return Task.FromResult(dialog.ShowDialog(owner) == DialogResult.OK
            ? new SecondaryPlatformUpdateResult(platform.SelectedIndex == 1 ? "macos" : "windows") : null);
    }

    /// <summary>Sends the platform change; the outcome is left in choice.Message for the dialog's status.</summary>
    private async Task ExecuteSecondaryPlatformUpdateAsync(Form owner, ManagerUser target, JsonElement device, SecondaryPlatformUpdateResult choice)
    {
        try
        {
            var reply = await ManagerSecondaryDeviceMutationAsync(target, "update", JsonText(device, "id", ""), choice.Platform);
            choice.Message = reply is { } root ? JsonText(root, "message", "平台已更换。") : "请重新登录后再操作。";
        }
        catch (Exception error)
        {
            choice.Message = "更换失败：" + error.Message;
            if (!owner.IsDisposed) ShowException(error);
        }
    }

    /// <summary>A slot row: label, platform, and until when it is open.</summary>
    private static string ManagerSecondaryDeviceText(JsonElement device)
    {
        var platform = JsonText(device, "applyPlatform", "") == "macos" ? "Mac 端" : "Windows 端";
        var validUntil = JsonLong(device, "validUntil");
        var state = validUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "有效至 " + ManagerVipExpiryText(validUntil) : "未开通";
        return JsonText(device, "label", "附属设备") + "，" + platform + "，" + state + (JsonBool(device, "online") ? "，在线" : "");
    }

    /// <summary>Slots follow the main account's VIP, so only a member (not a manager account) can open them.</summary>
    private static bool ManagerSecondaryDeviceCanOpen(ManagerUser target) =>
        !target.IsManager && target.IsVip && target.VipExpireAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>True while some slot is not open at now.</summary>
    private static bool ManagerSecondaryDeviceSlotAvailable(ManagerUser target, List<JsonElement> devices, long now) =>
        devices.Any(device => JsonLong(device, "validUntil") <= now);

    /// <summary>The server reports that it could not read the main account's expiry.</summary>
    private static bool ManagerSecondaryDeviceServerIsOffline(JsonElement response) => JsonBool(response, "offline");

    /// <summary>Until when the slots can be open: the server's expiry, else the reply's own validUntil.</summary>
    private static long ManagerSecondaryDeviceValidUntil(JsonElement response, long serverExpireAt, long now) =>
        serverExpireAt > 0 ? serverExpireAt : JsonLong(response, "validUntil");

    private static string ManagerSecondaryDeviceSummary(JsonElement response, long serverExpireAt, long now, bool offline)
    {
        if (offline) return "主账号时长暂时无法核验，请稍后刷新。";
        if (serverExpireAt <= now) return "主账号没有有效VIP，附属设备不可开通。";
        var left = TimeSpan.FromSeconds(serverExpireAt - now);
        return "主账号VIP到期：" + ManagerVipExpiryText(serverExpireAt) + "，剩余 " + (int)left.TotalDays + "天" + left.Hours + "小时；附属设备时长跟随主账号。";
    }

    /// <summary>The next moment a slot or the main account expires after now; null when none does.</summary>
    private static DateTimeOffset? ManagerSecondaryDeviceNextBoundary(List<JsonElement> devices, long validUntil, long now)
    {
        var next = devices.Select(device => JsonLong(device, "validUntil")).Append(validUntil).Where(time => time > now).DefaultIfEmpty(0).Min();
        return next > 0 ? DateTimeOffset.FromUnixTimeSeconds(next) : null;
    }

    /// <summary>One second past the boundary, at least one second, capped to what Task.Delay takes.</summary>
    private static int ManagerSecondaryDeviceBoundaryDelayMs(DateTimeOffset boundary) =>
        (int)Math.Min(int.MaxValue, Math.Max(1000, (boundary - DateTimeOffset.UtcNow).TotalMilliseconds + 1000));

    /// <summary>The points tool of the manager centre; every call runs only while the manager's login is unchanged.</summary>
    private Task ShowManagerAiPointsDialogAsync(Form owner)
    {
        var generation = Volatile.Read(ref _accountLoginGeneration);
        var session = _userSession;
        if (session == null || !session.CanManageVip) return Task.CompletedTask;
        bool HasActiveSession() => generation == Volatile.Read(ref _accountLoginGeneration)
            && _userSession is { CanManageVip: true }
            && _userSession.Username.Equals(session.Username, StringComparison.OrdinalIgnoreCase);
        async Task<JsonElement> Request(string action, object body)
        {
            if (!HasActiveSession()) throw new InvalidOperationException("请重新进入管理中心。");
            var current = await GetFreshUserSessionForBackgroundAsync(CancellationToken.None);
            if (!HasActiveSession() || current == null || !current.CanManageVip)
                throw new InvalidOperationException("请重新登录管理号。");
            var result = await _apiClient.ManagerPointsRequestAsync(current, action, body);
            // The server may already have applied a top-up; a changed login asks for a manual check.
            if (!HasActiveSession()) throw new InvalidOperationException("登录账号已变化，请原客服核对充值结果。");
            return result;
        }
        using var pointsDialog = new ManagerPointsForm(Request, HasActiveSession,
            new PointsJournal(Path.Combine(_dataStore.DataDir, "ai-points-pending-topup.json")), ApplyTheme);
        ApplyTheme(pointsDialog);
        pointsDialog.ShowDialog(owner);
        return Task.CompletedTask;
    }

    // ---- about / beta update ----

    /// <summary>
    /// Before an update installs: no download may be running; the session is saved and refresh
    /// stops so the installer hands over the newest credential.
    /// </summary>
    private async Task<bool> PrepareShutdown(string reason)
    {
        if (_downloadRunning) return false;
        _dataStore.AppendDiagnosticLog("shutdown_prepare", reason);
        await _accountUpdateHandoff.PrepareAsync(_accountRefreshLock, () => _userSession, _dataStore.SaveSession);
        return true;
    }

    /// <summary>Undoes PrepareShutdown when the update did not start.</summary>
    private void EndShutdown() => _accountUpdateHandoff.Resume();
}

internal sealed record ManagerVipExtensionResult(bool Success, ManagerUser? User, string Message);

internal sealed record ManagerDeleteResult(bool Success, string Message);

/// <summary>The chosen platform ("windows" or "macos") and the outcome the update reported.</summary>
internal sealed class SecondaryPlatformUpdateResult(string platform)
{
    public string Platform { get; } = platform;
    public string Message { get; set; } = "";
}

internal static class ManagerApiService
{
    /// <summary>The server refused the manager's login or rights (401/403), as opposed to a failed operation.</summary>
    internal static bool IsExplicitPermissionError(Exception error) =>
        error.GetBaseException() is HaoZhuiApiClient.ApiException { Code: 401 or 403 };
}

internal static class AccountWindowStatusPolicy
{
    /// <summary>A manager window's late results apply only while the account that opened it is signed in.</summary>
    internal static bool CanLoadManagerSidebarHistory(string? currentAccount, string ownerAccount) =>
        !string.IsNullOrWhiteSpace(currentAccount) && currentAccount!.Equals(ownerAccount, StringComparison.OrdinalIgnoreCase);
}
