/*
 * Builds the music list's context menu, wires each item to the form's async handlers, and
 * recomputes on every opening which items are shown, enabled, checked or relabelled. That
 * recomputation draws on the selected result, the whole result page, the current album page, the
 * VBus account session and whether a download is running. TryOpenMusicMenu places the menu under
 * the selected list row. CopySelectedMusicDirectLinkAsync resolves a playable item's media address
 * and copies it, using a request counter so only the newest request reports back.
 * SetMusicSleepTimer records a stop deadline and starts the timer; its UTC copy feeds the menu's
 * spoken remaining-time text.
 */
using System.Drawing;
using System.Globalization;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Creates every item once and captures them in the Opening handler, so all state is refreshed
    /// per opening rather than here; calling this method twice would add a second copy of every
    /// item to _musicMenu.
    /// </summary>
    private void InitializeMusicMenu()
    {
        var play = new ToolStripMenuItem("播放");
        var playPage = new ToolStripMenuItem("播放本页");
        var copyDirectLink = new ToolStripMenuItem("复制直链");
        var lanrenInfo = new ToolStripMenuItem("作品资料");
        var lanrenRelated = new ToolStripMenuItem("相关推荐");
        // These two items are shown only when LanrenWorkId returns a non-empty id, which the
        // Opening handler checks.
        lanrenInfo.Click += async (_, _) => await ShowLanrenWorkInfoAsync();
        lanrenRelated.Click += async (_, _) =>
        {
            // An empty work id makes the click do nothing; otherwise the folder id is
            // "lr_related_" plus the work id, opened at page 1.
            var workId = MusicClient.LanrenWorkId(SelectedMusicSong());
            if (workId.Length > 0) await OpenMusicAlbumPageAsync(MusicClient.LanrenFolder("lr_related_" + workId, "相关推荐"), 1, true);
        };
        var playMode = new ToolStripMenuItem("播放模式");
        var sleepTimer = new ToolStripMenuItem("睡眠定时");
        var sleep15 = new ToolStripMenuItem("15分钟后停止");
        var sleep30 = new ToolStripMenuItem("30分钟后停止");
        var sleep60 = new ToolStripMenuItem("60分钟后停止");
        var sleep90 = new ToolStripMenuItem("90分钟后停止");
        var sleepOff = new ToolStripMenuItem("关闭定时");
        var loopSequence = new ToolStripMenuItem("顺序播放");
        var loopList = new ToolStripMenuItem("列表循环");
        var loopRandom = new ToolStripMenuItem("随机播放");
        var loopSingle = new ToolStripMenuItem("单曲循环");
        var loopSingleStop = new ToolStripMenuItem("单曲播放");
        var loopReverse = new ToolStripMenuItem("倒序播放");
        // ShortcutKeyDisplayString only shows the text "Delete" beside the item; it does not
        // register a key by itself.
        var removeFromPlaylist = new ToolStripMenuItem("移出本歌单") { ShortcutKeyDisplayString = "Delete" };
        removeFromPlaylist.Click += async (_, _) => await ExecutePersonalPlaylistRemoveAsync();
        var batchRemoveFromPlaylist = new ToolStripMenuItem("批量移出歌单");
        batchRemoveFromPlaylist.Click += async (_, _) => await EditPersonalPlaylistSongsAsync(reorderMode: false);
        var sortPlaylistSongs = new ToolStripMenuItem("歌曲自定义排序");
        sortPlaylistSongs.Click += async (_, _) => await EditPersonalPlaylistSongsAsync(reorderMode: true);
        var addToPlaylist = new ToolStripMenuItem("加入歌单");
        addToPlaylist.Click += async (_, _) =>
        {
            var song = SelectedMusicSong();
            if (song != null) await ShowPersonalPlaylistsAsync(song);
        };
        var addFavorite = new ToolStripMenuItem("添加到收藏");
        addFavorite.Click += async (_, _) =>
        {
            // MusicFavorites.Album returning null means there is nothing to add; the Opening
            // handler uses the same call to hide this item in that case.
            var album = MusicFavorites.Album(SelectedMusicSong());
            if (album != null) await ShowPersonalPlaylistsAsync(album, favorites: true);
        };
        var batchAddToPlaylist = new ToolStripMenuItem("批量加入歌单");
        batchAddToPlaylist.Click += async (_, _) => await ShowMusicBatchAddToPlaylistAsync();
        var lyrics = new ToolStripMenuItem("查看歌词");
        var album = new ToolStripMenuItem("查看专辑");
        var playMv = new ToolStripMenuItem("播放 MV");
        var downloadMv = new ToolStripMenuItem("下载 MV");
        var download = new ToolStripMenuItem("下载");
        var batchDownload = new ToolStripMenuItem("批量下载");
        var downloadAlbum = new ToolStripMenuItem("下载整张专辑");
        var completeAlbum = new ToolStripMenuItem("补齐整张专辑");
        var artist = new ToolStripMenuItem("TA 的单曲");
        var userAlbums = new ToolStripMenuItem("TA 的专辑");
        var manageSeparator = new ToolStripSeparator();
        var editProgram = new ToolStripMenuItem("编辑节目");
        var deleteProgram = new ToolStripMenuItem("删除节目");
        var editAlbum = new ToolStripMenuItem("编辑专辑");
        var deleteAlbum = new ToolStripMenuItem("删除专辑");
        play.Click += async (_, _) => await PlaySelectedMusicAsync();
        playPage.Click += (_, _) => PlayMusicPageFrom(SelectedMusicListIndex());
        copyDirectLink.Click += async (_, _) => await CopySelectedMusicDirectLinkAsync();
        // These mode strings must match those compared in the Opening handler when it sets the
        // check marks.
        loopSequence.Click += (_, _) => SetMusicLoopMode("sequence", true);
        loopList.Click += (_, _) => SetMusicLoopMode("list", true);
        loopRandom.Click += (_, _) => SetMusicLoopMode("random", true);
        loopSingle.Click += (_, _) => SetMusicLoopMode("single", true);
        loopSingleStop.Click += (_, _) => SetMusicLoopMode("single_stop", true);
        loopReverse.Click += (_, _) => SetMusicLoopMode("reverse", true);
        sleep15.Click += (_, _) => SetMusicSleepTimer(15);
        sleep30.Click += (_, _) => SetMusicSleepTimer(30);
        sleep60.Click += (_, _) => SetMusicSleepTimer(60);
        sleep90.Click += (_, _) => SetMusicSleepTimer(90);
        // Zero minutes goes through SetMusicSleepTimer's minutes <= 0 branch, which clears the
        // timer and announces it.
        sleepOff.Click += (_, _) => SetMusicSleepTimer(0);
        lyrics.Click += async (_, _) => await ShowSelectedMusicLyricsAsync();
        album.Click += async (_, _) => await OpenSelectedMusicAlbumAsync();
        playMv.Click += async (_, _) => await PlaySelectedMusicMvAsync();
        downloadMv.Click += async (_, _) => await DownloadSelectedMusicMvAsync();
        download.Click += async (_, _) => await DownloadSelectedMusicAsync();
        batchDownload.Click += async (_, _) => await ShowMusicBatchDownloadDialogAsync();
        // Both album items call the same method with a null collection argument and differ only in
        // the wholeDownload flag.
        downloadAlbum.Click += async (_, _) => await CheckSelectedMusicCollectionCompletionAsync(null, wholeDownload: true);
        completeAlbum.Click += async (_, _) => await CheckSelectedMusicCollectionCompletionAsync(null, wholeDownload: false);
        artist.Click += async (_, _) => await SearchSelectedMusicArtistAsync();
        userAlbums.Click += async (_, _) => await SearchSelectedMusicUserAlbumsAsync();
        editProgram.Click += async (_, _) => await EditSelectedVBusProgramAsync();
        deleteProgram.Click += async (_, _) => await DeleteSelectedVBusProgramAsync();
        editAlbum.Click += async (_, _) => await EditSelectedVBusAlbumAsync();
        deleteAlbum.Click += async (_, _) => await DeleteSelectedVBusAlbumAsync();
        playMode.DropDownItems.Add(loopSequence);
        playMode.DropDownItems.Add(loopList);
        playMode.DropDownItems.Add(loopRandom);
        playMode.DropDownItems.Add(loopSingle);
        playMode.DropDownItems.Add(loopSingleStop);
        playMode.DropDownItems.Add(loopReverse);
        // CheckOnClick is off so a click never flips a check mark on its own; Checked is instead
        // set from the normalized loop mode each time the menu opens.
        foreach (var item in playMode.DropDownItems.OfType<ToolStripMenuItem>())
        {
            item.CheckOnClick = false;
            item.ShowShortcutKeys = false;
        }
        sleepTimer.DropDownItems.Add(sleep15);
        sleepTimer.DropDownItems.Add(sleep30);
        sleepTimer.DropDownItems.Add(sleep60);
        sleepTimer.DropDownItems.Add(sleep90);
        sleepTimer.DropDownItems.Add(sleepOff);
        _musicMenu.Items.Add(play);
        _musicMenu.Items.Add(addToPlaylist);
        _musicMenu.Items.Add(batchAddToPlaylist);
        _musicMenu.Items.Add(addFavorite);
        _musicMenu.Items.Add(removeFromPlaylist);
        _musicMenu.Items.Add(batchRemoveFromPlaylist);
        _musicMenu.Items.Add(sortPlaylistSongs);
        _musicMenu.Items.Add(playPage);
        _musicMenu.Items.Add(copyDirectLink);
        _musicMenu.Items.Add(playMode);
        _musicMenu.Items.Add(sleepTimer);
        _musicMenu.Items.Add(lyrics);
        _musicMenu.Items.Add(album);
        _musicMenu.Items.Add(lanrenInfo);
        _musicMenu.Items.Add(lanrenRelated);
        _musicMenu.Items.Add(playMv);
        _musicMenu.Items.Add(downloadMv);
        _musicMenu.Items.Add(download);
        _musicMenu.Items.Add(batchDownload);
        _musicMenu.Items.Add(downloadAlbum);
        _musicMenu.Items.Add(completeAlbum);
        _musicMenu.Items.Add(artist);
        _musicMenu.Items.Add(userAlbums);
        _musicMenu.Items.Add(manageSeparator);
        _musicMenu.Items.Add(editProgram);
        _musicMenu.Items.Add(deleteProgram);
        _musicMenu.Items.Add(editAlbum);
        _musicMenu.Items.Add(deleteAlbum);
        // Runs before each display, so visibility and enabled state always reflect the selection
        // at that moment.
        _musicMenu.Opening += (_, e) =>
        {
            var song = SelectedMusicSong();
            lanrenInfo.Visible = lanrenRelated.Visible = MusicClient.LanrenWorkId(song).Length > 0;
            var playable = MusicClient.IsPlayableMusicResult(song);
            var personalUser = MusicClient.IsMusicUserResult(song);
            var personalPlaylist = MusicClient.IsMusicPlaylistResult(song);
            var radio = MusicClient.IsMusicRadioResult(song);
            var mv = MusicClient.IsMusicMvResult(song);
            // A VBus program list entry needs both the normalized source "vbus" and an Id
            // recognised as a program list entry; it changes the album item's label to "打开节目列表".
            var vBusProgram = song != null &&
                MusicClient.NormalizeMusicSource(song.Source) == "vbus" &&
                VBusClient.IsProgramListEntry(song.Id);
            var userSection = VBusClient.UserSectionTypeFromEntry(_currentMusicAlbum?.Id);
            // Ownership means a session with a non-blank Uid that equals the song's SingerId under
            // ordinal, case-sensitive comparison. The edit and delete items appear only when the
            // open album page is the user's "programs" or "albums" section.
            var ownedVBusSong = song != null &&
                _vbusAccountSession != null &&
                !string.IsNullOrWhiteSpace(_vbusAccountSession.Uid) &&
                song.SingerId.Equals(_vbusAccountSession.Uid, StringComparison.Ordinal);
            var manageProgram = userSection == "programs" && ownedVBusSong && MusicClient.IsPlayableMusicResult(song);
            var manageAlbum = userSection == "albums" && ownedVBusSong && MusicClient.IsMusicAlbumResult(song);
            var loopMode = MusicClient.NormalizeMusicLoopMode(_selectedMusicLoopMode);
            var loopText = "播放模式：" + MusicClient.MusicLoopModeLabel(loopMode);
            // The visible text stays fixed while AccessibleName carries the current mode label, so
            // a screen reader hears the mode without the menu text changing.
            playMode.Text = "播放模式";
            playMode.AccessibleName = loopText + "，有子菜单";
            sleepTimer.Enabled = playable;
            // Remaining minutes are rounded up with a floor of 1: 14.2 minutes left reads as 15,
            // and a deadline already passed gives a negative value that Math.Max lifts to 1.
            sleepTimer.AccessibleName = _musicSleepDeadlineUtc.HasValue
                ? "睡眠定时，剩余约" + Math.Max(1, (int)Math.Ceiling((_musicSleepDeadlineUtc.Value - DateTimeOffset.UtcNow).TotalMinutes)).ToString(CultureInfo.InvariantCulture) + "分钟，有子菜单"
                : "睡眠定时，未设置，有子菜单";
            loopSequence.Checked = loopMode == "sequence";
            loopList.Checked = loopMode == "list";
            loopRandom.Checked = loopMode == "random";
            loopSingle.Checked = loopMode == "single";
            loopSingleStop.Checked = loopMode == "single_stop";
            loopReverse.Checked = loopMode == "reverse";
            play.Enabled = playable;
            // Visible and Enabled are tied together, so a non-playable selection hides the item
            // instead of greying it.
            addToPlaylist.Visible = addToPlaylist.Enabled = playable;
            addFavorite.Visible = addFavorite.Enabled = MusicFavorites.Album(song) != null;
            // The batch items depend on whether any result on the page is playable, not on the
            // selected song.
            batchAddToPlaylist.Visible = batchAddToPlaylist.Enabled = _musicResults.Any(MusicClient.IsPlayableMusicResult);
            // The three playlist-editing items need a playable selection and a personal playlist
            // page; IsPersonalPlaylistPage is called again for each of the six assignments.
            removeFromPlaylist.Visible = playable && IsPersonalPlaylistPage();
            removeFromPlaylist.Enabled = playable && IsPersonalPlaylistPage();
            batchRemoveFromPlaylist.Visible = playable && IsPersonalPlaylistPage();
            batchRemoveFromPlaylist.Enabled = playable && IsPersonalPlaylistPage();
            sortPlaylistSongs.Visible = playable && IsPersonalPlaylistPage();
            sortPlaylistSongs.Enabled = playable && IsPersonalPlaylistPage();
            playPage.Enabled = _musicResults.Any(MusicClient.IsPlayableMusicResult);
            copyDirectLink.Visible = playable;
            copyDirectLink.Enabled = playable;
            // Lyrics are disabled for the "vbus" source even when the item is playable.
            lyrics.Enabled = playable && MusicClient.NormalizeMusicSource(song?.Source) != "vbus";
            // Label precedence is program list, then playlist, then radio, else album; an official
            // directory overrides this below with "打开目录".
            album.Text = vBusProgram ? "打开节目列表" : personalPlaylist ? "查看歌单" : radio ? "查看播客" : "查看专辑";
            album.Enabled = MusicClient.CanOpenMusicAlbum(song);
            playMv.Enabled = mv && !string.IsNullOrWhiteSpace(song?.Url);
            downloadMv.Enabled = mv && !string.IsNullOrWhiteSpace(song?.Url);
            download.Enabled = playable;
            batchDownload.Enabled = _musicResults.Any(MusicClient.IsPlayableMusicResult);
            // Because && binds tighter than ||, the second condition is a "lanren" source whose Id
            // starts with "lr_", treated the same as an official audio directory.
            var officialDirectory = MusicClient.IsOfficialAudioDirectory(song) || song?.Source == "lanren" && song.Id.StartsWith("lr_", StringComparison.Ordinal);
            bool collection;
            if (officialDirectory)
                album.Text = "打开目录";
            var completionCollection = SelectedMusicDownloadCollection();
            // Album download and completion items need a non-directory selection with a download
            // collection.
            var albumItems = !officialDirectory && completionCollection != null;
            downloadAlbum.Visible = completeAlbum.Visible = albumItems;
            // The album download and completion items are also disabled while another download
            // runs, and can only be enabled when they are shown. Visible itself reads false until
            // the menu is on screen, so the condition is used rather than the property.
            downloadAlbum.Enabled = completeAlbum.Enabled = albumItems && MusicClient.CanOpenMusicAlbum(completionCollection) && !_downloadRunning;
            // collection needs a source that supports direct user songs plus either a user result
            // or a non-blank SingerId; it switches the label to "TA 的作品".
            collection = song != null && MusicClient.SupportsDirectMusicUserSongs(song.Source) && (personalUser || !string.IsNullOrWhiteSpace(song.SingerId));
            artist.Text = collection ? "TA 的作品" : "TA 的单曲";
            // Playlists, radio and MV results never enable this item; user results need a
            // non-empty search keyword, other results need collection, a non-blank singer or a
            // non-blank name.
            artist.Enabled = song != null && !personalPlaylist && !radio && !mv && (
                personalUser ? MusicClient.MusicUserSearchKeyword(song).Length > 0 :
                collection || !string.IsNullOrWhiteSpace(song.Singer) || !string.IsNullOrWhiteSpace(song.Name));
            // Only user results from a source that supports album lists, with a non-empty search
            // keyword, enable the user-albums item.
            userAlbums.Enabled = personalUser && MusicClient.SupportsMusicAlbumListSource(song?.Source) && MusicClient.MusicUserSearchKeyword(song).Length > 0;
            manageSeparator.Visible = manageProgram || manageAlbum;
            editProgram.Visible = manageProgram;
            deleteProgram.Visible = manageProgram;
            editAlbum.Visible = manageAlbum;
            deleteAlbum.Visible = manageAlbum;
        };
    }

    /// <summary>
    /// Returns false without showing anything when the list is hidden or a previous/next page entry
    /// is selected, leaving that key to the caller. Otherwise it ensures a selection when results
    /// exist and opens the menu at the selected row's bottom-left corner, or at (0, 1) when nothing
    /// is selected; coordinates are clamped to 0 so a partly scrolled row cannot give a negative
    /// position.
    /// </summary>
    private bool TryOpenMusicMenu()
    {
        if (!_musicList.Visible) return false;
        if (IsMusicPreviousPageItemSelected() || IsMusicNextPageItemSelected()) return false;
        if (_musicResults.Count > 0) EnsureMusicSelectedIndex();
        var rect = _musicList.SelectedIndex >= 0 ? _musicList.GetItemRectangle(_musicList.SelectedIndex) : new Rectangle(0, 0, 1, 1);
        _musicMenu.Show(_musicList, new Point(Math.Max(0, rect.Left), Math.Max(0, rect.Bottom)));
        return true;
    }

    /// <summary>
    /// Stops early with the same message for a missing, non-playable or URL-less selection, then
    /// checks VIP access before resolving the address.
    /// </summary>
    private async Task CopySelectedMusicDirectLinkAsync()
    {
        var song = SelectedMusicSong();
        if (song == null || !MusicClient.IsPlayableMusicResult(song))
        {
            Announce("当前歌曲或节目没有可复制的直链。");
            return;
        }
        var playUrl = MusicClient.MusicPlaybackUrl(song);
        // The counter rises before the empty-URL check, so even an aborted attempt supersedes an
        // older one still awaiting; each later check makes a superseded request return silently.
        var requestId = ++_musicDirectLinkRequestId;
        if (playUrl.Length == 0)
        {
            Announce("当前歌曲或节目没有可复制的直链。");
            return;
        }
        // A false result from the VIP check ends the request with no further message here.
        if (!await EnsureVipForPlaybackOrDownloadAsync(this)) return;
        if (requestId != _musicDirectLinkRequestId) return;
        SetPassiveStatus("正在获取直链。");
        try
        {
            // Trimming makes a whitespace-only address count as empty and fall into the failure
            // message.
            var mediaUrl = (await _musicClient.ResolveMusicMediaUrlAsync(playUrl)).Trim();
            // Besides a newer request, a form being disposed or already disposed also suppresses
            // the result, so nothing touches the clipboard or announces after close.
            if (requestId != _musicDirectLinkRequestId || IsDisposed || Disposing) return;
            if (mediaUrl.Length == 0)
            {
                Announce("复制直链失败：未获取到播放地址。");
                return;
            }
            CopyTextToClipboard(mediaUrl, "音频直链已复制。", this);
        }
        catch
        {
            // Any exception from resolving gives the same failure text as an empty address, again
            // only for the newest request on a live form.
            if (requestId != _musicDirectLinkRequestId || IsDisposed || Disposing) return;
            Announce("复制直链失败：未获取到播放地址。");
        }
    }

    /// <summary>
    /// Zero or negative minutes clear the timer; positive minutes need music to be the current,
    /// actively playing media.
    /// </summary>
    private void SetMusicSleepTimer(int minutes)
    {
        if (minutes <= 0)
        {
            ClearMusicSleepTimer(announce: true);
            return;
        }
        if (!_currentPlaybackIsMusic || !IsPlayingActiveInternal())
        {
            Announce("请先播放一首歌曲，再设置睡眠定时。");
            return;
        }
        // TickCount64 is a monotonic millisecond count unaffected by clock changes, and 60_000L
        // keeps the product in long arithmetic, e.g. 90 minutes adds 5,400,000. The UTC deadline
        // is stored separately for the menu's remaining-time text.
        _musicSleepDeadlineTickMs = Environment.TickCount64 + minutes * 60_000L;
        _musicSleepDeadlineUtc = DateTimeOffset.UtcNow.AddMinutes(minutes);
        // Setting the timer again while it runs overwrites both deadlines with the new duration.
        _musicSleepTimer.Start();
        Announce("睡眠定时已设置，" + minutes.ToString(CultureInfo.InvariantCulture) + "分钟后停止音乐。");
    }
}
