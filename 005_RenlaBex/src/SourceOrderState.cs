/*
 * Declares positional records for a client request that carries a list of ordering operations, and
 * for a reply that holds string-keyed entries, a revision, an ack and conflicts.
 */
using System.Collections.Generic;

namespace RenlaBex;

public sealed record SourceOrderOperation(long Seq, long Base, string Scope, string[] Ids);

public sealed record SourceOrderEntry(string[] Ids, long Revision, string Client, long Seq);

public sealed record SourceOrderRequest(string Client, string Epoch, List<SourceOrderOperation> Operations);

public sealed record SourceOrderReply(bool Ok, string Epoch, long Revision, long Ack, Dictionary<string, SourceOrderEntry> Orders, string[] Conflicts);
