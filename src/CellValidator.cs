using UnityEngine;

namespace SmartBuild;

/// <summary>
/// Decides whether one blueprint cell may be built where the player is aiming.
/// </summary>
internal static class CellValidator
{
    /// <summary>
    /// This is true only when every check passes. The first failing check returns false, and the
    /// later checks are not run.
    /// </summary>
    public static bool IsValid(Player player, Piece piece, GameObject cellGhost, Vector3 pos)
    {
        // Clipping only blocks pieces that set m_noClipping.
        if (piece.m_noClipping && GameApi.IsClipping(player, cellGhost))
        {
            return false;
        }

        if (!GameApi.HasWardAccess(pos))
        {
            return false;
        }

        if (GameApi.InNoBuildZone(pos))
        {
            return false;
        }

        if (GameApi.WrongBiome(piece, pos))
        {
            return false;
        }

        return true;
    }
}
