/*
 * Holds one music page view as an immutable record: the results, the selected row, the query
 * terms, paging, and the album or personal playlist shown. The two init properties are left out of
 * JSON.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace RenlaBex
{
    public sealed record MusicPageState(
        IReadOnlyList<MusicSong> Results,
        int SelectedIndex,
        string Source,
        string SearchType,
        string Keyword,
        int Page,
        int ResultCount,
        MusicSong Album,
        string PersonalPlaylistId = "",
        string PersonalPlaylistName = "",
        bool? OfficialAudioCatalogHasNext = null)
    {
        /// <summary>
        /// A state read back from JSON gets null here.
        /// </summary>
        [property: System.Text.Json.Serialization.JsonIgnore]
        public bool? SearchHasNext { get; init; }

        /// <summary>
        /// A newly built or deserialized state starts at -1 here.
        /// </summary>
        [property: System.Text.Json.Serialization.JsonIgnore]
        public int HistoryReturnGeneration { get; init; } = -1;
    }
}
