/*
 * Checks a downloaded file against a PatchPackageManifest in a fixed order: existence, file name,
 * size, then SHA-256. It returns at the first mismatch with a message describing it. Each check
 * runs only when the manifest supplies that value, and a null manifest, or one with neither hash
 * nor size, gives a skipped result instead of a failure. The cheap checks come before hashing, so
 * a wrong size is reported without reading the whole file.
 */
using System;
using System.Globalization;
using System.IO;

namespace OpenAutoPatchCompat.Core
{
    public static class PatchIntegrityVerifier
    {
        public static PatchVerificationResult VerifyDownloadedFile(string filePath, PatchPackageManifest manifest)
        {
            // Skipped results also have IsVerified false, so callers must read IsSkipped to tell a
            // skip from a failure.
            if (manifest == null || !manifest.HasIntegrityData)
            {
                return new PatchVerificationResult
                {
                    IsSkipped = true,
                    Message = "Patch verification skipped because no manifest was available."
                };
            }

            if (!File.Exists(filePath))
            {
                return new PatchVerificationResult
                {
                    Message = "Patch file does not exist."
                };
            }

            var fileName = Path.GetFileName(filePath);
            // Only the final path component is compared, ignoring case, so "C:\dl\Patch.ZIP"
            // matches the manifest name "patch.zip".
            if (!string.IsNullOrWhiteSpace(manifest.FileName) &&
                !string.Equals(fileName, manifest.FileName, StringComparison.OrdinalIgnoreCase))
            {
                return new PatchVerificationResult
                {
                    Message = string.Format(
                        CultureInfo.InvariantCulture,
                        "Manifest file name mismatch. Expected {0} but found {1}.",
                        manifest.FileName,
                        fileName)
                };
            }

            if (manifest.SizeBytes.HasValue)
            {
                var actualSize = new FileInfo(filePath).Length;
                if (actualSize != manifest.SizeBytes.Value)
                {
                    return new PatchVerificationResult
                    {
                        Message = string.Format(
                            CultureInfo.InvariantCulture,
                            "Patch size mismatch. Expected {0} bytes but found {1} bytes.",
                            manifest.SizeBytes.Value,
                            actualSize)
                    };
                }
            }

            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                var actualHash = HashUtility.ComputeFileSha256(filePath);
                // The manifest hash is compared, ignoring case, against the lowercase digest.
                // Manifests from TryParseIni or TryParseSha256 already hold normalized hex.
                if (!string.Equals(actualHash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return new PatchVerificationResult
                    {
                        Message = "Patch SHA-256 checksum mismatch."
                    };
                }
            }

            // Reaching this point means every check the manifest asked for passed. A manifest with
            // only a file name never gets here, because HasIntegrityData sends it to the skipped
            // branch.
            return new PatchVerificationResult
            {
                IsVerified = true,
                Message = string.Format(
                    CultureInfo.InvariantCulture,
                    "Patch verification passed for {0}.",
                    string.IsNullOrWhiteSpace(manifest.FileName) ? "patch file" : manifest.FileName)
            };
        }
    }
}
