using System.Collections.Generic;

namespace SmartBuild;

/// <summary>
/// Lets one placement or selection delete run at a time, and records what each placement built so
/// it can be undone, newest first.
/// </summary>
internal static class PlacementHistory
{
    /// <summary>
    /// A record holds the Captured list itself; BeginCapture must run before the next window opens,
    /// or new pieces join an already filed record.
    /// </summary>
    private static readonly Stack<(List<Piece> Pieces, bool Charged)> Records = new();
    private static bool _running;
    private static bool _windowOpen;
    private static long _groupId;

    /// <summary>The pieces the current capture has taken so far.</summary>
    public static List<Piece> Captured { get; private set; } = new();

    public static bool TryStart(Player player, string message)
    {
        // Every successful TryStart needs a matching Finish; until then every later job only gets
        // the message.
        if (_running)
        {
            GameApi.Message(player, message);
            return false;
        }
        _running = true;
        return true;
    }

    public static void Finish()
    {
        _running = false;
    }

    /// <summary>Starts a capture whose pieces will share one group id.</summary>
    public static void BeginCapture(long groupId)
    {
        Captured = new List<Piece>();
        _groupId = groupId;
    }

    public static void EnterCaptureWindow()
    {
        _windowOpen = true;
    }

    public static void ExitCaptureWindow()
    {
        _windowOpen = false;
    }

    /// <summary>Called for each piece the game builds; only the window's own pieces are taken.</summary>
    public static void Capture(Piece piece)
    {
        if (!_windowOpen)
        {
            return;
        }
        Captured.Add(piece);
        GroupTag.Apply(piece.gameObject, _groupId);
    }

    /// <summary>Files the capture as the newest undo record. A capture that built nothing is dropped.</summary>
    public static void EndCapture(bool charged)
    {
        if (Captured.Count > 0)
        {
            Records.Push((Captured, charged));
        }
    }

    /// <summary>Removes the newest record's pieces that still stand, refunding them when they were paid for.</summary>
    public static void Undo(Player player)
    {
        if (Records.Count == 0)
        {
            GameApi.Message(player, "Nothing to undo");
            return;
        }

        var (pieces, charged) = Records.Pop();
        var removed = 0;
        foreach (var piece in pieces)
        {
            // Unity's == reports destroyed objects as null, so pieces already gone are skipped,
            // not refunded and not counted.
            if (piece == null)
            {
                continue;
            }
            if (charged)
            {
                foreach (var requirement in piece.m_resources)
                {
                    // Each listed requirement is refunded in full, e.g. a piece costing 5 Wood and
                    // 2 Stone gives back both.
                    if (requirement.m_resItem != null && requirement.m_amount > 0)
                    {
                        GameApi.AddItem(player.GetInventory(), requirement.m_resItem.name, requirement.m_amount);
                    }
                }
            }
            ZNetScene.instance.Destroy(piece.gameObject);
            removed++;
        }
        GameApi.Message(player, "Undid " + removed + (removed == 1 ? " piece" : " pieces"));
    }
}
