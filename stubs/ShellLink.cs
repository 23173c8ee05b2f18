// Stand-in for the Windows shell's link object (COM, which Mono lacks), compiled instead of
// src/ShellLink.cs when not building on Windows. Save writes the link that it was given as a
// small text file at that path.
using System.IO;
using System.Text;

namespace ComJalvolin
{
    internal interface IShellLinkW
    {
        void SetDescription(string pszName);
        void SetWorkingDirectory(string pszDir);
        void SetArguments(string pszArgs);
        void SetIconLocation(string pszIconPath, int iIcon);
        void SetPath(string pszFile);
    }

    internal interface IPersistFile
    {
        void Save(string pszFileName, bool fRemember);
    }

    internal class ShellLink : IShellLinkW, IPersistFile
    {
        string _target;
        string _arguments;
        string _workingDirectory;
        string _icon;
        string _description;

        public void SetDescription(string pszName) { _description = pszName; }
        public void SetWorkingDirectory(string pszDir) { _workingDirectory = pszDir; }
        public void SetArguments(string pszArgs) { _arguments = pszArgs; }
        public void SetIconLocation(string pszIconPath, int iIcon) { _icon = pszIconPath + "," + iIcon; }
        public void SetPath(string pszFile) { _target = pszFile; }

        public void Save(string pszFileName, bool fRemember)
        {
            // On Windows the desktop folder always exists; a fresh home here may not have one yet.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pszFileName)));
            File.WriteAllText(pszFileName,
                "target=" + _target + "\narguments=" + _arguments + "\nworkdir=" + _workingDirectory +
                "\nicon=" + _icon + "\ndescription=" + _description + "\n", new UTF8Encoding(false));
        }
    }

    // Mono's Marshal.ReleaseComObject throws for an object that is not COM; this stand-in's link
    // holds nothing to release.
    internal static class Marshal
    {
        public static int ReleaseComObject(object o)
        {
            return 0;
        }
    }
}
