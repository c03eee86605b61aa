using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BelriNo.Services;

/// <summary>
/// Applies a copy/insert binary patch package (a zip holding manifest.json and delta.bin) to the installed
/// executable, producing the new version without downloading the full payload.
/// </summary>
public static class PatchApplier
{
    /// <summary>
    /// Produces <paramref name="outputFilePath"/> from <paramref name="currentFilePath"/> + a patch at
    /// <paramref name="patchFilePath"/>, enforcing SHA-256 checks on both ends:
    ///   - the package's manifest.json must advertise a <c>fromSha256</c> matching the actual on-disk
    ///     <paramref name="currentFilePath"/>'s hash — a mismatch returns false;
    ///   - the produced output must match both <paramref name="expectedToSha256"/> and the manifest's
    ///     <c>toSha256</c>, otherwise the temp output is deleted and false is returned.
    /// Returns true only when <paramref name="outputFilePath"/> now exists with the expected hash. Any other
    /// failure (missing/corrupt package, unknown opcode, etc.) also returns false, so the caller can fall back
    /// to a full download.
    /// </summary>
    public static async Task<bool> TryApplyAsync(
        string currentFilePath,
        string patchFilePath,
        string expectedToSha256,
        string outputFilePath,
        ILogger? log = null,
        CancellationToken ct = default)
    {
        try
        {
            if (!File.Exists(currentFilePath) || !File.Exists(patchFilePath))
            {
                return false;
            }

            using var archive = ZipFile.OpenRead(patchFilePath);
            var topManifestEntry = archive.GetEntry("manifest.json");
            var deltaEntry = archive.GetEntry("delta.bin");
            if (topManifestEntry is null || deltaEntry is null)
            {
                log?.LogWarning("Patch {Path} missing manifest.json/delta.bin — falling back to full download", patchFilePath);
                return false;
            }

            PatchManifest? manifest;
            await using (var manifestStream = topManifestEntry.Open())
            using (var manifestReader = new StreamReader(manifestStream))
            {
                var json = await manifestReader.ReadToEndAsync(ct);
                manifest = JsonSerializer.Deserialize<PatchManifest>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }

            if (manifest is null || string.IsNullOrEmpty(manifest.FromSha256) || string.IsNullOrEmpty(manifest.ToSha256))
            {
                return false;
            }

            var actualFromHash = ComputeSha256(currentFilePath);
            if (!string.Equals(actualFromHash, manifest.FromSha256, StringComparison.OrdinalIgnoreCase))
            {
                log?.LogInformation("Installed file hash {Actual} does not match patch's expected fromSha256 {Expected} — patch chain stale for this host, falling back to full download",
                    actualFromHash, manifest.FromSha256);
                return false;
            }

            await using var deltaStream = deltaEntry.Open();
            using var deltaMs = new MemoryStream();
            await deltaStream.CopyToAsync(deltaMs, ct);
            var deltaBytes = deltaMs.ToArray();
            var oldBytes = await File.ReadAllBytesAsync(currentFilePath, ct);

            var outputBytes = ApplyCopyInsertStream(oldBytes, deltaBytes);

            var tmpOut = outputFilePath + ".tmp";
            await File.WriteAllBytesAsync(tmpOut, outputBytes, ct);

            var producedHash = ComputeSha256(tmpOut);
            if (!string.Equals(producedHash, expectedToSha256, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(producedHash, manifest.ToSha256, StringComparison.OrdinalIgnoreCase))
            {
                log?.LogWarning("Patched output hash mismatch (got {Got}, expected {Expected}) — discarding, falling back to full download", producedHash, expectedToSha256);
                TryDelete(tmpOut);
                return false;
            }

            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }
            File.Move(tmpOut, outputFilePath);
            return true;
        }
        catch (Exception ex)
        {
            log?.LogWarning(ex, "Patch apply failed for {Patch} — falling back to full download", patchFilePath);
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Opcode reader/applier:
    //   'C' + int64 oldOffset + int64 length → copy from the original file
    //   'I' + int64 length + [raw bytes]     → insert literal
    // ------------------------------------------------------------------
    private static byte[] ApplyCopyInsertStream(byte[] source, byte[] instructions)
    {
        using var output = new MemoryStream();
        var pos = 0;
        while (pos < instructions.Length)
        {
            // A single ASCII tag byte followed by fixed-width params.
            var op = (char)instructions[pos];
            pos += 1;
            if (op == 'C')
            {
                var copyOffset = BinaryPrimitives.ReadInt64LittleEndian(instructions.AsSpan(pos, 8));
                pos += 8;
                var copyLength = BinaryPrimitives.ReadInt64LittleEndian(instructions.AsSpan(pos, 8));
                pos += 8;
                output.Write(source, (int)copyOffset, (int)copyLength);
            }
            else if (op == 'I')
            {
                var insertLength = BinaryPrimitives.ReadInt64LittleEndian(instructions.AsSpan(pos, 8));
                pos += 8;
                output.Write(instructions, pos, (int)insertLength);
                pos += (int)insertLength;
            }
            else
            {
                throw new InvalidDataException($"Unknown patch opcode '{op}' at offset {pos - 1}");
            }
        }

        return output.ToArray();
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static string ComputeSha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        var hash = sha.ComputeHash(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* best-effort cleanup */ }
    }

    private sealed record PatchManifest(string FromSha256, string ToSha256, string Algorithm);
}
