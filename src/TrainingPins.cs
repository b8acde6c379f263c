using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace IxveVia;

// The training report mail as a tile of the message board, pinned like the other board mails.
internal static class TrainingPins
{
    // The board asks about every tile on every pass and the report test counts rows, so each tile's
    // answer is kept (by its native pointer) until the message window goes.
    static readonly Dictionary<IntPtr, bool> Seen = new();

    public static bool Is(VisualElement tile)
    {
        if (tile == null) return false;
        if (!Seen.TryGetValue(tile.Pointer, out var yes)) Seen[tile.Pointer] = yes = TrainingMail.Is(tile);
        return yes;
    }

    public static void RemoveAll() => Seen.Clear();
}
