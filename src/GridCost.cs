using System.Collections.Generic;

namespace SmartBuild
{
    // The grid's multi-resource cost check. The engine's own HaveRequirements is the authority on what the
    // builder can afford, asked about exactly what the grid needs rather than the piece's single unit.
    internal static class GridCost
    {
        // True when the builder has the pieces' full cost for a count of them.
        public static bool CanAfford(Player player, Piece piece, int count)
        {
            // Free pieces skip the check. When the probe throws, the grid is treated as
            // affordable.
            return GameApi.IsFree(player, piece)
                || Safe.Call(() => Probe(player, piece, count, -1), true, "Player.HaveRequirements");
        }

        // The first resource the grid falls short of, worded as a need for the full amount.
        public static string Shortage(Player player, Piece piece, int count)
        {
            var requirements = piece.m_resources;
            for (var i = 0; i < requirements.Length; i++)
            {
                var requirement = requirements[i];
                if (requirement.m_resItem == null || requirement.m_amount <= 0)
                {
                    continue;
                }
                var index = i;
                // Only this one requirement is scaled, and the rest are zeroed, so a failure
                // points to this resource alone.
                var held = Safe.Call(() => Probe(player, piece, count, index), true, "Player.HaveRequirements");
                if (!held)
                {
                    // For example, a requirement of 4 with a count of 10 reads "Need 40" followed
                    // by the item's name.
                    return "Need "
                        + (requirement.m_amount * count) + " "
                        + GameApi.Localize(requirement.m_resItem.m_itemData.m_shared.m_name);
                }
            }
            // Reached when every single resource passes on its own but the full bill does not.
            return "Not enough materials for " + count + " pieces";
        }

        // The combined bill for a whole blueprint, summed across every distinct prefab it holds, keyed by the
        // resource item's name. Free pieces add nothing.
        public static List<Piece.Requirement> Combined(Player player, Blueprint blueprint,
            Dictionary<string, Piece> pieces, Dictionary<string, int> counts)
        {
            var flat = new List<KeyValuePair<string, int>>();
            var items = new Dictionary<string, ItemDrop>();
            var seen = new HashSet<string>();
            foreach (var item in blueprint.Items)
            {
                // Each prefab is billed once, from its total in counts, however many items share
                // it.
                if (!seen.Add(item.Prefab) || !pieces.TryGetValue(item.Prefab, out var piece)
                    || !counts.TryGetValue(item.Prefab, out var count) || count <= 0
                    || GameApi.IsFree(player, piece))
                {
                    continue;
                }
                foreach (var requirement in piece.m_resources)
                {
                    if (requirement.m_resItem == null || requirement.m_amount <= 0)
                    {
                        continue;
                    }
                    // The bill is keyed by the item prefab's name, while messages use the
                    // localized display name.
                    var name = requirement.m_resItem.name;
                    items[name] = requirement.m_resItem;
                    flat.Add(new KeyValuePair<string, int>(name, requirement.m_amount * count));
                }
            }
            var combined = new List<Piece.Requirement>();
            foreach (var cost in Blueprint.CombineAmounts(flat))
            {
                // Every key comes from the flat list built above, so the lookup in items always
                // finds it.
                combined.Add(new Piece.Requirement { m_resItem = items[cost.Key], m_amount = cost.Value, m_recover = true });
            }
            return combined;
        }

        // The first shortage against a combined bill, or null when the whole bill can be paid. The engine is asked
        // with the host piece's requirements temporarily swapped for the bill.
        public static string CombinedShortage(Player player, Piece host, List<Piece.Requirement> combined)
        {
            // When there is no host or no bill, nothing can be short.
            if (host == null || combined.Count == 0)
            {
                return null;
            }
            var held = Safe.Call(() => ProbeWith(player, host, combined.ToArray()), true, "Player.HaveRequirements");
            if (held)
            {
                return null;
            }
            foreach (var req in combined)
            {
                // Each line of the bill is asked on its own to find which one fails.
                var ok = Safe.Call(() => ProbeWith(player, host, new[] { req }), true, "Player.HaveRequirements");
                if (!ok)
                {
                    return "Need " + req.m_amount + " " + GameApi.Localize(req.m_resItem.m_itemData.m_shared.m_name);
                }
            }
            return "Not enough materials for this blueprint";
        }

        // Asks the engine about a requirement array swapped onto the host piece.
        private static bool ProbeWith(Player player, Piece host, Piece.Requirement[] requirements)
        {
            var saved = host.m_resources;
            try
            {
                // The swap happens on a real prefab piece, so finally puts the original array back
                // even if the engine throws.
                host.m_resources = requirements;
                return player.HaveRequirements(host, Player.RequirementMode.CanBuild);
            }
            finally
            {
                host.m_resources = saved;
            }
        }

        // Asks the engine about a scaled bill. Every requirement is restored afterwards: the pieces in the menu
        // are real prefab objects, and a count left behind would deface their displayed costs.
        private static bool Probe(Player player, Piece piece, int count, int only)
        {
            var requirements = piece.m_resources;
            var saved = new int[requirements.Length];
            for (var i = 0; i < requirements.Length; i++)
            {
                saved[i] = requirements[i].m_amount;
            }
            try
            {
                for (var i = 0; i < requirements.Length; i++)
                {
                    // When only is below zero, every amount is scaled. Otherwise only that index
                    // is scaled and the rest are zeroed. For example, amounts {2, 5} with count 3
                    // and only 1 become {0, 15}.
                    requirements[i].m_amount = only < 0 || only == i ? saved[i] * count : 0;
                }
                return player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            }
            finally
            {
                for (var i = 0; i < requirements.Length; i++)
                {
                    requirements[i].m_amount = saved[i];
                }
            }
        }
    }
}
