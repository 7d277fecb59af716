// Stand-in for SIPSorcery (SIPSorcery.Media.AudioEncoder and PcmResampler): G.711 µ-law/A-law
// (ITU-T G.711), G.722 (G722Codec.cs) and Opus handed to the Concentus package. Own code written from
// the callers and the ITU-T texts.
#pragma warning disable CS0618 // construtores "obsoletos" do Concentus: só código gerenciado
using Concentus.Enums;
using Concentus.Structs;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public class AudioEncoder
{
    public const int OpusPayloadType = 111;

    private readonly G722Codec g722Enc = new(), g722Dec = new();
    private OpusEncoder? opusEnc;
    private OpusDecoder? opusDec;
    private int opusEncChannels, opusDecChannels;

    public List<AudioFormat> SupportedFormats { get; } = new();

    /// <summary>
    /// includeLinearFormats is ignored here, so no L16 format is ever listed; SIPSorcery's
    /// AudioEncoder adds its linear PCM formats when it is true.
    /// </summary>
    public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
    {
        SupportedFormats.Add(new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU));
        SupportedFormats.Add(new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA));
        SupportedFormats.Add(new AudioFormat(SDPWellKnownMediaFormatsEnum.G722));
        // Opus: relógio RTP de 48 kHz e sempre "/2" no SDP (RFC 7587)
        if (includeOpus) SupportedFormats.Add(new AudioFormat(AudioCodecsEnum.OPUS, OpusPayloadType, 48000, 48000, 2, "useinbandfec=1"));
    }

    /// <summary>PCM de 16 bits na taxa do formato (Opus: 48 kHz, canais intercalados) → payload RTP.</summary>
    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        switch (format.Codec)
        {
            case AudioCodecsEnum.PCMU: return pcm.Select(MuLawEncode).ToArray();
            case AudioCodecsEnum.PCMA: return pcm.Select(ALawEncode).ToArray();
            case AudioCodecsEnum.G722: return g722Enc.Encode(pcm);
            case AudioCodecsEnum.OPUS:
                int ch = Math.Max(1, format.ChannelCount);
                if (opusEnc == null || opusEncChannels != ch)
                {
                    opusEnc = new OpusEncoder(48000, ch, OpusApplication.OPUS_APPLICATION_VOIP);
                    opusEncChannels = ch;
                }
                var outBuf = new byte[1275];
                int n = opusEnc.Encode(pcm, 0, pcm.Length / ch, outBuf, 0, outBuf.Length);
                return outBuf.Take(n).ToArray();
            default: throw new ApplicationException("Codec não suportado: " + format.FormatName);
        }
    }

    /// <summary>payload RTP → PCM de 16 bits (Opus: 48 kHz com ChannelCount canais intercalados).</summary>
    public short[] DecodeAudio(byte[] encoded, AudioFormat format)
    {
        switch (format.Codec)
        {
            case AudioCodecsEnum.PCMU: return encoded.Select(MuLawDecode).ToArray();
            case AudioCodecsEnum.PCMA: return encoded.Select(ALawDecode).ToArray();
            case AudioCodecsEnum.G722: return g722Dec.Decode(encoded);
            case AudioCodecsEnum.OPUS:
                int ch = Math.Max(1, format.ChannelCount);
                if (opusDec == null || opusDecChannels != ch)
                {
                    opusDec = new OpusDecoder(48000, ch);
                    opusDecChannels = ch;
                }
                var pcm = new short[5760 * ch];             // até 120 ms
                int n = opusDec.Decode(encoded, 0, encoded.Length, pcm, 0, 5760, false);
                return pcm.Take(n * ch).ToArray();
            default: throw new ApplicationException("Codec não suportado: " + format.FormatName);
        }
    }

    // ---------------- G.711 (ITU-T G.711) ----------------

    private static byte MuLawEncode(short s)
    {
        int v = s, sign = 0;
        if (v < 0) { v = -v; sign = 0x80; }
        if (v > 32635) v = 32635;
        v += 0x84;                                         // viés de 132
        int exp = 7;
        for (int mask = 0x4000; (v & mask) == 0 && exp > 0; mask >>= 1) exp--;
        int mant = (v >> (exp + 3)) & 0x0F;
        return (byte)~(sign | (exp << 4) | mant);
    }

    private static short MuLawDecode(byte b)
    {
        int u = ~b & 0xFF;
        int exp = (u >> 4) & 7, mant = u & 0x0F;
        int v = (((mant << 3) + 0x84) << exp) - 0x84;
        return (short)((u & 0x80) != 0 ? -v : v);
    }

    private static byte ALawEncode(short s)
    {
        int v = s >> 3, sign = 0x80;                       // 13 bits
        if (v < 0) { v = -v - 1; sign = 0; }
        if (v > 0xFFF) v = 0xFFF;
        int exp = 0, mant;
        if (v >= 32)
        {
            exp = 1;
            for (int t = v >> 5; t > 1; t >>= 1) exp++;
            mant = (v >> exp) & 0x0F;
        }
        else mant = v >> 1;
        return (byte)((sign | (exp << 4) | mant) ^ 0x55);
    }

    private static short ALawDecode(byte b)
    {
        int a = b ^ 0x55;
        int exp = (a >> 4) & 7, mant = a & 0x0F;
        int v = exp == 0 ? (mant << 4) + 8 : ((mant << 4) + 0x108) << (exp - 1);
        return (short)((a & 0x80) != 0 ? v : -v);
    }
}

/// <summary>Reamostragem simples de PCM mono: média na redução, interpolação linear no aumento.</summary>
public static class PcmResampler
{
    public static short[] Resample(short[] pcm, int inRate, int outRate)
    {
        if (inRate == outRate || pcm.Length == 0) return pcm;
        int outLen = (int)((long)pcm.Length * outRate / inRate);
        var res = new short[outLen];
        double step = (double)inRate / outRate;
        for (int i = 0; i < outLen; i++)
        {
            double pos = i * step;
            if (step > 1)
            {
                // média das amostras que caem neste intervalo (filtro passa-baixa grosseiro)
                int a = (int)pos, b = Math.Min(pcm.Length, (int)(pos + step));
                int sum = 0;
                for (int k = a; k < b; k++) sum += pcm[k];
                res[i] = (short)(sum / Math.Max(1, b - a));
            }
            else
            {
                int a = (int)pos;
                double f = pos - a;
                int b = Math.Min(a + 1, pcm.Length - 1);
                res[i] = (short)Math.Round(pcm[a] * (1 - f) + pcm[b] * f);
            }
        }
        return res;
    }
}
