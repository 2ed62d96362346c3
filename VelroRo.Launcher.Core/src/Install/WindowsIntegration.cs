using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VelroRo.Launcher.Core.Install;

/// <summary>
/// Shortcuts, the Apps &amp; features entry, the <c>velroro://</c> protocol and the Run entry, all for
/// the current user. Windows only: every caller checks the platform and the sandbox first.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsIntegration
{
    /// <summary>
    /// The app name is appended to this prefix, so "editor" gives ...\Uninstall\VelroRo.editor;
    /// each app gets its own key and UnregisterUninstall removes only that one.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelroRo.";
    private const string ProtocolKey = @"Software\Classes\velroro";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// IsStartWithWindows only checks that this value exists, not which exe it points at.
    /// </summary>
    private const string RunValue = "VelroRoLauncher";

    /// <summary>
    /// The display name becomes the file name as given, so it must already be valid as a file name.
    /// </summary>
    public static string StartMenuShortcutPath(string displayName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), displayName + ".lnk");

    public static string DesktopShortcutPath(string displayName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), displayName + ".lnk");

    /// <summary>A .lnk to <paramref name="exe"/>, working in the exe's folder, through the shell's shortcut object.</summary>
    public static void CreateShortcut(string path, string exe, string description)
    {
        // Creates the Start menu or desktop folder if it is missing, so Save has a folder to write
        // into.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A ProgID that is not registered gives null here, which is raised as a COM error instead
        // of failing later on a null.
        Type type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new COMException("WScript.Shell is not available.");
        // The shell object is late-bound through dynamic, so no interop assembly is needed.
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = exe;
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            link.Description = description;
            link.Save();
        }
        finally
        {
            // Releases the COM wrapper at once, even when Save threw, instead of waiting for
            // garbage collection.
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>No error when the shortcut is not there.</summary>
    public static void DeleteShortcut(string path) => File.Delete(path);

    /// <summary>The app's Apps &amp; features entry; uninstalling it opens the launcher with <c>velroro://uninstall/NAME</c>.</summary>
    public static void RegisterUninstall(string name, string displayName, string version, string installDir, string exe,
                                         string launcherExe, long sizeBytes)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey + name);
        key.SetValue("DisplayName", displayName);
        key.SetValue("DisplayVersion", version);
        key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("Publisher", "VelroRo");
        // The launcher path is quoted so spaces survive, and the name is escaped, so "my app"
        // becomes my%20app, which LauncherRequest unescapes back.
        key.SetValue("UninstallString", $"\"{launcherExe}\" velroro://uninstall/{Uri.EscapeDataString(name)}");
        // The size is stored in KB as a DWORD: 5,000,000 bytes gives 4882; Math.Min keeps the cast
        // from overflowing on very large sizes.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeBytes / 1024), RegistryValueKind.DWord);
        // These two flags make the entry offer only uninstall.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// A missing key is not an error, so unregistering an app that was never registered does
    /// nothing.
    /// </summary>
    public static void UnregisterUninstall(string name) =>
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + name, throwOnMissingSubKey: false);

    public static bool IsProtocolRegisteredTo(string exe)
    {
        using RegistryKey? command = Registry.CurrentUser.OpenSubKey(ProtocolKey + @"\shell\open\command");
        // A missing key gives null and so false; a command pointing at another copy of the
        // launcher is also false.
        return string.Equals(command?.GetValue(null) as string, OpenCommand(exe), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Opens the launcher with the link as its argument.</summary>
    public static void RegisterProtocol(string exe)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(ProtocolKey);
        key.SetValue(null, "URL:VelroRo Launcher");
        // The empty "URL Protocol" value is what makes Windows treat this key as a URL scheme.
        key.SetValue("URL Protocol", "");
        using RegistryKey icon = key.CreateSubKey("DefaultIcon");
        // ",0" picks the first icon in the exe.
        icon.SetValue(null, $"\"{exe}\",0");
        using RegistryKey command = key.CreateSubKey(@"shell\open\command");
        command.SetValue(null, OpenCommand(exe));
    }

    public static bool IsStartWithWindows()
    {
        using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey);
        return run?.GetValue(RunValue) is not null;
    }

    /// <summary>The Run entry starts the launcher minimised to the tray.</summary>
    public static void SetStartWithWindows(bool enabled, string exe)
    {
        using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            // The --minimized flag is what LauncherRequest.Parse turns into Minimized.
            run.SetValue(RunValue, $"\"{exe}\" --minimized");
        }
        else
        {
            // Turning the entry off when it is already off does nothing.
            run.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }

    private static string OpenCommand(string exe) => $"\"{exe}\" \"%1\"";
}
