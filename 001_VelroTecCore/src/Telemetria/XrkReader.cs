/*
 * Reads telemetry session files into XrkSession by handing the bytes to the native core with an op
 * code and Codec.Session for decoding. Core errors in the xrk domain, plus the alfano domain for
 * .alf files, become XrkException, whose kind selects a Portuguese message for the user. Read
 * chooses the path by extension: .alf goes to Alfano, .xrz is inflated first, and anything else is
 * parsed as is.
 */
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;

public sealed class XrkException : Exception
{
    public XrkErrorKind Kind { get; }

    public XrkException(XrkErrorKind kind) : base(Text(kind)) => Kind = kind;

    /// <summary>
    /// Any kind not listed, including Damaged, gets the generic incomplete-or-damaged message.
    /// </summary>
    static string Text(XrkErrorKind k) => k switch
    {
        XrkErrorKind.NotXrk => "Este arquivo não é um .xrk do MyChron.",
        XrkErrorKind.NoLaps => "Nenhuma volta foi encontrada nesta sessão.",
        XrkErrorKind.NoGps => "Esta sessão não tem GPS suficiente para a análise.",
        _ => "O arquivo .xrk está incompleto ou danificado.",
    };
}

public static class XrkReader
{
    public static XrkSession Read(string path)
    {
        // Lowercased so extensions like .ALF and .XRZ match too.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // The whole file is loaded into memory before parsing.
        byte[] data = File.ReadAllBytes(path);
        if (ext == ".alf") return Alfano(data);
        if (ext == ".xrz") data = Zlib.Inflate(data);           // compressed copy of the same container
        return Parse(data);
    }

    /// <summary>Reads a native .xrk/.xrz already in memory.</summary>
    public static XrkSession Parse(byte[] data)
    {
        // Core exceptions from other domains propagate unchanged.
        try { return Nucleo.Nucleo.Call(Op.XrkParse, w => w.Data(data), Codec.Session); }
        catch (NucleoException ex) when (ex.Domain == NucleoException.Xrk) { throw Error(ex); }
    }

    /// <summary>Reads an .alf already in memory.</summary>
    public static XrkSession Alfano(byte[] data)
    {
        try { return Nucleo.Nucleo.Call(Op.AlfanoParse, w => w.Data(data), Codec.Session); }
        catch (NucleoException ex) when (ex.Domain is NucleoException.Xrk or NucleoException.Alfano)
        { throw Error(ex); }
    }

    // The core's xrk error codes onto the kinds the user sees.
    internal static XrkException Error(NucleoException ex) => new(ex.Code switch
    {
        1 => XrkErrorKind.NotXrk,
        3 => XrkErrorKind.NoLaps,
        4 => XrkErrorKind.NoGps,
        _ => XrkErrorKind.Damaged,
    });

    /// <summary>Unit for a quantity code.</summary>
    public static string Unit(byte quantity) => Nucleo.Nucleo.Value(Op.XrkUnit, w => w.U8(quantity), r => r.Str());
}
