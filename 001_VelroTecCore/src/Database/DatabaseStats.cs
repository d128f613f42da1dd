/*
 * Summarises a set of entries in one constructor pass. Driver and track counts use displayed
 * values, so user tag overrides are counted instead of the session's own values.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelroTec.Core.Database
{
    public sealed class DatabaseStats
    {
        public int Sessions { get; }
        public int Laps { get; }
        public DatabaseEntry Best { get; }
        public int Drivers { get; }
        public int Tracks { get; }
        public long Bytes { get; }

        public DatabaseStats(IReadOnlyCollection<DatabaseEntry> e)
        {
            Sessions = e.Count;
            Laps = e.Sum(x => x.Session.Laps);
            // Sessions with a BestLapMs of zero or less are skipped. Best is null when none
            // remain.
            Best = e.Where(x => x.Session.BestLapMs > 0).OrderBy(x => x.Session.BestLapMs).FirstOrDefault();
            Drivers = e.Select(x => x.Value(DatabaseField.Driver)).Where(s => s.Length > 0).Distinct().Count();
            Tracks = e.Select(x => x.Value(DatabaseField.Track)).Where(s => s.Length > 0).Distinct().Count();
            Bytes = e.Sum(x => x.Session.Size);
        }
    }
}
