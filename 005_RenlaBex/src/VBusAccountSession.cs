namespace RenlaBex;

/// <summary>
/// A signed-in 声音巴士 account. Older saved sessions hold only username and token, so Uid and
/// Nickname default to empty strings.
/// </summary>
public sealed record VBusAccountSession(string Username, string Token, string Uid = "", string Nickname = "");

/// <summary>
/// The public profile of a 声音巴士 user. The server's IP fields are not carried.
/// </summary>
public sealed record VBusUserProfile(string Uid, string Nickname, string GroupName, int ProgramCount, int AlbumCount, string CreatedAt);

/// <summary>
/// One program as its owner edits it. Tags are comma-separated; FilePath is the program source URL.
/// </summary>
public sealed record VBusProgramDetail(
    string ProgramId,
    string Uid,
    string Name,
    string Content,
    string AlbumId,
    string AlbumName,
    string Tags,
    string ThirdPartyUrl,
    string FilePath)
{
    /// <summary>The program already has a sound source (a third-party address or its own file).</summary>
    public bool IsAudio => FilePath.Length > 0 || ThirdPartyUrl.Length > 0;
}

public sealed record VBusAlbumDetail(string AlbumId, string Uid, string Name, string Description, int ProgramCount);

/// <summary>
/// The outcome of a create, update or delete. ItemId may be empty when the server names no id.
/// </summary>
public sealed record VBusWriteResult(string Message, string ItemId);

public enum VBusUploadStage
{
    Validating,
    Uploading,
    Completed
}

public sealed record VBusUploadProgress(VBusUploadStage Stage, int Percent, long BytesSent, long TotalBytes);
