// Stand-in for SIPSorcery (its G.722 codec): ITU-T G.722 sub-band ADPCM at 64 kbit/s (mode 1), 16 kHz PCM
// in, one byte per two samples out. Own code written from the ITU-T G.722 algorithm description
// (QMF, lower band 6-bit ADPCM, higher band 2-bit ADPCM, the blocks named as in the Recommendation).
namespace SIPSorcery.Media;

internal sealed class G722Codec
{
    // coeficientes do QMF de 24 derivações
    private static readonly int[] Qmf = { 3, -11, -11, 53, 12, -156, 32, 362, -210, -805, 951, 3876,
                                          3876, 951, -805, -210, 362, 32, -156, 12, 53, -11, -11, 3 };
    // níveis de decisão do quantizador de 6 bits (banda baixa) e a atribuição dos códigos
    private static readonly int[] Q6 = { 0, 35, 72, 110, 150, 190, 233, 276, 323, 370, 422, 473, 530, 587, 650, 714,
                                         786, 858, 940, 1023, 1121, 1219, 1339, 1458, 1612, 1765, 1980, 2195, 2557, 2919, 0, 0 };
    private static readonly int[] IlNeg = { 0, 63, 62, 31, 30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20, 19,
                                            18, 17, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 0 };
    private static readonly int[] IlPos = { 0, 61, 60, 59, 58, 57, 56, 55, 54, 53, 52, 51, 50, 49, 48, 47,
                                            46, 45, 44, 43, 42, 41, 40, 39, 38, 37, 36, 35, 34, 33, 32, 0 };
    // quantizadores inversos: 4 bits (realimentação do preditor) e 6 bits (saída do decodificador)
    private static readonly int[] Qm4 = { 0, -20456, -12896, -8968, -6288, -4240, -2584, -1200,
                                          20456, 12896, 8968, 6288, 4240, 2584, 1200, 0 };
    private static readonly int[] Qm6 = { -136, -136, -136, -136, -24808, -21904, -19008, -16704, -14984, -13512, -12280, -11192,
                                          -10232, -9360, -8576, -7856, -7192, -6576, -6000, -5456, -4944, -4464, -4008, -3576,
                                          -3168, -2776, -2400, -2032, -1688, -1360, -1040, -728, 24808, 21904, 19008, 16704,
                                          14984, 13512, 12280, 11192, 10232, 9360, 8576, 7856, 7192, 6576, 6000, 5456,
                                          4944, 4464, 4008, 3576, 3168, 2776, 2400, 2032, 1688, 1360, 1040, 728, 432, 136, -432, -136 };
    // adaptação do fator de escala logarítmico
    private static readonly int[] Wl = { -60, -30, 58, 172, 334, 538, 1198, 3042 };
    private static readonly int[] Rl42 = { 0, 7, 6, 5, 4, 3, 2, 1, 7, 6, 5, 4, 3, 2, 1, 0 };
    private static readonly int[] Ilb = { 2048, 2093, 2139, 2186, 2233, 2282, 2332, 2383, 2435, 2489, 2543, 2599, 2656, 2714, 2774, 2834,
                                          2896, 2960, 3025, 3091, 3158, 3228, 3298, 3371, 3444, 3520, 3597, 3676, 3756, 3838, 3922, 4008 };
    // banda alta (2 bits)
    private static readonly int[] Qm2 = { -7408, -1616, 7408, 1616 };
    private static readonly int[] Wh = { 0, -214, 798 };
    private static readonly int[] Rh2 = { 2, 1, 2, 1 };
    private static readonly int[] IhNeg = { 0, 1, 0 };
    private static readonly int[] IhPos = { 0, 3, 2 };

    /// <summary>Estado ADPCM de uma sub-banda (preditor de 2 polos e 6 zeros, fator de escala).</summary>
    private sealed class Band
    {
        public int S, Sp, Sz, Nb, Det;
        public readonly int[] R = new int[3], P = new int[3], A = new int[3], Ap = new int[3];
        public readonly int[] D = new int[7], B = new int[7], Bp = new int[7];
    }

    private readonly Band low = new() { Det = 32 }, high = new() { Det = 8 };
    private readonly int[] x = new int[24];                 // histórico do QMF

    private static int Sat(int v) => v > 32767 ? 32767 : v < -32768 ? -32768 : v;

    // SCALEL / SCALEH: fator de escala linear a partir do logarítmico
    private static int Scale(int nb, int shift)
    {
        int wd1 = (nb >> 6) & 31, wd2 = shift - (nb >> 11);
        int wd3 = wd2 < 0 ? Ilb[wd1] << -wd2 : Ilb[wd1] >> wd2;
        return wd3 << 2;
    }

