/*
 * Lists the states the sync indicator can show.
 */
namespace VelroTec.Core.Nuvem;

public enum SyncBadge { Hidden, UpToDate, Syncing, Pending, Offline, Error }
