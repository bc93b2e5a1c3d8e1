// Stand-in for the device library OpenNETCF.Desktop.Communication (RAPI), which drives a
// Windows CE handheld through Windows' rapi.dll. Here the device is the local folder named
// by the environment variable RAPI_DEVICE_ROOT: a device path such as \Application\X\Y.xml
// is the file Application/X/Y.xml under it, and the device's registry is the folder
// Registry/HKEY_LOCAL_MACHINE/<key path>, each value a file named after it holding its text.
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
    public class RAPIException : Exception
    {
        public RAPIException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class FileInformation
    {
        public string FileName { get; internal set; }
    }

    public class FileList : List<FileInformation>
    {
    }

    public class RAPI
    {
        bool _connected;

        internal static string LocalPath(string devicePath)
        {
            string relative = devicePath.Replace('\\', '/').TrimStart('/');
            return Path.Combine(Environment.GetEnvironmentVariable("RAPI_DEVICE_ROOT") ?? "", relative);
        }

        static void OnDevice(string devicePath, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new RAPIException(devicePath + ": " + ex.Message, ex);
            }
        }

        public bool DevicePresent
        {
            get { return Directory.Exists(Environment.GetEnvironmentVariable("RAPI_DEVICE_ROOT")); }
        }

        public bool Connected
        {
            get { return _connected; }
        }

        public void Connect(bool sync)
        {
            _connected = DevicePresent;
        }

        public void Disconnect()
        {
            _connected = false;
        }

        public bool DeviceFileExists(string deviceFileName)
        {
            string path = LocalPath(deviceFileName);
            return File.Exists(path) || Directory.Exists(path);
        }

        public void CopyFileFromDevice(string localFileName, string deviceFileName, bool overwrite)
        {
            OnDevice(deviceFileName, () => File.Copy(LocalPath(deviceFileName), localFileName, overwrite));
        }

        public void CopyFileToDevice(string localFileName, string deviceFileName, bool overwrite)
        {
            OnDevice(deviceFileName, () => File.Copy(localFileName, LocalPath(deviceFileName), overwrite));
        }

        public void CopyFileOnDevice(string existingFileName, string newFileName, bool overwrite)
        {
            OnDevice(existingFileName, () => File.Copy(LocalPath(existingFileName), LocalPath(newFileName), overwrite));
        }

        public void DeleteDeviceFile(string deviceFileName)
        {
            OnDevice(deviceFileName, () =>
            {
                if (!File.Exists(LocalPath(deviceFileName)))
                    throw new FileNotFoundException("File not found");
                File.Delete(LocalPath(deviceFileName));
            });
        }

        public void CreateDeviceDirectory(string pathName)
        {
            OnDevice(pathName, () => Directory.CreateDirectory(LocalPath(pathName)));
        }

        // The pattern is a device folder followed by a file name pattern, as in \Folder\*.xml
        public FileList EnumFiles(string fileName)
        {
            FileList list = new FileList();
            string folder = Path.GetDirectoryName(LocalPath(fileName));
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, Path.GetFileName(LocalPath(fileName))))
                    list.Add(new FileInformation { FileName = Path.GetFileName(file) });
            }
            return list;
        }
    }

    public class CERegistryKey
    {
        readonly string _folder;

        internal CERegistryKey(string folder)
        {
            _folder = folder;
        }

        public CERegistryKey OpenSubKey(string name)
        {
            string folder = Path.Combine(_folder, name.Replace('\\', '/').Trim('/'));
            return Directory.Exists(folder) ? new CERegistryKey(folder) : null;
        }

        public object GetValue(string name)
        {
            string file = Path.Combine(_folder, name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        /// <summary>
        /// This stub's Close does nothing, since the key holds only a folder path, whereas the
        /// library's Close releases the key's handle on the device.
        /// </summary>
        public void Close()
        {
        }
    }

    public static class CERegistry
    {
        public static CERegistryKey LocalMachine
        {
            get { return new CERegistryKey(RAPI.LocalPath(@"\Registry\HKEY_LOCAL_MACHINE")); }
        }
    }
}
