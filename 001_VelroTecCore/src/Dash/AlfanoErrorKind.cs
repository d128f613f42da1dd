/*
 * Lists the kinds of failure reported for the Alfano Bluetooth link.
 */
using VelroTec.Core.Database;

namespace VelroTec.Core.Dash;

public enum AlfanoErrorKind
{
    ShortReply, BadChecksum, Timeout, NotConnected, BluetoothOff, BluetoothDenied, InvalidFile,
    UnknownSession, PinRejected, NoBluetooth
}
