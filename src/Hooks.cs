using HarmonyLib;
using UnityEngine;

namespace SmartBuild
{
    // After vanilla has updated the ghost, apply the grid's tilt, hold and preview.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class UpdatePlacementGhostPatch
    {
        /// <summary>
        /// Name of the ghost on the last update that had one. It stays null until the first ghost
        /// appears, so the first piece selected never disarms anything.
        /// </summary>
        private static string _lastPiece;

        private static void Postfix(Player __instance)
        {
            // Other players' Player objects run this update too. Only the local player holding the
            // hammer gets grid handling.
            if (__instance != Player.m_localPlayer || !SmartHammer.Equipped(__instance))
            {
                return;
            }

            try
            {
                GameObject ghost = __instance.m_placementGhost;

                if (ghost != null)
                {
                    // Updates with no ghost leave the remembered name alone. Coming back to the
                    // same piece therefore keeps the armed blueprint and the selection.
                    if (_lastPiece != null && _lastPiece != ghost.name)
                    {
                        // A different piece is now selected: the armed blueprint does
                        // not apply to it, and the selection is dropped.
                        BlueprintPlacer.Disarm();
                        BlueprintSession.Clear();
                    }

                    _lastPiece = ghost.name;

                    // The designer box needs to know which piece is selected.
                    GridState.NoteSelectedPiece(ghost.name);

                    // An armed saved blueprint wins over the grid parameters: its
                    // group pieces are its own, not grid-sized copies of the piece.
                    if (BlueprintPieces.TryGetBlueprint(ghost.name, out Blueprint armed))
                    {
                        // This runs on every update while the blueprint's piece is selected, not
                        // only when the selection changes.
                        BlueprintPlacer.Arm(armed);
                    }
                }

                // A grid tilt is a whole-grid rotation: add it to whatever the
                // vanilla facing is.
                if (!GridHold.Frozen && GridState.HasTilt && ghost != null)
                {
                    // The order matters. Multiplying on the right turns the tilt about the ghost's
                    // own axes, so the tilt follows the vanilla facing; the other order would tilt
                    // about world axes.
                    ghost.transform.rotation = ghost.transform.rotation * GridState.TiltRotation;
                }

                // Both of these run even when there is no ghost, and whether or not a tilt was
                // added.
                GridHold.Apply(__instance);
                GridPreview.Update(__instance);
            }
            catch (System.Exception ex)
            {
                // Vanilla's ghost update has already finished, so a failure here only loses this
                // update's grid additions.
                Plugin.LogOnce("preview", "Preview failed: " + ex);
            }
        }
    }

    // Place the grid instead of one piece when a size or gap change is active.
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class TryPlacePiecePatch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // With no grid, no hold and no armed blueprint, vanilla places the single piece as
            // usual.
            if (__instance != Player.m_localPlayer || !SmartHammer.Equipped(__instance)
                || (!GridState.IsGrid && !GridHold.Frozen && BlueprintPlacer.Active == null))
            {
                return true;
            }

