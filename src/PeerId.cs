/*
 * Creates and handles the nine-digit PC code: Generate draws a random one, FormatForDisplay splits
 * it into three groups for reading, and Normalize keeps only digits so typed input can be
 * compared.
 */
using System.Security.Cryptography;

namespace ValvaRen.Core;

/// <summary>Genera la password identificativa di 9 cifre del PC.</summary>
public static class PeerId
{
    public static string Generate()
    {
        Span<byte> b = stackalloc byte[8];
        RandomNumberGenerator.Fill(b);
        // Eight random bytes reduced modulo one billion give 0 to 999,999,999, and D9 pads with
        // leading zeros, so 42 becomes 000000042.
        var v = BitConverter.ToUInt64(b) % 1_000_000_000;
        return v.ToString("D9");
    }

    public static string FormatForDisplay(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length < 9) return id;
        return $"{id[..3]} {id[3..6]} {id[6..9]}";
    }

    /// <summary>Rimuove spazi/trattini per confronti e connessione.</summary>
    public static string Normalize(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        return new string(input.Where(char.IsDigit).ToArray());
    }
}
