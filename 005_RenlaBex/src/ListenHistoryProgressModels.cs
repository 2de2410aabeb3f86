/*
 * Record shapes for syncing listen progress: a keyed history row, an operation carrying Seq and
 * Base numbers, and a batch of operations tagged with client and epoch.
 */
namespace RenlaBex;
internal sealed record ListenProgressRow(string Key, PlayHistoryItem Item);
internal sealed record ListenProgressOperation(long Seq, long Base, string Kind, string Key, PlayHistoryItem Item);
internal sealed record ListenProgressRequest(string Client, string Epoch, List<ListenProgressOperation> Operations);
