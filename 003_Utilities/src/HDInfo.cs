using System.Runtime.InteropServices;
using System.Text;

namespace Utilities;
internal class HDInfo
{
    [DllImport("HDInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern void GetHardwareInfoMd5(StringBuilder retValue);

    [DllImport("HDInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern void GetSN(StringBuilder retValue);
}
