/*
 * Loads the native codec libraries shipped with the built Wireshark from its folder and exposes
 * their exported functions as static delegate fields. Each codec method (Opus, Bcg729, Spandsp,
 * Ilbc, Amr) asks Bibliothek for a handle, which tries a list of file names in order. It then
 * resolves every export through Funktion and stores it with ??=, so a delegate once found is kept.
 * Library handles, including failed lookups, are cached under the first name behind a lock, so
 * each library is tried once per process. Callers must call a codec method and get true before
 * using its delegates; the result covers only decoder-side exports, so encoder delegates can still
 * be null.
 */
using System.Runtime.InteropServices;

namespace Altavel.Kern;

/// <summary>Die Native-Codec-Bibliotheken, die der gebaute Wireshark ausliefert, statt die Codecs
/// selbst nachzubauen. Gesucht wird im Ordner <see cref="Ordner"/>; Altavel laedt selbst nichts nach.
/// Jede Bibliothek wird einmal geladen, ihre Exporte werden als Delegaten abgelegt.
/// Fehlt eine Bibliothek oder ein benoetigter Export, meldet die jeweilige Methode false.</summary>
internal static class Wiresharkcodecs
{
    /// <summary>
    /// Win32 flag: with an absolute path, dependent DLLs are searched starting in that DLL's own
    /// folder instead of the application's, so a codec library finds its sibling DLLs in the
    /// Wireshark folder.
    /// </summary>
    private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x8;

    /// <summary>
    /// SetLastError keeps the Win32 error code readable through Marshal.GetLastWin32Error after a
    /// failed load; CharSet.Unicode matches the W entry point.
    /// </summary>
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryExW(string pfad, IntPtr datei, uint flags);

    /// Der Ordner mit den Wireshark-Bibliotheken.
    public static string Ordner => Wireshark.Ordner;

    /// <summary>
    /// Maps a library's first candidate name to its handle. A stored null marks a failed lookup
    /// that TryGetValue still finds, so a missing library is not searched again.
    /// </summary>
    private static readonly Dictionary<string, IntPtr?> Geladen = new();
    private static readonly object Sperre = new();

