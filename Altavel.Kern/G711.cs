/*
 * Turns G.711 payload bytes into 16-bit linear samples, one sample per byte, with NAudio's
 * decoders.
 */
using NAudio.Codecs;

namespace Altavel.Kern;

/// <summary>G.711: Nutzlasttyp 8 ist A-law, 0 µ-law.</summary>
public static class G711
{
    public static short[] Dekodieren(byte[] nutzlast, int pt)
    {
        var proben = new short[nutzlast.Length];
        for (var i = 0; i < nutzlast.Length; i++)
            proben[i] = pt == 8 ? ALawDecoder.ALawToLinearSample(nutzlast[i]) : MuLawDecoder.MuLawToLinearSample(nutzlast[i]);
        return proben;
    }
}
