/*
 * Holds per-user settings in one INI file behind a single shared instance. Initialize points it at
 * the file, and each getter or setter then reads or writes one fixed section/key through IniFile.
 * Yes/no flags are stored as "true"/"false" and read back as true for "true" in any case or for
 * "1", and as false otherwise. The auto-register password is DES-encrypted with a fixed key and
 * stored as Base64, and GetAutoRegisterInfo reverses what SetAutoRegisterInfo writes. A few values
 * fall back to AppConfig defaults or are mirrored into the registry.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Schema;
using Microsoft.Win32;
using Utilities;
using System.Xml.Serialization;

namespace Utilities
{
    class UserConfig
    {
        /// <summary>
        /// Created when the class is first used and shared by every caller. Its IniFile stays null
        /// until Initialize runs.
        /// </summary>
        private static UserConfig _single_instance_ = new UserConfig();

        private string m_sConfigFile;
        private IniFile m_cIniFile;

        public static UserConfig GetInstance()
        {
            return _single_instance_;
        }

        /// <summary>
        /// Must run before any getter or setter, since they all dereference m_cIniFile. Calling it
        /// again repoints the shared instance, for every caller, to the new file.
        /// </summary>
        public void Initialize(string sConfigFile)
        {
            m_sConfigFile = sConfigFile;
            m_cIniFile = new IniFile(m_sConfigFile);
        }

        public string GetFile()
        {
            return m_sConfigFile;
        }

        /// <summary>
        /// Returns false when the key is missing or empty, because the default "" has length 0. The
        /// name is assigned in both cases.
        /// </summary>
        public bool GetUserName(ref string name)
        {
            name = m_cIniFile.Read("autoregister", "name.5", "");
            if (name.Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false early, leaving sPassword unchanged, when either the name or the stored
        /// ciphertext is empty. Otherwise the Base64 text is decoded and DES-decrypted with the
        /// same key and IV that SetAutoRegisterInfo uses. Malformed Base64 throws FormatException
        /// out of this method instead of returning false.
        /// </summary>
        public bool GetAutoRegisterInfo(ref string sName, ref string sPassword)
        {
            sName = m_cIniFile.Read("autoregister", "name.5", "");
            if (sName.Length == 0)
            {
                return false;
            }

            string sEncryptedPwd = m_cIniFile.Read("autoregister", "password.5", "");
            if (sEncryptedPwd.Length == 0)
            {
                return false;
            }

            byte[] pwdData = Convert.FromBase64String(sEncryptedPwd);
            string strKey = "INI_KEY_";
            byte[] byteKey = Encoding.UTF8.GetBytes(strKey);
            byte[] iv = byteKey;
            DESCryptoServiceProvider dESCryptoServiceProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, dESCryptoServiceProvider.CreateDecryptor(byteKey, iv), CryptoStreamMode.Write);
            cryptoStream.Write(pwdData, 0, pwdData.Length);
            cryptoStream.FlushFinalBlock();
            sPassword  = Encoding.UTF8.GetString(memoryStream.ToArray());

            return true;
        }

        /// <summary>
        /// Encrypts the password's UTF-8 bytes with DES, taking both key and IV from the fixed key
        /// string, and stores the result as Base64, which is the form GetAutoRegisterInfo decodes.
        /// </summary>
        public void SetAutoRegisterInfo(string sName, string sPassword)
        {
            m_cIniFile.Write("autoregister", "name.5", sName);

            byte[] pwdData = Encoding.UTF8.GetBytes(sPassword);
            string strKey = "INI_KEY_";
            byte[] byteKey = Encoding.UTF8.GetBytes(strKey);
            byte[] iv = byteKey;
            DESCryptoServiceProvider dESCryptoServiceProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, dESCryptoServiceProvider.CreateEncryptor(byteKey, iv), CryptoStreamMode.Write);
            cryptoStream.Write(pwdData, 0, pwdData.Length);
            cryptoStream.FlushFinalBlock();
            string sEncryptedPwd = Convert.ToBase64String(memoryStream.ToArray());

            m_cIniFile.Write("autoregister", "password.5", sEncryptedPwd);
        }

        /// <summary>
        /// Uses the same encryption as SetAutoRegisterInfo but writes under the name.5.old and
        /// password.5.old keys, so the current entries are left untouched.
        /// </summary>
        public void SetOldAutoRegisterInfo(string sName, string sPassword)
        {
            m_cIniFile.Write("autoregister", "name.5.old", sName);

            byte[] pwdData = System.Text.Encoding.UTF8.GetBytes(sPassword);
            string strKey = "INI_KEY_";
            byte[] byteKey = System.Text.Encoding.UTF8.GetBytes(strKey);
            byte[] iv = byteKey;
            DESCryptoServiceProvider dESCryptoServiceProvider = new DESCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, dESCryptoServiceProvider.CreateEncryptor(byteKey, iv), CryptoStreamMode.Write);
            cryptoStream.Write(pwdData, 0, pwdData.Length);
            cryptoStream.FlushFinalBlock();
            string sEncryptedPwd = Convert.ToBase64String(memoryStream.ToArray());

            m_cIniFile.Write("autoregister", "password.5.old", sEncryptedPwd);
        }

        public void SetWinInstallTimeUploaded(bool bUploaded)
        {
            string sValue = bUploaded ? "true" : "false";

            m_cIniFile.Write("WIT", "handled", sValue);
        }

        /// <summary>
        /// The default "0" makes a missing key read as false. The "1" check lets integer-style
        /// values also read as true.
        /// </summary>
        public bool IsWinInstallTimeUploaded()
        {
            string bUploaded;

            bUploaded = m_cIniFile.Read("WIT", "handled", "0");
            if (bUploaded.ToLower().CompareTo("true") == 0 || bUploaded.CompareTo("1") == 0)
            {
                return true;
            }

            return false;
        }

        public void SetEulaAccepted(bool bAccepted)
        {
            string sValue = bAccepted ? "true" : "false";

            m_cIniFile.Write("EULA", "accepted", sValue);
        }

        public bool IsEulaAccepted()
        {
            string bAccepted;

            bAccepted = m_cIniFile.Read("EULA", "accepted", "0");
            if (bAccepted.ToLower().CompareTo("true") == 0 || bAccepted.CompareTo("1") == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Also writes the flag as a DWORD 1 or 0 under a fixed HKEY_CURRENT_USER key.
        /// IsCellularAccepted reads only the INI copy, so the two can differ if either one is
        /// edited alone.
        /// </summary>
        public void SetCellularAccepted(bool bAccepted)
        {
            string sValue = bAccepted ? "true" : "false";

            m_cIniFile.Write("cellular", "accepted", sValue);

            Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\DorvaTec\\WinAppMgmt", "Cellular", bAccepted ? 1 : 0, RegistryValueKind.DWord);
        }

        public bool IsCellularAccepted()
        {
            string bAccepted;

            bAccepted = m_cIniFile.Read("cellular", "accepted", "0");
            if (bAccepted.ToLower().CompareTo("true") == 0 || bAccepted.CompareTo("1") == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When the INI has no startup/main key, the integer default comes from AppConfig, so the
        /// app-wide value applies until SetStartupType writes one here.
        /// </summary>
        public int GetStartupType()
        {
            return m_cIniFile.Read("startup", "main", AppConfig.GetInstance().GetStartupType());
        }

        public void SetStartupType(int startup)
        {
            m_cIniFile.Write("startup", "main", startup);
        }

        public string GetLatestEngineer()
        {
            return m_cIniFile.Read("engineer", "lastest", "");
        }

        public void SetLatestEngineer(string engineer)
        {
            m_cIniFile.Write("engineer", "lastest", engineer);
        }

        /// <summary>
        /// Builds the path without creating the folder or checking the name: CommonApplicationData,
        /// a fixed folder, &lt;channel&gt;_&lt;msp&gt;, Record, then &lt;engineer&gt;.xml. For
        /// example, channel "c1", msp "m2" and engineer "bob" give ...\c1_m2\Record\bob.xml.
        /// </summary>
        public string GetChatRecordFile(string engineer)
        {
            string dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\EvsaVik\\" + AppConfig.GetInstance().GetChannel() + "_" + AppConfig.GetInstance().GetMsp() + "\\Record";

            return dir + "\\" + engineer + ".xml";
        }

        public string GetBindUWPUser()
        {
            return m_cIniFile.Read("uwp", "name.5", "");
        }

        public void SetBindUWPUser(string user)
        {
            m_cIniFile.Write("uwp", "name.5", user);
        }

        /// <summary>
        /// Returns the string "0" when no message id has been stored.
        /// </summary>
        public string GetMsgId()
        {
            return m_cIniFile.Read("message", "id", "0");
        }

        public void SetMsgId(string msgId)
        {
            m_cIniFile.Write("message", "id", msgId);
        }

        public string GetMsgTime()
        {
            return m_cIniFile.Read("message", "time", "");
        }

        public void SetMsgTime(string time)
        {
            m_cIniFile.Write("message", "time", time);
        }

        public void SetMsgResult(int result)
        {
            m_cIniFile.Write("message", "result", result);
        }

        public bool IsUpdateFromV4Finished()
        {
            string bUpdateFromV4;

            // Unlike the other flags, the default here is "false", but the outcome is the same: a
            // missing key reads as false.
            bUpdateFromV4 = m_cIniFile.Read("update", "v4", "false");
            if (bUpdateFromV4.ToLower().CompareTo("true") == 0 || bUpdateFromV4.CompareTo("1") == 0)
            {
                return true;
            }

            return false;
        }

        public void SetUpdateFromV4Finished(bool v)
        {
            string sValue = v ? "true" : "false";

            m_cIniFile.Write("update", "v4", sValue);
        }

        public bool IsMouseServiceVerified()
        {
            string mouseVerified;

            mouseVerified = m_cIniFile.Read("mouse", "verified", "false");
            if (mouseVerified.ToLower().CompareTo("true") == 0 || mouseVerified.CompareTo("1") == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an empty string when the key is absent.
        /// </summary>
        public string GetMouseSN()
        {
            return m_cIniFile.Read("mouse", "sn", "");
        }
    }
}
