// Stand-in for SIPSorcery (its SDES-SRTP): SRTP with AES_CM_128_HMAC_SHA1_80 as RFC 3711 and RFC 4568
// describe it (key derivation with the AES-CM PRF, AES counter mode, HMAC-SHA1 tag of 80 bits, rollover
// counter estimation). Own code written from the RFCs.
using System.Security.Cryptography;

namespace SIPSorcery.Net;

internal sealed class SrtpContext
{
    public const string Suite = "AES_CM_128_HMAC_SHA1_80";
    private const int TagLength = 10;
    private readonly ICryptoTransform aes;                  // AES com a chave de sessão (modo contador feito à mão)
    private readonly byte[] salt;
    private readonly HMACSHA1 hmac;
    private uint roc;                                       // rollover counter
    private int lastSeq = -1;
    private uint lastSsrc;

    /// <summary>keySalt: 16 bytes de chave mestra + 14 de sal mestre (o "inline:" do a=crypto).</summary>
    public SrtpContext(byte[] keySalt)
    {
        var masterKey = keySalt.Take(16).ToArray();
        var masterSalt = keySalt.Skip(16).Take(14).ToArray();
        using var prf = EcbEncryptor(masterKey);
        aes = EcbEncryptor(Derive(prf, masterSalt, 0, 16));
        hmac = new HMACSHA1(Derive(prf, masterSalt, 1, 20));
        salt = Derive(prf, masterSalt, 2, 14);
    }

    private static ICryptoTransform EcbEncryptor(byte[] key)
    {
        var a = Aes.Create();
        a.Mode = CipherMode.ECB;
        a.Padding = PaddingMode.None;
        return a.CreateEncryptor(key, null);
    }

    // RFC 3711 4.3.1 (key_derivation_rate 0): x = rótulo na posição 7 XOR sal mestre; PRF = AES-CM a partir de x·2^16
    private static byte[] Derive(ICryptoTransform prf, byte[] masterSalt, byte label, int length)
    {
        var iv = new byte[16];
        Array.Copy(masterSalt, iv, 14);
        iv[7] ^= label;
        var outp = new byte[length];
        KeyStreamXor(prf, iv, outp, 0, length);
        return outp;
    }

    private static void KeyStreamXor(ICryptoTransform t, byte[] iv, byte[] data, int offset, int length)
    {
        var block = new byte[16];
        var ctr = (byte[])iv.Clone();
        for (int pos = 0, n = 0; pos < length; pos += 16, n++)
        {
            ctr[14] = (byte)(iv[14] ^ (n >> 8));
            ctr[15] = (byte)(iv[15] ^ n);
            t.TransformBlock(ctr, 0, 16, block, 0);
            for (int i = 0; i < 16 && pos + i < length; i++) data[offset + pos + i] ^= block[i];
        }
    }

    private static int HeaderLength(byte[] p, int len)
    {
        int h = 12 + 4 * (p[0] & 0x0F);
        if ((p[0] & 0x10) != 0 && len >= h + 4) h += 4 + 4 * ((p[h + 2] << 8) | p[h + 3]);
        return h;
    }

    // cifra/decifra o payload: IV = (k_s·2^16) XOR (SSRC·2^64) XOR (i·2^16)
    private void Crypt(byte[] p, int hdr, int end, uint index, ulong seq)
    {
        var iv = new byte[16];
        Array.Copy(salt, iv, 14);
        for (int i = 0; i < 4; i++) iv[4 + i] ^= p[8 + i];
        ulong idx = ((ulong)index << 16) | seq;
        for (int i = 0; i < 6; i++) iv[8 + i] ^= (byte)(idx >> (40 - 8 * i));
        KeyStreamXor(aes, iv, p, hdr, end - hdr);
    }

    private byte[] Tag(byte[] p, int len, uint rocValue)
    {
        lock (hmac)
        {
            hmac.Initialize();
            hmac.TransformBlock(p, 0, len, null, 0);
            var r = new[] { (byte)(rocValue >> 24), (byte)(rocValue >> 16), (byte)(rocValue >> 8), (byte)rocValue };
            hmac.TransformFinalBlock(r, 0, 4);
            return hmac.Hash.Take(TagLength).ToArray();
        }
    }

    /// <summary>RTP → SRTP (payload cifrado + tag de autenticação).</summary>
    public byte[] Protect(byte[] rtp)
    {
        lock (this)
        {
            int seq = (rtp[2] << 8) | rtp[3];
            if (lastSeq >= 0 && seq < lastSeq && lastSeq - seq > 32768) roc++;
            lastSeq = seq;
            var p = new byte[rtp.Length + TagLength];
            Array.Copy(rtp, p, rtp.Length);
            Crypt(p, HeaderLength(p, rtp.Length), rtp.Length, roc, (ulong)seq);
            Array.Copy(Tag(p, rtp.Length, roc), 0, p, rtp.Length, TagLength);
            return p;
        }
    }

    /// <summary>SRTP → RTP, ou null se a autenticação falhar.</summary>
    public byte[]? Unprotect(byte[] srtp, int length)
    {
        lock (this)
        {
            if (length < 12 + TagLength) return null;
            int len = length - TagLength;
            int seq = (srtp[2] << 8) | srtp[3];
            uint ssrc = (uint)(srtp[8] << 24 | srtp[9] << 16 | srtp[10] << 8 | srtp[11]);
            bool fresh = lastSeq < 0 || ssrc != lastSsrc;          // primeira fonte ou outra (ex.: após transferência)
            // estimativa do índice (RFC 3711, apêndice A)
            uint v = fresh ? 0 : roc;
            if (!fresh)
            {
                if (lastSeq < 32768) { if (seq - lastSeq > 32768 && roc > 0) v = roc - 1; }
                else if (lastSeq - 32768 > seq) v = roc + 1;
            }
            var tag = Tag(srtp, len, v);
            int diff = 0;
            for (int i = 0; i < TagLength; i++) diff |= tag[i] ^ srtp[len + i];
            if (diff != 0) return null;
            var p = new byte[len];
            Array.Copy(srtp, p, len);
            Crypt(p, HeaderLength(p, len), len, v, (ulong)seq);
            if (fresh || v > roc || (v == roc && seq > lastSeq)) { roc = v; lastSeq = seq; lastSsrc = ssrc; }
            return p;
        }
    }
}
