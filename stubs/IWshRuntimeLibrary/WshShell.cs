// Stand-in for Windows Script Host's shortcut object (COM interop IWshRuntimeLibrary), which
// this platform does not have. It holds only what dedundancio calls; Save() makes the shortcut
// as a symbolic link to TargetPath.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShellClass
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        readonly string fullName;

        public WshShortcut(string PathLink)
        {
            fullName = PathLink;
        }

        public string TargetPath { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        // A shortcut of the same name already there is replaced.
        public void Save()
        {
            File.Delete(fullName);
            File.CreateSymbolicLink(fullName, TargetPath);
        }
    }
}
