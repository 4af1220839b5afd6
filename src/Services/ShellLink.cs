/*
 * Extracts the local target path from the bytes of a Windows shortcut file without using the
 * shell. Parse checks the fixed 76-byte header, skips the optional target ID list and reads the
 * LinkInfo block. It prefers the Unicode local base path when the LinkInfo header is large enough
 * to hold its offset, and otherwise falls back to the ANSI path. It returns null when there is no
 * LinkInfo, no local volume path, or an offset points outside the data.
 */
using System.IO;
using System.Text;

namespace LiteVpn.Services;

public static class ShellLink
{
    const int HeaderSize = 76;
    const uint HasLinkTargetIdList = 0x0001;
    const uint HasLinkInfo = 0x0002;
    const uint VolumeIdAndLocalBasePath = 0x0001;

    public static string? Target(string lnkPath) => Parse(File.ReadAllBytes(lnkPath));

    public static string? Parse(byte[] data)
    {
        if (data.Length < HeaderSize || BitConverter.ToInt32(data, 0) != HeaderSize)
            return null;

        var flags = BitConverter.ToUInt32(data, 20);
        var offset = HeaderSize;

        if ((flags & HasLinkTargetIdList) != 0)
        {
            if (offset + 2 > data.Length) return null;
            // The two-byte length does not count itself: a list size of 20 moves the offset from
            // 76 to 98.
            offset += 2 + BitConverter.ToUInt16(data, offset);
        }

        if ((flags & HasLinkInfo) == 0) return null;
        if (offset + 28 > data.Length) return null;

        var infoStart = offset;
        var infoSize = BitConverter.ToInt32(data, offset);
        var infoHeaderSize = BitConverter.ToInt32(data, offset + 4);
        var infoFlags = BitConverter.ToUInt32(data, offset + 8);

        if ((infoFlags & VolumeIdAndLocalBasePath) == 0) return null;
        if (infoStart + infoSize > data.Length) return null;

        // Only a LinkInfo header of at least 36 bytes carries the Unicode path offset at +28.
        if (infoHeaderSize >= 36)
        {
            var unicodeOffset = BitConverter.ToInt32(data, offset + 28);
            if (unicodeOffset > 0 && infoStart + unicodeOffset < data.Length)
            {
                var path = ReadUtf16(data, infoStart + unicodeOffset);
                if (path.Length > 0) return path;
            }
        }

        var localBaseOffset = BitConverter.ToInt32(data, offset + 16);
        if (localBaseOffset <= 0 || infoStart + localBaseOffset >= data.Length) return null;

        var ansi = ReadAnsi(data, infoStart + localBaseOffset);
        return ansi.Length > 0 ? ansi : null;
    }

    static string ReadAnsi(byte[] data, int start)
    {
        var end = start;
        while (end < data.Length && data[end] != 0) end++;
        try
        {
            // Code page 0 asks for the system default encoding; Latin-1 is used if that cannot be
            // obtained.
            return Encoding.GetEncoding(0).GetString(data, start, end - start);
        }
        catch
        {
            return Encoding.Latin1.GetString(data, start, end - start);
        }
    }

    static string ReadUtf16(byte[] data, int start)
    {
        var end = start;
        while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0)) end += 2;
        return Encoding.Unicode.GetString(data, start, end - start);
    }
}
