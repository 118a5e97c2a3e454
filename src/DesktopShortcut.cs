using System;
using System.IO;
using System.Text;

/// <summary>
/// Writes and reads the desktop shortcut in the Shell Link binary format (MS-SHLLINK) itself, so
/// no COM shell is needed: a header, a LinkInfo with the target's path, then the working
/// directory and icon location as Unicode strings.
/// </summary>
internal static class DesktopShortcut
{
    private const int HasLinkInfo = 0x2, HasWorkingDir = 0x10, HasIconLocation = 0x40, IsUnicode = 0x80;
    private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");
    private static string PathOf(string desktop) { return Path.Combine(desktop, ArrowWindow.Title + ".lnk"); }
    internal static string CreateAt(string desktop, string target)
    {
        string path = PathOf(desktop);
        // Touching the write time asks the desktop to refresh the icon without rewriting any byte.
        if (Check(desktop, target)) { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); return "The desktop shortcut is already ready. An icon refresh was requested."; }
        if (File.Exists(path) || Directory.Exists(path)) return "Another shortcut or folder named \"" + Path.GetFileName(path) + "\" is already on the Desktop. Nothing was changed.";
        byte[] bytes = Build(target);
        using (var stream = new FileStream(path, FileMode.CreateNew)) stream.Write(bytes, 0, bytes.Length);
        return "Desktop shortcut created: " + path;
    }
    /// <summary>True when the shortcut's target, working directory and icon are the target, its folder and the target.</summary>
    internal static bool Check(string desktop, string target)
    {
        try {
            using (var reader = new BinaryReader(File.OpenRead(PathOf(desktop)))) {
                if (reader.ReadInt32() != 0x4C || new Guid(reader.ReadBytes(16)) != LinkClsid) return false;
                int flags = reader.ReadInt32(); reader.ReadBytes(76 - 24);
                if ((flags & 0x1) != 0) reader.ReadBytes(reader.ReadUInt16());
                string linked = null, folder = null, icon = null;
                if ((flags & HasLinkInfo) != 0) {
                    long start = reader.BaseStream.Position; int size = reader.ReadInt32(), header = reader.ReadInt32();
                    reader.BaseStream.Position = start + 28; int unicode = header >= 0x24 ? reader.ReadInt32() : 0;
                    if (unicode > 0) { reader.BaseStream.Position = start + unicode; var text = new StringBuilder(); for (char c; (c = reader.ReadChar16()) != '\0';) text.Append(c); linked = text.ToString(); }
                    reader.BaseStream.Position = start + size;
                }
                // The string data come in this order, each present when its flag is set.
                foreach (int flag in new[] { 0x4, 0x8, HasWorkingDir, 0x20, HasIconLocation })
                    if ((flags & flag) != 0) { string value = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2)); if (flag == HasWorkingDir) folder = value; if (flag == HasIconLocation) icon = value; }
                return Same(linked, target) && Same(folder, Path.GetDirectoryName(target)) && Same(icon, target);
            }
        } catch (Exception) { return false; }
    }
    private static bool Same(string value, string path) { return value != null && string.Equals(value, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase); }
    private static char ReadChar16(this BinaryReader reader) { return (char)reader.ReadUInt16(); }
    private static byte[] Build(string target)
    {
        target = Path.GetFullPath(target);
        var stream = new MemoryStream(); var writer = new BinaryWriter(stream);
        writer.Write(0x4C); writer.Write(LinkClsid.ToByteArray()); writer.Write(HasLinkInfo | HasWorkingDir | HasIconLocation | IsUnicode);
        writer.Write(0x20); writer.Write(new byte[24]); writer.Write((int)new FileInfo(target).Length);
        writer.Write(0); writer.Write(1); writer.Write(new byte[12]); // icon index, SW_SHOWNORMAL, hot key and reserved
        // LinkInfo: a 0x24-byte header, a fixed-drive VolumeID with an empty label, the ANSI path, an
        // empty common suffix, then the same two strings in UTF-16.
        byte[] ansi = Encoding.Default.GetBytes(target + "\0"), wide = Encoding.Unicode.GetBytes(target + "\0");
        int volume = 0x24, local = volume + 0x11, suffix = local + ansi.Length, localUnicode = suffix + 1, suffixUnicode = localUnicode + wide.Length, size = suffixUnicode + 2;
        foreach (int value in new[] { size, 0x24, 1, volume, local, 0, suffix, localUnicode, suffixUnicode, 0x11, 3, 0, 0x10 }) writer.Write(value);
        writer.Write((byte)0); writer.Write(ansi); writer.Write((byte)0); writer.Write(wide); writer.Write((short)0);
        foreach (string value in new[] { Path.GetDirectoryName(target), target }) { writer.Write((ushort)value.Length); writer.Write(Encoding.Unicode.GetBytes(value)); }
        writer.Write(0); // terminal block
        return stream.ToArray();
    }
}
