/*
 * Builds the music list and its heading from the current results, and maps between list rows and
 * song indices. It also saves and restores music page snapshots for back navigation. The list
 * holds one row per result, then an optional previous-page row and an optional next-page row, so
 * every helper that turns a selected row into a song has to treat rows at or past
 * _musicResults.Count as page items. Page snapshots copy all the paging fields into a
 * MusicPageState on a stack of at most 20, and restoring one writes them back before refreshing
 * controls and list.
 */
namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    private void RefreshMusicList(bool focusList = false, bool resetPosition = false)
    {
        var items = new List<object>();
        if (_musicResults.Count > 0)
        {
            _musicList.Visible = true;
            _musicList.Enabled = true;
            foreach (var result in _musicResults)
            {
                items.Add(MusicClient.FormatMusicSongRow(result));
            }
            // The previous-page row, when present, sits at index Count, and the next-page row
            // follows it.
            if (HasMusicPreviousPageItem()) items.Add("上一页");
            if (HasMusicNextPageItem()) items.Add("下一页");

            var sourceLabel = MusicClient.NormalizeMusicSource(_currentMusicAlbum?.Source) == "vbus"
                ? VBusClient.UserSectionLabelFromEntry(_currentMusicAlbum?.Id)
                : "";
            // Without an album, the heading is the keyword plus a page number once results have
            // been counted. With an album, a label is chosen by album kind, with a vbus section
            // label used before the plain album label. The page number is left out in the same
            // cases where HasMusicPreviousPageItem and HasMusicNextPageItem hide the page rows.
            var heading = _currentMusicAlbum == null
                ? string.IsNullOrWhiteSpace(_lastMusicKeyword) ? "好听" : "好听：" + _lastMusicKeyword + (_lastMusicResultCount == 0 ? "" : "，第 " + _musicSearchPage + " 页")
                : (MusicClient.IsMusicPlaylistResult(_currentMusicAlbum)
                    ? "歌单"
                    : MusicClient.IsMusicRadioResult(_currentMusicAlbum)
                        ? "播客"
                        : MusicClient.IsMusicUserResult(_currentMusicAlbum) && MusicClient.SupportsDirectMusicUserSongs(_currentMusicAlbum?.Source)
                            ? "用户作品"
                        : MusicClient.NormalizeMusicSource(_currentMusicAlbum?.Source) == "vbus" && VBusClient.IsProgramListEntry(_currentMusicAlbum?.Id)
                            ? "节目列表"
                            : sourceLabel.Length > 0 ? sourceLabel : "专辑")
                  + "：" + _lastMusicKeyword + (MusicClient.IsTuuRecommendation(_currentMusicAlbum) || MusicClient.IsMusicPlaylistResult(_currentMusicAlbum) && _currentMusicAlbum.Source != "wyy" || MusicClient.IsMusicRadioResult(_currentMusicAlbum) && !MusicClient.SupportsMusicRadioCollection(_currentMusicAlbum) ? "" : "，第 " + _musicSearchPage + " 页");
            _musicHeading.Text = heading;
            // The key combines playlist id, source, keyword, page and album id, so a different
            // view gets its own key. resetPosition turns off position restoring.
            _musicViewport.Replace(
                _musicList,
                _personalPlaylistPageId + ":" + _selectedMusicSource + ":" + _lastMusicKeyword + ":" + _musicSearchPage + ":" + _currentMusicAlbum?.Id,
                items,
                MusicListIndexFromSongIndex(_selectedMusicIndex),
                restorePosition: !resetPosition);
            if (focusList)
            {
                _musicList.Focus();
            }
        }
        else
        {
            // With no results, the list is emptied under a fixed key and hidden.
            _musicViewport.Replace(_musicList, "empty", items, 0, restorePosition: true);
            _musicList.Visible = false;
            _musicList.Enabled = false;
            _musicHeading.Text = string.IsNullOrWhiteSpace(_lastMusicKeyword) ? "好听" : "好听：" + _lastMusicKeyword;
        }
        // A personal playlist page overrides the heading and keeps the list visible and enabled
        // even when empty.
        if (IsPersonalPlaylistPage())
        {
            _musicHeading.Text = _personalPlaylistPageName;
            _musicList.AccessibleName = _personalPlaylistPageName;
            _musicList.Visible = true;
            _musicList.Enabled = true;
            if (focusList) _musicList.Focus();
        }
        else
        {
            _musicList.AccessibleName = "好听内容列表";
        }
        RefreshMusicControls();
    }

    private bool HasMusicPreviousPageItem()
    {
        // Playlists not from "wyy", radio without collection support and Tuu recommendations have
        // no paging. The first page has no previous row, and a page needs either an album or a
        // keyword.
        return _musicResults.Count > 0 &&
            !(MusicClient.IsMusicPlaylistResult(_currentMusicAlbum) && _currentMusicAlbum.Source != "wyy") &&
            !(MusicClient.IsMusicRadioResult(_currentMusicAlbum) && !MusicClient.SupportsMusicRadioCollection(_currentMusicAlbum)) &&
            !MusicClient.IsTuuRecommendation(_currentMusicAlbum) &&
            _musicSearchPage > 1 &&
            (_currentMusicAlbum != null || !string.IsNullOrWhiteSpace(_lastMusicKeyword));
    }

    private bool HasMusicNextPageItem()
    {
        // A null _musicSearchHasNext means the server did not say, so it does not block the row;
        // only a known false on the search page itself does.
        if (_currentMusicAlbum == null && ReferenceEquals(_musicResults, _musicSearchPageItems) && _musicSearchHasNext == false)
            return false;
        if (MusicClient.IsOfficialAudioDirectory(_currentMusicAlbum) && _officialAudioCatalogHasNext == false)
            return false;
        // Beyond the no-paging cases shared with the previous row, a next row needs a keyword and
        // a last result count above zero.
        return !string.IsNullOrWhiteSpace(_lastMusicKeyword) &&
            !(MusicClient.IsMusicPlaylistResult(_currentMusicAlbum) && _currentMusicAlbum.Source != "wyy") &&
            !(MusicClient.IsMusicRadioResult(_currentMusicAlbum) && !MusicClient.SupportsMusicRadioCollection(_currentMusicAlbum)) &&
            !MusicClient.IsTuuRecommendation(_currentMusicAlbum) &&
            _musicResults.Count > 0 &&
            _lastMusicResultCount > 0;
    }

    private int MusicListIndexFromSongIndex(int songIndex)
    {
        if (_musicResults.Count == 0)
        {
            return 0;
        }
        // Clamps into the result range; for example, with 5 results, 7 becomes 4 and -1 becomes 0.
        return Math.Max(0, Math.Min(songIndex, _musicResults.Count - 1));
    }

    private int MusicSongIndexFromListIndex(int listIndex)
    {
        // Page-item rows and negative indices map to -1, meaning no song.
        if (listIndex < 0 || listIndex >= _musicResults.Count)
        {
            return -1;
        }
        return listIndex;
    }

    private bool IsMusicPreviousPageItemSelected()
    {
        return HasMusicPreviousPageItem() && _musicList.SelectedIndex == _musicResults.Count;
    }

    private bool IsMusicNextPageItemSelected()
    {
        // For example, with 10 results and a previous row, the next row is index 11. The bounds
        // checks guard against a list whose items have not caught up with the results.
        return HasMusicNextPageItem()
            && _musicList.SelectedIndex == _musicResults.Count + (HasMusicPreviousPageItem() ? 1 : 0)
            && _musicList.SelectedIndex >= 0
            && _musicList.SelectedIndex < _musicList.Items.Count;
    }

    private void EnsureMusicSelectedIndex()
    {
        if (_musicList.SelectedIndex < 0 && _musicResults.Count > 0)
        {
            _musicList.SelectedIndex = MusicListIndexFromSongIndex(_selectedMusicIndex);
        }
    }

    private int SelectedMusicListIndex()
    {
        EnsureMusicSelectedIndex();
        // With no row selected, the stored song index is used; a selected page row yields -1.
        var songIndex = _musicList.SelectedIndex < 0 ? _selectedMusicIndex : MusicSongIndexFromListIndex(_musicList.SelectedIndex);
        return songIndex < 0 || songIndex >= _musicResults.Count ? -1 : songIndex;
    }

    private void RestoreMusicSongSelection(int songIndex)
    {
        RestoreListSelectionOnly(_musicList, MusicListIndexFromSongIndex(songIndex));
    }

    private MusicSong? SelectedMusicSong()
    {
        var index = SelectedMusicListIndex();
        return index < 0 || index >= _musicResults.Count ? null : _musicResults[index];
    }

    private MusicPageState CreateMusicPageState()
    {
        // Results are copied with ToList so that later changes to _musicResults do not alter the
        // snapshot.
        return new MusicPageState(
            _musicResults.ToList(),
            _selectedMusicIndex,
            _selectedMusicSource,
            _selectedMusicSearchType,
            _lastMusicKeyword,
            _musicSearchPage,
            _lastMusicResultCount,
            _currentMusicAlbum,
            _personalPlaylistPageId,
            _personalPlaylistPageName,
            _officialAudioCatalogHasNext)
        {
            HistoryReturnGeneration = _musicHistoryReturnGeneration,
            SearchHasNext = ReferenceEquals(_musicResults, _musicSearchPageItems)
                ? _musicSearchHasNext
                : null,
        };
    }

    private void PushMusicPageState()
    {
        _musicPageBackStack.Add(CreateMusicPageState());
        // The oldest snapshot is dropped first, so at most 20 back steps are kept.
        while (_musicPageBackStack.Count > 20)
        {
            _musicPageBackStack.RemoveAt(0);
        }
    }

    private void ApplyMusicPageState(MusicPageState state)
    {
        _personalPlaylistPageId = "";
        _personalPlaylistPageName = "";
        // The restored list is also made the search page list, so the ReferenceEquals checks in
        // HasMusicNextPageItem and CreateMusicPageState apply the snapshot's has-next flag to it.
        _musicResults = state.Results.ToList();
        _musicSearchPageItems = _musicResults;
        _musicSearchHasNext = state.SearchHasNext;
        // Snapshot values are clamped: the selected index to at least 0, the page to at least 1
        // and the result count to at least 0.
        _selectedMusicIndex = Math.Max(0, state.SelectedIndex);
        _lastHaotingIndex = _selectedMusicIndex;
        _selectedMusicSource = MusicClient.NormalizeSelectableMusicSource(state.Source);
        _selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(_selectedMusicSource, state.SearchType);
        _lastMusicKeyword = state.Keyword ?? "";
        _musicSearchPage = Math.Max(1, state.Page);
        _lastMusicResultCount = Math.Max(0, state.ResultCount);
        _currentMusicAlbum = state.Album;
        _officialAudioCatalogHasNext = state.OfficialAudioCatalogHasNext;
        _personalPlaylistPageId = state.PersonalPlaylistId;
        _personalPlaylistPageName = state.PersonalPlaylistName;
        _musicHistoryReturnGeneration = state.HistoryReturnGeneration;
        SaveMusicSettings(false);
        RefreshMusicControls();
        RefreshMusicList();
    }

    private bool RestorePreviousMusicPageState()
    {
        if (_musicPageBackStack.Count == 0)
        {
            return false;
        }
        NextMusicSearchRequest();

        // The stack is used last-in first-out, so the most recently pushed page comes back first.
        var state = _musicPageBackStack[^1];
        _musicPageBackStack.RemoveAt(_musicPageBackStack.Count - 1);
        ApplyMusicPageState(state);
        // Focus goes to the list if the restored page has results, otherwise to the root return
        // control if it can take focus, and otherwise to the search box.
        if (_musicResults.Count > 0)
        {
            _musicList.Focus();
        }
        else if (_musicRootReturnControl?.CanFocus == true)
        {
            _musicRootReturnControl.Focus();
        }
        else
        {
            _musicSearchBox.Focus();
        }
        return true;
    }
}
