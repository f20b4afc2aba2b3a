/*
 * Writes a Windows shortcut file through the Windows Script Host COM library. It copies the
 * target, working directory, description, icon location and arguments from a ShortcutChange.
 */
using ZALNOLIX.Installers.Engine.Models;
using IWshRuntimeLibrary;

namespace ZALNOLIX.Installers.Engine
{
    public class ShortcutUtils
    {
        public static void CreateShortcut(ShortcutChange change)
        {
            var shell = new WshShellClass();
            // CreateShortcut only builds the shortcut object in memory; the .lnk file at
            // ShortcutPath is written only by Save.
            var shortcut = (IWshShortcut)shell.CreateShortcut(change.ShortcutPath);
            shortcut.TargetPath = change.TargetPath;
            shortcut.WorkingDirectory = change.WorkingDirectory;
            shortcut.Description = change.Description;
            shortcut.IconLocation = change.IconLocation;
            shortcut.Arguments = change.Arguments;
            shortcut.Save();
        }
    }
}