    // BLOCK 4: reconstrução, adaptação do preditor (UPPOL2, UPPOL1, UPZERO), atrasos e nova previsão
    private static void Block4(Band b, int d)
    {
        b.D[0] = d;
        b.R[0] = Sat(b.S + d);                              // RECONS
        b.P[0] = Sat(b.Sz + d);                             // PARREC

        int sg0 = b.P[0] >> 15, sg1 = b.P[1] >> 15, sg2 = b.P[2] >> 15;
        // UPPOL2
        int wd1 = Sat(b.A[1] << 2);
        int wd2 = sg0 == sg1 ? -wd1 : wd1;
        if (wd2 > 32767) wd2 = 32767;
        int wd3 = (wd2 >> 7) + (sg0 == sg2 ? 128 : -128) + ((b.A[2] * 32512) >> 15);
        b.Ap[2] = Math.Max(-12288, Math.Min(12288, wd3));
        // UPPOL1
        int ap1 = Sat((sg0 == sg1 ? 192 : -192) + ((b.A[1] * 32640) >> 15));
        int lim = Sat(15360 - b.Ap[2]);
        b.Ap[1] = Math.Max(-lim, Math.Min(lim, ap1));
        // UPZERO
        int step = d == 0 ? 0 : 128, sgd = d >> 15;
        for (int i = 1; i < 7; i++)
            b.Bp[i] = Sat(((b.D[i] >> 15) == sgd ? step : -step) + ((b.B[i] * 32640) >> 15));
        // DELAYA
        for (int i = 6; i > 0; i--) { b.D[i] = b.D[i - 1]; b.B[i] = b.Bp[i]; }
        for (int i = 2; i > 0; i--) { b.R[i] = b.R[i - 1]; b.P[i] = b.P[i - 1]; b.A[i] = b.Ap[i]; }
        // FILTEP, FILTEZ, PREDIC
        b.Sp = Sat(((b.A[1] * Sat(b.R[1] * 2)) >> 15) + ((b.A[2] * Sat(b.R[2] * 2)) >> 15));
        int sz = 0;
        for (int i = 6; i > 0; i--) sz = Sat(sz + ((b.B[i] * Sat(b.D[i] * 2)) >> 15));
        b.Sz = sz;
        b.S = Sat(b.Sp + b.Sz);
    }

    // LOGSCL / SCALEL
    private static void AdaptLow(Band b, int il4)
    {
        b.Nb = Math.Max(0, Math.Min(18432, ((b.Nb * 127) >> 7) + Wl[Rl42[il4]]));
        b.Det = Scale(b.Nb, 8);
    }

    // LOGSCH / SCALEH
    private static void AdaptHigh(Band b, int ih)
    {
        b.Nb = Math.Max(0, Math.Min(22528, ((b.Nb * 127) >> 7) + Wh[Rh2[ih]]));
        b.Det = Scale(b.Nb, 10);
    }

    /// <summary>PCM 16 kHz → bytes G.722 (um byte a cada duas amostras).</summary>
    public byte[] Encode(short[] pcm)
    {
        var res = new byte[pcm.Length / 2];
        for (int j = 0; j + 1 < pcm.Length; j += 2)
        {
            // QMF de análise: duas amostras entram, uma de cada sub-banda sai
            Array.Copy(x, 0, x, 2, 22);
            x[1] = pcm[j];
            x[0] = pcm[j + 1];
            int xa = 0, xb = 0;
            for (int i = 0; i < 12; i++) { xa += Qmf[2 * i] * x[2 * i]; xb += Qmf[2 * i + 1] * x[2 * i + 1]; }
            int xl = Sat((xa + xb) >> 14), xh = Sat((xa - xb) >> 14);

            // banda baixa: SUBTRA, QUANTL, INVQAL
            int el = Sat(xl - low.S);
            int wd = el >= 0 ? el : -(el + 1);
            int m = 1;
            while (m < 30 && wd >= ((Q6[m] * low.Det) >> 12)) m++;
            int il = el < 0 ? IlNeg[m] : IlPos[m];
            int dl = (low.Det * Qm4[il >> 2]) >> 15;
            AdaptLow(low, il >> 2);
            Block4(low, dl);

            // banda alta: SUBTRA, QUANTH, INVQAH
            int eh = Sat(xh - high.S);
            wd = eh >= 0 ? eh : -(eh + 1);
            int mh = wd >= ((564 * high.Det) >> 12) ? 2 : 1;
            int ih = eh < 0 ? IhNeg[mh] : IhPos[mh];
            int dh = (high.Det * Qm2[ih]) >> 15;
            AdaptHigh(high, ih);
            Block4(high, dh);

            res[j / 2] = (byte)((ih << 6) | il);
        }
        return res;
    }

    /// <summary>bytes G.722 → PCM 16 kHz.</summary>
    public short[] Decode(byte[] data)
    {
        var res = new short[data.Length * 2];
        for (int k = 0; k < data.Length; k++)
        {
            int il = data[k] & 0x3F, ih = (data[k] >> 6) & 3;

            // banda baixa: INVQBL (6 bits) para a saída, INVQAL (4 bits) para o preditor
            int rl = Math.Max(-16384, Math.Min(16383, low.S + ((low.Det * Qm6[il]) >> 15)));
            int dl = (low.Det * Qm4[il >> 2]) >> 15;
            AdaptLow(low, il >> 2);
            Block4(low, dl);

            // banda alta
            int dh = (high.Det * Qm2[ih]) >> 15;
            int rh = Math.Max(-16384, Math.Min(16383, high.S + dh));
            AdaptHigh(high, ih);
            Block4(high, dh);

            // QMF de síntese: uma amostra de cada sub-banda → duas amostras de saída
            Array.Copy(x, 0, x, 2, 22);
            x[1] = rl - rh;
            x[0] = rl + rh;
            int xo1 = 0, xo2 = 0;
            for (int i = 0; i < 12; i++) { xo1 += Qmf[2 * i] * x[2 * i + 1]; xo2 += Qmf[2 * i + 1] * x[2 * i]; }
            res[2 * k] = (short)Sat(xo1 >> 11);
            res[2 * k + 1] = (short)Sat(xo2 >> 11);
        }
        return res;
    }
}
