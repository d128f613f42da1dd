using System;
using System.Collections.Generic;

namespace VelroTec.Core.Database
{
    /// <summary>Um grupo da lista agrupada: título, totais e as sessões que reúne.</summary>
    public sealed record DatabaseGroup(string Key, string Title, int Count, int Laps,
                                long? BestLapMs, DateTime? LastDate,
                                List<DatabaseEntry> Entries);
}
