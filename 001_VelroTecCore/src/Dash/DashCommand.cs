/*
 * Pairs an operation with a sub-code; ToString prints both in lowercase hex, e.g. 0x1a/0x3.
 */
namespace VelroTec.Core.Dash;

public readonly record struct DashCommand(ushort Op, ushort Sub)
{
    public override string ToString() => $"0x{Op:x}/0x{Sub:x}";
}
