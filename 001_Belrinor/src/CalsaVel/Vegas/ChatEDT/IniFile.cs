/*
 * Reads values from an INI file through the Windows GetPrivateProfileString call, and returns them
 * as strings, booleans or integers. Each read first checks that the file exists and returns the
 * caller's default if it does not. The typed reads also fall back to the default when the stored
 * text does not parse.
 */
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace CalsaVel.Vegas.ChatEDT
{
    public class IniFile
    {
        string _filePath;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnValue, int size, string filePath);

        public IniFile(string path)
        {
            _filePath = path;
        }

        public string ReadValue(string section, string key, string defaultValue = "")
        {
            if (File.Exists(_filePath))
            {
                // The buffer size is passed as the limit, so a longer value comes back cut short
                // rather than overflowing the buffer.
                StringBuilder returnValue = new StringBuilder(255);
                GetPrivateProfileString(section, key, defaultValue, returnValue, returnValue.Capacity, _filePath);
                return returnValue.ToString();
            }
            return defaultValue;
        }

        public bool ReadValueAsBool(string section, string key, bool defaultValue)
        {
            if (File.Exists(_filePath))
            {
                StringBuilder returnValue = new StringBuilder(255);
                // The default is passed as text, so a missing key yields "True" or "False", which
                // bool.TryParse accepts and turns back into the same default.
                GetPrivateProfileString(section, key, defaultValue.ToString(), returnValue, 255, _filePath);
                if (bool.TryParse(returnValue.ToString(), out bool result))
                {
                    return result;
                }
            }
            return defaultValue;
        }

        public int ReadValueAsInt(string section, string key, int defaultValue)
        {
            if (File.Exists(_filePath))
            {
                StringBuilder returnValue = new StringBuilder(255);
                GetPrivateProfileString(section, key, defaultValue.ToString(), returnValue, 255, _filePath);
                // A value that is not a whole number, such as "12abc" or "3.5", fails TryParse and
                // returns defaultValue instead of throwing.
                if (int.TryParse(returnValue.ToString(), out int result))
                {
                    return result;
                }
            }
            return defaultValue;
        }

        public string ReadValueAsString(string section, string key, string defaultValue)
        {
            return ReadValue(section, key, defaultValue);
        }
    }
}
