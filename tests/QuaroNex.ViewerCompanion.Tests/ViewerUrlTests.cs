/*
 * Checks ViewerUrl.Parse on a complete link and on links that each break one rule, where the
 * refusal message must match exactly. Also checks the log form of a link, which masks the
 * IntelePACS user and session values and can be cut to a length.
 */
namespace QuaroNex.ViewerCompanion.Tests;

public class ViewerUrlTests
{
    [Fact]
    public void A_full_link_is_read()
    {
        // The surrounding quotes are stripped before parsing.
        var parsed = ViewerUrl.Parse("\"quaronex-viewer://open?accession=A1&prior=P1&prior=A1&patient=PAT1" +
                                     "&viewer=inteleviewer&pacs=north&user=bob&session=abcdef01\"");

        var request = parsed.Request!;
        Assert.Equal("A1", request.Accession);
        // Priors follow the accession, and prior=A1 is dropped as a repeat of it, leaving "A1,P1".
        Assert.Equal("A1,P1", request.AccessionList);
        Assert.Equal("PAT1", request.PatientId);
        Assert.Equal(ViewerKind.InteleViewer, request.Viewer);
        Assert.Equal("north", request.PacsCode);
        Assert.Equal("bob", request.PacsUser);
        Assert.Equal("abcdef01", request.PacsSession);
    }

    [Theory]
    [InlineData("", "No launch URL was given.")]
    [InlineData("\"\"", "No launch URL was given.")]
    [InlineData("https://open?accession=A1", "The URL is not a quaronex-viewer link.")]
    [InlineData("quaronex-viewer://open?accession=A1#top", "The launch URL must not carry a fragment.")]
    [InlineData("quaronex-viewer://show?accession=A1", "Unknown action 'show'. Only 'open' is supported.")]
    [InlineData("quaronex-viewer://open?viewer=voyager", "The launch URL has no accession.")]
    [InlineData("quaronex-viewer://open?accession=A%201", "'accession' is not a valid accession number.")]
    [InlineData("quaronex-viewer://open?accession=A1&accession=A2", "Only one accession is allowed.")]
    [InlineData("quaronex-viewer://open?accession=A1&pacs=north", "A launch URL that names a PACS must also name the viewer.")]
    [InlineData("quaronex-viewer://open?accession=A1&viewer=voyager&user=bob&session=abcdef01",
        "Only a launch URL for InteleViewer may carry an IntelePACS user name or session.")]
    [InlineData("quaronex-viewer://open?accession=A1&viewer=inteleviewer&user=bob",
        "A launch URL must carry the IntelePACS user name and session together, or neither.")]
    [InlineData("quaronex-viewer://open?accession=A1&prior=1&prior=2&prior=3&prior=4&prior=5&prior=6&prior=7&prior=8&prior=9&prior=10&prior=11",
        "At most 10 prior studies are allowed.")]
    public void A_bad_link_is_refused_with_its_reason(string link, string reason)
    {
        var parsed = ViewerUrl.Parse(link);

        Assert.False(parsed.IsValid);
        Assert.Equal(reason, parsed.Error);
    }

    [Fact]
    public void The_log_form_masks_the_user_and_session_and_is_cut()
    {
        // "Session" has a capital S yet is masked as well, so the key match ignores case; the
        // fragment stays in the log form.
        const string link = "quaronex-viewer://open?accession=A1&user=bob&Session=abcdef01#f";

        Assert.Equal("quaronex-viewer://open?accession=A1&user=***&Session=***#f", ViewerUrl.ForLog(link));
        // The second argument cuts the output to 22 characters, which ends it just after "open".
        Assert.Equal("quaronex-viewer://open", ViewerUrl.ForLog(link, 22));
    }
}
