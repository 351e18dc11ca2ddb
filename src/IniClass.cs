using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Imaging.Utility
{
    /// <summary>
    /// Changes in this file should be copied to all other INI classes.
    /// </summary>
    public class IniClass
    {
        // the default is true now.
        public static bool showErrorsOnInit = true;

        // this object is to lock the get/create instance method (making it thread safe)
        private static Object threadLock = new Object();

        /// <summary>
        /// This is true whenever the local file names a non-empty Environment/Common path, even if
        /// that file does not exist.
        /// </summary>
        private bool _isGlobal;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retval, int size, string filePath);

        /// <summary>
        /// With CharSet.Auto the section comes back as UTF-16 chars. Each "key=value" entry ends
        /// with \0, and one more \0 follows the last entry.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetPrivateProfileSection(string section, [Out] char[] retval, int size, string filepath);

        private string _localPath = "";
        private string _fileName = "";
        private string _globalPath = "";
        /// <summary>
        /// This is the buffer length in chars for every read. Longer values and sections are cut at
        /// this size.
        /// </summary>
        private int _bufferSize = 32768; // 32k (up from 1024)

        public IniClass(string filename)
        {
            // this object is to lock the get/create instance method (making it thread safe)
            lock (threadLock)
            {
                // initialize global variable
                _fileName = filename;
                // The local file sits beside the executing assembly. If it is missing there, the
                // parent of the system folder is used, e.g. C:\Windows\System32 gives
                // C:\Windows\dolphin.ini.
                _localPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _fileName);

                if (!File.Exists(_localPath))
                {
                    _localPath = Path.Combine(Path.GetDirectoryName(Environment.SystemDirectory), _fileName);
                }

                // First, try to read the local path
                StringBuilder value = new StringBuilder(_bufferSize);
                // explicitely WRITE the value SaveTest, otherwise the next check works improperly
                WritePrivateProfileString("Environment", "SaveTest", "Test", _localPath);
                // Now attempt to read the value we JUST wrote
                GetPrivateProfileString("Environment", "SaveTest", "Default", value, _bufferSize, _localPath);
                // explicitely COMMIT the value SaveTest, otherwise the next check works improperly
                WritePrivateProfileString("Environment", "SaveTest", null, _localPath);
                // The probe above writes a key, reads it back and deletes it again; a null value
                // removes the key. Reading back anything but "Test" means the file cannot be
                // written. The write also creates the file if it is missing and can be made.
                if (value.ToString() != "Test")
                {
                    // we cannot write the local file.
                    if (showErrorsOnInit)
                        MessageBox.Show(string.Format(
                            "You cannot write to your {0} file.  This is most likely because you do not have access permission.\n\nPlease contact your network administrator to give you permission to read/write this file.\n\n\nThis application cannot work properly as-is.\n\nPlease close the application.",
                            _fileName), "Cannot Access " + _fileName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // read the global ini
                value = new StringBuilder(_bufferSize);
                // Environment/Common in the local file holds the full path of the global file.
                GetPrivateProfileString("Environment", "Common", "", value, _bufferSize, _localPath);
                _globalPath = value.ToString();
                if (_globalPath != "")
                {
                    _isGlobal = true;
                    // check to see if the path exists AND we have permissions to the file
                    // if we don't it can be assumed we don't have the necessary permissions
                    if (File.Exists(_globalPath))
                    {
                        // explicitely WRITE the value SaveTest, otherwise the next check works improperly
                        value = new StringBuilder(_bufferSize);
                        // This is the same write, read-back and delete probe, run against the
                        // global file.
                        WritePrivateProfileString("Environment", "SaveTest", "Test", _globalPath);
                        // Now attempt to read the value we JUST wrote
                        GetPrivateProfileString("Environment", "SaveTest", "Default", value, _bufferSize, _globalPath);
                        // explicitely COMMIT the value SaveTest, otherwise the next check works improperly
                        WritePrivateProfileString("Environment", "SaveTest", null, _globalPath);
                        if (value.ToString() != "Test")
                        {
                            // we cannot write the global file. 
                            if (showErrorsOnInit)
                                MessageBox.Show(string.Format(
                                    "You cannot read or write your global configuration file ({0}).\nPlease contact your administrator to give you permission to read/write this file: {1}\n\n\nThis application cannot work properly as-is.\n\nPlease close the application.", 
                                    _fileName, _globalPath), 
                                    "Cannot Access Global " + _fileName, MessageBoxButtons.OK, MessageBoxIcon.Error);

                        }
                    }
                    else
                    {
                        if (showErrorsOnInit)
                        {
                            MessageBox.Show("Caution: The global INI file doesn't exist or there is a problem reading it.\nThis application cannot work properly without the INI file.  Please exit now and try to launch the application again.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Read-only property to determine if the INI file exists.
        /// </summary>
        public bool ValidIniFile
        {
            get
            {
                if (File.Exists(_localPath))
                    return true;
                return false;
            }
        }

        public void IniWriteValue(string section, string key, string value, bool writeToGlobal)
        {
            // this object is to lock the get/create instance method (making it thread safe)
            lock (threadLock)
            {
                // Writes go to the global file only when asked for and one is configured.
                // Otherwise they go to the local file.
                if (writeToGlobal && _isGlobal)
                    WritePrivateProfileString(section, key, value, _globalPath);
                else
                    WritePrivateProfileString(section, key, value, _localPath);
            }
        }
        public string IniReadValue(string section, string key, string defaultValue)
        {
            // this object is to lock the get/create instance method (making it thread safe)
            lock (threadLock)
            {
                // An empty key is refused; whole sections are read through IniReadSection.
                if (key == "")
                {
                    throw new InvalidOperationException("Use IniReadSection(string) to read an entire section.");
                }

                StringBuilder value = new StringBuilder(_bufferSize);
                // A key found in the local file wins. Otherwise the global file is read if there
                // is one, and defaultValue comes back when neither file has the key.
                if (IsKeyInLocal(section, key) || !_isGlobal)
                    GetPrivateProfileString(section, key, defaultValue, value, _bufferSize, _localPath);
                else
                    GetPrivateProfileString(section, key, defaultValue, value, _bufferSize, _globalPath);
                return value.ToString();
            }
        }

        public Dictionary<string, string> IniReadSection(string section)
        {
            return IniReadSection(section, false);
        }

        /// <summary>
        /// Reads the global file first, then the local one. A local key overwrites the global one,
        /// while within one file the first entry wins. Keys are lower-cased unless keepKeyCase is
        /// set, in which case "Key" and "key" stay separate entries.
        /// </summary>
        public Dictionary<string, string> IniReadSection(string section, bool keepKeyCase)
        {
            // this object is to lock the get/create instance method (making it thread safe)
            lock (threadLock)
            {
                Dictionary<string, string> global = new Dictionary<string, string>();

                int bufferMax = _bufferSize;
                // Pass 0 reads the global file and is skipped when none is configured. Pass 1
                // reads the local file.
                for (int ini = 0; ini < 2; ini++)
                {
                    // keys read from this file; a key of the local file overrides the global one
                    List<string> fileKeys = new List<string>();
                    char[] value = new char[bufferMax];
                    if (ini == 0)
                    {
                        // ini == 0 is looking at the global ini file
                        if (!_isGlobal)
                            continue;
                        GetPrivateProfileSection(section, value, bufferMax, _globalPath);
                    }
                    else
                        // otherwise, it's looking at the local ini (the final time through the loop)
                        GetPrivateProfileSection(section, value, bufferMax, _localPath);
                    int offSet = 0;
                    // An empty entry, as made by the double \0 that ends the section, stops the
                    // scan. Entries without "=" are skipped.
                    for (int i = 0; i < bufferMax; i++)
                    {
                        // This checks for the \0 character that ends each key=value entry
                        if (value[i] == '\0')
                        {
                            string sIt = new string(value, offSet, i-offSet);
                            if (sIt.Trim().Length == 0)
                                break;
                            // The split is at the first "=" only, so "Path=a=b" gives key "path"
                            // and value "a=b".
                            string[] keyValue = sIt.Split(new char[] { '=' }, 2);
                            if (keyValue.Length < 2)
                            {
                                // move the offset to the position after the nextmost \0 char.
                                offSet = i + 1;
                                continue;
                            }
                            else
                            {
                                string key = keepKeyCase ? keyValue[0] : keyValue[0].ToLower();
                                // Entries with an empty key are skipped, but the offset still
                                // moves past them.
                                if (!string.IsNullOrEmpty(keyValue[0]) && !fileKeys.Contains(key))
                                {
                                    global[key] = keyValue[1];
                                    fileKeys.Add(key);
                                }
                                offSet = i + 1;
                            }
                        }
                    }
                }

                return global;                
            }
        }

        /// <summary>
        /// This is a case-insensitive match on "key=", so key "ab" does not match an entry "abc=1".
        /// It takes no lock itself and is called only from inside the lock in IniReadValue.
        /// </summary>
        private bool IsKeyInLocal(string section, string key)
        {
            char[] value = new char[_bufferSize];
            GetPrivateProfileSection(section, value, _bufferSize, _localPath);
            // each entry of the section is "key=value", ended by a \0
            foreach (string entry in new string(value).Split('\0'))
            {
                if (entry.ToLower().StartsWith(key.ToLower() + "="))
                    return true;
            }
            return false;
        }
    }
}