            try
            {
                GameObject ghost = __instance.m_placementGhost;

                if (ghost == null || piece == null)
                {
                    return true;
                }

                if (BlueprintPlacer.Active != null)
                {
                    // When Begin returns false, the click goes to vanilla, which places the
                    // selected piece alone.
                    if (!BlueprintPlacer.Begin(__instance, ghost))
                    {
                        return true;
                    }

                    DesignerSession.OnPlaced(__instance);
                    // Vanilla is skipped and the result stays false, so the postfix returns early
                    // and does not set the designer box down a second time.
                    __result = false;
                    return false;
                }

                // A held ghost skips vanilla's placement status check below; only the reach check
                // applies to it.
                if (GridHold.Frozen)
                {
                    // The ghost stayed where it was first put, wherever the player has
                    // walked - so placing is what checks you are close enough to it.
                    string blocked = GridHold.OutOfReach(__instance);

                    if (blocked != null)
                    {
                        GameApi.Message(__instance, blocked);
                        // Nothing is placed and vanilla is skipped too, so the click does not fall
                        // through to a single piece.
                        __result = false;
                        return false;
                    }
                }
                else if (__instance.GetPlacementStatus() != Player.PlacementStatus.Valid)
                {
                    // An invalid spot goes back to vanilla's own handling instead of starting a
                    // grid.
                    return true;
                }

                if (!GridPlacer.Begin(__instance, piece, ghost))
                {
                    return true;
                }

                DesignerSession.OnPlaced(__instance);
                __result = false;
                return false;
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("place", "Grid placement failed, falling back to vanilla: " + ex);
                // Vanilla still runs, so a failed grid placement becomes a single piece.
                return true;
            }
        }

        private static void Postfix(Player __instance, bool __result)
        {
            // The result is true only when vanilla itself placed a piece. Grid and blueprint
            // placements leave it false and have already called OnPlaced.
            if (!__result || __instance != Player.m_localPlayer)
            {
                return;
            }

            try
            {
                // A placed piece also sets the designer box down.
                if (SmartHammer.Equipped(__instance))
                {
                    DesignerSession.OnPlaced(__instance);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("place-designer", "Setting the designer box down failed: " + ex);
            }
        }
    }

    // Add the designer box's snap points to the snap points searched for the
    // selected piece.
    [HarmonyPatch(typeof(Piece), nameof(Piece.GetSnapPoints), new System.Type[] { typeof(Vector3), typeof(float), typeof(System.Collections.Generic.List<Transform>), typeof(System.Collections.Generic.List<Piece>) })]
    internal static class DesignerSnapPatch
    {
        // This runs after vanilla has filled points. The box's points are appended to the same
        // list, using the same point and radius.
        private static void Postfix(Vector3 point, float radius, System.Collections.Generic.List<Transform> points)
        {
            try
            {
                Player player = Player.m_localPlayer;

                if (player == null || !SmartHammer.Equipped(player))
                {
                    return;
                }

                DesignerSession.AppendSnapPoints(point, radius, points);
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("designer-snap", "Adding the designer box's snap points failed: " + ex);
            }
        }
    }

    // A click while the designer box is following sets it down instead of
    // repairing.
    [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    internal static class DesignerRepairClickPatch
    {
        private static bool Prefix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !SmartHammer.Equipped(__instance) || !DesignerSession.Following)
                {
                    return true;
                }

                DesignerSession.OnPlaced(__instance);
                // Returning false skips vanilla's Repair, so this click repairs nothing.
                return false;
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("designer-repair", "Setting the designer box down failed: " + ex);
                return true;
            }
        }
    }

    // The game's menu does not open while the designer box's prompt is open,
    // nor on the frame the prompt closed.
    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    internal static class DesignerPromptMenuPatch
    {
        private static bool Prefix()
        {
            // The frame check stops the press that closed the prompt from also opening the menu on
            // that same frame.
            return !DesignerPrompt.IsOpen && Time.frameCount != DesignerPrompt.ClosedFrame;
        }
    }

    // Blueprint armed: the hammer's hint shows the whole blueprint - its pieces,
    // grid-style repeats - instead of the selected piece's requirements.
    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    internal static class HudRequirementsPatch
    {
        private static void Postfix(Hud __instance, Piece piece)
        {
            Player player = Player.m_localPlayer;

            if (player == null || !SmartHammer.Equipped(player))
            {
                return;
            }

            try
            {
                // The blueprint view shows only when the piece maps to the very blueprint that is
                // armed. Any other piece falls through to the grid rows.
                if (piece != null && BlueprintPlacer.Active != null && BlueprintPieces.TryGetBlueprint(Utils.GetPrefabName(piece.gameObject), out Blueprint armed) && ReferenceEquals(armed, BlueprintPlacer.Active))
                {
                    ShowBlueprint(__instance, player);
                    return;
                }

                if (piece == null || !GridState.IsGrid)
                {
                    return;
                }

                // No grid -> no substitution, so the vanilla hint rows show.
                bool free = piece.FreeBuildKey() == GlobalKeys.NoBuildCost;
                // A piece can have more resources than the hint has rows; any extra ones are not
                // shown.
                int rows = System.Math.Min(piece.m_resources.Length, __instance.m_requirementItems.Length);

                for (int i = 0; i < rows; i++)
                {
                    // Each amount is scaled by the cell count. For example, 3 wood on a 4 x 1 x 5
                    // grid (20 cells) shows 60.
                    InventoryGui.SetupRequirement(__instance.m_requirementItems[i].transform, piece.m_resources[i], player, free, 0, GridState.Cells);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("hud", "Requirement display failed: " + ex);
            }
        }

        private static void ShowBlueprint(Hud hud, Player player)
        {
            Blueprint bp = BlueprintPlacer.Active;

            hud.m_buildSelection.text = bp.Name;
            // Reads, for example, "1 piece" or "12 pieces".
            hud.m_pieceDescription.text = bp.Items.Count + (bp.Items.Count == 1 ? " piece" : " pieces") + ", repeats with the grid controls (X / Z / X+Z)";

            // The blueprint's combined cost over every repeat of the grid.
            var rows = new System.Collections.Generic.List<(Piece.Requirement req, bool free, int stack)>();
            var pieces = GridPreview.ArmedBlueprintPieces;
            var bounds = GridPreview.ArmedBlueprintBounds;

            // Without the armed pieces or bounds, rows stays empty and every hint row is hidden
            // below.
            if (pieces != null && bounds != null)
            {
                GridLayout layout = BlueprintPlacer.RepeatsFor(bp, bounds);
                // At least one copy is always counted, even when the layout reports zero repeats.
                var counts = bp.PieceCounts(System.Math.Max(1, layout.Count));
                // Free building is judged from the first item's piece only. It is false when that
                // prefab is not among the pieces.
                bool free = pieces.TryGetValue(bp.Items[0].Prefab, out Piece first)
                    && first.FreeBuildKey() == GlobalKeys.NoBuildCost;

                foreach (Piece.Requirement req in GridCost.Combined(player, bp, pieces, counts))
                {
                    // The multiplier is 1 because Combined already returns totals over every
                    // repeat.
                    rows.Add((req, free, 1));
                }
            }

            // Rows past the hint's slots are dropped, and any unused slots are hidden.
            for (int i = 0; i < hud.m_requirementItems.Length; i++)
            {
                if (i >= rows.Count)
                {
                    hud.m_requirementItems[i].SetActive(false);
                    continue;
                }

                hud.m_requirementItems[i].SetActive(true);
                InventoryGui.SetupRequirement(hud.m_requirementItems[i].transform, rows[i].req, player, rows[i].free, 0, rows[i].stack);
            }
        }
    }

    // Sitting is blocked while the hammer shows a piece and an axis key is held,
    // or while the control panel takes the keyboard.
    [HarmonyPatch(typeof(Player), nameof(Player.StartEmote))]
    internal static class SitBlockPatch
    {
        private static bool Prefix(Player __instance, string emote, ref bool __result)
        {
            // Only the sit emote is affected; every other emote passes through.
            if (emote != "sit" || __instance != Player.m_localPlayer || !SmartHammer.Equipped(__instance))
            {
                return true;
            }

            try
            {
                if (!__instance.InPlaceMode() || (!Plugin.AxisKeyHeld() && !ControlPanel.CapturingInput))
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                // Any failure lets the emote go ahead.
                return true;
            }

            __result = false;
            return false;
        }
    }

    // Block the holster while the hammer is equipped, it is showing a piece and
    // the rotation key is down (or the control panel takes the keyboard).
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
    internal static class HolsterBlockPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // HideHandItems runs for every Humanoid; only the local player is considered.
            if (!(__instance is Player player) || player != Player.m_localPlayer || !SmartHammer.Equipped(player))
            {
                return true;
            }

            try
            {
                if (!player.InPlaceMode() || (!Keys.Held(ModConfig.KeyRotation.Value) && !ControlPanel.CapturingInput))
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    // The blueprint select key is also vanilla's Guardian Power key: block
    // Guardian Power while building with the select key held.
    [HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
    internal static class GuardianPowerBlockPatch
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !SmartHammer.Equipped(__instance))
            {
                return true;
            }

            try
            {
                if (!__instance.InPlaceMode() || !Keys.Held(ModConfig.KeyBlueprintSelect.Value))
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    // Every piece the game builds passes through SetCreator: the placement
    // history captures the ones a grid or blueprint builds.
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class CapturePlacedPiecePatch
    {
        private static void Postfix(Piece __instance)
        {
            try
            {
                // There is no player or hammer check here: every piece passing through SetCreator
                // reaches Capture.
                PlacementHistory.Capture(__instance);
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("capture", "Capturing a placed piece failed: " + ex);
            }
        }
    }

    // The game's scroll read: the wheel's value goes to SmartBuild, and is
    // zeroed while SmartBuild claims it.
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ScrollWheelPatch
    {
        private static void Postfix(ref float __result)
        {
            try
            {
                // The value is passed by ref, so Intercept can change what the game reads,
                // including setting it to zero.
                Wheel.Intercept(ref __result);
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("wheel", "Reading the scroll wheel failed: " + ex);
            }
        }
    }

    // Middle mouse on a selected piece deletes the whole selection (asks
    // first) instead of removing the one piece.
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class SelectionDeletePatch
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !SmartHammer.Equipped(__instance))
            {
                return true;
            }

            try
            {
                // A false result leaves vanilla to remove the single aimed piece.
                if (!SelectionDelete.TryIntercept(__instance))
                {
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("selection-delete-click", "Deleting the selection failed: " + ex);
                return true;
            }

            __result = false;
            return false;
        }
    }
}
