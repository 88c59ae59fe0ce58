using System;
using System.Text;

namespace Utilities;
internal class Base64
{
    public static string Encode(string code_type, string code)
    {
        string encode;
        byte[] bytes = Encoding.GetEncoding(code_type).GetBytes(code);
        try
        { encode = Convert.ToBase64String(bytes); }
        catch
        { encode = code; }
        return encode;
    }

    public static string Decode(string code_type, string code)
    {
        string decode;
        byte[] bytes = Convert.FromBase64String(code);
        try
        { decode = Encoding.GetEncoding(code_type).GetString(bytes); }
        catch
        { decode = code; }
        return decode;
    }

    /// <summary>
    /// Add support of EvsaVik4's Base64.
    /// </summary>
    public static byte[] DecodeEvsaVik4(string code)
    {
        return Convert.FromBase64String(code);
    }
}
