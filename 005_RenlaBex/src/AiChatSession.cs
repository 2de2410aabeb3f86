/*
 * Holds chat messages and requests as records; a request snapshots the caller's messages into a
 * read-only array, so later list edits don't change it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaBex;

public sealed record AiChatMessage(string Role, string Text, string? ImageDataUrl = null);
public sealed record AiChatRequest
{
    public string Model { get; }
    public IReadOnlyList<AiChatMessage> Messages { get; }
    public AiChatRequest(string model, IReadOnlyList<AiChatMessage> messages)
    {
        Model = model;
        Messages = Array.AsReadOnly(messages.ToArray());
    }
}
