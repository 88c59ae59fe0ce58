using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;

namespace Utilities;
public static class Common
{
    public static bool IsCellularPresent()
    {
        WinApi.EnableWow64FSRedirection(false);
        string netsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
        Process p = new()
        {
            StartInfo = {
                FileName = netsh,
                Arguments = "mbn show interfaces",
                UseShellExecute = false,
                RedirectStandardInput = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            }
        };
        p.Start();
        WinApi.EnableWow64FSRedirection(true);
        string output = p.StandardOutput.ReadToEnd().TrimEnd();
        if (output.Contains("移动宽带服务(wwansvc)未运行。"))
            return false;
        else if (output.Contains("没有任何移动宽带接口") || output.Contains("There is no Mobile Broadband interface"))
            return false;
        return true;
    }

    public static void GrantPermissionsForAllUsers(string path)
    {
        try
        {
            DirectoryInfo info = new(path);
            DirectorySecurity security = info.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            info.SetAccessControl(security);
        }
        catch
        {
        }
    }

    public static string GetXmlString(string file, string node, string attribute)
    {
        XmlDocument doc = new();
        doc.Load(file);
        return doc.SelectSingleNode(node).Attributes[attribute].Value;
    }
}
