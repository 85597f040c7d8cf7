using System.Text;

namespace QuaroNex.ViewerCompanion;

/// <summary>
/// A request to open studies in the viewer: one accession, plus any priors,
/// in that order so the study to be read comes first.
/// </summary>
public sealed record ViewerLaunchRequest(
    string Accession,
    IReadOnlyList<string> Priors,
    string? PatientId = null,
    ViewerKind? Viewer = null,
    string? PacsCode = null,
    string? PacsUser = null,
    string? PacsSession = null)
{
    /// <summary>
    /// Every accession the request carries, the current study first,
    /// duplicates removed.
    /// </summary>
    public IReadOnlyList<string> AllAccessions { get; } =
        new[] { Accession }
            .Concat(Priors)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>The comma separated form handed to OpenStudy.</summary>
    public string AccessionList => string.Join(",", AllAccessions);

    // Identifiers of the patient and the PACS session are not written out.
    private bool PrintMembers(StringBuilder builder)
    {
        // Priors appear only as a count, and the patient identifier only as set or none, so a
        // logged request names the study but not the patient.
        builder.Append($"Accession = {Accession}, Priors = {Priors.Count}, PatientId = {(PatientId == null ? "none" : "set")}, ");
        builder.Append($"Viewer = {Viewer}, PacsCode = {PacsCode}, PacsUser = {(PacsUser == null ? "none" : "set")}, ");
        builder.Append($"PacsSession = {(PacsSession == null ? "none" : "set")}");
        // Returning true tells the record's generated ToString that members were written, so it
        // adds a space before the closing brace.
        return true;
    }
}

/// <summary>
/// The outcome of reading a viewer URL.  A URL arrives from a browser that
/// cannot show a failure, so the parser never throws on input the user chose.
/// </summary>
public readonly record struct ViewerUrlParseResult(ViewerLaunchRequest? Request, string? Error)
{
    /// <summary>True when a request was read.</summary>
    public bool IsValid => Request is not null;
}
