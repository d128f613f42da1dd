/*
 * Lists the database fields that records belong to, the groupings that can be applied, and the
 * sort orders for listing sessions.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using VelroTec.Core.Formato;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Database;

public enum DatabaseField { Driver, Championship, Track, Kart }

public enum DatabaseGrouping { Driver, Championship, Track, Kart, Device, Month }

public enum DatabaseSort { Newest, BestLap, OldestFirst }
