namespace QuaroNex.ViewerCompanion;

/// <summary>
/// Drives Voyager's <c>VoyagerClient</c> OCX.
/// </summary>
/// <remarks>
/// Every call is late-bound through <c>dynamic</c>: the member is looked up by name on the live
/// control at the call, and the arguments go as given, so <c>OpenStudy(string, string)</c> sends
/// exactly two strings.
/// </remarks>
internal sealed class VoyagerAxClient : IViewerClient, IDisposable
{
    /// <summary>Kept as a constant beside the code that uses it.</summary>
    public const string ClassId = "66593DEE-16FE-491E-86B9-A38E3D3A3419";

    // One hidden form per client, created in the constructor.
    private readonly Form _form;
    private readonly VoyagerAxHost _host;
    private readonly object _ocx;

    public VoyagerAxClient()
    {
        try
        {
            // Host the control on a form that is shown off-screen and fully transparent —
            // AxHost needs a real ActiveX site, but the user must not see a window.
            _form = new Form {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                ShowIcon = false,
                StartPosition = FormStartPosition.Manual,
                Location = new System.Drawing.Point(-32000, -32000),
                Size = new System.Drawing.Size(1, 1),
                Opacity = 0
            };
            _host = new VoyagerAxHost();
            // BeginInit and EndInit bracket the add so the control finishes initialising once it
            // is sited on the form.
            _host.BeginInit();
            _form.Controls.Add(_host);
            _host.EndInit();
            // Showing the form creates the window handles, and with them the control. GetOcx
            // returns null until then, which the next step turns into a failure.
            _form.Show();

            _ocx = _host.GetOcx()
                ?? throw new InvalidOperationException("The control did not start.");
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                       or InvalidOperationException
                                       or System.Runtime.InteropServices.InvalidComObjectException
                                       or PlatformNotSupportedException)
        {
            // Name the real fault: a missing or broken control is not a lost connection.
            Dispose();
            throw new ViewerUnavailableException(Messages.Get("ax_unavailable"), ex);
        }
    }

    /// <summary>
    /// The conversion to float is resolved at run time, so a result that cannot convert throws
    /// here.
    /// </summary>
    public float GetVersion() => (float)((dynamic)_ocx).GetVersion();

    public void Logon(string userName, string password) => ((dynamic)_ocx).Logon(userName, password);

    public void Show() => ((dynamic)_ocx).Show();

    public void OpenStudy(string accessionList, string location) => ((dynamic)_ocx).OpenStudy(accessionList, location);

    public void Dispose()
    {
        // The nested finally disposes the form even when disposing the host throws. The null
        // checks matter because the constructor's catch calls this while fields may still be
        // unassigned.
        try { _host?.Dispose(); }
        finally { _form?.Dispose(); }
    }

    /// <summary>
    /// <c>AxHost</c> wants a type to instantiate, so this exists only to carry <see cref="ClassId"/>.
    /// </summary>
    private sealed class VoyagerAxHost : AxHost
    {
        public VoyagerAxHost() : base(ClassId) { }
    }
}
