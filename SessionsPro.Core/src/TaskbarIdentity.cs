using System.IO;

namespace SessionsPro.Core;

/// <summary>
/// Gives each profile its own taskbar identity: an AppUserModelID naming the profile, plus a
/// relaunch command and icon, so every profile gets its own taskbar button and pin, and a pinned
/// button relaunches the app with its own profile.
/// </summary>
public static class TaskbarIdentity
{
    /// <summary>The argument the relaunch command line carries.</summary>
    public const string OpenProfileArgument = "--open-profile";

    /// <summary>The AppUserModelID of one profile’s taskbar identity (32 hex digits).</summary>
    public static string AppId(Profile profile) => $"SessionsProForCodex.Profile.{profile.Id:N}";

    /// <summary>The command Windows runs to relaunch a pinned profile — the quoted executable and the profile id.</summary>
    public static string RelaunchCommand(string appExe, Profile profile) =>
        $"\"{appExe}\" {OpenProfileArgument} {profile.Id:D}";

    /// <summary>The profile a command line asks to open, if any.</summary>
    public static Guid? ProfileToOpen(IReadOnlyList<string> args)
    {
        // The bound i + 1 < Count keeps a trailing flag with no value from reading past the end;
        // the first parsable pair wins.
        for (var i = 0; i + 1 < args.Count; i++)
            if (args[i] == OpenProfileArgument && Guid.TryParse(args[i + 1], out var id))
                return id;
        // Null when the flag is absent or its value is not a Guid, so a normal launch opens no
        // particular profile.
        return null;
    }

    /// <summary>Where a profile’s taskbar icon lives — beside its data, outside every account’s home.</summary>
    public static string IconPath(Profile profile) =>
        Path.Combine(Path.GetDirectoryName(profile.DataDirectory) ?? profile.DataDirectory, "taskbar.ico");

    /// <summary>
    /// A one-image .ico wrapping a PNG. Windows Vista and later read PNG-encoded icon images, so no
    /// bitmap re-encoding is needed at all.
    /// </summary>
    public static byte[] IcoFromPng(byte[] png, int size)
    {
        // The layout is a 6-byte header plus one 16-byte directory entry, so the PNG starts at
        // offset 22.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((short)0);          // reserved
        w.Write((short)1);          // type: icon
        w.Write((short)1);          // one image
        // Icon width and height are single bytes, so 256 or more is stored as 0; e.g. size 48
        // stores 48, size 256 stores 0.
        var dim = (byte)(size >= 256 ? 0 : size);   // 0 encodes 256
        w.Write(dim); w.Write(dim); // width, height
        w.Write((byte)0);           // no palette
        w.Write((byte)0);           // reserved
        w.Write((short)1);          // colour planes
        w.Write((short)32);         // bits per pixel
        // The size is written as a 4-byte int, so a PNG of any length fits the field.
        w.Write(png.Length);        // image data size
        w.Write(22);                // image data offset: directory entry ends at byte 22
        w.Write(png);
        w.Flush();
        return ms.ToArray();
    }
}
