/*
 * Holds the settings for two printer slots in one JSON document and keeps that file on disk.
 * HardwareDevicesDocument carries the device list and the routing that maps a print purpose to a
 * slot. HardwareDeviceStore loads the file, creating, repairing or quarantining it as needed, and
 * writes it back through AtomicFileWriter. Every save first runs ValidateForSave, which normalizes
 * the document and then each PrinterDeviceDefinition, so a saved document holds exactly one
 * Printer1 and one Printer2 entry in slot order. Lookups by purpose reload the file on each call.
 */
using RalroRo.Printing.Zebra.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRo.Printing.Zebra.Hardware;

/// <summary>
/// Root object that is written to disk. Its setters are public so the serializer can fill them,
/// which means a document read from a file can hold nulls or duplicate slots until NormalizeForSave
/// runs.
/// </summary>
public sealed class HardwareDevicesDocument
{
    /// <summary>
    /// System.Text.Json keeps initializer values for properties missing from the JSON, so a file
    /// with no version field reads as CurrentVersion.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;

    public List<PrinterDeviceDefinition> Devices { get; set; } = [];
    public PrinterRoutingSettings Routing { get; set; } = new PrinterRoutingSettings();

    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Raising this makes LoadAsync treat older files as changed and rewrite them after
    /// normalization.
    /// </summary>
    public const int CurrentVersion = 2;

