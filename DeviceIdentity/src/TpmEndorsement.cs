using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceIdentity;

/// <summary>The TPM endorsement key and its certificate. TBS reveals whether a TPM exists and
/// what version; the Platform Crypto Provider exposes the EK public area and its certificate,
/// with the registry and the CPU vendor's endorsement service as fallbacks.</summary>
internal static class TpmEndorsement
{
    internal sealed record TbsProbe(bool? Present, string? Version);
    internal sealed record EndorsementKey(string Sha256Hex, bool IsRsa, byte[] Modulus, byte[] Exponent,
        byte[] X, byte[] Y);

    private const string SourceProvider = "provider";
    private const string SourceRegistry = "registry";
    private const string SourceVendorService = "vendor_service";
    private const string SourceNone = "none";
    private const string EkCertStoreKeyPath = @"SYSTEM\CurrentControlSet\Services\TPM\WMI\Endorsement\EKCertStore\Certificates";
    private const string EndorsementPublicProperty = "PCP_EKPUB";

    private const uint TbsSuccess = 0x00000000;
    private const uint TbsBadParameter = 0x80284002;
    private const uint TbsTpmNotFound = 0x8028400F;
    private const uint TpmVersion12 = 1;
    private const uint TpmVersion20 = 2;
    private const uint RsaPublicMagic = 0x31415352; // 'RSA1', BCRYPT_RSAPUBLIC_MAGIC

    // BCrypt ECC public blob magics, mapped to the coordinate size in bytes
    private static readonly Dictionary<uint, int> EccPublicMagicKeyBytes = new()
    {
        [0x31534345] = 32, // 'ECS1' BCRYPT_ECDSA_PUBLIC_P256_MAGIC
        [0x314B4345] = 32, // 'ECK1' BCRYPT_ECDH_PUBLIC_P256_MAGIC
        [0x33534345] = 48, // 'ECS3' BCRYPT_ECDSA_PUBLIC_P384_MAGIC
        [0x334B4345] = 48, // 'ECK3' BCRYPT_ECDH_PUBLIC_P384_MAGIC
        [0x35534345] = 66, // 'ECS5' BCRYPT_ECDSA_PUBLIC_P521_MAGIC
        [0x354B4345] = 66, // 'ECK5' BCRYPT_ECDH_PUBLIC_P521_MAGIC
    };

