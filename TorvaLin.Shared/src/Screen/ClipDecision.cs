using System.Collections.Generic;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// What to do with one operating-system clipboard event.
/// </summary>
public readonly record struct ClipDecision(ClipAction Action, ClipSkip Skip, ClipboardKind Kind,
    long Bytes, IReadOnlyList<string>? Files = null);
