/*
 * Holds one reply from the patch control server, classified by its first space-separated token as
 * Ready, Fail, Update or Unknown, with the fields each kind carries. Parse builds it from text.
 * For Update replies, BuildDownloadUri joins the host and path with a scheme into an absolute URI.
 */
using System;

namespace OpenAutoPatchCompat.Core
{
    public sealed class PatchControlResponse
    {
        public PatchControlResponse()
        {
            Raw = string.Empty;
            FailureCode = string.Empty;
            FailureMessage = string.Empty;
        }

        public PatchControlResponseKind Kind { get; set; }

        public string Raw { get; set; }

        public string DownloadHost { get; set; }

        public string DownloadPath { get; set; }

        public string FailureCode { get; set; }

        public string FailureMessage { get; set; }

        public Uri BuildDownloadUri(string scheme)
        {
            if (string.IsNullOrEmpty(scheme))
            {
                scheme = "http";
            }

            if (Kind != PatchControlResponseKind.Update ||
                string.IsNullOrWhiteSpace(DownloadHost) ||
                string.IsNullOrWhiteSpace(DownloadPath))
            {
                return null;
            }

            var normalizedPath = DownloadPath.StartsWith("/", StringComparison.Ordinal)
                ? DownloadPath
                : "/" + DownloadPath;

            // The Uri constructor throws UriFormatException if the host and path tokens do not
            // form a valid absolute URI.
            return new Uri(scheme + "://" + DownloadHost + normalizedPath, UriKind.Absolute);
        }

        public Uri BuildDownloadUri()
        {
            return BuildDownloadUri("http");
        }

        public static PatchControlResponse Parse(string raw)
        {
            var normalized = raw ?? string.Empty;
            // The second Trim also strips NULs, which the argument-less Trim does not remove.
            var trimmed = normalized.Trim().Trim('\0', ' ', '\r', '\n', '\t');
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                // The Unknown result for blank input keeps the untrimmed text in Raw. Every other
                // result keeps the trimmed text.
                return new PatchControlResponse
                {
                    Kind = PatchControlResponseKind.Unknown,
                    Raw = normalized
                };
            }

            // Only spaces split tokens, so a tab inside the reply stays part of a token.
            var tokens = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return new PatchControlResponse
                {
                    Kind = PatchControlResponseKind.Unknown,
                    Raw = trimmed
                };
            }

            if (tokens[0].Equals("READY", StringComparison.OrdinalIgnoreCase))
            {
                return new PatchControlResponse
                {
                    Kind = PatchControlResponseKind.Ready,
                    Raw = trimmed
                };
            }

            // For "FAIL E12 disk is full" the code is "E12" and the message is "disk is full". The
            // words are rejoined with single spaces, so runs of spaces in the message collapse.
            if (tokens[0].Equals("FAIL", StringComparison.OrdinalIgnoreCase))
            {
                return new PatchControlResponse
                {
                    Kind = PatchControlResponseKind.Fail,
                    Raw = trimmed,
                    FailureCode = tokens.Length >= 2 ? tokens[1] : string.Empty,
                    FailureMessage = tokens.Length >= 3 ? string.Join(" ", tokens, 2, tokens.Length - 2) : string.Empty
                };
            }

            // An UPDATE with fewer than three tokens falls through to Unknown. Tokens after the
            // third are ignored.
            if (tokens[0].Equals("UPDATE", StringComparison.OrdinalIgnoreCase) && tokens.Length >= 3)
            {
                return new PatchControlResponse
                {
                    Kind = PatchControlResponseKind.Update,
                    Raw = trimmed,
                    DownloadHost = tokens[1],
                    DownloadPath = tokens[2]
                };
            }

            return new PatchControlResponse
            {
                Kind = PatchControlResponseKind.Unknown,
                Raw = trimmed
            };
        }
    }
}
