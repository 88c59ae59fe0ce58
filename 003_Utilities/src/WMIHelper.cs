/*
 * Reads machine identity values through WMI: the BIOS serial, the computer system model, SKU and
 * manufacturer, the MAC addresses of physical PCI Ethernet adapters, and the OS install time,
 * caption, version and time zone. Each method builds its own ManagementClass, walks its instances,
 * appends properties to a StringBuilder and returns the trimmed text. Any exception is swallowed,
 * so a failed query returns an empty or partial string rather than throwing. The methods share no
 * state and can be called in any order. IsMacAddressDirty also reads the registry, using the WMI
 * adapter list as its filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;

namespace Utilities
{
    public static class WMIHelper
    {
        /// <summary>
        /// Appends SerialNumber from every Win32_Bios instance with no separator between them; a
        /// null property appends nothing, so the result can be empty.
        /// </summary>
        public static string GetSN()
        {
            StringBuilder strSN = new StringBuilder();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_Bios");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    strSN.Append(mo["SerialNumber"]);
                }
            }
            catch
            {
            }
            return strSN.ToString().Trim();
        }

        public static string GetPN()
        {
            StringBuilder strPN = new StringBuilder();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // GetPN and GetDeviceType use the same flag but pick opposite properties: when
                    // ModelxPN is true, PN is Model and device type is SystemSKUNumber, and when
                    // it is false the two swap. The flag is re-read for each instance.
                    if (AppConfig.GetInstance().ModelxPN())
                    {
                        strPN.Append(mo["Model"]);
                    }
                    else
                    {
                        strPN.Append(mo["SystemSKUNumber"]);
                    }
                }
            }
            catch
            {
            }
            return strPN.ToString().Trim();
        }

        public static string GetDeviceType()
        {
            StringBuilder strDeviceType = new StringBuilder();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if (AppConfig.GetInstance().ModelxPN())
                    {
                        strDeviceType.Append(mo["SystemSKUNumber"]);
                    }
                    else
                    {
                        strDeviceType.Append(mo["Model"]);
                    }
                }
            }
            catch
            {
            }
            return strDeviceType.ToString().Trim();
        }

        /// <summary>
        /// Takes only the first Win32_ComputerSystem instance because of the break, unlike GetPN
        /// and GetDeviceType, which concatenate every instance.
        /// </summary>
        public static string GetManufacturer()
        {
            StringBuilder strCM = new StringBuilder();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    strCM.Append(mo["Manufacturer"]);
                    break;
                }
            }
            catch
            {
            }
            return strCM.ToString().Trim();
        }

        /// <summary>
        /// Returns the MACs of the filtered adapters sorted and joined by "|": adapters reporting B
        /// then A give "A|B".
        /// </summary>
        public static string GetMacAddress()
        {
            List<string> tempMacAddrList = new List<string>();
            try
            {
                ManagementClass mac_class = new ManagementClass("Win32_NetworkAdapter");
                foreach (ManagementObject adapter in mac_class.GetInstances())
                {
                    // Keeps only physical adapters with AdapterTypeID 0 (Ethernet 802.3) on the
                    // PCI bus, which drops USB, wireless-type and virtual adapters. A null
                    // property reads as an empty string, so such an adapter is passed over.
                    if ((Convert.ToString(adapter["PhysicalAdapter"]).ToUpper() == "TRUE") && (Convert.ToString(adapter["AdapterTypeID"]) == "0") && Convert.ToString(adapter["PNPDeviceID"]).ToUpper().StartsWith(@"PCI\"))
                    {
                        string tempMac = Convert.ToString(adapter["MACAddress"]);
                        // Convert.ToString turns a null MACAddress into "", so an adapter without
                        // an address is left out instead of adding an empty entry.
                        if (tempMac != "")
                        {
                            tempMacAddrList.Add(tempMac);
                        }
                    }
                }
            }
            catch
            {
            }
            // Sorting makes the joined string independent of WMI enumeration order, so the same
            // set of adapters gives the same text on every call. Adapters gathered before an
            // exception are still sorted and returned.
            tempMacAddrList.Sort();
            StringBuilder strMAC = new StringBuilder();
            foreach (var item in tempMacAddrList)
            {
                // The separator goes only between entries, so one adapter gives a bare address and
                // none gives "".
                if (strMAC.Length > 0) strMAC.Append("|");
                strMAC.Append(item);
            }
            return strMAC.ToString().Trim();
        }


        /// <summary>
        /// Uses the same adapter filter as GetMacAddress but returns the sorted list itself; after
        /// a failure it holds whatever was gathered, possibly nothing, and is never null.
        /// </summary>
        public static List<string> GetMacAddressList()
        {
            List<string> tempMacAddrList = new List<string>();
            try
            {
                ManagementClass mac_class = new ManagementClass("Win32_NetworkAdapter");
                foreach (ManagementObject adapter in mac_class.GetInstances())
                {
                    if ((Convert.ToString(adapter["PhysicalAdapter"]).ToUpper() == "TRUE") && (Convert.ToString(adapter["AdapterTypeID"]) == "0") && Convert.ToString(adapter["PNPDeviceID"]).ToUpper().StartsWith(@"PCI\"))
                    {
                        string tempMac = Convert.ToString(adapter["MACAddress"]);
                        if (tempMac != "")
                        {
                            tempMacAddrList.Add(tempMac);
                        }
                    }
                }
            }
            catch
            {
            }
            tempMacAddrList.Sort();
            return tempMacAddrList;
        }

        /// <summary>
        /// Returns true when a driver subkey under the registry class key has a ComponentId found,
        /// case-insensitively, inside the PNPDeviceID of a filtered adapter, and that subkey also
        /// holds a string NetworkAddress value. Because the match is substring containment, one
        /// ComponentId can match several adapters.
        /// </summary>
        public static bool IsMacAddressDirty()
        {
            List<string> pnpDeviceIdList = new List<string>();
            try
            {
                ManagementClass mac_class = new ManagementClass("Win32_NetworkAdapter");
                foreach (ManagementObject adapter in mac_class.GetInstances())
                {
                    if ((Convert.ToString(adapter["PhysicalAdapter"]).ToUpper() == "TRUE") && (Convert.ToString(adapter["AdapterTypeID"]) == "0") && Convert.ToString(adapter["PNPDeviceID"]).ToUpper().StartsWith(@"PCI\"))
                    {
                        // The filter has already required PNPDeviceID to start with PCI\, so it is
                        // non-null here and ToString cannot throw for that reason.
                        string deviceID = adapter["PNPDeviceID"].ToString();
                        pnpDeviceIdList.Add(deviceID);
                    }
                }
            }
            catch
            {
            }

            using Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}", false);
            // If the key cannot be opened, nothing is checked and the method returns false.
            if (baseKey != null)
            {
                var allNetworkDeviceNames = baseKey.GetSubKeyNames();
                foreach (var device in allNetworkDeviceNames)
                {
                    // Each subkey has its own try, so one unreadable subkey is skipped and the
                    // scan continues with the rest.
                    try
                    {
                        using Microsoft.Win32.RegistryKey drivKey = baseKey.OpenSubKey(device, false);
                        if (drivKey != null)
                        {
                            string componentID = drivKey.GetValue("ComponentId") as string;
                            // Subkeys with no ComponentId, or an empty one, cannot be matched
                            // against adapters and are passed over.
                            if (componentID != null && componentID != "")
                            {
                                foreach (var devicePNPID in pnpDeviceIdList)
                                {
                                    if (devicePNPID.ToLower().Contains(componentID.ToLower()))
                                    {
                                        // Only a string-typed NetworkAddress counts; an absent
                                        // value, or one stored with another type, does not mark
                                        // the address.
                                        if (drivKey.GetValue("NetworkAddress") is System.String)
                                        {
                                            // Returns on the first match, so later subkeys are not
                                            // read.
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Converts InstallDate to UTC, subtracts 1970-01-01 and returns the seconds as text. For
        /// example, an install at 1970-01-02 00:00 UTC gives "86400".
        /// </summary>
        public static string GetWinInstallTime()
        {
            StringBuilder installTime = new StringBuilder();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // A null InstallDate makes ToString throw; the catch then returns "" instead
                    // of a number.
                    DateTime d1 = ManagementDateTimeConverter.ToDateTime(mo["InstallDate"].ToString()).ToUniversalTime();
                    DateTime d2 = new DateTime(1970, 1, 1);
                    // TotalSeconds is a double formatted with the current culture, so a fractional
                    // part or a different decimal separator can appear.
                    installTime.Append((d1 - d2).TotalSeconds.ToString());
                    break;
                }
            }
            catch
            {
            }
            return installTime.ToString().Trim();
        }

        public static string GetWinInstallTimeString()
        {
            StringBuilder installTime = new StringBuilder();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // Returns InstallDate unconverted in CIM datetime form (yyyymmddHHMMSS.mmmmmm
                    // followed by a signed UTC offset in minutes), unlike GetWinInstallTime.
                    installTime.Append(mo["InstallDate"].ToString());
                    break;
                }
            }
            catch
            {
            }
            return installTime.ToString().Trim();
        }

        public static string GetWinCaption()
        {
            StringBuilder winCaption = new StringBuilder();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // Only the first instance is read; a null Caption throws, and the catch leaves
                    // the result empty.
                    var caption = mo["Caption"].ToString();
                    winCaption.Append(caption);
                    break;
                }
            }
            catch
            {
            }
            return winCaption.ToString().Trim();
        }

        public static string GetWinVersion()
        {
            StringBuilder winVersion = new StringBuilder();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // A null Version likewise throws and yields "".
                    var version = mo["Version"].ToString();
                    winVersion.Append(version);
                    break;
                }
            }
            catch
            {
            }
            return winVersion.ToString().Trim();
        }

        public static string GetCurrentTimeZone()
        {
            StringBuilder timezone = new StringBuilder();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // CurrentTimeZone is the UTC offset in minutes, returned as its integer text,
                    // so UTC+8 gives "480".
                    timezone.Append(mo["CurrentTimeZone"].ToString());
                    break;
                }
            }
            catch
            {
            }
            return timezone.ToString().Trim();
        }
    }
}
