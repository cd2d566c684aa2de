// Stand-in for the jump list reading library that 005 uses (not served here): opens an
// <appid>.automaticDestinations-ms file (a compound file) and parses its DestList stream's entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            var destList = new byte[stream.Length];
            stream.ReadExactly(destList);
            return new AutomaticDestination(path, destList);
        }
    }
}

namespace JumpList.Automatic
{
    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;

        public DateTimeOffset LastModified { get; } = lastModified;
    }

    /// <summary>
    /// The DestList stream: a 32-byte header (version, entry count, ...), then one entry per recent
    /// file: its last-modified FILETIME at 100, its path's length in characters at 112 (version 1) or
    /// 128 (versions 3 and 4), then the UTF-16 path; entries after version 1 end with 4 more bytes.
    /// </summary>
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, byte[] destList)
        {
            SourceFile = sourceFile;
            AppId = new AppIdInfo(Path.GetFileNameWithoutExtension(sourceFile));
            var version = BitConverter.ToInt32(destList, 0);
            var count = BitConverter.ToInt32(destList, 4);
            var offset = 32;
            for (var i = 0; i < count; i++)
            {
                var pathOffset = offset + (version == 1 ? 112 : 128);
                var length = BitConverter.ToUInt16(destList, pathOffset) * 2;
                DestListEntries.Add(new DestListEntry(Encoding.Unicode.GetString(destList, pathOffset + 2, length),
                    DateTimeOffset.FromFileTime(BitConverter.ToInt64(destList, offset + 100))));
                offset = pathOffset + 2 + length + (version == 1 ? 0 : 4);
            }
        }

        public string SourceFile { get; }

        public AppIdInfo AppId { get; }

        public List<DestListEntry> DestListEntries { get; } = new();
    }
}
