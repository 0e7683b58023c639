using System;
using System.Collections.Generic;

namespace PEAKNatureItems
{
    /// <summary>
    /// Deals prefab names from a weighted pool. When unique, every name with a positive weight is
    /// dealt once from a shuffled bag before the bag is reshuffled; otherwise each call is an
    /// independent draw weighted by the configured chances.
    /// </summary>
    internal sealed class SpawnDeal
    {
        private readonly List<string> _names;
        private readonly List<int> _weights;
        private readonly bool _unique;
        private int _cursor;
        private readonly List<int> _deck = new List<int>();

        public SpawnDeal(List<string> names, List<int> weights, bool unique)
        {
            _names = names ?? new List<string>();
            _weights = weights ?? new List<int>();
            _unique = unique;
            if (_unique) Reshuffle();
        }

        /// <summary>
        /// Removes a not-yet-dealt copy of the given name from the current bag without advancing.
        /// </summary>
        public void NoteUsed(string prefabName)
        {
            if (!_unique || string.IsNullOrEmpty(prefabName)) return;
            // Only slots from the cursor on are searched, so names already dealt this round are
            // never removed.
            for (int j = _cursor; j < _deck.Count; j++)
            {
                if (string.Equals(_names[_deck[j]], prefabName, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first matching entry is removed, so a name listed twice still has
                    // one copy left.
                    _deck.RemoveAt(j);
                    return;
                }
            }
        }

        /// <summary>Next dealt name: sequential shuffled bag, or weighted independent draw each time.</summary>
        public string NextName()
        {
            if (_names.Count == 0) return null;
            if (!_unique) return WeightedName();
            // A spent bag is refilled here, so a round ends only after every dealt slot is used.
            if (_cursor >= _deck.Count) Reshuffle();
            // With no positive weights the bag stays empty even after reshuffling.
            if (_deck.Count == 0) return null;
            return _names[_deck[_cursor++]];
        }

        private void Reshuffle()
        {
            _deck.Clear();
            _cursor = 0;
            for (int i = 0; i < _names.Count; i++)
            {
                // Names beyond the weights list count as weight 0 and are never dealt.
                int w = i < _weights.Count ? _weights[i] : 0;
                if (w > 0) _deck.Add(i);
            }
            // Fisher-Yates shuffle: j ranges over 0..i inclusive, which keeps every order equally
            // likely.
            for (int i = _deck.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int t = _deck[i];
                _deck[i] = _deck[j];
                _deck[j] = t;
            }
        }

        private string WeightedName()
        {
            int total = 0;
            for (int i = 0; i < _names.Count; i++)
            {
                int w = i < _weights.Count ? _weights[i] : 0;
                if (w > 0) total += w;
            }
            if (total <= 0) return null;
            // Random.Range with int arguments excludes the max, so roll is 0..total-1. Example:
            // weights 3 and 1 give total 4; rolls 0-2 pick the first name, roll 3 the second.
            int roll = UnityEngine.Random.Range(0, total);
            int acc = 0;
            for (int i = 0; i < _names.Count; i++)
            {
                int w = i < _weights.Count ? _weights[i] : 0;
                if (w <= 0) continue;
                acc += w;
                if (roll < acc) return _names[i];
            }
            return null;
        }
    }
}
