using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuasaVik.Core.Loot
{
    /// <summary>
    /// The "no creation/destruction bugs" proof. Every path that creates or destroys an
    /// item contributes here, tagged with its <see cref="LedgerSource"/>:
    /// <code>sum(per-player live items) + sum(container contents) + sum(active world items)
    ///   == expected[id] for every itemId (1..catalog max)</code>
    /// <see cref="Verify"/> returns mismatches. Dictionary-backed: the bounded set is "item ids
    /// that EXIST", decoupled from itemId ⇒ slot identity.
    /// </summary>
    public sealed class ItemLedger
    {
        /// <summary>
        /// Must match the number of LedgerSource values; out-of-range sources skip the per-source
        /// tallies.
        /// </summary>
        private const int SourceCount = 10;

        private readonly Dictionary<ushort, int> _expected = new Dictionary<ushort, int>();
        private readonly long[] _createdBySource = new long[SourceCount];
        private readonly long[] _destroyedBySource = new long[SourceCount];

        public void Created(ushort id, int n, LedgerSource s)
        {
            // Id 0 and non-positive counts are ignored, so callers never need to filter them.
            if (id == 0 || n <= 0) return;
            int cur;
            // A missing key reads as 0 through TryGetValue's out default.
            _expected.TryGetValue(id, out cur);
            _expected[id] = cur + n;
            if ((byte)s < SourceCount) _createdBySource[(byte)s] += n;
        }

        public void Destroyed(ushort id, int n, LedgerSource s)
        {
            if (id == 0 || n <= 0) return;
            int cur;
            _expected.TryGetValue(id, out cur);
            // Expected may go negative when destruction outruns creation, and Verify then reports
            // it.
            _expected[id] = cur - n;
            if ((byte)s < SourceCount) _destroyedBySource[(byte)s] += n;
        }

        public int Expected(ushort id)
        {
            int cur;
            return _expected.TryGetValue(id, out cur) ? cur : 0;
        }

        public long CreatedBy(LedgerSource s) => (byte)s < SourceCount ? _createdBySource[(byte)s] : 0L;
        public long DestroyedBy(LedgerSource s) => (byte)s < SourceCount ? _destroyedBySource[(byte)s] : 0L;

        /// <summary>
        /// <paramref name="liveCount"/> sums per-player inventories + container contents +
        /// active ground drops per itemId; <paramref name="catalogCount"/> is the ids to
        /// check, so an id with creations but NOTHING live is caught too. Stray ledger keys
        /// above the count are checked as well. Returns true when every id matches.
        /// </summary>
        public bool Verify(Func<ushort, int> liveCount, int catalogCount, List<string> mismatches)
        {
            if (liveCount == null) throw new ArgumentNullException(nameof(liveCount));
            // Clamped to the ushort range so the cast in the loop cannot wrap; a negative count
            // checks nothing.
            int max = Math.Max(0, Math.Min(catalogCount, ushort.MaxValue));
            bool ok = true;
            for (int i = 1; i <= max; i++)
                ok &= Check((ushort)i, liveCount, mismatches);
            // Keys beyond max (should not happen) — check in deterministic order.
            List<ushort> strays = null;
            foreach (ushort k in _expected.Keys)
                if (k > max) (strays ?? (strays = new List<ushort>())).Add(k);
            if (strays != null)
            {
                // Sorted so the mismatch list is ordered the same way on every run.
                strays.Sort();
                for (int i = 0; i < strays.Count; i++) ok &= Check(strays[i], liveCount, mismatches);
            }
            return ok;
        }

        private bool Check(ushort id, Func<ushort, int> liveCount, List<string> mismatches)
        {
            int expected = Expected(id);
            int live = liveCount(id);
            if (expected == live) return true;
            // Mismatches may be null when only the boolean is wanted.
            mismatches?.Add("item=" + id.ToString(CultureInfo.InvariantCulture)
                + " expected=" + expected.ToString(CultureInfo.InvariantCulture)
                + " live=" + live.ToString(CultureInfo.InvariantCulture));
            return false;
        }
    }
}
