// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which exists only on
// Windows. A shortcut here is a small text file at the link's path, one "Name=value" a line.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string aPath)
        {
            return new Shortcut(aPath);
        }

        private class Shortcut : IWshShortcut
        {
            private readonly string mPath;
            public string Description { get; set; }
            public string WorkingDirectory { get; set; }
            public string IconLocation { get; set; }
            public string TargetPath { get; set; }

            public Shortcut(string aPath)
            {
                mPath = aPath;
            }

            public void Save()
            {
                // A backslash is a folder separator here, as on Windows, so a relative link path
                // such as programs\Calretix\Calretix.lnk lands in real folders.
                string mFile = mPath.Replace('\\', Path.DirectorySeparatorChar);
                string mFolder = Path.GetDirectoryName(mFile);
                if (!string.IsNullOrEmpty(mFolder))
                {
                    Directory.CreateDirectory(mFolder);
                }
                File.WriteAllLines(mFile, new string[] {
                    "Description=" + Description,
                    "WorkingDirectory=" + WorkingDirectory,
                    "IconLocation=" + IconLocation,
                    "TargetPath=" + TargetPath });
            }
        }
    }
}
