/*
 * Keeps two lists in step, so Pieces[i] is always the piece for Keys[i]. Every add and remove
 * changes both lists at the same index, and the order of selection is kept for ToBlueprint. Keys
 * are compared with default equality by a linear search.
 */
using System.Collections.Generic;
using System;

namespace SmartBuild
{
    /// <summary>
    /// The pieces behind a blueprint selection and the key of each, kept
    /// paired.
    /// </summary>
    internal sealed class BlueprintSelection<TKey>
    {
        private readonly List<TKey> _keys = new List<TKey>();
        private readonly List<WorldPiece> _pieces = new List<WorldPiece>();

        public int Count => _keys.Count;
        public IReadOnlyList<WorldPiece> Pieces => _pieces;
        public IReadOnlyList<TKey> Keys => _keys;

        public bool Contains(TKey key)
        {
            return IndexOf(key) >= 0;
        }

        private int IndexOf(TKey key)
        {
            // The search is linear, so each call costs O(n), and ToggleGroup costs group size
            // times selection size.
            return _keys.FindIndex(existing => EqualityComparer<TKey>.Default.Equals(existing, key));
        }

        /// <returns>The new selected state.</returns>
        public bool Toggle(TKey key, WorldPiece piece)
        {
            // When the key is already selected, its pair is removed and the piece argument is
            // ignored.
            var index = IndexOf(key);
            if (index >= 0)
            {
                _keys.RemoveAt(index);
                _pieces.RemoveAt(index);
                return false;
            }

            _keys.Add(key);
            _pieces.Add(piece);
            return true;
        }

        public bool Add(TKey key, WorldPiece piece)
        {
            // A duplicate key is rejected, and the pair already stored is kept unchanged.
            if (Contains(key))
            {
                return false;
            }

            _keys.Add(key);
            _pieces.Add(piece);
            return true;
        }

        public bool Remove(TKey key)
        {
            var index = IndexOf(key);
            if (index < 0)
            {
                return false;
            }

            _keys.RemoveAt(index);
            _pieces.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Selecting a group selects every member. Only when every member is
        /// already selected does the whole group toggle off.
        /// </summary>
        public void ToggleGroup(IList<KeyValuePair<TKey, WorldPiece>> group)
        {
            if (group == null || group.Count == 0)
            {
                return;
            }

            // Example: in a group of three with two already selected, only the third is added.
            // When all three are selected, all three are removed.
            var allSelected = true;
            foreach (var member in group)
            {
                if (!Contains(member.Key))
                {
                    allSelected = false;
                    break;
                }
            }

            foreach (var member in group)
            {
                var selected = Contains(member.Key);
                if (allSelected)
                {
                    Toggle(member.Key, member.Value);
                    continue;
                }

                if (!selected)
                {
                    Toggle(member.Key, member.Value);
                }
            }
        }

        public void Clear()
        {
            _keys.Clear();
            _pieces.Clear();
        }

        /// <summary>
        /// The selection as a blueprint (<see cref="Blueprint.FromWorld"/>).
        /// </summary>
        public Blueprint ToBlueprint(string name)
        {
            // An empty selection throws, with a message meant for the player, rather than making
            // an empty blueprint.
            if (_pieces.Count == 0)
            {
                throw new InvalidOperationException("Select at least one piece first.");
            }

            return Blueprint.FromWorld(name, _pieces);
        }
    }
}