    /// <summary>
    /// Both slots exist but are undefined (empty IP, disabled), and both routes point at Printer1.
    /// The two timestamps come from one clock reading, so they start out equal.
    /// </summary>
    public static HardwareDevicesDocument CreateDefault()
    {
        var now = DateTimeOffset.UtcNow;

        return new HardwareDevicesDocument
        {
            Version = CurrentVersion,
            Devices =
            [
                PrinterDeviceDefinition.CreateDefault(PrinterDeviceSlot.Printer1),
                PrinterDeviceDefinition.CreateDefault(PrinterDeviceSlot.Printer2)
            ],
            Routing = new PrinterRoutingSettings
            {
                ProductPrinterSlot = PrinterDeviceSlot.Printer1,
                BoxPrinterSlot = PrinterDeviceSlot.Printer1
            },
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
    }

    /// <summary>
    /// Turns a single IP and port into a document in which only Printer1 is defined and enabled;
    /// Printer2 keeps its defaults.
    /// </summary>
    public static HardwareDevicesDocument CreateFromLegacyEndpoint(string ipAddress, int port)
    {
        var document = CreateDefault();

        var normalizedIp = (ipAddress ?? string.Empty).Trim();

        // An empty address or a loopback address yields the plain default document with no device
        // defined.
        if (string.IsNullOrWhiteSpace(normalizedIp) ||
            normalizedIp == "127.0.0.1" ||
            normalizedIp.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return document;
        }

        var printer1 = document.GetOrCreateDevice(PrinterDeviceSlot.Printer1);
        printer1.IsEnabled = true;
        printer1.DisplayName = "Yazıcı 1";
        printer1.IpAddress = normalizedIp;
        // Out-of-range ports fall back to 9100; for example 0 or 70000 become 9100, while 515 is
        // kept.
        printer1.Port = port >= 1 && port <= 65535 ? port : 9100;
        printer1.LastConnectionState = PrinterDeviceConnectionState.Offline;
        printer1.UpdatedAtUtc = DateTimeOffset.UtcNow;

        document.Touch();

        return document;
    }

    /// <summary>
    /// Returns the first device with that slot, or appends a new default device and returns it, so
    /// this call can change Devices. When a slot is duplicated it returns the first entry, while
    /// NormalizeForSave keeps the last one.
    /// </summary>
    public PrinterDeviceDefinition GetOrCreateDevice(PrinterDeviceSlot slot)
    {
        var product = Devices.FirstOrDefault(x => x.Slot == slot);

        if (product != null)
        {
            return product;
        }

        var name = PrinterDeviceDefinition.CreateDefault(slot);
        Devices.Add(name);
        return name;
    }

    public PrinterDeviceDefinition? FindDevice(PrinterDeviceSlot slot)
    {
        return Devices.FirstOrDefault(x => x.Slot == slot);
    }

    public PrinterDeviceDefinition? FindDeviceForPurpose(PrinterDevicePurpose purpose)
    {
        // Routing can be null after deserialization. It is replaced here so that the lookup does
        // not throw. The result is null when no device holds the routed slot.
        Routing ??= new();

        var product = Routing.GetSlotForPurpose(purpose);

        return FindDevice(product);
    }

    /// <summary>
    /// Normalizes first, so calling this changes the document, including UpdatedAtUtc. Only devices
    /// with a non-blank IP are returned.
    /// </summary>
    public IReadOnlyList<PrinterDeviceDefinition> GetConfiguredDevices()
    {
        NormalizeForSave();

        return Devices
            .Where(x => x.IsDefined)
            .OrderBy(x => x.Slot)
            .ToList();
    }

    public void NormalizeForSave()
    {
        // Version never decreases; a file with a higher version keeps that number.
        Version = Math.Max(CurrentVersion, Version);

        Devices ??= [];
        // Nulls must go before GetOrCreateDevice, whose predicate reads x.Slot and would throw on
        // a null element.
        Devices.RemoveAll(x => x == null);
        Routing ??= new();

        Routing.Validate();

        // Guarantees both slots exist before the list is regrouped below.
        GetOrCreateDevice(PrinterDeviceSlot.Printer1);

        GetOrCreateDevice(PrinterDeviceSlot.Printer2);

        // Duplicate slot entries collapse to the last one in list order, any other slot value is
        // dropped, and the result is sorted by slot.
        Devices = Devices
            .GroupBy(x => x.Slot)
            .Select(x => x.Last())
            .Where(x => x.Slot is PrinterDeviceSlot.Printer1 or PrinterDeviceSlot.Printer2)
            .OrderBy(x => x.Slot)
            .ToList();

        foreach (var device in Devices)
        {
            device.Normalize();
        }

        // Reached only when the JSON explicitly holds the default value, because a missing field
        // keeps the initializer.
        if (CreatedAtUtc == default)
        {
            CreatedAtUtc = DateTimeOffset.UtcNow;
        }

        UpdatedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Throws InvalidOperationException from the first device that fails; the devices before it
    /// have already been normalized in place.
    /// </summary>
    public void ValidateForSave()
    {
        NormalizeForSave();

        foreach (var device in Devices)
        {
            device.ValidateForSave();
        }
    }

    public void Touch()
    {
        UpdatedAtUtc = DateTimeOffset.UtcNow;
    }
}

public sealed class HardwareDeviceStore
{
    /// <summary>
    /// Used only to name quarantine copies; the real location comes from _paths.
    /// </summary>
    public const string FileName = "hardware-devices.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; enums are written
    /// as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };

    private readonly ApplicationDataPaths _paths;

    public HardwareDeviceStore(ApplicationDataPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    public string FilePath => _paths.HardwareDevicesFile;

    public async Task<HardwareDevicesDocument> LoadAsync(CancellationToken cancellationToken = default)
    {
        _paths.EnsureCreated();

        // A missing file is replaced at once by a saved default document.
        if (!File.Exists(FilePath))
        {
            var created = HardwareDevicesDocument.CreateDefault();
            await SaveAsync(created, cancellationToken).ConfigureAwait(false);
            return created;
        }

        try
        {
            var document = await AtomicFileWriter.ReadJsonWithBackupAsync<HardwareDevicesDocument>(
                    FilePath,
                    JsonOptions,
                    cancellationToken)
                .ConfigureAwait(false);

            // Covers a file whose JSON content is the literal null.
            if (document == null)
            {
                document = HardwareDevicesDocument.CreateDefault();
            }

            // Checked before NormalizeForSave, which would repair exactly these cases. Only these
            // conditions trigger a rewrite; other fixes, such as trimming or dropping duplicate
            // slots, stay in memory until the next save.
            var changed = document.Version < HardwareDevicesDocument.CurrentVersion ||
                document.Devices == null || document.Devices.Any(x => x == null ||
                    string.IsNullOrWhiteSpace(x.DeviceId) || x.OriginCalibration == null);

            document.NormalizeForSave();

            if (changed)
            {
                await SaveAsync(document, cancellationToken).ConfigureAwait(false);
            }

            return document;
        }
        catch (JsonException ex)
        {
            TryQuarantineCorruptFile(ex);

            var document = HardwareDevicesDocument.CreateDefault();
            await SaveAsync(document, cancellationToken).ConfigureAwait(false);
            return document;
        }
    }

    public async Task SaveAsync(
        HardwareDevicesDocument document,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);

        _paths.EnsureCreated();

        // Changes the caller's document in place and throws before anything is written if any
        // device fails validation.
        document.ValidateForSave();

        await AtomicFileWriter.WriteJsonAsync(
                FilePath,
                document,
                JsonOptions,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Each call goes through LoadAsync, so it can create or rewrite the file.
    /// </summary>
    public async Task<PrinterDeviceDefinition?> GetDeviceForPurposeAsync(
        PrinterDevicePurpose purpose,
        CancellationToken cancellationToken = default)
    {
        var document = await LoadAsync(cancellationToken).ConfigureAwait(false);

        return document.FindDeviceForPurpose(purpose);
    }

    public async Task<PrinterDeviceDefinition?> GetUsableDeviceForPurposeAsync(
        PrinterDevicePurpose purpose,
        CancellationToken cancellationToken = default)
    {
        var device = await GetDeviceForPurposeAsync(purpose, cancellationToken).ConfigureAwait(false);

        // Null when no device is routed for the purpose, or when that device is disabled, has no
        // IP, or has a port outside 1–65535.
        return device?.IsUsableForPrint == true ? device : null;
    }

    /// <summary>
    /// Writes a copy into BackupRoot named like "hardware-devices.corrupt.20240101_120000.json",
    /// plus a .txt note beside it holding the exception type and message.
    /// </summary>
    private void TryQuarantineCorruptFile(Exception exception)
    {
        var copied = false;

        try
        {
            if (!File.Exists(FilePath))
            {
                return;
            }

            Directory.CreateDirectory(_paths.BackupRoot);

            var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss");

            var corruptCopy = Path.Combine(
                _paths.BackupRoot,
                $"{Path.GetFileNameWithoutExtension(FileName)}.corrupt.{stamp}.json");

            // overwrite is false, so a second failure within the same second throws here, and
            // loading stops rather than overwriting the file with defaults.
            File.Copy(FilePath, corruptCopy, overwrite: false);
            copied = true;

            var noteFile = corruptCopy + ".txt";

            var note =
                "hardware-devices.json okunamadığı için güvenli default donanım ayarı üretildi." +
                Environment.NewLine +
                exception.GetType().FullName +
                Environment.NewLine +
                exception.Message +
                Environment.NewLine;

            // Once the copy exists, a failure while writing the note is swallowed by the filter
            // below.
            File.WriteAllText(noteFile, note);
        }
        catch when (copied)
        {
        }
    }
}

/// <summary>
/// Settings and last known state for one printer slot, persisted inside HardwareDevicesDocument.
/// </summary>
public sealed class PrinterDeviceDefinition
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no dashes, which is the form ValidateForSave requires.
    /// </summary>
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");

    public PrinterDeviceSlot Slot { get; set; }

    public bool IsEnabled { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public int Port { get; set; } = 9100;

    public PrinterDeviceConnectionState LastConnectionState { get; set; }

    public string LastError { get; set; } = string.Empty;

    public DateTimeOffset? LastTestedAtUtc { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public PrinterOriginCalibration OriginCalibration { get; set; } = new();

    /// <summary>
    /// Whether a device is defined depends only on a non-blank IP; the port and the enabled flag
    /// are not considered.
    /// </summary>
    public bool IsDefined =>
        !string.IsNullOrWhiteSpace(IpAddress);

    public bool IsUsableForPrint =>
        IsEnabled &&
        IsDefined &&
        IsValidPort(Port);

    public string EffectiveDisplayName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(DisplayName))
            {
                return Slot switch
                {
                    PrinterDeviceSlot.Printer1 => "Yazıcı 1",
                    PrinterDeviceSlot.Printer2 => "Yazıcı 2",
                    _ => "Yazıcı"
                };
            }

            return DisplayName.Trim();
        }
    }

    /// <summary>
    /// Gives "address:port" with the address trimmed, or an empty string for an undefined device.
    /// </summary>
    public string EndpointText
    {
        get
        {
            if (!IsDefined)
            {
                return string.Empty;
            }

            return $"{IpAddress.Trim()}:{Port}";
        }
    }

    public static PrinterDeviceDefinition CreateDefault(PrinterDeviceSlot slot)
    {
        return new PrinterDeviceDefinition
        {
            DeviceId = Guid.NewGuid().ToString("N"),
            Slot = slot,
            IsEnabled = false,
            DisplayName = slot == PrinterDeviceSlot.Printer1 ? "Yazıcı 1" : "Yazıcı 2",
            IpAddress = string.Empty,
            Port = 9100,
            LastConnectionState = PrinterDeviceConnectionState.Undefined,
            LastError = string.Empty,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Trims the text fields, fills a blank DeviceId and a null calibration, and then applies
    /// different rules for defined and undefined devices. It returns this instance so calls can be
    /// chained.
    /// </summary>
    public PrinterDeviceDefinition Normalize()
    {
        DeviceId = string.IsNullOrWhiteSpace(DeviceId)
            ? Guid.NewGuid().ToString("N")
            : DeviceId.Trim();
        DisplayName = (DisplayName ?? string.Empty).Trim();
        IpAddress = (IpAddress ?? string.Empty).Trim();
        LastError = (LastError ?? string.Empty).Trim();
        OriginCalibration ??= new();
        OriginCalibration.Normalize();

        // An undefined device is forced to disabled, its state is reset to Undefined and any
        // stored error is cleared.
        if (!IsDefined)
        {
            IsEnabled = false;
            // Only non-positive ports are replaced; for example, 0 becomes 9100, while 70000 is
            // left as it is.
            Port = Port <= 0 ? 9100 : Port;
            LastConnectionState = PrinterDeviceConnectionState.Undefined;
            LastError = string.Empty;
            return this;
        }

        if (Port <= 0)
        {
            Port = 9100;
        }

        // A defined device that has never been tested is shown as Offline rather than Undefined.
        if (LastConnectionState == PrinterDeviceConnectionState.Undefined)
        {
            LastConnectionState = PrinterDeviceConnectionState.Offline;
        }

        return this;
    }

    /// <summary>
    /// Normalizes first, so a blank DeviceId gets a new GUID and passes the format check. An
    /// undefined device then skips the port and calibration checks entirely.
    /// </summary>
    public void ValidateForSave()
    {
        Normalize();

        if (!Guid.TryParseExact(DeviceId, "N", out _))
        {
            throw new InvalidOperationException($"{EffectiveDisplayName} kalıcı yazıcı kimliği geçersiz.");
        }

        // Any slot other than the two known values is rejected, even though NormalizeForSave would
        // already have dropped such devices.
        if (Slot is not (PrinterDeviceSlot.Printer1 or PrinterDeviceSlot.Printer2))
        {
            throw new InvalidOperationException($"Geçersiz yazıcı slotu: {Slot}");
        }

        if (!IsDefined)
        {
            return;
        }

        if (!IsValidPort(Port))
        {
            throw new InvalidOperationException(
                $"{EffectiveDisplayName} port değeri 1-65535 arasında olmalıdır. " +
                $"Girilen: {Port}");
        }

        // Calibration is validated only for devices that have an IP address.
        OriginCalibration.Validate();
    }

    private static bool IsValidPort(int port)
    {
        return port >= 1 && port <= 65535;
    }
}

/// <summary>
/// Positional record with value equality; its four values are set only through the constructor.
/// </summary>
public sealed record PrinterOriginCalibrationUnlock(
    string User,
    string Reason,
    DateTimeOffset AtUtc,
    int Revision);

/// <summary>
/// Plain settable class, so the serializer can round-trip it; dimensions are decimals, while Dpi
/// and Revision are integers.
/// </summary>
public sealed class PrinterOriginCalibrationRevision
{
    public int Revision { get; set; }
    public decimal OriginXMm { get; set; }
    public decimal OriginYMm { get; set; }
    public int Dpi { get; set; }
    public string MediaType { get; set; } = string.Empty;
    public decimal LabelWidthMm { get; set; }
    public decimal LabelHeightMm { get; set; }
    public string VerifiedBy { get; set; } = string.Empty;
    public DateTimeOffset VerifiedAtUtc { get; set; }
}
