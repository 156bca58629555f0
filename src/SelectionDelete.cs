/*
 * Confirms and removes a whole selection of pieces. TryIntercept decides whether the delete key is
 * handled here, and Ask opens a yes/no popup while Pending is true. Choosing yes runs Close and
 * then Confirm, which reserves PlacementHistory, clears the selection and starts the Run coroutine
 * on the plugin instance. Run removes the pieces a batch per frame through RemoveOne, counts
 * removed and skipped pieces, and releases PlacementHistory in its finally block before it
 * reports.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SmartBuild {
    // Confirms and removes a whole selection, so a stray aim at it can't wipe a base out.
    internal static class SelectionDelete {
        // True while this is waiting on the yes/no, so the stray second press can't ask again.
        public static bool Pending { get; private set; }

        // The piece under the crosshair, within select reach.
        public static Piece AimedForRemove(Player player) => GameApi.AimedPiece(player, ModConfig.SelectReach.Value);

        // Honours a confirm that is already waiting, and asks when the key hits a selected
        // piece. False when there is nothing to delete, so the key means something else.
        public static bool TryIntercept(Player player) {
            // If the popup is gone without either button having run Close, Pending would stay true
            // and swallow the key for good, so it is cleared here. A failing visibility check
            // returns false, and that also clears it.
            if (Pending && !Safe.Call(() => UnifiedPopup.IsVisible(), false, "UnifiedPopup.IsVisible")) Pending = false;
            if (Pending) return true;

            // With fewer than two pieces selected this returns false, so the key keeps its
            // ordinary single-piece meaning.
            if (BlueprintSession.Count < 2) return false;
            Piece aimed = AimedForRemove(player);
            if (aimed == null || !BlueprintSession.IsSelected(aimed)) return false;
            return Ask(player);
        }

        private static bool Ask(Player player) {
            // Returns true even when no popup can open, so the key is still counted as handled and
            // does nothing else.
            if (!UnifiedPopup.IsAvailable()) {
                GameApi.Message(player, "Could not open the delete confirmation, see the BepInEx log");
                Plugin.Log.LogError("Could not confirm a selection delete: no UnifiedPopup in the scene");
                return true;
            }
            int count = BlueprintSession.SelectedPieces().Count;
            // Set before the push, so a second press arriving while the popup appears is caught by
            // the check above.
            Pending = true;
            // The yes callback closes first, so the popup is popped and Pending is false before
            // the deletion starts. The cancel callback is Close itself.
            UnifiedPopup.Push(new YesNoPopup("Delete pieces",
                "You are about to delete " + count + (count == 1 ? " piece" : " pieces"),
                () => { Close(); Confirm(player); }, Close, false, false));
            // Applied after the push so it relabels the popup now showing. If the fields are
            // missing, the popup keeps its default labels.
            Safe.Run(() => {
                UnifiedPopup.instance.buttonRightText.text = "Confirm";
                UnifiedPopup.instance.buttonLeftText.text = Localization.instance.Localize("$menu_cancel");
            }, "UnifiedPopup button labels");
            return true;
        }

        private static void Close() {
            Pending = false;
            Safe.Run(() => { if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop(); }, "UnifiedPopup.Pop");
        }

        private static void Confirm(Player player) {
            if (player == null) return;
            // The selection is read again here because it can change while the popup is open.
            List<Piece> pieces = BlueprintSession.SelectedPieces();
            if (pieces.Count == 0) {
                GameApi.Message(player, "Nothing selected any more");
                return;
            }
            // If another placement is still running, this returns and the selection is left
            // intact.
            if (!PlacementHistory.TryStart(player, "Still placing")) return;
            // The coroutine keeps its own list, so clearing the selection doesn't empty it.
            BlueprintSession.Clear();
            Plugin.Instance.StartCoroutine(Run(player, pieces));
        }

        private static IEnumerator Run(Player player, List<Piece> pieces) {
            int deleted = 0, skipped = 0;
            try {
                int perFrame = ModConfig.PlacePerFrame.Value;
                for (int i = 0; i < pieces.Count; i++) {
                    if (player == null) break;
                    bool gone = false;
                    try { gone = RemoveOne(player, pieces[i]); }
                    catch (System.Exception ex) { Plugin.LogOnce("selection-delete", "Removing a selected piece failed: " + ex); }
                    if (gone) deleted++; else skipped++;
                    // Yields after every perFrame pieces. With 3 it pauses after i = 2, 5 and 8.
                    if (i % perFrame == perFrame - 1) yield return null;
                }
            } finally { PlacementHistory.Finish(); }
            if (player != null) GameApi.Message(player, "Deleted " + deleted + (deleted == 1 ? " piece" : " pieces") + (skipped > 0 ? " (" + skipped + " couldn't be removed)" : ""));
        }

        private static bool RemoveOne(Player player, Piece piece) {
            // Each check that fails counts the piece as skipped rather than deleted.
            if (piece == null || !piece.m_canBeRemoved) return false;

            Vector3 at = piece.transform.position;
            if (Location.IsInsideNoBuildLocation(at)) return false;
            if (!PrivateArea.CheckAccess(at, 0f, false, false)) return false;
            if (!player.CheckCanRemovePiece(piece)) return false;

            ZNetView view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            if (!piece.CanBeRemoved()) return false;

            IRemoved removed = piece.GetComponent<IRemoved>();
            // Notified before the piece is taken away.
            if (removed != null) removed.OnRemoved();

            WearNTear wear = piece.GetComponent<WearNTear>();
            // A piece with WearNTear, or a creature, is removed through its own path. Anything
            // else takes network ownership, drops its resources and is destroyed through
            // ZNetScene.
            if (wear != null) {
                wear.Remove(false);
                return true;
            }
            Character creature = piece.GetComponent<Character>();
            if (creature != null) {
                creature.Damage(new HitData(1e10f));
                return true;
            }
            view.ClaimOwnership();
            piece.DropResources(null);
            ZNetScene.instance.Destroy(piece.gameObject);
            return true;
        }
    }
}
