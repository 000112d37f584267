/*
 * Maps a numeric current version to a target path, using rules read from the [bundles] section of
 * an INI file through SimpleIni. Load parses each key as a single version or an inclusive
 * "from-to" range, drops blank or unparsable entries, and sorts the rules by their lower bound.
 * ResolveBundlePath then walks the rules in that order and returns the first match. A missing file
 * or section gives an empty map, so every lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OpenAutoPatchCompat.Core
{
    public sealed class BundleMap
    {
        private readonly List<BundleRule> _rules = new List<BundleRule>();

        public static BundleMap Load(string path)
        {
            var map = new BundleMap();
            if (!File.Exists(path))
            {
                return map;
            }

            var ini = SimpleIni.Load(path);
            IReadOnlyDictionary<string, string> bundles;
            if (!ini.Sections.TryGetValue("bundles", out bundles))
            {
                return map;
            }

            foreach (var pair in bundles)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value))
                {
                    continue;
                }

                BundleRule rule;
                if (TryParseRule(pair.Key.Trim(), pair.Value.Trim(), out rule))
                {
                    map._rules.Add(rule);
                }
            }

            // Sorting by FromVersion makes overlapping ranges resolve to the rule with the lowest
            // start. Rules with equal starts have no guaranteed order, because List.Sort is not
            // stable.
            map._rules.Sort((left, right) => left.FromVersion.CompareTo(right.FromVersion));
            return map;
        }

        public string ResolveBundlePath(int currentVersion)
        {
            foreach (var rule in _rules)
            {
                // Both bounds are inclusive: "10-20" matches 10, 20 and everything between. A
                // reversed range such as "20-10" never matches.
                if (currentVersion >= rule.FromVersion && currentVersion <= rule.ToVersion)
                {
                    return rule.TargetPath;
                }
            }

            return null;
        }

        private static bool TryParseRule(string key, string value, out BundleRule rule)
        {
            rule = null;
            if (key.IndexOf("-", StringComparison.Ordinal) >= 0)
            {
                // At most two parts are kept, so "10-20-30" gives "10" and "20-30", and the second
                // then fails int parsing. A leading minus, as in "-5", leaves one part once empty
                // entries are removed, so it is rejected.
                var parts = key.Split(new[] { '-' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                {
                    return false;
                }

                int fromVersion;
                int toVersion;
                if (!int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out fromVersion) ||
                    !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out toVersion))
                {
                    return false;
                }

                rule = new BundleRule(fromVersion, toVersion, value);
                return true;
            }

            int version;
            if (!int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
            {
                return false;
            }

            // A plain number becomes a one-version range, so "15" matches only 15.
            rule = new BundleRule(version, version, value);
            return true;
        }

        private sealed class BundleRule
        {
            public BundleRule(int fromVersion, int toVersion, string targetPath)
            {
                FromVersion = fromVersion;
                ToVersion = toVersion;
                TargetPath = targetPath;
            }

            public int FromVersion { get; private set; }

            public int ToVersion { get; private set; }

            public string TargetPath { get; private set; }
        }
    }
}
