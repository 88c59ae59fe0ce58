/*
 * Wraps the Windows private-profile functions so one INI file can be read and written as
 * section/key pairs, with a string and an integer overload in each direction. Every call passes
 * the path held in m_sIniFile, so it has to be set through the path constructor or SetFilePath
 * before any Read or Write.
 */
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace Utilities
{
    class IniFile
    {
        private string m_sIniFile;
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileInt(string section, string key, int def, string filePath);
        public IniFile(string FilePath)
        {
            m_sIniFile = FilePath;
        }

        /// <summary>
        /// Leaves the path null, so SetFilePath must be called before the instance is used.
        /// </summary>
        public IniFile()
        {

        }

        public void Write(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, m_sIniFile);
        }

        public void Write(string Section, string Key, int Value)
        {
            WritePrivateProfileString(Section, Key, Value.ToString(), m_sIniFile);
        }

        /// <summary>
        /// The buffer holds 500 characters, so a longer stored value comes back cut short. Default
        /// is copied into it when the key is absent.
        /// </summary>
        public string Read(string Section, string Key, string Default)
        {
            StringBuilder Value = new StringBuilder(500);
            GetPrivateProfileString(Section, Key, Default, Value, 500, m_sIniFile);
            return Value.ToString();
        }

        /// <summary>
        /// The API parses the stored text as an integer and returns Default when the key is absent.
        /// </summary>
        public int Read(string Section, string Key, int Default)
        {
            return GetPrivateProfileInt(Section, Key, Default, m_sIniFile);
        }

        public bool FileExists()
        {
            return File.Exists(m_sIniFile);
        }

        public void SetFilePath(string FilePath)
        {
            m_sIniFile = FilePath;
        }

        public string GetFilePath()
        {
            return m_sIniFile;
        }
    }    
}
