/*
 * Lists the connection statuses, the card button states and the device states shown while finding,
 * connecting to and downloading from a dash.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

public enum ConnectionStatus { Connected, Offline, Downloading, NeedsRestart }

public enum CardButton { None, Connect, Connecting, Disconnect, Disconnecting }

public enum DeviceState { Searching, Connecting, Connected, Downloading, Done, Offline, Recording, WrongNetwork }