    // Generation signals in an Intel brand string: the "NNth Gen" prefix, or the Core model number.
    private static readonly Regex GenerationPrefix =
        new Regex(@"\b(\d{1,2})th Gen\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CoreModel =
        new Regex(@"\bi[3579]-(\d{4,5})[A-Z]{0,2}\d?\b", RegexOptions.Compiled);

    private static readonly Lazy<TbsProbe> TbsLazy = new(ProbeTbs, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<EndorsementKey?> KeyLazy = new(ReadEndorsementKey, LazyThreadSafetyMode.ExecutionAndPublication);

    public static TbsProbe Tbs => TbsLazy.Value;
    public static EndorsementKey? Key => KeyLazy.Value;

    #region Native

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenStorageProvider(out nint provider, string providerName, uint flags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptGetProperty(nint handle, string property, byte[]? output, uint outputBytes,
        out uint resultBytes, uint flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(nint handle);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CertCloseStore(nint store, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct TpmDeviceInfo
    {
        public uint structVersion;
        public uint tpmVersion;
        public uint tpmInterfaceType;
        public uint tpmImpRevision;
    }

    [DllImport("tbs.dll")]
    private static extern uint Tbsi_GetDeviceInfo(uint size, ref TpmDeviceInfo info);

    #endregion

    // ---- TBS: does a TPM exist at all? ----

    /// <summary>Waits for the chip claim up to the given budget; null when the read is still
    /// running once the budget is spent.</summary>
    public static async Task<DeviceChipClaim?> GetChipClaimAsync(TimeSpan budget)
    {
        var chip = Start();
        if (!chip.IsCompleted)
        {
            // The budget bounds only this wait; the shared task keeps running and a later caller
            // may get its result.
            if (await Task.WhenAny(chip, Task.Delay(budget)).ConfigureAwait(false) != chip) return null;
        }
        return await chip.ConfigureAwait(false);
    }

    private static readonly object StartLock = new();
    private static Task<DeviceChipClaim?>? _chip;

    /// <summary>Starts the chip read in the background; every later caller shares the same task.</summary>
    public static void WarmUp() => Start();

    private static Task<DeviceChipClaim?> Start()
    {
        lock (StartLock)
        {
            // The task is created once under the lock; a faulted or null result is never retried
            // within the process.
            return _chip ??= Task.Run(BuildChipClaim);
        }
    }

    private static TbsProbe ProbeTbs()
    {
        try
        {
            // Try each structure version until the call no longer rejects it as a bad parameter.
            uint result = TbsBadParameter;
            var info = default(TpmDeviceInfo);
            // Tries versions 1, 2, then 0. If all three are rejected the result stays
            // TbsBadParameter, which is not success, so Present reads as unknown.
            foreach (uint structVersion in new uint[] { 1, 2, 0 })
            {
                info = new TpmDeviceInfo { structVersion = structVersion };
                result = Tbsi_GetDeviceInfo((uint)Marshal.SizeOf<TpmDeviceInfo>(), ref info);
                if (result != TbsBadParameter) break;
            }

            // Only "TPM not found" means a definite absence; any other failure leaves Present
            // null.
            if (result == TbsTpmNotFound) return new TbsProbe(false, null);
            if (result != TbsSuccess) return new TbsProbe(null, null);

            // A 2.0 TPM whose version field is something else still reports Present=true with no
            // version.
            string? version = info.tpmVersion switch
            {
                TpmVersion12 => "1.2",
                TpmVersion20 => "2.0",
                _ => null,
            };
            return new TbsProbe(true, version);
        }
        catch
        {
            return new TbsProbe(null, null);
        }
    }

    // ---- PCP: the EK public area itself ----

    private static EndorsementKey? ReadEndorsementKey()
    {
        var provider = nint.Zero;
        try
        {
            if (NCryptOpenStorageProvider(out provider, Settings.PlatformCryptoProviderName, 0) != 0)
                return null;

            // First call asks only for the size. Below 8 bytes a blob cannot hold a magic and a
            // size field; the 64 KiB ceiling bounds the allocation.
            if (NCryptGetProperty(provider, EndorsementPublicProperty, null, 0, out var size, 0) != 0
                || size < 8 || size > 65536)
                return null;

            var blob = new byte[size];
            if (NCryptGetProperty(provider, EndorsementPublicProperty, blob, size, out var read, 0) != 0
                || read < 8)
                return null;

            // Only the bytes the provider reported writing are parsed, which may be fewer than the
            // first call's size.
            return ParseKeyBlob(blob.AsSpan(0, (int)read));
        }
        catch
        {
            return null;
        }
        finally
        {
            if (provider != nint.Zero)
                try { NCryptFreeObject(provider); } catch { }
        }
    }

    internal static EndorsementKey? ParseKeyBlob(ReadOnlySpan<byte> blob)
    {
        if (blob.Length < 8) return null;
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(blob);

        if (magic == RsaPublicMagic)
        {
            // [magic][bitlength][publicExponentSize][modulusSize][prime1][prime2]
            if (blob.Length < 24) return null;
            // RSA header fields are little-endian uint32s: magic, bit length, exponent size,
            // modulus size, then two prime sizes that a public blob leaves empty. Exponent and
            // modulus follow from offset 24.
            int exponentSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(blob[8..12]);
            int modulusSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(blob[12..16]);
            // Sizes are cast from uint, so a value at or above 2^31 turns negative and is rejected
            // by the <= 0 checks; the sum is formed in 64 bits so two large sizes cannot wrap.
            if (exponentSize <= 0 || modulusSize <= 0 || 24L + exponentSize + modulusSize > blob.Length)
                return null;

            byte[] exponent = StripLeadingZeros(blob.Slice(24, exponentSize).ToArray());
            byte[] modulus = StripLeadingZeros(blob.Slice(24 + exponentSize, modulusSize).ToArray());
            if (modulus.Length == 0) return null;

            // The EK fingerprint is SHA-256 over the modulus with leading zeros stripped, so blobs
            // that differ only in zero padding share one fingerprint.
            return new EndorsementKey(HexLower(SHA256.HashData(modulus)), true,
                modulus, exponent, Array.Empty<byte>(), Array.Empty<byte>());
        }

        if (EccPublicMagicKeyBytes.TryGetValue(magic, out int keyBytes))
        {
            // [magic][keySize][x][y]
            int declared = (int)BinaryPrimitives.ReadUInt32LittleEndian(blob[4..8]);
            // The declared coordinate size must equal the one implied by the magic; bytes after X
            // and Y are ignored.
            if (declared != keyBytes || 8 + 2 * keyBytes > blob.Length) return null;

            byte[] x = blob.Slice(8, keyBytes).ToArray();
            byte[] y = blob.Slice(8 + keyBytes, keyBytes).ToArray();
            byte[] raw = new byte[x.Length + y.Length];
            x.CopyTo(raw, 0);
            y.CopyTo(raw, x.Length);

            // The ECC fingerprint is SHA-256 over X followed by Y with no prefix byte; 64 bytes
            // for P-256.
            return new EndorsementKey(HexLower(SHA256.HashData(raw)), false,
                Array.Empty<byte>(), Array.Empty<byte>(), x, y);
        }

        return null;
    }

    // ---- The claim ----

    private static DeviceChipClaim? BuildChipClaim()
    {
        try
        {
            // Key and Tbs are cached with Lazy, so the blob and TBS are read at most once per
            // process even if this method runs again.
            var key = Key;
            if (key is null)
            {
                Log.Auth($"tpm endorsement probe present={Describe(Tbs.Present)} version={Tbs.Version ?? "-"} " +
                    $"ek=none cert_source={SourceNone} provider=- registry=- vendor=- definitive=-");
                return null;
            }

            byte[]? certificate = null;
            string source = SourceNone;
            string providerTrace = "-", registryTrace = "-", vendorTrace = "-", definitive = "-";

            // Each step reports its own outcome for the trace.
            var provider = nint.Zero;
            try
            {
                if (NCryptOpenStorageProvider(out provider, Settings.PlatformCryptoProviderName, 0) != 0)
                    provider = nint.Zero;
                // A second provider handle is opened because ReadEndorsementKey already released
                // its own.
                if (provider != nint.Zero)
                    (certificate, providerTrace) = ReadProviderCertificate(provider, key);
                if (certificate is not null)
                    source = SourceProvider;
            }
            finally
            {
                if (provider != nint.Zero)
                    try { NCryptFreeObject(provider); } catch { }
            }

            if (certificate is null)
            {
                (certificate, registryTrace) = ReadRegistryCertificate(key);
                if (certificate is not null)
                    source = SourceRegistry;
            }

            if (certificate is null)
            {
                (certificate, vendorTrace, definitive) = FindVendorCertificate(key);
                if (certificate is not null)
                    source = SourceVendorService;
            }

            string? encoded = null;
            if (certificate is not null)
            {
                encoded = BoundedBase64(certificate, Settings.EndorsementCertificateMaxBase64Chars);
                // A certificate over the size cap is dropped with source "none", while the EK
                // fingerprint is still sent.
                if (encoded is null) source = SourceNone; // over the server cap; send none, don't fail
            }

            Log.Auth($"tpm endorsement probe present={Describe(Tbs.Present)} version={Tbs.Version ?? "-"} " +
                $"ek={(key.IsRsa ? "rsa" : "ecc")} cert_source={source} provider={providerTrace} registry={registryTrace} vendor={vendorTrace} definitive={definitive}");

            return new DeviceChipClaim
            {
                EkSha256 = key.Sha256Hex,
                EkCertificate = encoded ?? "",
                Source = source,
            };
        }
        catch (Exception ex)
        {
            Log.Auth($"tpm endorsement probe failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The PCP provider's EK certificate properties: the names for the key family first,
    /// the generic names after. Each property's outcome is recorded in the trace.</summary>
    private static (byte[]? Bytes, string Trace) ReadProviderCertificate(nint provider, EndorsementKey key)
    {
        var names = key.IsRsa
            ? new[] { ("PCP_RSA_EKCERT", "rsa_ekcert"), ("PCP_EKCERT", "ekcert"),
                      ("PCP_RSA_EKNVCERT", "rsa_eknvcert"), ("PCP_EKNVCERT", "eknvcert") }
            : new[] { ("PCP_ECC_EKCERT", "ecc_ekcert"), ("PCP_EKCERT", "ekcert"),
                      ("PCP_ECC_EKNVCERT", "ecc_eknvcert"), ("PCP_EKNVCERT", "eknvcert") };
        var trace = new List<string>(names.Length);

        foreach (var (name, label) in names)
        {
            // The property's value is an HCERTSTORE handle the caller owns; it is pointer-width.
            var buffer = new byte[IntPtr.Size];
            int status;
            uint resultSize;
            try
            {
                status = NCryptGetProperty(provider, name, buffer, (uint)buffer.Length, out resultSize, 0);
            }
            catch (Exception ex)
            {
                trace.Add($"{label}:{ex.GetType().Name}");
                continue;
            }
            trace.Add($"{label}:0x{unchecked((uint)status):X8}");
            if (status != 0 || resultSize != (uint)buffer.Length) continue;

            nint store = IntPtr.Size == 8
                ? (nint)BitConverter.ToInt64(buffer, 0)
                : BitConverter.ToInt32(buffer, 0);
            // A zero handle is skipped before the close in the finally, so CertCloseStore is
            // called only for handles that were returned.
            if (store == nint.Zero) continue;

            try
            {
                using var x509Store = new X509Store(store);
                foreach (var certificate in x509Store.Certificates)
                {
                    using (certificate)
                    {
                        // RawData is read inside the using block; the returned array was taken
                        // before the certificate was disposed.
                        if (MatchesKey(certificate.RawData, key))
                            return (certificate.RawData, string.Join("/", trace));
                    }
                }
            }
            catch (Exception ex)
            {
                // Adds the exception to this property's status entry, for example
                // "ekcert:0x00000000:CryptographicException".
                int last = trace.Count - 1; trace[last] += ":" + ex.GetType().Name;
                continue; // an unreadable store isn't a winner
            }
            finally
            {
                // X509Store works on its own duplicate of the handle, so the handle from the
                // property is closed here as well, including on an early return.
                try { CertCloseStore(store, 0); } catch { }
            }
        }

        // No property held the endorsing certificate.
        return (null, string.Join("/", trace));
    }

    /// <summary>The EK certificates Windows keeps in the registry; the first whose key matches
    /// wins, and every other outcome is named in the trace.</summary>
    private static (byte[]? Bytes, string Trace) ReadRegistryCertificate(EndorsementKey key)
    {
        try
        {
            using var store = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(EkCertStoreKeyPath);
            if (store is null) return (null, "missing");
            foreach (var valueName in store.GetValueNames())
            {
                // Values that are not non-empty byte arrays, such as strings or DWORDs, are
                // skipped.
                if (store.GetValue(valueName) is not byte[] { Length: > 0 } der) continue;
                if (MatchesKey(der, key)) return (der, "found");
            }
            // "none" here means the key exists but no stored certificate matched this EK.
            return (null, SourceNone);
        }
        catch (System.Security.SecurityException) { return (null, "access_denied"); }
        catch (UnauthorizedAccessException) { return (null, "access_denied"); }
        catch (IOException) { return (null, "io_error"); }
        catch (Exception ex) { return (null, ex.GetType().Name); }
    }

    /// <summary>The certificate from the CPU vendor's endorsement service. A matching certificate
    /// is cached on disk, and a definitive answer leaves a marker so the service is not asked
    /// again; every other failure retries on a later run.</summary>
    private static (byte[]? Bytes, string Trace, string Definitive) FindVendorCertificate(EndorsementKey key)
    {
        string cachePath = Path.Combine(Settings.DeviceAuthDirectory, Settings.EndorsementCertificateCacheFileName);
        string markerPath = Path.Combine(Settings.DeviceAuthDirectory, Settings.EndorsementCertificateAttemptMarkerFileName);

        // A cached certificate that matches this EK is used before the marker is read, so a final
        // 2xx answer with a certificate is served from disk.
        if (ReadCachedCertificate(cachePath, markerPath, key) is { } cached)
            return (cached, "cached", "-");

        try
        {
            if (File.Exists(markerPath))
            {
                if (ParseCertificateMarker(File.ReadAllText(markerPath)) is { } priorStatus)
                    return (null, $"marker:{priorStatus}", "true");
                // A marker whose status cannot be read is removed so this run asks the service
                // again; the cached certificate was already checked above.
                File.Delete(markerPath); // unreadable answer — ask again rather than trust it
            }
        }
        catch { }

        var (certificate, status, trace) = FetchVendorCertificate(key);
        // CPU vendor and brand are read again here; a null status (timeout or exception) is never
        // definitive.
        bool definitive = status is not null && IsVendorAnswerDefinitive(CpuVendor(), status.Value, CpuBrand());
        if (definitive)
        {
            // Cache the definitive answer rather than asking the vendor service on every run.
            try
            {
                Directory.CreateDirectory(Settings.DeviceAuthDirectory);
                File.WriteAllText(markerPath, FormatCertificateMarker(status.Value, DateTimeOffset.UtcNow));
                // The marker is written before the certificate; if only the marker lands, later
                // runs report "marker:200" with no certificate instead of asking again.
                if (certificate is not null) File.WriteAllBytes(cachePath, certificate);
            }
            catch { }
        }
        return (certificate, trace, definitive ? "true" : "false");
    }

    private static byte[]? ReadCachedCertificate(string cachePath, string markerPath, EndorsementKey key)
    {
        try
        {
            if (!File.Exists(cachePath)) return null;
            var der = File.ReadAllBytes(cachePath);
            if (MatchesKey(der, key)) return der;
            // Leftovers from another key also lose their marker, otherwise a final answer about
            // the old key would block a lookup for the new one.
            File.Delete(cachePath); // a different key's leftovers — drop it and any stale marker
            if (File.Exists(markerPath)) File.Delete(markerPath);
        }
        catch { }
        return null;
    }

    private static (byte[]? Certificate, int? Status, string Trace) FetchVendorCertificate(EndorsementKey key)
    {
        // ECC keys and unknown vendors are reported with status 0, which IsVendorAnswerDefinitive
        // treats as final.
        if (!key.IsRsa) return (null, 0, "skipped:ecc");
        string vendor = CpuVendor() ?? "";
        string url;

        if (vendor == "GenuineIntel")
        {
            // Intel lookup key: SHA-256 over the stripped modulus followed by the stripped
            // exponent, sent as base64url with padding kept and then escaped, so '=' reaches the
            // URL as %3D.
            var ekBuffer = new byte[key.Modulus.Length + key.Exponent.Length];
            key.Modulus.CopyTo(ekBuffer, 0);
            key.Exponent.CopyTo(ekBuffer, key.Modulus.Length);
            string ekHash = Convert.ToBase64String(SHA256.HashData(ekBuffer))
                .Replace('+', '-').Replace('/', '_');
            url = Settings.IntelEndorsementCertificateServiceUrl + Uri.EscapeDataString(ekHash);
        }
        else if (vendor == "AuthenticAMD")
        {
            uint exponent = ExponentValue(key.Exponent);
            var ekBuffer = new byte[8 + key.Modulus.Length];
            // AMD lookup key: 4 bytes (two zeros then 0x22 0x22), the exponent as 4 big-endian
            // bytes, then the stripped modulus; only the first 16 bytes of its SHA-256 go into the
            // URL, as 32 uppercase hex characters.
            ekBuffer[2] = 0x22; ekBuffer[3] = 0x22;
            ekBuffer[4] = (byte)(exponent >> 24); ekBuffer[5] = (byte)(exponent >> 16);
            ekBuffer[6] = (byte)(exponent >> 8); ekBuffer[7] = (byte)exponent;
            key.Modulus.CopyTo(ekBuffer, 8);
            url = Settings.AmdEndorsementCertificateServiceUrl +
                Convert.ToHexString(SHA256.HashData(ekBuffer), 0, 16);
        }
        else
        {
            return (null, 0, "skipped:vendor");
        }

        try
        {
            using var handler = new HttpClientHandler();
            using var http = new HttpClient(handler) { Timeout = Settings.EndorsementCertificateBudget };
            using var response = http.GetAsync(url).GetAwaiter().GetResult();
            int status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
                return (null, status, status.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            var der = vendor == "GenuineIntel" ? DecodeIntelResponse(body) : DecodeCertificateBody(body);
            // A body that decodes but holds another key's certificate is not used, and its status
            // is still passed on.
            var usable = der is not null && MatchesKey(der, key) ? der : null;
            return (usable, status, usable is not null ? $"{status}" : $"{status}:no_match");
        }
        catch (TaskCanceledException)
        {
            return (null, null, "timeout");
        }
        catch (Exception ex)
        {
            return (null, null, ex.GetType().Name);
        }
    }

    /// <summary>Whether the endorsement service's answer is final for this key. A NotFound is
    /// final everywhere except on Intel processors new enough that the service may yet hold
    /// their certificate.</summary>
    internal static bool IsVendorAnswerDefinitive(string? cpuVendor, int status, string? cpuBrand)
    {
        // Status 0 is the fetcher's own code for "not asked" (ECC key or unknown vendor); it is
        // final so those devices never retry. A null status (timeout or exception) never reaches
        // here.
        if (status == 0) return true;                           // skipped: nothing to ask
        // Any 2xx is final even when the body did not decode or match, so a "200:no_match" is not
        // asked again.
        if (status is >= 200 and < 300) return true;            // the service answered
        if (status != 404) return false;                        // transient: retry
        // A 404 is final unless the CPU is Intel and not proven 2nd–10th Gen; an unreadable Intel
        // brand keeps retrying.
        return cpuVendor != "GenuineIntel" || IsIntelPreOdcaGeneration(cpuBrand);
    }

    /// <summary>True when an Intel brand string names a 2nd–10th Gen Core. Signals, in priority
    /// order: the NNth-Gen prefix; the "Core Ultra" brand; the Core model number. Unrecognized
    /// brands read as not pre-ODCA, so an unknown format never caches a final answer.</summary>
    internal static bool IsIntelPreOdcaGeneration(string? cpuBrand)
    {
        if (string.IsNullOrWhiteSpace(cpuBrand)) return false;

        var prefixed = GenerationPrefix.Match(cpuBrand);
        // A "NNth Gen" prefix decides on its own: "11th Gen" reads as 11 and returns false without
        // looking at the model number.
        if (prefixed.Success
            && int.TryParse(prefixed.Groups[1].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int numbered))
            return numbered <= 10;

        // Checked before the model number so "Core Ultra" brands never fall through to the
        // four-digit rule.
        if (cpuBrand.Contains("Ultra", StringComparison.OrdinalIgnoreCase)) return false;

        var model = CoreModel.Match(cpuBrand);
        if (!model.Success) return false; // no Core model number to read a generation from
        // i7-10700 and i9-12900K give "10" and "12"; i5-8250U gives "8"; i7-1165G7 starts with 1
        // and gives "11"; so 10th Gen passes and 11th does not.
        string digits = model.Groups[1].Value;
        // five-digit models, and four-digit ones starting with 1, carry a two-digit generation
        return int.TryParse(digits.Length == 5 || digits[0] == '1' ? digits[..2] : digits[..1],
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
                out int generation)
            && generation is >= 2 and <= 10;
    }

    /// <summary>"{status} {round-trip UTC timestamp}" — the reader trusts only a status that
    /// parses cleanly; an unreadable marker is deleted and the service asked again.</summary>
    internal static string FormatCertificateMarker(int status, DateTimeOffset at) =>
        status.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " " + at.ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    internal static int? ParseCertificateMarker(string? content)
    {
        if (string.IsNullOrWhiteSpace(content)) return null;
        // Only the first space-separated token counts; at most three digits with no sign, so "404
        // 2024-…" gives 404 while "-1" or "1000" read as unreadable.
        string head = content.Trim().Split(' ', 2)[0];
        return head.Length <= 3
            && int.TryParse(head, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int status)
                ? status : null;
    }

    internal static string? BoundedBase64(byte[] bytes, int maxChars)
    {
        string encoded = Convert.ToBase64String(bytes);
        return encoded.Length <= maxChars ? encoded : null;
    }

    /// <summary>Intel's response body: {"certificate":"&lt;cert base64url&gt;"}.</summary>
    private static byte[]? DecodeIntelResponse(byte[] body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            if (!json.RootElement.TryGetProperty("certificate", out var field)
                || field.ValueKind != JsonValueKind.String)
                return null;
            string? encoded = field.GetString();
            if (string.IsNullOrWhiteSpace(encoded)) return null;

            string normal = encoded.Trim().Replace('-', '+').Replace('_', '/');
            // Restores the '=' padding base64url leaves off: 22 characters gain 2, 23 gain 1, a
            // multiple of 4 gains none.
            normal = normal.PadRight(normal.Length + (4 - normal.Length % 4) % 4, '=');
            return DecodeCertificateBody(Convert.FromBase64String(normal));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>DER, or PEM when the body opens with a BEGIN marker.</summary>
    private static byte[]? DecodeCertificateBody(byte[] body)
    {
        try
        {
            // Needs more than 10 bytes; a body of exactly "-----BEGIN" falls to the DER path and
            // fails there.
            if (body.Length > 10 && Encoding.ASCII.GetString(body, 0, 10) == "-----BEGIN")
            {
                using var fromPem = X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(body));
                return fromPem.RawData;
            }
            using var c = new X509Certificate2(body);
            return c.RawData;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The certificate's public key must be the EK's. ECC keys are read through the
    /// ECDsa view first, with the ECDH view as the fallback.</summary>
    internal static bool MatchesKey(byte[] der, EndorsementKey key)
    {
        try
        {
            using var certificate = new X509Certificate2(der);
            if (key.IsRsa)
            {
                using var certificateKey = certificate.GetRSAPublicKey();
                var modulus = certificateKey?.ExportParameters(false).Modulus;
                // The certificate's modulus may carry a leading zero that the EK blob lacks; both
                // sides are stripped before comparing.
                return modulus is not null && StripLeadingZeros(modulus).AsSpan().SequenceEqual(key.Modulus);
            }

            ECPoint? point = null;
            try
            {
                using var ecdsa = certificate.GetECDsaPublicKey();
                point = ecdsa?.ExportParameters(false).Q;
            }
            catch
            {
                // unreadable as ECDsa — the ECDH view decides below
            }
            // Runs when the ECDsa view threw, returned null or gave no X; an exception here falls
            // to the outer catch and reports no match.
            if (point?.X is null)
            {
                using var ecdh = certificate.GetECDiffieHellmanPublicKey();
                point = ecdh?.ExportParameters(false).Q;
            }
            // Coordinates compare byte for byte with no stripping, so the certificate's X and Y
            // must have the blob's fixed width (32, 48 or 66 bytes).
            return point is { X: not null, Y: not null }
                && point.Value.X.AsSpan().SequenceEqual(key.X)
                && point.Value.Y.AsSpan().SequenceEqual(key.Y);
        }
        catch
        {
            return false;
        }
    }

    // ---- CPUID ----

    internal static string? CpuVendor()
    {
        try
        {
            if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported) return null;
            // The vendor string is EBX, EDX, ECX in that order, giving "GenuineIntel" or
            // "AuthenticAMD".
            var (_, ebx, ecx, edx) = System.Runtime.Intrinsics.X86.X86Base.CpuId(0, 0);
            var bytes = new byte[12];
            BitConverter.GetBytes(ebx).CopyTo(bytes, 0);
            BitConverter.GetBytes(edx).CopyTo(bytes, 4);
            BitConverter.GetBytes(ecx).CopyTo(bytes, 8);
            return Encoding.ASCII.GetString(bytes).TrimEnd('\0');
        }
        catch
        {
            return null;
        }
    }

    internal static string? CpuBrand()
    {
        try
        {
            if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported) return null;
            // The brand string spans CPUID leaves 0x80000002-0x80000004, 16 bytes each in EAX/EBX/ECX/EDX.
            if ((uint)System.Runtime.Intrinsics.X86.X86Base.CpuId(unchecked((int)0x80000000), 0).Eax < 0x80000004)
                return null;

            var bytes = new byte[48];
            int offset = 0;
            foreach (uint leaf in new uint[] { 0x80000002, 0x80000003, 0x80000004 })
            {
                var (eax, ebx, ecx, edx) = System.Runtime.Intrinsics.X86.X86Base.CpuId(unchecked((int)leaf), 0);
                foreach (int word in new[] { eax, ebx, ecx, edx })
                {
                    BitConverter.GetBytes(word).CopyTo(bytes, offset);
                    offset += 4;
                }
            }
            // NUL padding is removed anywhere in the string and the outer spaces trimmed; an empty
            // brand returns null.
            string brand = Encoding.ASCII.GetString(bytes).Replace("\0", "").Trim();
            return brand.Length == 0 ? null : brand;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Folds the last four exponent bytes big-endian, so { 0x01, 0x00, 0x01 } gives 65537. A zero
    /// or empty exponent also yields 65537, so the AMD lookup never carries a zero exponent.
    /// </summary>
    private static uint ExponentValue(byte[] exponent)
    {
        uint value = 0;
        foreach (byte b in exponent.TakeLast(4)) value = (value << 8) | b;
        return value == 0 ? 65537 : value;
    }

    /// <summary>
    /// Keeps at least one byte, so an all-zero input becomes a single 0x00 rather than empty.
    /// Comparisons rely on both sides being stripped the same way.
    /// </summary>
    private static byte[] StripLeadingZeros(byte[] bytes)
    {
        int start = 0;
        while (start < bytes.Length - 1 && bytes[start] == 0) start++;
        return start == 0 ? bytes : bytes[start..];
    }

    private static string HexLower(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    private static string Describe(bool? value) => value switch { true => "true", false => "false", _ => "unknown" };
}
