// Stand-in for the Windows Script Host shell object (IWshRuntimeLibrary COM interop), which does
// not exist under Mono: a shortcut is saved as a plain text file of Name=value lines.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        int WindowStyle { get; set; }
        string IconLocation { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private class Shortcut : IWshShortcut
        {
            private readonly string fullName;

            public Shortcut(string fullName)
            {
                this.fullName = fullName;
            }

            public string TargetPath { get; set; }
            public int WindowStyle { get; set; }
            public string IconLocation { get; set; }
            public string WorkingDirectory { get; set; }

            public void Save()
            {
                File.WriteAllLines(fullName, new[]
                {
                    "TargetPath=" + TargetPath,
                    "WindowStyle=" + WindowStyle,
                    "IconLocation=" + IconLocation,
                    "WorkingDirectory=" + WorkingDirectory
                });
            }
        }
    }
}
