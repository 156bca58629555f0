/*
 * Keeps the player's blueprint selection as two matching maps. Selection holds instance IDs with
 * captured WorldPiece snapshots, and Live maps the same IDs to their scene pieces for
 * highlighting. Pieces join or leave in four ways: a select-key toggle of one piece or its group,
 * a held-key sweep (StartSweep, then SweepStep, then EndSweep), a Grow coroutine that flood-fills,
 * and SelectInBox. Every path checks pieces with TryCapture and keeps Live in step through Track.
 * Highlight colours the Live pieces and prunes destroyed ones, and Save writes the selection out
 * and then clears all state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SmartBuild;

/// <summary>
/// The player's in-progress blueprint, built by aiming at existing construction.
/// Selection survives aiming away – it ends on save or clear.
/// </summary>
internal static class BlueprintSession
{
    /// <summary>
    /// OriginColor marks the piece whose ID is first in Selection, and SelectedColor marks all the
    /// others. Highlight uses each at half strength for emission.
    /// </summary>
    private static readonly Color OriginColor = new(1f, 0.85f, 0.2f);
    private static readonly Color SelectedColor = new(0.25f, 0.9f, 1f);

    /// <summary>
    /// Keyed by Unity instance ID. Order matters because Highlight treats Keys[0] as the origin.
    /// </summary>
    private static readonly BlueprintSelection<int> Selection = new();
    /// <summary>
    /// Holds only selected IDs. Values can turn into destroyed Unity objects that compare equal to
    /// null, and Highlight prunes those.
    /// </summary>
    private static readonly Dictionary<int, Piece> Live = new();
    /// <summary>
    /// BoxLast holds the IDs the most recent SelectInBox took in from the box. BoxExcluded is
    /// passed with it to DesignerBox.MergeSelection, and both are emptied by ForgetBox and Clear.
    /// </summary>
    private static readonly HashSet<int> BoxLast = new();
    private static readonly HashSet<int> BoxExcluded = new();
    /// <summary>
    /// Set once Highlight has tinted materials, so ClearHighlight resets looks only after something
    /// was tinted.
    /// </summary>
    private static bool _lit;
    /// <summary>
    /// Stops a second Grow coroutine from starting while one runs. It is reset in Grow's finally
    /// block.
    /// </summary>
    private static bool _growing;

    /// <summary>Flood-fill rate of the area grab.</summary>
    private const int GrowPerFrame = 40;

    /// <summary>
    /// Touches passes twice this value to Bounds.Expand, which grows the total size. Each face
    /// therefore moves out by 0.01.
    /// </summary>
    private const float TouchMargin = 0.01f;

    public static int Count => Selection.Count;

    /// <summary>
    /// A null piece counts as not selected.
    /// </summary>
    public static bool IsSelected(Piece piece) =>
        piece != null && Selection.Contains(piece.GetInstanceID());

    /// <summary>
    /// The pieces currently in the selection, for effects (the box outline).
    /// </summary>
    public static List<Piece> SelectedPieces()
    {
        var result = new List<Piece>(Live.Count);
        foreach (var piece in Live.Values)
        {
            // Destroyed pieces compare equal to null and are left out.
            if (piece != null) { result.Add(piece); }
        }
        return result;
    }

    public static void OnSelectKey(Player player, bool wholeGroup)
    {
        // Any failure is logged once under the "blueprint-select" key and never reaches the
        // caller.
        try { Select(player, wholeGroup); }
        catch (Exception ex) { Plugin.LogOnce("blueprint-select", "Selecting a piece failed: " + ex); }
    }

    private static void Select(Player player, bool wholeGroup)
    {
        // Selecting from the build menu means editing, not re-arming the ghost.
        if (BlueprintPlacer.Active != null) { BlueprintPlacer.Disarm(); }

        // Returns null when no built piece is within SelectReach.
        var piece = GameApi.AimedPiece(player, ModConfig.SelectReach.Value);
        if (piece == null)
        {
            // Aiming at nothing still starts an adding sweep with pressed false. Dragging onto
            // pieces then adds them, and if none change, EndSweep shows the "Aim at a built piece
            // first" prompt.
            StartSweep(adding: true, startId: 0, pressed: false);
            return;
        }

        if (!TryCapture(player, piece, out var captured, out var reason))
        {
            GameApi.Message(player, reason);
            // A refused piece still starts an adding sweep. Its ID becomes _sweepLastId, so
            // SweepStep does not retry it right away, and pressed true suppresses the aim prompt.
            StartSweep(adding: true, startId: piece.GetInstanceID(), pressed: true);
            return;
        }

        var id = piece.GetInstanceID();

        // No Shift: just this piece.
        if (!wholeGroup)
        {
            // Toggle returns the new membership, and Track then either records the piece in Live
            // or resets its look.
            var nowSelected = Selection.Toggle(id, captured);
            Track(id, piece, nowSelected);
            GameApi.Message(player,
                (nowSelected ? "Added " : "Removed ") + GameApi.Localize(piece.m_name) +
                " (" + Selection.Count + " selected)");
            // Sweep-select from wherever the drag began: this toggle decides
            // whether the drag adds or removes.
            StartSweep(nowSelected, id, pressed: true);
            return;
        }

        // Shift: gather this piece's group - its group-mates that
        // also fit the blueprint, nearest first - and toggle them together.
        var members = new List<KeyValuePair<int, WorldPiece>>
        {
            new(id, captured)
        };
        // Lets Track reach each member's scene piece after ToggleGroup.
        var liveOf = new Dictionary<int, Piece> { { id, piece } };

        // A tag of 0 is treated as ungrouped, so members stays just the aimed piece.
        var group = GroupTag.Read(piece);
        if (group != 0L)
        {
            var candidates = new List<Piece>();
            // Collects pieces within 100000 units, then sorts them by squared distance from the
            // aimed piece so nearer group-mates come earlier in members.
            Piece.GetAllPiecesInRadius(piece.transform.position, 100000f, candidates);
            candidates.Sort((a, b) =>
            {
                var da = (a.transform.position - piece.transform.position).sqrMagnitude;
                var db = (b.transform.position - piece.transform.position).sqrMagnitude;
                return da.CompareTo(db);
            });

            foreach (var other in candidates)
            {
                var otherId = other.GetInstanceID();
                if (otherId == id) { continue; }
                // Only pieces with exactly the same group tag join.
                if (GroupTag.Read(other) != group) { continue; }
                // Group-mates that fail capture are skipped, and their reasons are discarded.
                if (!TryCapture(player, other, out var otherCaptured, out _)) { continue; }

                members.Add(new KeyValuePair<int, WorldPiece>(otherId, otherCaptured));
                liveOf[otherId] = other;
            }
        }

        Selection.ToggleGroup(members);
        foreach (var member in members)
        {
            // Each member's membership is read back from Selection after ToggleGroup instead of
            // being assumed.
            Track(member.Key, liveOf[member.Key], Selection.Contains(member.Key));
        }

        // Counts the aimed piece too. For example, the aimed piece plus 3 matching mates gives "4
        // pieces in the group".
        var count = members.Count;
        GameApi.Message(player,
            count + (count == 1 ? " piece" : " pieces") + " in the group, " +
            Selection.Count + " selected");
        // The sweep's direction follows whether the aimed piece ended up selected.
        StartSweep(Selection.Contains(id), id, pressed: true);
    }

    public static bool Sweeping => _sweeping;

    private static bool _sweeping;
    private static bool _sweepAdding;
    /// <summary>
    /// Records whether the press began on a piece. EndSweep shows its prompt only when it did not.
    /// </summary>
    private static bool _sweepPressedPiece;
    /// <summary>
    /// SweepStep acts only when the aimed ID differs from this, so holding the aim on one piece
    /// never toggles it twice.
    /// </summary>
    private static int _sweepLastId;
    /// <summary>
    /// Counts the pieces actually changed during this sweep, for EndSweep's message.
    /// </summary>
    private static int _sweepChanged;

    private static void StartSweep(bool adding, int startId, bool pressed)
    {
        _sweeping = true;
        _sweepAdding = adding;
        _sweepPressedPiece = pressed;
        _sweepLastId = startId;
        // Resets the count so each sweep reports only its own changes.
        _sweepChanged = 0;
    }

    /// <summary>
    /// Sweep-select: while the select key is held, pieces under the aim join
    /// (or leave) the selection - a drag along a wall selects the whole wall.
    /// Reads the aim only; it never stops the build hover, so the ghost keeps
    /// following.
    /// </summary>
    public static void SweepStep(Player player)
    {
        // Does nothing until a select press has started a sweep.
        if (!_sweeping || player == null) { return; }
        try
        {
            var piece = GameApi.AimedPiece(player, ModConfig.SelectReach.Value);
            // Aiming at nothing keeps _sweepLastId. Returning to the same piece after a gap
            // therefore does not process it again.
            if (piece == null) { return; }
            var id = piece.GetInstanceID();
            if (id == _sweepLastId) { return; }
            _sweepLastId = id;

            if (_sweepAdding)
            {
                // Adding mode never re-captures a piece that is already selected.
                if (Selection.Contains(id))
                {
                    return;
                }
                if (!TryCapture(player, piece, out var captured, out _))
                {
                    return;
                }
                // Only a successful Add is tracked and counted.
                if (Selection.Add(id, captured))
                {
                    Track(id, piece, true);
                    _sweepChanged++;
                }
            }
            else if (Selection.Remove(id))
            {
                // Removing mode counts only pieces that Remove actually took out.
                Track(id, piece, false);
                _sweepChanged++;
            }
        }
        catch (Exception ex)
        { Plugin.LogOnce("blueprint-sweep", "Sweep-selecting failed: " + ex); }
    }

    public static void EndSweep(Player player)
    {
        if (!_sweeping) { return; }
        // Cleared first, so a second release does nothing.
        _sweeping = false;
        if (_sweepChanged > 0)
        {
            // For example, 3 pieces added gives "Swept in 3 pieces (10 selected)".
            GameApi.Message(player,
                (_sweepAdding ? "Swept in " : "Swept out ") + _sweepChanged +
                (_sweepChanged == 1 ? " piece" : " pieces") +
                " (" + Selection.Count + " selected)");
        }
        else if (!_sweepPressedPiece)
        {
            // Shown only when the press hit no piece and the drag changed nothing.
            GameApi.Message(player, "Aim at a built piece first");
        }
    }

    public static void OnGrowKey(Player player)
    {
        try { StartGrow(player); }
        catch (Exception ex) { Plugin.LogOnce("blueprint-grow", "Growing the selection failed: " + ex); }
    }

    /// <summary>
    /// Selects - or, if the aimed piece is already selected, deselects - the
    /// whole connected area: a flood-fill from the aimed piece across touching
    /// construction, so a wall grabs its floors, roof and contents in one go.
    /// </summary>
    private static void StartGrow(Player player)
    {
        // Only one grow may run at a time.
        if (_growing)
        {
            GameApi.Message(player, "Still growing the selection");
            return;
        }

        var start = GameApi.AimedPiece(player, ModConfig.SelectReach.Value);
        if (start == null)
        {
            GameApi.Message(player, "Aim at a built piece first");
            return;
        }
        // The seed must itself be capturable, or no grow starts.
        if (!TryCapture(player, start, out _, out var reason))
        {
            GameApi.Message(player, reason);
            return;
        }

        // The seed's membership picks the direction: an unselected seed grows an add, and a
        // selected seed grows a removal.
        var adding = !Selection.Contains(start.GetInstanceID());
        // Runs as a coroutine on the plugin so a large area is spread over several frames.
        Plugin.Instance.StartCoroutine(Grow(player, start, adding));
    }

    /// <summary>
    /// Breadth-first over pieces whose colliders touch: the seed's, then theirs,
    /// until nothing new joins. A hit that isn't captureable (a ward, a portal)
    /// stops the spread there rather than letting it leak through.
    /// </summary>
    private static IEnumerator Grow(Player player, Piece start, bool adding)
    {
        _growing = true;
        var changed = 0;
        try
        {
            // The seed is marked visited at the start, and neighbours are marked when they are
            // queued. Each piece therefore enters the queue at most once.
            var visited = new HashSet<int> { start.GetInstanceID() };
            var frontier = new Queue<Piece>();
            frontier.Enqueue(start);

            var sinceYield = 0;
            while (frontier.Count > 0)
            {
                var piece = frontier.Dequeue();
                // Pieces destroyed between frames are skipped without counting toward the
                // per-frame budget.
                if (piece == null) { continue; }

                // A piece that fails capture is neither changed nor expanded from, so the spread
                // stops at it.
                if (TryCapture(player, piece, out var captured, out _))
                {
                    var id = piece.GetInstanceID();
                    // Pieces that already match the direction are left alone but still spread to
                    // their neighbours.
                    var isMember = Selection.Contains(id);
                    if (adding && !isMember)
                    {
                        Selection.Toggle(id, captured);
                        Track(id, piece, true);
                        changed++;
                    }
                    else if (!adding && isMember)
                    {
                        Selection.Toggle(id, captured);
                        Track(id, piece, false);
                        changed++;
                    }

                    // A piece with no solid colliders has zero-size bounds, and nothing spreads
                    // from it.
                    var bounds = ColliderBounds(piece);
                    if (bounds.size != Vector3.zero)
                    {
                        var nearby = new List<Piece>();
                        // The search radius is the bounds' half-diagonal plus 8, measured around
                        // the transform. For extents (2,2,2) that gives about 3.46 + 8 = 11.46.
                        // Touches then filters the results.
                        Piece.GetAllPiecesInRadius(
                            piece.transform.position, bounds.extents.magnitude + 8f, nearby);
                        foreach (var candidate in nearby)
                        {
                            if (candidate == null) { continue; }
                            var candidateId = candidate.GetInstanceID();
                            if (visited.Contains(candidateId)) { continue; }
                            if (!Touches(bounds, candidate)) { continue; }

                            visited.Add(candidateId);
                            frontier.Enqueue(candidate);
                        }
                    }
                }

                // Stops the spread if the player object is gone.
                if (player == null) { break; }
                // Yields after every 40 non-null pieces processed.
                if (++sinceYield >= GrowPerFrame)
                {
                    sinceYield = 0;
                    yield return null;
                }
            }
        }
        finally
        {
            // Runs even when the loop throws, so the next grow key press is not refused forever.
            _growing = false;
        }

        // The message is skipped if the player no longer exists.
        if (player != null)
        {
            GameApi.Message(player,
                changed + (changed == 1 ? " piece " : " pieces ") +
                (adding ? "added" : "removed") + " (" + Selection.Count + " selected)");
        }
    }

    /// <summary>
    /// Selects every captureable piece whose origin is inside the dragged box,
    /// keeping the box's current size and place - the selection made this way
    /// follows the box as the player moves it. Pieces you removed or added by
    /// hand stay removed/added, even while the box still covers them.
    /// </summary>
    public static int SelectInBox(Player player, DesignerBox box)
    {
        var nearby = new List<Piece>();
        // Uses half the box's diagonal plus 4. For size (10,4,6) the magnitude is about 12.33, so
        // the radius is about 10.17 around the box centre.
        var radius = box.Size.magnitude * 0.5f + 4f;
        Piece.GetAllPiecesInRadius(box.Center, radius, nearby);

        var inBox = new List<Piece>();
        var origins = new List<Vector3>();
        var capturedNow = new Dictionary<int, WorldPiece>();
        foreach (var candidate in nearby)
        {
            if (candidate == null) { continue; }
            var bounds = ColliderBounds(candidate);
            // A piece's origin here is its collider-bounds centre, falling back to the transform
            // position when it has no solid colliders.
            var origin = bounds.size != Vector3.zero
                ? bounds.center
                : candidate.transform.position;
            if (!box.Contains(origin)) { continue; }
            if (!TryCapture(player, candidate, out var captured, out _)) { continue; }
            inBox.Add(candidate);
            origins.Add(origin);
            // Fresh captures replace the stored positions of pieces still under the box as the box
            // moves.
            capturedNow[candidate.GetInstanceID()] = captured;
        }

        var ordered = new List<int>();
        var byId = new Dictionary<int, Piece>();
        // OriginOrder yields indices into origins, and the same indices address inBox, so ordered
        // follows the box's ordering.
        foreach (var index in box.OriginOrder(origins))
        {
            var id = inBox[index].GetInstanceID();
            ordered.Add(id);
            byId[id] = inBox[index];
        }

        // Snapshots the captures so pieces outside the box keep their stored WorldPiece through
        // the rebuild.
        var selectionBefore = new Dictionary<int, WorldPiece>();
        for (var i = 0; i < Selection.Count; i++)
        {
            selectionBefore[Selection.Keys[i]] = Selection.Pieces[i];
        }

        // MergeSelection takes the current keys, the previous box picks, BoxExcluded and the new
        // box order, and returns the IDs to keep, in order.
        var desired = DesignerBox.MergeSelection(
            new List<int>(Selection.Keys), BoxLast, BoxExcluded, ordered);

        // Both are rebuilt from desired, so BoxLast ends up holding only wanted IDs that are in
        // the box now.
        Selection.Clear();
        BoxLast.Clear();
        foreach (var id in desired)
        {
            // In-box IDs take the fresh capture and their live piece.
            if (capturedNow.TryGetValue(id, out var freshCapture))
            {
                Selection.Add(id, freshCapture);
                Live[id] = byId[id];
                BoxLast.Add(id);
            }
            else if (selectionBefore.TryGetValue(id, out var preserved))
            {
                // Other kept IDs reuse their earlier capture, and their Live entry is left as it
                // was. An ID found in neither map is dropped.
                Selection.Add(id, preserved);
            }
        }
        foreach (var id in selectionBefore.Keys)
        {
            // Pieces that left the selection lose their Live entry and their tint.
            if (!Selection.Contains(id) && Live.TryGetValue(id, out var dropped)) { Track(id, dropped, false); }
        }

        return BoxLast.Count;
    }

    /// <summary>
    /// The box ended (or its session was cancelled): nothing is "the box's own"
    /// anymore, so future drags treat every selection as freshly manual.
    /// </summary>
    public static void ForgetBox()
    {
        BoxLast.Clear();
        BoxExcluded.Clear();
    }

    /// The union of a piece's non-trigger collider bounds - the whole visible
    /// object, not just its transform point (a wall's origin sits at its base,
    /// for instance). Empty bounds means it has no colliders.
    private static Bounds ColliderBounds(Piece piece)
    {
        // A default Bounds has zero size, and it stays that way when no solid collider exists.
        // Callers test for exactly that.
        var bounds = new Bounds();
        var started = false;
        foreach (var collider in piece.GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger) { continue; }

            if (!started)
            {
                // The first collider seeds the bounds. Encapsulating into the default would pull
                // in the world origin.
                bounds = collider.bounds;
                started = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }
        return bounds;
    }

    private static bool Touches(Bounds sourceBounds, Piece candidate)
    {
        // Expand the source a touch so true corner-sharing counts as touching.
        var expanded = sourceBounds;
        expanded.Expand(TouchMargin * 2f);

        foreach (var collider in candidate.GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger) { continue; }
            // Compares world-space axis-aligned boxes, so the test works on each collider's
            // enclosing box rather than its exact shape.
            if (expanded.Intersects(collider.bounds)) { return true; }
        }
        return false;
    }

    private static bool TryCapture(Player player, Piece piece, out WorldPiece captured, out string reason)
    {
        // Assigned first so the out parameter is set on every return path.
        captured = default;

        // Wards and portals are refused.
        if (piece.GetComponent<PrivateArea>() != null)
        {
            reason = "Wards can't go in a blueprint";
            return false;
        }
        if (piece.GetComponent<TeleportWorld>() != null)
        {
            reason = "Portals can't go in a blueprint";
            return false;
        }

        // The instance's prefab name is looked up in ZNetScene. When no scene exists, capture
        // fails.
        var prefab = Utils.GetPrefabName(piece.gameObject);
        var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var sourcePiece = source != null ? source.GetComponent<Piece>() : null;
        if (sourcePiece == null)
        {
            // The warning records which lookup step failed.
            Plugin.Log.LogWarning(
                $"Can't capture '{piece.gameObject.name}' for a blueprint: prefab name '{prefab}', " +
                $"ZNetScene.GetPrefab found {source != null}, it has a Piece {sourcePiece != null}");
            reason = "That piece can't be copied";
            return false;
        }
        if (!player.IsPieceAvailable(sourcePiece))
        {
            reason = "You haven't unlocked that piece yet";
            return false;
        }

        // The snapshot holds the prefab name, world position and rotation, with both remaining
        // arguments null.
        captured = new WorldPiece(
            prefab, piece.transform.position, piece.transform.rotation, null, null);
        reason = null;
        return true;
    }

    private static void Track(int id, Piece piece, bool selected)
    {
        if (selected)
        {
            Live[id] = piece;
        }
        else
        {
            Live.Remove(id);
            // Deselected pieces get the game's own colours back.
            ResetLook(piece);
        }
    }

    /// <summary>
    /// Glows the selected pieces, the first one in the origin colour, and drops
    /// pieces that no longer exist from the selection.
    /// </summary>
    public static void Highlight()
    {
        // Returns early when nothing is tracked.
        if (Live.Count == 0) { return; }
        try
        {
            var materials = MaterialMan.instance;
            if (materials == null) { return; }

            _lit = true;
            List<int> stale = null;
            // The first selected ID gets the origin colour. The value is 0 when Selection is
            // empty.
            var origin = Selection.Count > 0 ? Selection.Keys[0] : 0;
            foreach (var kv in Live)
            {
                // Stale IDs are collected and removed after the loop, because changing a
                // Dictionary during foreach throws.
                if (kv.Value == null)
                {
                    (stale ??= new List<int>()).Add(kv.Key);
                    continue;
                }

                var color = kv.Key == origin ? OriginColor : SelectedColor;
                materials.SetValue(kv.Value.gameObject, ShaderProps._EmissionColor, color * 0.5f, false);
                materials.SetValue(kv.Value.gameObject, ShaderProps._Color, color, false);
            }

            if (stale != null)
            {
                foreach (var id in stale)
                {
                    Live.Remove(id);
                    // Dropped from both maps so the two stay aligned.
                    Selection.Remove(id);
                }
            }
        }
        catch (Exception ex) { Plugin.LogOnce("blueprint-highlight", "Highlighting the selection failed: " + ex); }
    }

    public static void ClearHighlight()
    {
        if (!_lit) { return; }
        _lit = false;
        // Only the looks are reset; Live keeps its entries.
        foreach (var piece in Live.Values) { ResetLook(piece); }
    }

    /// One piece's colour and emission back to the game's own.
    private static void ResetLook(Piece piece)
    {
        if (piece == null) { return; }
        // Failures inside the reset are handled by Safe.Run under the given label.
        Safe.Run(
            () =>
            {
                var materials = MaterialMan.instance;
                if (materials == null) { return; }
                materials.ResetValue(piece.gameObject, ShaderProps._Color);
                materials.ResetValue(piece.gameObject, ShaderProps._EmissionColor);
            },
            "MaterialMan.ResetValue");
    }

    public static void Clear()
    {
        _sweeping = false;
        // The highlight is reset before Live is emptied, so the pieces are still reachable for the
        // reset.
        ClearHighlight();
        Live.Clear();
        Selection.Clear();
        BoxLast.Clear();
        BoxExcluded.Clear();
    }

    /// <summary>Names the selection as a blueprint and puts it on disk.</summary>
    public static string Save(Player player, string name)
    {
        if (Selection.Count == 0)
        {
            return "Select at least one piece first (aim at it and press F)";
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Give the blueprint a name first";
        }

        try
        {
            // Uses the trimmed name.
            var blueprint = Selection.ToBlueprint(name.Trim());
            BlueprintLibrary.Save(blueprint, player);
            // Clears only after the write succeeded, so a failed save keeps the selection.
            Clear();
            return "Saved blueprint '" + blueprint.Name + "' (" +
                blueprint.Items.Count + (blueprint.Items.Count == 1 ? " piece)" : " pieces)");
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException's message goes back to the player as is.
            return ex.Message;
        }
        catch (Exception ex)
        {
            Plugin.LogOnce("blueprint-save", "Saving the blueprint failed: " + ex);
            return "Could not save the blueprint, see the BepInEx log";
        }
    }

    public static void OnDeleteKey(Player player)
    {
        try
        {
            // The blueprint to delete is identified by the current placement ghost's name.
            var ghost = player.m_placementGhost;
            if (ghost == null ||
                !BlueprintPieces.TryGetBlueprint(ghost.name, out var blueprint))
            {
                GameApi.Message(player, "Select a saved blueprint in the build menu first");
                return;
            }

            BlueprintLibrary.Delete(blueprint.Name);
            // Disarms after deleting, so the ghost of the removed blueprint is not left active.
            BlueprintPlacer.Disarm();
            GameApi.Message(player, "Deleted blueprint '" + blueprint.Name + "'");
        }
        catch (Exception ex)
        {
            Plugin.LogOnce("blueprint-delete", "Deleting the blueprint failed: " + ex);
        }
    }
}
