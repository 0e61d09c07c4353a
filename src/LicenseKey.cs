/*
 * Converts between 80-bit license payloads and 16-character keys written in a 32-symbol alphabet,
 * and reads fields out of a key. FromBits packs the bits five at a time into characters, replaces
 * the last character with a Luhn-style mod-32 check character and inserts dashes every four
 * characters; ToBits reverses the packing. ValidateKey checks length, alphabet and check
 * character. GetSKU, GetMaxMajorVersion and GetExpiresInDays each validate first, turn the key
 * into 10 bytes through ToBits and ToBytes and read one byte, falling back to a default when
 * anything fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

public sealed class LicenseKey
{
    /// <summary>
    /// A character's index in this table is its 5-bit value; the 32 symbols leave out I, O, 0 and
    /// 1, and lookups are case-sensitive, so lowercase letters are rejected.
    /// </summary>
    private static char[] binToHuman;

    static LicenseKey()
    {
        binToHuman = new char[]
        {
            'A',
            'B',
            'C',
            'D',
            'E',
            'F',
            'G',
            'H',
            'J',
            'K',
            'L',
            'M',
            'N',
            'P',
            'Q',
            'R',
            'S',
            'T',
            'U',
            'V',
            'W',
            'X',
            'Y',
            'Z',
            '2',
            '3',
            '4',
            '5',
            '6',
            '7',
            '8',
            '9'
        };
    }

    /// <summary>
    /// Character k from the right encodes bits 5k to 5k+4, with bit 5k lowest; fewer than 80 bits
    /// returns null. The last character is then overwritten by the check character, so bits 0 to 4
    /// do not reach the key.
    /// </summary>
    public static string FromBits(BitArray bits)
    {
        if (bits == null || bits.Count < 80)
        {
            return null;
        }
        string local = null;
        try
        {
            for (int i = 0; i < 0x10; i++)
            {
                int num2 = i * 5;
                int num3 = 0;
                for (int j = 0; j < 5; j++)
                {
                    // Example: bits set at j = 0 and j = 2 give 1 + 4 = 5, the symbol 'F'.
                    num3 |= ((bits.Get(j + num2) ? '\x0001' : '\0') << j);
                }
                num3 &= 0x1f;
                // Prepending puts group 0 at the end of the string.
                local = binToHuman[num3] + local;
            }
            local = AddCheckCharacter(local);
        }
        catch (Exception)
        {
            return null;
        }
        return local;
    }

    /// <summary>
    /// Reverses the packing in FromBits: dashes are dropped, exactly 16 characters must remain, and
    /// the last character fills bits 0 to 4. Any character outside the alphabet, including
    /// whitespace or lowercase, returns null.
    /// </summary>
    public static BitArray ToBits(string key)
    {
        BitArray array;
        int index = 0x10;
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        string str = null;
        foreach (char ch in key)
        {
            if (ch != '-')
            {
                str = str + ch;
            }
        }
        if (string.IsNullOrEmpty(str) || (str.Length != 0x10))
        {
            return null;
        }
        try
        {
            array = new BitArray((int) (index * 5));
            char[] chArray = str.ToCharArray();
            int num3 = 0;
            for (int i = chArray.Length - 1; i >= 0; i--)
            {
                char val = chArray[i];
                int num2 = Array.IndexOf<char>(binToHuman, val);
                if (num2 < 0)
                {
                    return null;
                }
                for (int j = 0; j < 5; j++)
                {
                    array[(num3 * 5) + j] = ((num2 >> j) & 1) != 0;
                }
                num3++;
            }
        }
        catch (Exception)
        {
            return null;
        }
        return array;
    }

    /// <summary>
    /// MarshalAs keeps the bool as one byte and the char as an unsigned two-byte value across
    /// interop.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool IsValidCharacter([MarshalAs(UnmanagedType.U2)] char val)
    {
        int index;
        try
        {
            index = Array.IndexOf<char>(binToHuman, val);
            return (index >= 0);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when, after dashes and whitespace are removed, 16 characters remain, all
    /// in the alphabet, and the last equals the check character computed over the first 15;
    /// otherwise err receives a message for the user.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public static bool ValidateKey(string key, ref string err)
    {
        err = null;
        if (string.IsNullOrEmpty(key))
        {
            err = "Cannot validate empty key";
            return false;
        }
        int index = 0;
        string str = null;
        while (index < key.Length)
        {
            char ch = key[index];
            if ((ch != '-') && !char.IsWhiteSpace(ch))
            {
                str = str + ch;
            }
            index++;
        }
        if (string.IsNullOrEmpty(str) || (str.Length != 0x10))
        {
            string[] textArray1 = new string[] { "License key must have ", 0x10.ToString(), " characters, but the key you entered has ", (str == null ? 0 : str.Length).ToString(), " characters" };
            err = string.Concat(textArray1);
            return false;
        }
        char[] chArray = str.ToCharArray();
        err = null;
        // Gathers every disallowed character instead of stopping at the first, so the message
        // lists them all, comma-separated.
        for (int i = 0; i < chArray.Length; i++)
        {
            char ch1 = chArray[i];
            if (Array.IndexOf<char>(binToHuman, ch1) < 0)
            {
                if (!string.IsNullOrEmpty(err))
                {
                    err = err + ", ";
                }
                err = err + ch1;
            }
        }
        if (!string.IsNullOrEmpty(err))
        {
            err = "License key contains disallowed character \"" + err + "\"";
            return false;
        }
        char expected = ComputeCheckCharacter(str.Substring(0, str.Length - 1));
        // A space means the check could not be computed and counts as a mismatch.
        if (expected != ' ')
        {
            int last = str.Length - 1;
            if (expected == chArray[last])
            {
                return true;
            }
        }
        err = "This license key is invalid.";
        return false;
    }

    public static SKU GetSKU(string key)
    {
        string err = null;
        byte[] bytes;
        if (!ValidateKey(key, ref err))
        {
            return SKU.None;
        }
        bytes = ToBytes(ToBits(key));
        if ((bytes != null) && (bytes.Length >= 10))
        {
            // Byte 9 holds bits 72 to 79, which come from the first two characters of the key.
            return (SKU)bytes[9];
        }
        return SKU.None;
    }

    /// <summary>
    /// Returns byte 4 of the payload, or 1 when the key is invalid or cannot be decoded.
    /// </summary>
    public static int GetMaxMajorVersion(string key)
    {
        string err = null;
        byte[] bytes;
        if (!ValidateKey(key, ref err))
        {
            return 1;
        }
        bytes = ToBytes(ToBits(key));
        if ((bytes != null) && (bytes.Length >= 5))
        {
            return bytes[4];
        }
        return 1;
    }

    /// <summary>
    /// Decodes byte 1 of the payload into a day count: 0xFF gives -1 (no expiry), while 0 and any
    /// invalid or undecodable key give the default 45. Otherwise the low six bits are a count and
    /// the top two bits choose its multiplier.
    /// </summary>
    public static int GetExpiresInDays(string key)
    {
        int num = 0x2d;
        try
        {
            string err = null;
            if (!ValidateKey(key, ref err))
            {
                return 0x2d;
            }
            byte[] bytes = ToBytes(ToBits(key));
            if ((bytes != null) && (bytes.Length >= 2))
            {
                byte num2 = bytes[1];
                if (num2 == 0xff)
                {
                    return -1;
                }
                if (num2 == 0)
                {
                    return 0x2d;
                }
                // With top bits 00 the count is used directly, so 0x05 gives 5 days.
                num = num2 & 0x3f;
                byte num3 = (byte) (num2 & 0xc0);
                if (num3 == 0x40)
                {
                    // Example: 0x42 is count 2 times 7, giving 14 days.
                    num *= 7;
                }
                else if (num3 == 0x80)
                {
                    num *= 30;
                    // This branch multiplies by 45 overall: 0x83 gives 3 * 30 = 90, then 90 / 2 +
                    // 90 = 135.
                    num = (num / 2) + num;
                }
                else if (num3 == 0xc0)
                {
                    // 0xFF was handled earlier, so the largest result here is 0xFE, count 62,
                    // giving 62 * 365 = 22630.
                    num *= 0x16d;
                }
            }
            else
            {
                return 0x2d;
            }
        }
        catch (Exception)
        {
        }
        return num;
    }

    /// <summary>
    /// Packs bits into Count/8 bytes rounded up, 10 for 80 bits, with bit 0 as the lowest bit of
    /// byte 0 as BitArray.CopyTo lays them out.
    /// </summary>
    private static byte[] ToBytes(BitArray bits)
    {
        if ((bits != null) && (bits.Count > 0))
        {
            try
            {
                int length = bits.Count / 8;
                if ((bits.Count % 8) > 0)
                {
                    length++;
                }
                byte[] array = new byte[length];
                Array.Clear(array, 0, array.Length);
                bits.CopyTo(array, 0);
                return array;
            }
            catch (Exception)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Luhn mod 32 over the given characters; returns a space for empty input or any character
    /// outside the alphabet.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U2)]
    private static char ComputeCheckCharacter(string key)
    {
        char[] chArray = null;
        int num = 2;
        int num2 = 0;
        int length = binToHuman.Length;
        try
        {
            if (string.IsNullOrEmpty(key))
            {
                return ' ';
            }
            chArray = key.ToCharArray();
            for (int i = chArray.Length - 1; i >= 0; i--)
            {
                char ch = chArray[i];
                int index = Array.IndexOf<char>(binToHuman, ch);
                if (index < 0)
                {
                    return ' ';
                }
                // Weights alternate 2, 1, 2, ... starting from the rightmost character.
                int num5 = index * num;
                if (num != 2)
                {
                    num = 2;
                }
                else
                {
                    num = 1;
                }
                // Sums the two base-32 digits of the product: '9' (31) doubled is 62, giving 30 +
                // 1 = 31.
                num5 = (num5 % length) + (num5 / length);
                num2 += num5;
            }
            int num6 = num2 % length;
            // Picks the symbol that brings the total to a multiple of 32. Example: for "ZB", B
            // gives 1 * 2 = 2 and Z gives 23 * 1 = 23, total 25, so the check is index 7, 'H'.
            int num7 = (length - num6) % length;
            char ch2 = binToHuman[num7];
            return ch2;
        }
        catch (Exception)
        {
        }
        return ' ';
    }

    /// <summary>
    /// Keeps the first Length-1 characters, replaces the last with the check character and groups
    /// the result in fours from the right, so 16 characters become XXXX-XXXX-XXXX-XXXX. Input
    /// shorter than two characters, or one whose check cannot be computed, comes back unchanged.
    /// </summary>
    private static string AddCheckCharacter(string key)
    {
        string str;
        if (!string.IsNullOrEmpty(key) && (key.Length > 1))
        {
            char c = ComputeCheckCharacter(key.Substring(0, key.Length - 1));
            if (c == ' ')
            {
                return key;
            }
            try
            {
                str = key.Substring(0, key.Length - 1);
                str = str + c;
                char[] chArray = str.ToCharArray();
                str = null;
                int num = 0;
                for (int i = chArray.Length - 1; i >= 0; i--)
                {
                    str = chArray[i] + str;
                    num++;
                    // The i > 0 test stops a leading dash when the length is a multiple of four.
                    if ((num == 4) && (i > 0))
                    {
                        str = '-' + str;
                        num = 0;
                    }
                }
                return str;
            }
            catch (Exception)
            {
                return key;
            }
        }
        return key;
    }
}
