/*
 * Creates the Start menu shortcut to the running launcher exe when there is none yet, as a shell
 * link made through the WScript.Shell COM object; the folder passed in becomes the link's working
 * directory. Windows only: elsewhere the COM object is missing and it throws, which the caller
 * catches.
 */
using System;
using System.IO;

namespace DrataVan
{
    public static class StartMenuShortcutHelper
    {
        public static void EnsureStartMenuShortcut(string appFolder)
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new PlatformNotSupportedException("WScript.Shell bulunamadı.");
            string exePath = Environment.ProcessPath;
            string linkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DrataVan.lnk");
            if (string.IsNullOrEmpty(exePath) || File.Exists(linkPath)) return;

            dynamic shell = Activator.CreateInstance(shellType);
            dynamic link = shell.CreateShortcut(linkPath);
            link.TargetPath = exePath;
            link.WorkingDirectory = appFolder;
            link.IconLocation = exePath;
            link.Save();
            Console.WriteLine("[StartMenuShortcutHelper] Start menu shortcut created: " + linkPath);
        }
    }
}
