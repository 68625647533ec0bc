/*
 * Derives hashed machine identifiers from OS and hardware sources: the registry, WMI and a
 * TPM-held key on Windows, and machine-id files and DMI entries on Linux. CreateComputerId hashes
 * a fixed set of sources into one value. CreateIdentityEvidence gathers per-source raw values, and
 * BuildEvidence turns each usable one into a hashed alias, ranks the aliases and derives the V3
 * canonical id from the top-ranked one. MatchesDeviceIdentity checks a stored id against this
 * machine, first by any shared alias hash, then by the V3 id or by recomputed V2 legacy ids. The
 * private readers swallow their own failures and return empty results, so a missing source shrinks
 * the evidence instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

#pragma warning disable CA1416

namespace RalroRo.Licensing.Core;

public static class MachineFingerprintProvider
{
    public const string ComputerIdStandard = "JT-COMPUTER-ID-V1";
    /// <summary>
    /// This constant and the two below are written into the hashed material, so changing any of
    /// them changes every id or alias hash derived under it.
    /// </summary>
    public const string LegacyCanonicalDeviceIdStandard = "JT-CANONICAL-DEVICE-ID-V2";
    public const string CanonicalDeviceIdStandard = "JT-CANONICAL-DEVICE-ID-V3";
    public const string DeviceAliasStandard = "JT-DEVICE-ALIAS-HASH-V1";
    /// <summary>
    /// Fixed name of the persisted machine-wide key; opening the same name on later calls keeps the
    /// TPM public-key alias the same between runs.
    /// </summary>
    private const string TpmKeyName = "RalroRo.DeviceIdentity.Tpm.v1";

    public static string CreateDefaultFingerprint(string productSalt = "RalroRo-Licensing-Core") => CreateComputerId();

    /// <summary>
    /// On Linux this delegates to ComputeLinuxComputerId. Elsewhere it hashes the registry
    /// MachineGuid and the first BIOS and board serials, joined by "|".
    /// </summary>
    public static string CreateComputerId()
    {
        if (OperatingSystem.IsLinux())
        {
            string machineId = ReadFirstSystemFile("/etc/machine-id", "/var/lib/dbus/machine-id");
            string productUuid = ReadFirstSystemFile("/sys/class/dmi/id/product_uuid");
            return ComputeLinuxComputerId(machineId, productUuid, Environment.GetEnvironmentVariable("RALRORO_INSTALLATION_ID"));
        }

        string machineGuid = ReadMachineGuid();
        string biosSerial = ReadWmiProperties("Win32_BIOS", "SerialNumber").FirstOrDefault() ?? string.Empty;
        string boardSerial = ReadWmiProperties("Win32_BaseBoard", "SerialNumber").FirstOrDefault() ?? string.Empty;
        string material = string.Join("|", Normalize(machineGuid), Normalize(biosSerial), Normalize(boardSerial));

        // Throws only when all three values are blank. Placeholder serials still count here,
        // because only Normalize is applied. On a platform that is neither Linux nor Windows,
        // every reader returns empty, so this throws.
        if (string.IsNullOrWhiteSpace(material.Replace("|", string.Empty)))
        {
            throw new InvalidOperationException("Makine kimliği kaynakları boş; fingerprint üretimi reddedildi.");
        }

        return Sha256Hex(material);
    }

    /// <summary>
    /// Requires machine-id or product UUID; a blank installation id just leaves an empty segment.
    /// The fixed leading tag keeps Linux ids distinct from ids built by the Windows material
    /// layout.
    /// </summary>
    public static string ComputeLinuxComputerId(string machineId, string productUuid, string? installationId)
    {
        if (string.IsNullOrWhiteSpace(machineId) && string.IsNullOrWhiteSpace(productUuid))
        {
            throw new InvalidOperationException("Linux cihaz kimliği kaynakları boş; fingerprint üretimi reddedildi.");
        }

        string material = string.Join("|", "JT-LINUX-COMPUTER-ID-V1", Normalize(machineId), Normalize(productUuid), Normalize(installationId));
        return Sha256Hex(material);
    }

    /// <summary>
    /// Collects raw values tagged by kind, and only the TPM source is marked TpmBacked. A WMI query
    /// can return several values for one kind, and each becomes its own source. Blank and
    /// placeholder values are kept here and dropped later by BuildEvidence.
    /// </summary>
    public static DeviceIdentityEvidence CreateIdentityEvidence()
    {
        if (OperatingSystem.IsWindows())
        {
            List<DeviceIdentitySource> sources = [];
            string tpmPublicKey = TryGetOrCreateTpmPublicKey();
            if (!string.IsNullOrWhiteSpace(tpmPublicKey))
            {
                sources.Add(new DeviceIdentitySource("TPM-PUBLIC-KEY", tpmPublicKey, true));
            }

            sources.AddRange(ReadWmiProperties("Win32_ComputerSystemProduct", "UUID")
                .Select((string x) => new DeviceIdentitySource("SMBIOS-UUID", x, false)));
            sources.AddRange(ReadWmiProperties("Win32_BaseBoard", "SerialNumber")
                .Select((string x) => new DeviceIdentitySource("BASEBOARD-SERIAL", x, false)));
            sources.AddRange(ReadWmiProperties("Win32_BIOS", "SerialNumber")
                .Select((string x) => new DeviceIdentitySource("BIOS-SERIAL", x, false)));
            return BuildEvidence("WINDOWS", sources);
        }

        if (OperatingSystem.IsLinux())
        {
            // A missing file yields an empty string here, which BuildEvidence then discards.
            IEnumerable<DeviceIdentitySource> sources =
            [
                new DeviceIdentitySource("SMBIOS-UUID", ReadFirstSystemFile("/sys/class/dmi/id/product_uuid"), false),
                new DeviceIdentitySource("BASEBOARD-SERIAL", ReadFirstSystemFile("/sys/class/dmi/id/board_serial"), false),
                new DeviceIdentitySource("PRODUCT-SERIAL", ReadFirstSystemFile("/sys/class/dmi/id/product_serial"), false),
                new DeviceIdentitySource("MACHINE-ID", ReadFirstSystemFile("/etc/machine-id", "/var/lib/dbus/machine-id"), false)
            ];
            return BuildEvidence("LINUX", sources);
        }

        throw new PlatformNotSupportedException("Bu platform için kalıcı cihaz kimliği sağlayıcısı tanımlı değil.");
    }

    public static DeviceIdentityEvidence BuildEvidence(string platform, IEnumerable<DeviceIdentitySource> sources)
    {
        string normalizedPlatform = Normalize(platform);
        // Each source becomes an alias that holds only a hash of standard, kind and value, never
        // the raw value. Equal kind+hash pairs collapse to one. The list is ordered by
        // AliasPriority and then by hash, e.g. TPM key (0), SMBIOS UUID (10), unknown kinds (80),
        // MACHINE-ID (90).
        List<DeviceIdentityAlias> aliases = (sources ?? Array.Empty<DeviceIdentitySource>())
            .Select((DeviceIdentitySource source) =>
            {
                string normalized = NormalizeHardwareValue(source.RawValue);
                // Blank and placeholder values become null and are filtered out before grouping.
                return normalized.Length == 0
                    ? null
                    : new DeviceIdentityAlias
                    {
                        Kind = NormalizeAliasKind(source.Kind),
                        ValueHash = HashAlias(source.Kind, normalized),
                        Standard = DeviceAliasStandard,
                        TpmBacked = source.TpmBacked
                    };
            })
            .Where((DeviceIdentityAlias? x) => x != null)
            .Cast<DeviceIdentityAlias>()
            .GroupBy((DeviceIdentityAlias x) => x.Kind + "|" + x.ValueHash, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderBy(x => AliasPriority(x.Kind)).ThenBy(x => x.ValueHash, StringComparer.Ordinal)
            .ToList();

        // The top-ranked alias alone fixes the canonical id, so a newly available higher-priority
        // source, such as a TPM key, changes it.
        DeviceIdentityAlias? primary = aliases.FirstOrDefault();
        if (primary == null)
        {
            // No CanonicalDeviceId is assigned when no alias survives.
            return new DeviceIdentityEvidence { Standard = CanonicalDeviceIdStandard, Aliases = aliases, Confidence = "Insufficient" };
        }

        bool tpmBacked = aliases.Any((DeviceIdentityAlias x) => x.TpmBacked);
        // MACHINE-ID is left out of the hardware count. For example, SMBIOS-UUID plus
        // BASEBOARD-SERIAL gives 2, while a lone MACHINE-ID gives 0.
        int hardwareKinds = aliases
            .Where((DeviceIdentityAlias x) => !x.Kind.Equals("MACHINE-ID", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Kind)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // Any TPM-backed alias wins; otherwise 2 or more hardware kinds give
        // "MultipleHardwareAliases", and 0 or 1 give "SingleHardwareAlias".
        string confidence = tpmBacked
            ? "TpmBacked"
            : hardwareKinds >= 2 ? "MultipleHardwareAliases" : "SingleHardwareAlias";
        // The platform is part of this hash but not of alias hashes. An equal SMBIOS-UUID value
        // therefore gives the same alias hash on WINDOWS and LINUX, but different canonical ids.
        string canonical = Sha256Hex($"{CanonicalDeviceIdStandard}|{normalizedPlatform}|{primary.Kind}|{primary.ValueHash}");

        return new DeviceIdentityEvidence
        {
            CanonicalDeviceId = canonical,
            Standard = CanonicalDeviceIdStandard,
            TpmBacked = tpmBacked,
            Confidence = confidence,
            Aliases = aliases
        };
    }

    /// <summary>
    /// Throws when HasSufficientEvidence is false. Platform exceptions from CreateIdentityEvidence
    /// propagate unchanged.
    /// </summary>
    public static string CreateCanonicalDeviceId()
    {
        DeviceIdentityEvidence evidence = CreateIdentityEvidence();
        return evidence.HasSufficientEvidence
            ? evidence.CanonicalDeviceId
            : throw new InvalidOperationException("Kalıcı donanım kimliği kaynakları yetersiz; CanonicalDeviceId üretimi reddedildi.");
    }

    /// <summary>
    /// Returns a plain bool and never throws for bad input or failed collection.
    /// currentIdentityOverride replaces live collection of the current evidence.
    /// </summary>
    public static bool MatchesDeviceIdentity(
        string? expectedCanonicalDeviceId,
        string? expectedStandard,
        IEnumerable<DeviceIdentityAlias>? signedAliases = null,
        DeviceIdentityEvidence? currentIdentityOverride = null)
    {
        string expected = Normalize(expectedCanonicalDeviceId);
        // Anything other than exactly 64 hex digits after trimming, e.g. a 40-character id, is
        // rejected before any hardware is read.
        if (expected.Length != 64 || expected.Any((char ch) => !Uri.IsHexDigit(ch)))
        {
            return false;
        }

        DeviceIdentityEvidence current;
        try
        {
            // Any failure while gathering current evidence, including an unsupported platform,
            // counts as no match.
            current = currentIdentityOverride ?? CreateIdentityEvidence();
        }
        catch
        {
            return false;
        }

        if (signedAliases is not null)
        {
            // Signed hashes that are not 64 characters long are ignored. One shared alias of any
            // kind is enough to return true, whatever expectedStandard or the canonical id says.
            HashSet<string> signedHashes = signedAliases
                .Select((DeviceIdentityAlias x) => Normalize(x.ValueHash))
                .Where((string x) => x.Length == 64)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (current.Aliases.Any((DeviceIdentityAlias x) => signedHashes.Contains(x.ValueHash)))
            {
                // Karışık Windows/Linux/dual-boot makinelerinde öncelikli alias farklı olsa da
                // aynı donanım kanıtı bulunursa aynı imzalı makine olarak kabul edilir.
                return true;
            }
        }

        // A blank or V3 standard compares against the current canonical id, and V2 checks every
        // recomputed legacy candidate. Any other standard string returns false.
        return Normalize(expectedStandard) is "" or CanonicalDeviceIdStandard
            ? string.Equals(expected, current.CanonicalDeviceId, StringComparison.OrdinalIgnoreCase)
            : Normalize(expectedStandard) == LegacyCanonicalDeviceIdStandard
                && CreateLegacyCanonicalDeviceIdCandidates().Contains(expected, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds V2 ids, one per usable raw value, hashed straight from platform, kind and
    /// normalized value without the alias-hash step. These use the older kind names SYSTEM-UUID and
    /// BOARD-SERIAL. Returns an empty list on other platforms.
    /// </summary>
    public static IReadOnlyList<string> CreateLegacyCanonicalDeviceIdCandidates()
    {
        List<string> candidates = [];
        if (OperatingSystem.IsWindows())
        {
            AddLegacyCandidates(candidates, "WINDOWS", "SYSTEM-UUID", ReadWmiProperties("Win32_ComputerSystemProduct", "UUID"));
            AddLegacyCandidates(candidates, "WINDOWS", "BOARD-SERIAL", ReadWmiProperties("Win32_BaseBoard", "SerialNumber"));
            AddLegacyCandidates(candidates, "WINDOWS", "BIOS-SERIAL", ReadWmiProperties("Win32_BIOS", "SerialNumber"));
        }
        else if (OperatingSystem.IsLinux())
        {
            AddLegacyCandidates(candidates, "LINUX", "SYSTEM-UUID", [ReadFirstSystemFile("/sys/class/dmi/id/product_uuid")]);
            AddLegacyCandidates(candidates, "LINUX", "BOARD-SERIAL", [ReadFirstSystemFile("/sys/class/dmi/id/board_serial")]);
            AddLegacyCandidates(candidates, "LINUX", "PRODUCT-SERIAL", [ReadFirstSystemFile("/sys/class/dmi/id/product_serial")]);
            AddLegacyCandidates(candidates, "LINUX", "MACHINE-ID", [ReadFirstSystemFile("/etc/machine-id", "/var/lib/dbus/machine-id")]);
        }

        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void AddLegacyCandidates(List<string> target, string platform, string kind, IEnumerable<string> rawValues)
    {
        foreach (string candidate in rawValues)
        {
            string normalized = NormalizeHardwareValue(candidate);
            if (normalized.Length > 0)
            {
                target.Add(Sha256Hex($"{LegacyCanonicalDeviceIdStandard}|{platform}|{kind}|{normalized}"));
            }
        }
    }

    /// <summary>
    /// Returns empty off Windows, so CreateIdentityEvidence adds no TPM source there.
    /// </summary>
    private static string TryGetOrCreateTpmPublicKey()
    {
        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        try
        {
            // This provider keeps keys in the TPM. The key is opened if it exists; otherwise it is
            // created as a machine-wide P-256 signing key with no export policy.
            CngProvider provider = new CngProvider("Microsoft Platform Crypto Provider");
            using CngKey key = CngKey.Exists(TpmKeyName, provider, CngKeyOpenOptions.MachineKey)
                ? CngKey.Open(TpmKeyName, provider, CngKeyOpenOptions.MachineKey)
                : CngKey.Create(CngAlgorithm.ECDsaP256, TpmKeyName, new CngKeyCreationParameters
                {
                    Provider = provider,
                    KeyCreationOptions = CngKeyCreationOptions.MachineKey,
                    KeyUsage = CngKeyUsages.Signing,
                    ExportPolicy = CngExportPolicies.None
                });
            // Only the public part is exported, as a Base64 ECC public blob. Any exception returns
            // empty, and the TPM source is then skipped.
            return Convert.ToBase64String(key.Export(CngKeyBlobFormat.EccPublicBlob));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the trimmed text of the first existing non-blank file, in the order given, e.g.
    /// /etc/machine-id before the dbus copy. Returns empty if none qualifies.
    /// </summary>
    private static string ReadFirstSystemFile(params string[] paths)
    {
        foreach (string path in paths)
        {
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                string value = File.ReadAllText(path, Encoding.UTF8).Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch
            {
                // Bir olası kaynağın okunamaması, mevcut diğer kaynaklarla kimlik üretimini bozmamalıdır.
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads MachineGuid under HKLM; a missing key or value, or any exception, yields empty.
    /// </summary>
    private static string ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns every non-blank value in result order and disposes each ManagementObject as it is
    /// read. An exception partway through keeps the values already collected.
    /// </summary>
    private static IReadOnlyList<string> ReadWmiProperties(string className, string propertyName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        List<string> values = [];
        try
        {
            using System.Management.ManagementObjectSearcher searcher = new($"SELECT {propertyName} FROM {className}");
            using System.Management.ManagementObjectCollection results = searcher.Get();

            foreach (System.Management.ManagementObject managementObject in results)
            {
                using (managementObject)
                {
                    string? value = managementObject[propertyName]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        values.Add(value);
                    }
                }
            }
        }
        catch
        {
            // WMI, bazı güvenlik ortamlarında desteklenmeyebilir.
        }

        return values;
    }

    /// <summary>
    /// Null becomes empty; otherwise the value is trimmed and upper-cased invariantly.
    /// </summary>
    private static string Normalize(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Keeps only letters, digits and hyphens after normalizing, so " smbios uuid " becomes
    /// "SMBIOSUUID".
    /// </summary>
    private static string NormalizeAliasKind(string? value) => new string(Normalize(value).Where(ch => char.IsLetterOrDigit(ch) || ch == '-').ToArray());

    private static string NormalizeHardwareValue(string? value)
    {
        string normalized = Normalize(value);
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        string alnum = new(normalized.Where(char.IsLetterOrDigit).ToArray());
        // A value is a placeholder if it has fewer than 4 letters and digits, a single repeated
        // character (e.g. "1111-1111"), only 0s and Fs, or a listed filler text. Otherwise the
        // normalized value is returned with its punctuation kept.
        bool placeholder = alnum.Length < 4
                           || alnum.Distinct().Count() == 1
                           || alnum.All(ch => ch == '0' || ch == 'F')
                           || normalized is "DEFAULT STRING" or "NOT APPLICABLE" or "TO BE FILLED BY O.E.M." or "TO BE FILLED BY OEM" or "SYSTEM SERIAL NUMBER" or "NOT SPECIFIED" or "NONE" or "NULL" or "UNKNOWN";
        return placeholder ? string.Empty : normalized;
    }

    /// <summary>
    /// The kind is normalized inside the hash, so "smbios-uuid" and "SMBIOS-UUID" give the same
    /// alias hash.
    /// </summary>
    private static string HashAlias(string? kind, string normalizedValue) => Sha256Hex($"{DeviceAliasStandard}|{NormalizeAliasKind(kind)}|{normalizedValue}");

    /// <summary>
    /// Lower numbers rank first; unlisted kinds get 80, so they sort just ahead of MACHINE-ID.
    /// </summary>
    private static int AliasPriority(string? kind) => NormalizeAliasKind(kind) switch
    {
        "TPM-PUBLIC-KEY" => 0,
        "SMBIOS-UUID" => 10,
        "BASEBOARD-SERIAL" => 20,
        "BIOS-SERIAL" => 30,
        "PRODUCT-SERIAL" => 40,
        "MACHINE-ID" => 90,
        _ => 80
    };

    /// <summary>
    /// Produces 64 uppercase hex characters, which is the shape MatchesDeviceIdentity checks for.
    /// </summary>
    private static string Sha256Hex(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToUpperInvariant();
}
