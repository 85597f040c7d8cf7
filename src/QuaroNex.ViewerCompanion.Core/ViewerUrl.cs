/*
 * Turns a companion link into a ViewerLaunchRequest or refuses it with a localized reason, and
 * gives a masked, shortened copy of any link for logs. Parse cleans the raw text, checks the whole
 * URI shape, then reads query pairs one at a time into single-use slots plus a list of priors, and
 * finally applies rules that span parameters. ViewerFromLink serves Parse for the viewer
 * parameter, and Refuse builds every failure result.
 */
using System.Text.RegularExpressions;

namespace QuaroNex.ViewerCompanion;

public static class ViewerUrl
{
    /// <summary>
    /// Compared without regard to case, both as a text prefix and against the parsed Uri scheme.
    /// </summary>
    public const string Scheme = "quaronex-viewer";
    public const string OpenAction = "open";
    /// <summary>
    /// A link may carry up to this many prior parameters; the next one is refused.
    /// </summary>
    public const int MaxPriors = 10;
    /// <summary>
    /// Measured on the text after trimming spaces and quotes.
    /// </summary>
    public const int MaxUrlLength = 2048;

    // Letters and digits first, then letters, digits and . _ -, at most 64 characters.
    public static readonly Regex AccessionPattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$",
        RegexOptions.CultureInvariant);

    // Letters and digits first, then letters, digits and . _ -, at most 59 characters.
    public static readonly Regex PatientIdPattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._-]{0,58}$",
        RegexOptions.CultureInvariant);

    // Lower case letters, digits and hyphens, at most 32 characters.
    public static readonly Regex PacsCodePattern = new(
        @"^[a-z0-9][a-z0-9-]{0,31}$",
        RegexOptions.CultureInvariant);

    // Letters, digits and the . _ - @ + separators, at most 100 characters.
    public static readonly Regex PacsUserPattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._@+-]{0,99}$",
        RegexOptions.CultureInvariant);

    // Hexadecimal only, 8 to 128 characters.
    public static readonly Regex PacsSessionPattern = new(
        @"^[0-9A-Fa-f]{8,128}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Parameter names whose values ForLog hides, matched without regard to case after decoding and
    /// trimming.
    /// </summary>
    private static readonly string[] SecretKeys = { "user", "session" };

    /// <summary>
    /// Exact, case-sensitive match, so "Voyager" yields null, which Parse reports as a bad viewer.
    /// </summary>
    public static ViewerKind? ViewerFromLink(string value)
    {
        switch (value)
        {
            case "voyager": return ViewerKind.Voyager;
            case "inteleviewer": return ViewerKind.InteleViewer;
            default: return null;
        }
    }

    // The checks are exact on purpose: nothing is forgotten or silently ignored.
    public static ViewerUrlParseResult Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return Refuse(Messages.Get("url_none"));
        // Removes spaces, then every surrounding double quote, then spaces again, so a pasted link
        // wrapped as " "link" " comes out bare; quotes inside the link stay.
        string text = raw.Trim().Trim('"').Trim();
        if (text.Length == 0)
            return Refuse(Messages.Get("url_none"));
        if (text.Length > MaxUrlLength)
            return Refuse(Messages.Get("url_too_long"));
        // A cheap prefix check before Uri parsing, so links of other schemes get their own
        // message.
        if (!text.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
            return Refuse(Messages.Get("url_not_scheme", Scheme));

        // A URL that fails to parse is refused outright.
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
            return Refuse(Messages.Get("url_invalid"));
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return Refuse(Messages.Get("url_credentials"));
        // Any explicit port in the link is refused.
        if (!uri.IsDefaultPort)
            return Refuse(Messages.Get("url_port"));
        if (!string.IsNullOrEmpty(uri.Fragment))
            return Refuse(Messages.Get("url_fragment"));
        if (!string.Equals(uri.Host, OpenAction, StringComparison.OrdinalIgnoreCase))
            return Refuse(Messages.Get("url_unknown_action", uri.Host, OpenAction));
        // Nothing may follow the action except a single slash before the query.
        if (uri.AbsolutePath != "" && uri.AbsolutePath != "/")
            return Refuse(Messages.Get("url_path"));

        string query = uri.Query;
        // Query includes its leading '?', so a bare '?' or no query at all means there is no
        // accession.
        if (query.Length <= 1)
            return Refuse(Messages.Get("url_no_accession"));
        string body = query.Substring(1);

        string? accession = null;
        string? patientId = null;
        ViewerKind? viewer = null;
        string? pacs = null;
        string? pacsUser = null;
        string? pacsSession = null;
        var priors = new List<string>();
        // Splitting on the raw '&' happens before decoding, so an encoded %26 stays inside its
        // value.
        foreach (string pair in body.Split('&'))
        {
            // Doubled or trailing '&' produce an empty pair and are refused.
            if (pair.Length == 0)
                return Refuse(Messages.Get("url_empty_param"));
            int equals = pair.IndexOf('=');
            // -1 means no '=', 0 means an empty name; an empty value passes here but fails every
            // later pattern or the viewer lookup.
            if (equals <= 0)
                return Refuse(Messages.Get("url_param_name_value"));
            string rawName = pair.Substring(0, equals);
            string rawValue = pair.Substring(equals + 1);
            string name, value;
            try
            {
                // Names are decoded too, so a percent-encoded name is matched in its decoded form;
                // '+' is not turned into a space.
                name = Uri.UnescapeDataString(rawName);
                value = Uri.UnescapeDataString(rawValue);
            }
            catch (UriFormatException)
            {
                return Refuse(Messages.Get("url_bad_encoding"));
            }

            // Names are compared case-sensitively, so "Patient" falls through to the accession
            // check below.
            if (name == "patient")
            {
                // Unlike the other single-use slots, the value is checked before the duplicate, so
                // a second, malformed patient is reported as malformed.
                if (!PatientIdPattern.IsMatch(value))
                    return Refuse(Messages.Get("url_bad_patient"));
                if (patientId != null)
                    return Refuse(Messages.Get("url_one_patient"));
                patientId = value;
                continue;
            }
            if (name == "viewer")
            {
                if (viewer != null)
                    return Refuse(Messages.Get("url_one_viewer"));
                viewer = ViewerFromLink(value);
                if (viewer == null)
                    return Refuse(Messages.Get("url_bad_viewer"));
                continue;
            }
            if (name == "pacs")
            {
                if (pacs != null)
                    return Refuse(Messages.Get("url_one_pacs"));
                if (!PacsCodePattern.IsMatch(value))
                    return Refuse(Messages.Get("url_bad_pacs"));
                pacs = value;
                continue;
            }
            if (name == "user")
            {
                if (pacsUser != null)
                    return Refuse(Messages.Get("url_one_pacs_user"));
                if (!PacsUserPattern.IsMatch(value))
                    return Refuse(Messages.Get("url_bad_pacs_user"));
                pacsUser = value;
                continue;
            }
            if (name == "session")
            {
                if (pacsSession != null)
                    return Refuse(Messages.Get("url_one_pacs_session"));
                if (!PacsSessionPattern.IsMatch(value))
                    return Refuse(Messages.Get("url_bad_pacs_session"));
                pacsSession = value;
                continue;
            }

            // Every name not handled above, unknown ones included, must carry an accession-shaped
            // value first; an unknown name with a bad value is reported as a bad accession naming
            // that parameter.
            if (!AccessionPattern.IsMatch(value))
                return Refuse(Messages.Get("url_bad_accession", name));
            switch (name)
            {
                case "accession":
                    if (accession != null)
                        return Refuse(Messages.Get("url_one_accession"));
                    accession = value;
                    break;
                case "prior":
                    // Repeated priors are kept; with MaxPriors at 10, the eleventh prior is
                    // refused.
                    if (priors.Count >= MaxPriors)
                        return Refuse(Messages.Get("url_max_priors", MaxPriors));
                    priors.Add(value);
                    break;
                default:
                    return Refuse(Messages.Get("url_unknown_param", name));
            }
        }
        if (accession == null)
            return Refuse(Messages.Get("url_no_accession"));
        // Rules across parameters run only after every pair is read, so their order in the link
        // does not matter.
        if (pacs != null && viewer == null)
            return Refuse(Messages.Get("url_pacs_without_viewer"));
        if (pacsUser != null || pacsSession != null)
        {
            // Also refuses when no viewer was given at all, since null differs from InteleViewer.
            if (viewer != ViewerKind.InteleViewer)
                return Refuse(Messages.Get("url_pacs_session_needs_inteleviewer"));
        }
        // User and session must come together: user=reader1 with no session is refused, as is a
        // session alone.
        if ((pacsUser == null) != (pacsSession == null))
            return Refuse(Messages.Get("url_pacs_user_and_session"));

        // A null reason marks success.
        return new ViewerUrlParseResult(
            new ViewerLaunchRequest(accession, priors, patientId, viewer, pacs,
                pacsUser, pacsSession),
            null);
    }

    // The link with the user and session values masked, cut to maxLength.
    public static string ForLog(string raw, int maxLength = 200)
    {
        // Only the text between '?' and the first '#' after it is rewritten; the part before it
        // and any fragment are kept as they are.
        string text = raw ?? "";
        int query = text.IndexOf('?');
        if (query >= 0)
        {
            int end = text.IndexOf('#', query);
            string[] pairs = (end < 0
                ? text.Substring(query + 1)
                : text.Substring(query + 1, end - (query + 1)))
                .Split('&');
            for (int i = 0; i < pairs.Length; i++)
            {
                int equals = pairs[i].IndexOf('=');
                string name = equals < 0 ? pairs[i] : pairs[i].Substring(0, equals);
                string decoded;
                try { decoded = Uri.UnescapeDataString(name).Trim(); }
                catch (UriFormatException) { decoded = name; }
                // The original, undecoded name is kept and only the value is replaced; a bare
                // "session" without '=' becomes "session=***".
                if (SecretKeys.Contains(decoded, StringComparer.OrdinalIgnoreCase))
                    pairs[i] = name + "=***";
            }
            text = text.Substring(0, query + 1) + string.Join("&", pairs) +
                   (end < 0 ? "" : text.Substring(end));
        }
        // Cutting happens after masking, so the kept prefix never holds a user or session value.
        return text.Length <= maxLength ? text : text.Substring(0, maxLength);
    }

    /// <summary>
    /// Every refusal carries a null request and the message to show.
    /// </summary>
    private static ViewerUrlParseResult Refuse(string reason) => new(null, reason);
}
