using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// How this computer opens studies, read from the companion's settings.json beside its log.
/// Without the file, studies open in Voyager, which the launcher logs on to itself.
/// </summary>
public sealed record CompanionSettings
{
    public static string DefaultPath { get; } = Path.Combine(FileLaunchLog.DefaultDirectory, "settings.json");

    /// <summary>
    /// Names match in any case, so "startTimeout" and "StartTimeout" both bind; enums may be
    /// written by name, e.g. "viewer": "InteleViewer".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public ViewerKind Viewer { get; init; } = ViewerKind.Voyager;
    public string InteleBrowserUrl { get; init; } = "";
    public InteleViewerLaunchMode InteleViewerLaunch { get; init; } = InteleViewerLaunchMode.Web;
    public string InteleViewerBaseUrl { get; init; } = "";
    public string InteleViewerUsername { get; init; } = "";
    public LogonMode Logon { get; init; } = LogonMode.Auto;
    /// <summary>
    /// In the file a TimeSpan is a string such as "00:01:00"; an absent value gives 60 seconds.
    /// </summary>
    public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public string AcquisitionLocation { get; init; } = "";
    public string VoyagerPath { get; init; } = "";
    public string UpdateBaseUrl { get; init; } = "";
    public string UpdatePublicKey { get; init; } = "";

    /// <summary>The PACS this computer is paired with, each with the viewer that opens it.</summary>
    public IReadOnlyList<PacsPairing> Pacs { get; init; } = [];

    /// <summary>The pairing for a PACS code, or null when the code is absent or not paired.</summary>
    public PacsPairing? FindPacs(string? code) =>
        code == null ? null : Pacs.FirstOrDefault(pairing => string.Equals(pairing.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>The settings in the file; the defaults when there is none, or when it cannot be
    /// read, which is logged.</summary>
    public static CompanionSettings Load(ILaunchLog log, string? path = null)
    {
        path ??= DefaultPath;
        // A missing file is the normal case, so it is not logged.
        if (!File.Exists(path)) return new CompanionSettings();
        try
        {
            // A file holding only "null" also gives the defaults. Only JSON, I/O and access
            // failures fall back; any other exception reaches the caller.
            return JsonSerializer.Deserialize<CompanionSettings>(File.ReadAllText(path), Options) ?? new CompanionSettings();
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            log.Error($"The settings in {path} could not be read; using the defaults", error);
            return new CompanionSettings();
        }
    }
}

/// <summary>A PACS this computer is set up for, and how its studies are opened.</summary>
public sealed record PacsPairing
{
    public string Code { get; init; } = "";
    /// <summary>
    /// An omitted Viewer or InteleViewerLaunch takes the first enum value: Voyager, and Web.
    /// </summary>
    public ViewerKind Viewer { get; init; }
    public string InteleBrowserUrl { get; init; } = "";
    public InteleViewerLaunchMode InteleViewerLaunch { get; init; }
    public string InteleViewerBaseUrl { get; init; } = "";
    public string InteleViewerUsername { get; init; } = "";
}
