/*
 * Holds the patch metadata types, launcher settings defaults, a web client with fixed timeouts,
 * and a ZIP installer that writes archive contents into a game folder. Extract first calls
 * ReadDirectory, which locates the end record, checks every central-directory entry and its target
 * path, and compares the total expanded size with free disk space. Extract then confirms that
 * every existing target can be opened for exclusive writing. Only after that does it inflate each
 * entry into a temporary file beside its target, verify the size and CRC-32, and move or replace
 * it into place. CheckLinks runs before and after each write, and the shared CrcTable serves every
 * entry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace AutoPatchLauncher
{
    /// <summary>
    /// Every request from this client gets a 15 s Timeout for getting a response.
    /// </summary>
    sealed class TimeoutWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            request.Timeout = 15000;
            var http = request as HttpWebRequest;
            // ReadWriteTimeout and redirects are only set on HttpWebRequest, so requests for other
            // schemes keep just the 15 s Timeout.
            if (http != null) { http.ReadWriteTimeout = 30000; http.AllowAutoRedirect = true; }
            return request;
        }
    }

    /// <summary>
    /// Describes a target version either as one package or as a list of packages, and keeps Patches
    /// non-null in every constructor.
    /// </summary>
    public sealed class PatchVersionInfo
    {
        public bool UsesPatchList;
        public int Version;
        public string Package;
        public List<PatchPackageInfo> Patches;

        public PatchVersionInfo(int version, string package) : this(version, package, "", null) { }
        public PatchVersionInfo(int version, string package, string sha256, long? sizeBytes)
        {
            Version = version; Package = package;
            // A single package is wrapped in a one-element Patches list so callers can always
            // iterate Patches; UsesPatchList stays false to mark this form.
            Patches = new List<PatchPackageInfo>(); Patches.Add(new PatchPackageInfo(version, package, sha256, sizeBytes));
            UsesPatchList = false;
        }
        public PatchVersionInfo(int version, List<PatchPackageInfo> patches) : this(version, patches, true) { }
        public PatchVersionInfo(int version, List<PatchPackageInfo> patches, bool usesPatchList)
        {
            Version = version; Patches = patches ?? new List<PatchPackageInfo>();
            // Package mirrors the last list entry; for entries for versions 5, 6 and 7 it is the
            // package of the version 7 entry, and for an empty list it is "".
            Package = Patches.Count > 0 ? Patches[Patches.Count - 1].Package : "";
            UsesPatchList = usesPatchList;
        }
    }

    public sealed class PatchPackageInfo
    {
        public int Version;
        public string Package;
        public string Sha256;
        public long? SizeBytes;

        public PatchPackageInfo(int version, string package) : this(version, package, "", null) { }
        public PatchPackageInfo(int version, string package, string sha256, long? sizeBytes)
        { Version = version; Package = package; Sha256 = sha256 ?? ""; SizeBytes = sizeBytes; }
    }

    public sealed class GameSetup { public int Width, Height; public bool FullScreen; public GameSetup(int width, int height, bool fullScreen) { Width = width; Height = height; FullScreen = fullScreen; } }

    public sealed class LauncherUserSettings
    {
        public string Language = "en", DirectX = "DX8", Effects = "Medium";
        public int Width = 1024, Height = 768; public bool FullScreen = true, Shadow = true;
    }

    // Standard ZIP64-free central-directory reader. It protects against absolute or ZIP-slip paths,
    // reparse points and parent-directory aliases and extracts each file into a temporary file first.
    static class PatchZipExtractor
    {
        static readonly uint[] CrcTable = MakeCrcTable();
        /// <summary>
        /// Path holds the absolute target under root, and Offset holds the position of the entry's
        /// local header. The sizes and CRC come from the central directory, not from the local
        /// header.
        /// </summary>
        sealed class Entry { public string Path; public uint Size, Packed, Crc, Offset; public ushort Method; public bool Directory; }
        sealed class LimitedStream : Stream
        {
            readonly Stream source; long remaining;
            public LimitedStream(Stream stream, long length) { source = stream; remaining = length; }
            public override int Read(byte[] b, int offset, int count)
            { if (remaining == 0) return 0; int r = source.Read(b, offset, (int)Math.Min(count, remaining)); if (r == 0) throw new EndOfStreamException("Truncated ZIP data."); remaining -= r; return r; }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }
        public static void Extract(string archive, string destination)
        {
            var total = System.Diagnostics.Stopwatch.StartNew();
            // The trailing separator stops the StartsWith prefix checks from matching a sibling
            // folder, such as C:\Game2 for root C:\Game.
            string root = Path.GetFullPath(destination).TrimEnd('\\', '/') + Path.DirectorySeparatorChar; Directory.CreateDirectory(root);
            using (var input = File.OpenRead(archive)) using (var r = new BinaryReader(input))
            {
                var entries = ReadDirectory(r, root);
                foreach (var e in entries)
                {
                    CheckLinks(root, e.Path);
                    if (!e.Directory && File.Exists(e.Path))
                    {
                        // The handle is opened and closed at once only to detect locked or
                        // read-only files, so a failure stops the work before any installed file
                        // changes.
                        try { using (File.Open(e.Path, FileMode.Open, FileAccess.Write, FileShare.None)) { } }
                        catch (Exception ex) { throw new IOException("Cannot update file: " + e.Path + ". " + ex.Message, ex); }
                    }
                }
                // All target files are checked and writable. Only then replace installed files.
                foreach (var e in entries)
                {
                    if (e.Directory) { Directory.CreateDirectory(e.Path); continue; }
                    // The temporary file sits in the target's own folder, which keeps File.Replace
                    // and File.Move on one volume.
                    string temp = e.Path + ".patch-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        // Links are checked again because the folder tree may have changed since
                        // the first pass.
                        CheckLinks(root, e.Path); Directory.CreateDirectory(Path.GetDirectoryName(e.Path));
                        input.Position = e.Offset;
                        if (r.ReadUInt32() != 0x04034b50) throw new InvalidDataException("Invalid ZIP local header.");
                        ushort version = r.ReadUInt16(), flag = r.ReadUInt16(), method = r.ReadUInt16();
                        if ((flag & 1) != 0 || method != e.Method) throw new InvalidDataException("Inconsistent ZIP local header.");
                        // Skips time, date, CRC and both sizes (2+2+4+4+4 bytes); the
                        // central-directory values are used instead.
                        input.Position += 16;
                        int nameLength = r.ReadUInt16(), extraLength = r.ReadUInt16();
                        // The local name and extra lengths can differ from the central ones, so
                        // the data offset is taken from the local header.
                        input.Position += nameLength + extraLength;
                        if (input.Position > input.Length - e.Packed) throw new InvalidDataException("ZIP file is truncated.");
                        // Method 8 is Deflate and anything else here is Store, which ReadDirectory
                        // guarantees. leaveOpen keeps limit alive for its own using block.
                        using (var limit = new LimitedStream(input, e.Packed)) using (var content = method == 8 ? (Stream)new DeflateStream(limit, CompressionMode.Decompress, true) : limit)
                        using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            // The CRC-32 starts at all ones and is inverted once at the end, as
                            // ZIP requires.
                            byte[] data = new byte[65536]; long copied = 0; uint crc = uint.MaxValue; int n;
                            while ((n = content.Read(data, 0, data.Length)) > 0)
                            { copied += n; if (copied > e.Size) throw new InvalidDataException("ZIP expanded size exceeds its declared size."); for (int i = 0; i < n; i++) crc = CrcTable[(crc ^ data[i]) & 255] ^ (crc >> 8); output.Write(data, 0, n); }
                            if (copied != e.Size || (crc ^ uint.MaxValue) != e.Crc) throw new InvalidDataException("ZIP integrity check failed (size/CRC). Download the package again.");
                        }
                        CheckLinks(root, e.Path);
                        // File.Replace is given no backup path, so the old file is simply
                        // overwritten.
                        if (File.Exists(e.Path)) File.Replace(temp, e.Path, null); else File.Move(temp, e.Path);
                        LegacyPatcher.Log("ZIP file installed. path=" + e.Path + " bytes=" + e.Size + ".");
                    }
                    catch (Exception ex) { LegacyPatcher.Log("ZIP failed at file=" + e.Path + " reason=" + ex); throw new IOException("Patch file failed: " + e.Path + ". " + ex.Message, ex); }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                LegacyPatcher.Log("ZIP complete. entries=" + entries.Count + " elapsedMs=" + total.ElapsedMilliseconds + ".");
            }
        }
        static List<Entry> ReadDirectory(BinaryReader reader, string root)
        {
            // The end record is 22 bytes plus a comment of up to 65535 bytes, so it lies within
            // the last 65557 bytes.
            var input = reader.BaseStream; int tail = (int)Math.Min(input.Length, 22 + 65535); input.Position = input.Length - tail;
            byte[] b = reader.ReadBytes(tail); int eocd = -1;
            // The search runs backwards and accepts a signature only if its comment length makes
            // the record end exactly at end of file. In a 1000-byte file with a 10-byte comment,
            // the match is at 968, because 968+22+10=1000.
            for (int i = b.Length - 22; i >= 0; i--) if (BitConverter.ToUInt32(b, i) == 0x06054b50 && i + 22 + BitConverter.ToUInt16(b,i+20)==b.Length) { eocd = i; break; }
            if (eocd < 0) throw new InvalidDataException("ZIP end record missing; package is damaged or incomplete.");
            ushort count = BitConverter.ToUInt16(b, eocd+10); uint size = BitConverter.ToUInt32(b, eocd+12), offset = BitConverter.ToUInt32(b, eocd+16);
            // A non-zero disk number or a per-disk count that differs from the total both mean a
            // split archive.
            if (BitConverter.ToUInt16(b,eocd+4)!=0 || BitConverter.ToUInt16(b,eocd+6)!=0 || BitConverter.ToUInt16(b,eocd+8)!=count) throw new InvalidDataException("Split ZIP packages are not supported. Publish a single ZIP file.");
            // All-ones values are the ZIP64 markers that point to records this reader does not
            // parse.
            if (count == 0xffff || offset == uint.MaxValue || size == uint.MaxValue) throw new InvalidDataException("ZIP64 package is not supported. Publish standard ZIP packages smaller than 4 GB.");
            // The central directory must end no later than the absolute position of the end
            // record.
            long directoryEnd = (long)offset + size; if (directoryEnd > input.Length - tail + eocd) throw new InvalidDataException("Invalid ZIP directory bounds.");
            input.Position = offset; var files = new List<Entry>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded = 0;
            for (int i=0;i<count;i++)
            {
                if (reader.ReadUInt32() != 0x02014b50) throw new InvalidDataException("Invalid ZIP directory entry.");
                // Skips both version fields, then reads the flags and method, then skips the
                // packed time and date.
                reader.ReadUInt16(); reader.ReadUInt16(); ushort flags=reader.ReadUInt16(), method=reader.ReadUInt16(); reader.ReadUInt32();
                var e = new Entry { Method = method, Crc = reader.ReadUInt32(), Packed = reader.ReadUInt32(), Size = reader.ReadUInt32() };
                int nameLength=reader.ReadUInt16(), extraLength=reader.ReadUInt16(), commentLength=reader.ReadUInt16();
                ushort disk=reader.ReadUInt16(); reader.ReadUInt16(); uint external=reader.ReadUInt32(); e.Offset = reader.ReadUInt32();
                if ((flags & 1) != 0 || (method != 0 && method != 8)) throw new InvalidDataException("Unsupported ZIP compression/encryption. Publish an unencrypted ZIP using Store or Deflate.");
                if (disk != 0 || e.Size == uint.MaxValue || e.Packed == uint.MaxValue || e.Offset == uint.MaxValue) throw new InvalidDataException("ZIP64/split entries are not supported.");
                // The high 16 bits of the external attributes carry a Unix mode, and file type
                // 0xA000 is a symbolic link.
                if (((external >> 16) & 0xf000) == 0xa000) throw new InvalidDataException("ZIP symbolic links are not allowed.");
                // Flag bit 11 marks UTF-8 names, which are decoded strictly so bad bytes throw;
                // otherwise names are read as code page 437.
                string relative = ((flags & 0x800) != 0 ? new System.Text.UTF8Encoding(false, true) : Encoding.GetEncoding(437)).GetString(reader.ReadBytes(nameLength)).Replace('/', '\\');
                e.Directory = relative.EndsWith("\\", StringComparison.Ordinal);
                string trimmed = relative.TrimEnd('\\');
                if (trimmed.Length == 0 || Path.IsPathRooted(trimmed)) throw new InvalidDataException("Unsafe ZIP path.");
                // Rejects each component that is ".", "..", empty, ends in a dot or space, or has
                // invalid characters. Reserved device names are checked on the text before the
                // first dot, so "COM1.dat" and "nul.txt" are both refused.
                foreach (string part in trimmed.Split('\\')) { string name = part.Split('.')[0].ToUpperInvariant(); if (part == ".." || part == "." || part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "CON" || name == "PRN" || name == "AUX" || name == "NUL" || Regex.IsMatch(name, "^(COM|LPT)[1-9]$")) throw new InvalidDataException("Unsafe ZIP path: " + relative); }
                e.Path = Path.GetFullPath(Path.Combine(root, trimmed));
                // The case-insensitive set also rejects names that differ only in case, such as
                // a.txt and A.TXT, which map to one Windows file.
                if (!e.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !seen.Add(e.Path)) throw new InvalidDataException("Unsafe or duplicate ZIP path: " + relative);
                // Each local header is at least 30 bytes, and the header plus its data must end
                // before the central directory begins.
                if ((long)e.Offset + 30 + e.Packed > offset) throw new InvalidDataException("Invalid ZIP entry bounds.");
                // The name was already read, so only the extra field and comment are skipped to
                // reach the next record.
                expanded += e.Size; files.Add(e); input.Position += extraLength + commentLength; if (input.Position > directoryEnd) throw new InvalidDataException("ZIP directory is truncated.");
            }
            if (files.Count == 0) throw new InvalidDataException("ZIP package is empty.");
            // Free space is compared only when the drive reports ready, and the sum of declared
            // sizes is kept in a long so it cannot wrap.
            var drive = new DriveInfo(Path.GetPathRoot(root)); if (drive.IsReady && expanded > drive.AvailableFreeSpace) throw new IOException("Not enough free disk space for patch files.");
            return files;
        }
        static void CheckLinks(string root, string path)
        {
            // The leaf may legitimately not exist yet.  No existing item on the path inside root
            // (the leaf and every directory above it below root) may be a reparse point.
            for (string item = path; item != null && item.StartsWith(root, StringComparison.OrdinalIgnoreCase); item = Path.GetDirectoryName(item == Path.GetPathRoot(item) ? item : item.TrimEnd('\\', '/')))
                if ((Directory.Exists(item) || File.Exists(item)) && ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)) throw new IOException("Patch destination contains a symbolic link/junction: " + item);
        }
        static uint[] MakeCrcTable()
        {
            var table=new uint[256];
            // Builds the standard reflected CRC-32 table with polynomial 0xEDB88320, one entry per
            // possible byte value.
            for(uint i=0;i<256;i++){uint value=i;for(int bit=0;bit<8;bit++)value=(value&1)!=0?0xedb88320u^(value>>1):value>>1;table[i]=value;}
            return table;
        }
    }
}
