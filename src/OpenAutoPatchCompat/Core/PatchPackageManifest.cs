/*
 * Describes the expected file name, SHA-256 hash and size of a patch package, plus source and
 * informational fields. It is built from INI text or from checksum-list text. TryParseIni reads a
 * [package] or [patch] section, or else the global one, and accepts several key aliases.
 * TryParseSha256 takes the first line whose leading token normalizes to 64 hex digits. Both
 * parsers lowercase the hash and strip directories from file names, the form
 * PatchIntegrityVerifier compares against, and HasIntegrityData tells whether a hash or size
 * exists to verify.
 */
using System;
using System.IO;

namespace OpenAutoPatchCompat.Core
{
    public sealed class PatchPackageManifest
    {
        public PatchPackageManifest()
        {
            FileName = string.Empty;
            Sha256 = string.Empty;
            Source = string.Empty;
            PublishedUtc = string.Empty;
            Notes = string.Empty;
        }

        public string FileName { get; set; }

        public string Sha256 { get; set; }

        public long? SizeBytes { get; set; }

        public string Source { get; set; }

        public string PublishedUtc { get; set; }

        public string Notes { get; set; }

        public bool HasIntegrityData
        {
            // A file name alone does not count, so a manifest with only a name leads to a skipped
            // verification.
            get { return !string.IsNullOrWhiteSpace(Sha256) || SizeBytes.HasValue; }
        }

        public static bool TryParseIni(string text, string source, out PatchPackageManifest manifest)
        {
            manifest = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var parsed = SimpleIni.Parse(text);
            // [package] wins over [patch]. With neither, keys are read from the lines before any
            // section header.
            var sectionName = ResolveSectionName(parsed);
            var rawFileName = GetFirstValue(parsed, sectionName, "file_name", "filename", "file");
            // Non-hex characters are removed. Unlike TryParseSha256, no 64-character length is
            // required here.
            var hash = HashUtility.NormalizeHex(GetFirstValue(parsed, sectionName, "sha256", "hash"));
            // A missing, unparsable or negative size maps to null, so "size=0" is kept as zero
            // while "size=-1" means no size.
            var size = parsed.GetLong(sectionName, "size", -1L);
            var publishedUtc = GetFirstValue(parsed, sectionName, "published_utc", "created_utc");

            // Path.GetFileName keeps only the last component, so "files/patch.zip" becomes
            // "patch.zip".
            var candidate = new PatchPackageManifest
            {
                FileName = Path.GetFileName((rawFileName ?? string.Empty).Trim()),
                Sha256 = hash,
                SizeBytes = size >= 0 ? size : (long?)null,
                Source = source ?? string.Empty,
                PublishedUtc = publishedUtc,
                Notes = parsed.GetString(sectionName, "notes", string.Empty)
            };

            // Text that yields no hash, no size and no file name is rejected.
            if (!candidate.HasIntegrityData && string.IsNullOrWhiteSpace(candidate.FileName))
            {
                return false;
            }

            manifest = candidate;
            return true;
        }

        public static bool TryParseSha256(string text, string fallbackFileName, string source, out PatchPackageManifest manifest)
        {
            manifest = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Blank lines disappear in the split, and lines starting with ; or # are skipped
            // below.
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                // For a line "<64 hex digits> *patch.zip", the first token, split on spaces, tabs
                // and '*', is the hash. The last space-separated token, minus a leading '*', is
                // the file name.
                var hash = ExtractHashToken(line);
                if (hash.Length != 64)
                {
                    continue;
                }

                // A line holding only a hash falls back to fallbackFileName, stripped of any
                // directory.
                var fileName = ExtractFileNameToken(line, fallbackFileName);
                manifest = new PatchPackageManifest
                {
                    FileName = fileName,
                    Sha256 = hash,
                    Source = source ?? string.Empty
                };
                return true;
            }

            return false;
        }

        private static string ResolveSectionName(SimpleIni ini)
        {
            if (ini.Sections.ContainsKey("package"))
            {
                return "package";
            }

            if (ini.Sections.ContainsKey("patch"))
            {
                return "patch";
            }

            return string.Empty;
        }

        private static string GetFirstValue(SimpleIni ini, string section, params string[] keys)
        {
            for (var i = 0; i < keys.Length; i++)
            {
                // Blank values count as missing, so "file_name=" followed by "filename=x.zip"
                // yields "x.zip".
                var value = ini.GetString(section, keys[i], string.Empty);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        private static string ExtractHashToken(string line)
        {
            var tokens = line.Split(new[] { ' ', '\t', '*' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return string.Empty;
            }

            return HashUtility.NormalizeHex(tokens[0]);
        }

        private static string ExtractFileNameToken(string line, string fallbackFileName)
        {
            var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2)
            {
                return Path.GetFileName(tokens[tokens.Length - 1].Trim().TrimStart('*'));
            }

            return Path.GetFileName(fallbackFileName ?? string.Empty);
        }
    }
}
