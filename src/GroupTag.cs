using UnityEngine;

namespace SmartBuild
{
    /// <summary>
    /// Stamps pieces built together with one number, saved with the piece's own data, so a later
    /// look at them can tell them apart from the pieces around them. It is written as its own ZDO
    /// key, and never overwrites who really built the piece.
    /// </summary>
    internal static class GroupTag
    {
        /// <summary>The ZDO key. Prefixed because ZDO keys are global — a bare name could collide.</summary>
        private const string Key = "smartbuild_group";

        /// <summary>
        /// Zero marks the hash as not yet computed; it is worked out on first use and reused after
        /// that.
        /// </summary>
        private static int _hash;
        private static int Hash => _hash != 0 ? _hash : (_hash = Key.GetStableHashCode());

        /// <summary>Stamps a finished piece. A group id of zero is ignored, so ungrouped pieces are never stamped.</summary>
        public static void Apply(GameObject piece, long groupId)
        {
            // Zero is what Read returns for no group, so stamping it would add nothing.
            if (groupId == 0L) return;
            Safe.Run(() =>
            {
                ZNetView view = piece.GetComponent<ZNetView>();
                // A piece without a view, or whose view is not valid, has no ZDO to write to and
                // is left unstamped.
                if (view != null && view.IsValid())
                    view.GetZDO().Set(Hash, groupId);
            }, "ZDO.Set");
        }

        /// <summary>A piece's group id, or zero if it has none.</summary>
        public static long Read(Piece piece) => Safe.Call(() =>
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO().GetLong(Hash, 0L) : 0L;
        }, 0L, "ZDO.GetLong");
    }
}