    /// Die erste ladbare der angegebenen Bibliotheken (in dieser Reihenfolge; fehlt eine, die naechste).
    /// Das Ergebnis wird unter dem ersten Namen gemerkt.
    private static IntPtr Bibliothek(params string[] namen)
    {
        // Serializes cache checks and loads, so two threads asking for the same library load it
        // only once.
        lock (Sperre)
        {
            // The first name is the cache key for the whole candidate list, so the same list must
            // be passed on every call; namen must have at least one entry.
            var name = namen[0];
            // A hit returns the cached handle, or IntPtr.Zero for a cached failure, without
            // touching the disk.
            if (Geladen.TryGetValue(name, out var vorhanden))
                return vorhanden ?? IntPtr.Zero;
            var ergebnis = IntPtr.Zero;
            // If Ordner is null, no file is tried and the failure is cached anyway, so a folder
            // that becomes known later is not used for this name.
            if (Ordner is { } ordner)
                foreach (var test in namen)
                {
                    var pfad = Path.Combine(ordner, test);
                    // Only files that exist are loaded, and the full path keeps the loader from
                    // searching elsewhere for a bare name.
                    if (File.Exists(pfad))
                    {
                        // IntPtr.Zero here means this candidate exists but failed to load, and the
                        // loop goes on with the next name.
                        ergebnis = LoadLibraryExW(pfad, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
                        if (ergebnis != IntPtr.Zero) break;
                    }
                }
            // Example for Opus with only libopus-0.dll present: opus.dll is skipped, libopus-0.dll
            // loads, and its handle is stored under opus.dll.
            Geladen[name] = ergebnis == IntPtr.Zero ? null : ergebnis;
            return ergebnis;
        }
    }

    /// Die exportierte Funktion einer Bibliothek als Delegat; null ohne Bibliothek oder Export.
    private static T? Funktion<T>(IntPtr bib, string name) where T : Delegate =>
        bib != IntPtr.Zero && NativeLibrary.TryGetExport(bib, name, out var adresse)
            ? Marshal.GetDelegateForFunctionPointer<T>(adresse)
            : null;

    /// <summary>
    /// Shared shape for the destroy, close and exit calls that take only the state pointer and
    /// return nothing; Opus, G.729 and AMR all use it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Freigeben(IntPtr z);

    // --- libopus ---
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr OpusDecCreate(int fs, int kanaele, out int fehler);
    /// <summary>
    /// Returns the decoded samples per channel or a negative libopus error code; pcm needs room for
    /// rahmen samples times the channel count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int OpusDecode(IntPtr z, byte[] daten, int laenge, short[] pcm, int rahmen, int fec);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr OpusEncCreate(int fs, int kanaele, int anwendung, out int fehler);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int OpusEncode(IntPtr z, short[] pcm, int rahmen, byte[] daten, int max);

    /// <summary>
    /// Filled by Opus(). They stay null until then, and also afterwards if the library or that
    /// export is missing.
    /// </summary>
    public static OpusDecCreate? opus_decoder_create;
    public static OpusDecode? opus_decode;
    public static Freigeben? opus_decoder_destroy, opus_encoder_destroy;
    public static OpusEncCreate? opus_encoder_create;
    public static OpusEncode? opus_encode;

    public static bool Opus()
    {
        var bib = Bibliothek("opus.dll", "libopus-0.dll", "libopus.dll");
        // ??= resolves an export only while its field is null, so repeated calls do little and
        // never replace a delegate already in use.
        opus_decoder_create ??= Funktion<OpusDecCreate>(bib, "opus_decoder_create");
        opus_decode ??= Funktion<OpusDecode>(bib, "opus_decode");
        opus_decoder_destroy ??= Funktion<Freigeben>(bib, "opus_decoder_destroy");
        opus_encoder_create ??= Funktion<OpusEncCreate>(bib, "opus_encoder_create");
        opus_encode ??= Funktion<OpusEncode>(bib, "opus_encode");
        opus_encoder_destroy ??= Funktion<Freigeben>(bib, "opus_encoder_destroy");
        // Only the three decoder exports decide the result; the encoder delegates may still be
        // null when this returns true.
        return opus_decoder_create != null && opus_decode != null && opus_decoder_destroy != null;
    }

    // --- G.729: libbcg729 ---
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr Erzeugen();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Bcg729Decode(IntPtr z, byte[] bits, byte laenge, byte verloren,
        byte sid, byte rfc3389, short[] aus);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr Bcg729EncInit(byte vad);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Bcg729Encode(IntPtr z, short[] ein, byte[] bits, out byte laenge);

    public static Erzeugen? initBcg729DecoderChannel;
    public static Bcg729Decode? bcg729Decoder;
    public static Freigeben? closeBcg729DecoderChannel, closeBcg729EncoderChannel;
    public static Bcg729EncInit? initBcg729EncoderChannel;
    public static Bcg729Encode? bcg729Encoder;

    public static bool Bcg729()
    {
        // Tried in this order; the handle is cached under libbcg729.dll.
        var bib = Bibliothek("libbcg729.dll", "bcg729.dll");
        initBcg729DecoderChannel ??= Funktion<Erzeugen>(bib, "initBcg729DecoderChannel");
        bcg729Decoder ??= Funktion<Bcg729Decode>(bib, "bcg729Decoder");
        closeBcg729DecoderChannel ??= Funktion<Freigeben>(bib, "closeBcg729DecoderChannel");
        initBcg729EncoderChannel ??= Funktion<Bcg729EncInit>(bib, "initBcg729EncoderChannel");
        bcg729Encoder ??= Funktion<Bcg729Encode>(bib, "bcg729Encoder");
        closeBcg729EncoderChannel ??= Funktion<Freigeben>(bib, "closeBcg729EncoderChannel");
        // Besides the two decoder functions, the library must also export bcg729GetRFC3389Payload,
        // which is only probed and not stored. closeBcg729DecoderChannel and the encoder delegates
        // are not part of the check.
        return initBcg729DecoderChannel != null && bcg729Decoder != null
            && NativeLibrary.TryGetExport(bib, "bcg729GetRFC3389Payload", out _);
    }

    // --- spandsp (spandsp.so): G.722/G.726/GSM-FR über dessen eigene Schnittstelle ---
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr G722Init(IntPtr s, int rate, int optionen);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr G726Init(IntPtr s, int bitrate, int kodierung, int packung);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr GsmInit(IntPtr s, int packung);
    /// Gibt die Anzahl Samples zurück.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int DecodeSpandsp(IntPtr s, short[] amp, byte[] daten, int laenge);
    /// <summary>
    /// Arguments follow spandsp's order: state, output bytes, input samples and sample count. The
    /// return value is the number of bytes written.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int EncodeSpandsp(IntPtr s, byte[] daten, short[] amp, int laenge);
    /// <summary>
    /// spandsp's free functions return an int status, unlike the void Freigeben used for the other
    /// libraries.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int FreigebenInt(IntPtr s);

    /// <summary>
    /// G.722 keeps separate decoder and encoder states, so it has two init and two free functions,
    /// while G.726 and GSM 06.10 use one state type with a single init and free.
    /// </summary>
    public static G722Init? g722_decode_init, g722_encode_init;
    public static DecodeSpandsp? g722_decode, g726_decode, gsm0610_decode;
    public static EncodeSpandsp? g722_encode, g726_encode, gsm0610_encode;
    public static FreigebenInt? g722_decode_free, g722_encode_free, g726_free, gsm0610_free;
    public static G726Init? g726_init;
    public static GsmInit? gsm0610_init;

    public static bool Spandsp()
    {
        var bib = Bibliothek("libspandsp-2.dll", "libspandsp.dll", "spandsp.dll");
        g722_decode_init ??= Funktion<G722Init>(bib, "g722_decode_init");
        g722_encode_init ??= Funktion<G722Init>(bib, "g722_encode_init");
        g722_decode ??= Funktion<DecodeSpandsp>(bib, "g722_decode");
        g722_encode ??= Funktion<EncodeSpandsp>(bib, "g722_encode");
        g722_decode_free ??= Funktion<FreigebenInt>(bib, "g722_decode_free");
        g722_encode_free ??= Funktion<FreigebenInt>(bib, "g722_encode_free");
        g726_init ??= Funktion<G726Init>(bib, "g726_init");
        g726_decode ??= Funktion<DecodeSpandsp>(bib, "g726_decode");
        g726_encode ??= Funktion<EncodeSpandsp>(bib, "g726_encode");
        g726_free ??= Funktion<FreigebenInt>(bib, "g726_free");
        gsm0610_init ??= Funktion<GsmInit>(bib, "gsm0610_init");
        gsm0610_decode ??= Funktion<DecodeSpandsp>(bib, "gsm0610_decode");
        gsm0610_encode ??= Funktion<EncodeSpandsp>(bib, "gsm0610_encode");
        gsm0610_free ??= Funktion<FreigebenInt>(bib, "gsm0610_free");
        // All three codecs need their init and decode exports, so a library missing any one of
        // them makes the whole method false, even if the other codecs would work. Free and encode
        // exports are not checked.
        return g722_decode_init != null && g722_decode != null && g726_init != null && g726_decode != null
            && gsm0610_init != null && gsm0610_decode != null;
    }

    // --- libilbc ---
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate short IlbcCreate(out IntPtr z);
    /// <summary>
    /// modus selects the iLBC frame length in milliseconds, 20 or 30.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate short IlbcInit(IntPtr z, short modus);
    /// <summary>
    /// laenge is pointer-sized so it has the native width on 32- and 64-bit processes; art receives
    /// the speech type reported by the decoder.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int IlbcDecode(IntPtr z, byte[] daten, IntPtr laenge, short[] aus, out short art);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int IlbcEncode(IntPtr z, short[] ein, IntPtr laenge, byte[] aus);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate short IlbcFree(IntPtr z);

    /// <summary>
    /// The state comes back through the out parameter, and the short return value is the status, so
    /// callers check both.
    /// </summary>
    public static IlbcCreate? WebRtcIlbcfix_DecoderCreate, WebRtcIlbcfix_EncoderCreate;
    public static IlbcInit? WebRtcIlbcfix_DecoderInit, WebRtcIlbcfix_EncoderInit;
    public static IlbcDecode? WebRtcIlbcfix_Decode;
    public static IlbcEncode? WebRtcIlbcfix_Encode;
    public static IlbcFree? WebRtcIlbcfix_DecoderFree, WebRtcIlbcfix_EncoderFree;

    public static bool Ilbc()
    {
        var bib = Bibliothek("libilbc-2.dll", "libilbc-3.dll", "libilbc.dll");
        WebRtcIlbcfix_DecoderCreate ??= Funktion<IlbcCreate>(bib, "WebRtcIlbcfix_DecoderCreate");
        WebRtcIlbcfix_DecoderInit ??= Funktion<IlbcInit>(bib, "WebRtcIlbcfix_DecoderInit");
        WebRtcIlbcfix_Decode ??= Funktion<IlbcDecode>(bib, "WebRtcIlbcfix_Decode");
        WebRtcIlbcfix_DecoderFree ??= Funktion<IlbcFree>(bib, "WebRtcIlbcfix_DecoderFree");
        WebRtcIlbcfix_EncoderCreate ??= Funktion<IlbcCreate>(bib, "WebRtcIlbcfix_EncoderCreate");
        WebRtcIlbcfix_EncoderInit ??= Funktion<IlbcInit>(bib, "WebRtcIlbcfix_EncoderInit");
        WebRtcIlbcfix_Encode ??= Funktion<IlbcEncode>(bib, "WebRtcIlbcfix_Encode");
        WebRtcIlbcfix_EncoderFree ??= Funktion<IlbcFree>(bib, "WebRtcIlbcfix_EncoderFree");
        // Decoder create, init and decode decide the result; the free functions and the encoder
        // side are not checked.
        return WebRtcIlbcfix_DecoderCreate != null && WebRtcIlbcfix_DecoderInit != null
            && WebRtcIlbcfix_Decode != null;
    }

    // --- opencore-amrnb(amr.so) ---
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void AmrDecode(IntPtr z, byte[] ein, short[] aus, int bfi);
    /// <summary>
    /// dtx switches discontinuous transmission on or off for the encoder state being created.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr AmrEncInit(int dtx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int AmrEncode(IntPtr z, int modus, short[] ein, byte[] aus, int erzwingen);

    /// <summary>
    /// Decoder_Interface_init shares the parameterless Erzeugen shape with
    /// initBcg729DecoderChannel.
    /// </summary>
    public static Erzeugen? Decoder_Interface_init;
    public static AmrEncInit? Encoder_Interface_init;
    public static AmrDecode? Decoder_Interface_Decode;
    public static Freigeben? Decoder_Interface_exit, Encoder_Interface_exit;
    public static AmrEncode? Encoder_Interface_Encode;

    public static bool Amr()
    {
        var bib = Bibliothek("libopencore-amrnb-0.dll", "libopencore-amrnb.dll");
        Decoder_Interface_init ??= Funktion<Erzeugen>(bib, "Decoder_Interface_init");
        Decoder_Interface_Decode ??= Funktion<AmrDecode>(bib, "Decoder_Interface_Decode");
        Decoder_Interface_exit ??= Funktion<Freigeben>(bib, "Decoder_Interface_exit");
        Encoder_Interface_init ??= Funktion<AmrEncInit>(bib, "Encoder_Interface_init");
        Encoder_Interface_Encode ??= Funktion<AmrEncode>(bib, "Encoder_Interface_Encode");
        Encoder_Interface_exit ??= Funktion<Freigeben>(bib, "Encoder_Interface_exit");
        // Decoder init, decode and exit decide the result; the encoder side stays optional and may
        // be null.
        return Decoder_Interface_init != null && Decoder_Interface_Decode != null
            && Decoder_Interface_exit != null;
    }
}
