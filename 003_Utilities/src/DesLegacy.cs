using System.Runtime.InteropServices;

namespace Utilities;
internal class DesLegacy
{
    [DllImport("Des.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
    public static extern void EncryptDES(byte[] buffer, int length, byte[] key);

    [DllImport("Des.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
    public static extern void DecryptDES(byte[] buffer, int length, byte[] key);
}
