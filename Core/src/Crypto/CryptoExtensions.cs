/*
 * Reversibly scrambles strings by rotating each byte's bits by an amount taken from a 32-byte
 * table, rotating left before Base64 when encoding and right after Base64 when decoding.
 */
using System;
using System.Linq;
using System.Text;

namespace Core.Crypto;

public static class CryptoExtensions
{
    static readonly byte[] tape = Encoding.ASCII.GetBytes("REPLACE_WITH_32_CHAR_SECRET_KEY!");

    public static byte Rotate(this byte b, int bits, bool left) =>
        left ? (byte)((b << bits) | (b >> (8 - bits))) : (byte)((b >> bits) | (b << (8 - bits)));

    public static string EncodeDecodeString(this string value, bool encode = false) =>
           (encode ? (Func<byte[], string>)Convert.ToBase64String : (Func<byte[], string>)Encoding.UTF8.GetString)(
               (encode ? (Func<string, byte[]>)Encoding.UTF8.GetBytes : (Func<string, byte[]>)Convert.FromBase64String)(value).Select((b, i) => b.Rotate(tape[i % 32] % 8, encode)).ToArray()
           );
}
