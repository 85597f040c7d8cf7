/*
 * Runs UpdateChecker against a fake HTTP server, with an Ed25519 key pair made fresh for each
 * test. OfferFor builds the server's JSON offer from the served file as it is at that moment: its
 * SHA-256 checksum and a signature over its bytes. The tests cover up-to-date answers, a download
 * that is verified and stored, refusals over a bad signature, a changed file, a foreign host or
 * plain http, and a report-only result. Dotted version ordering and the once-only updated marker
 * are also checked.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace QuaroNex.ViewerCompanion.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// A unique temp folder per test; a refused download must never create it.
    /// </summary>
    private readonly string _downloads = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly FakeUpdateServer _server = new() { File = new byte[] { 77, 90, 1, 2, 3 } };
    private readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());

    public void Dispose()
    {
        if (Directory.Exists(_downloads)) Directory.Delete(_downloads, true);
    }

    /// <summary>
    /// The test's public key, passed to the checker as its last argument.
    /// </summary>
    private string PublicKey => Convert.ToBase64String(_key.GeneratePublicKey().GetEncoded());

    /// <summary>
    /// Signs the whole file in one block and returns the signature as base64, the form the offer
    /// carries.
    /// </summary>
    private static string Sign(byte[] file, Ed25519PrivateKeyParameters key)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(file, 0, file.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>
    /// The checksum is uppercase hex with the dashes removed, and both it and the default signature
    /// come from _server.File at call time, so changing the file afterwards breaks both.
    /// </summary>
    private string OfferFor(string version, string url = FakeUpdateServer.FileUrl, string? signature = null) =>
        $"{{\"version\":\"{version}\",\"downloadUrl\":\"{url}\",\"checksumType\":\"sha256\"," +
        $"\"checksum\":\"{BitConverter.ToString(SHA256.Create().ComputeHash(_server.File)).Replace("-", "")}\"," +
        $"\"signature\":\"{signature ?? Sign(_server.File, _key)}\",\"releaseNotes\":\"\",\"isMandatory\":false}}";

    // The settings name no server, so the check goes to UpdateConfig's; the key is the test's own.
    private UpdateResult Check(string? settingsKey = null) =>
        new UpdateChecker(new HttpClient(_server), NullLaunchLog.Instance,
                          new CompanionSettings { UpdatePublicKey = settingsKey ?? "" }, "0.2.0", _downloads, PublicKey)
            .CheckAsync().GetAwaiter().GetResult();

    [Fact]
    public void Nothing_newer_is_up_to_date()
    {
        var noOffer = Check();
        _server.Offer = OfferFor("0.2.0.0");
        var same = Check();

        Assert.Equal(UpdateStatus.UpToDate, noOffer.Status);
        Assert.Equal(UpdateStatus.UpToDate, same.Status);
        // The check URL carries the current version, platform and arch as query values.
        Assert.Equal(UpdateConfig.DefaultBaseUrl + "/api/releases/viewer-companion/check?current_version=0.2.0&platform=windows&arch=x86",
                     _server.Asked[0].AbsoluteUri);
    }

    [Fact]
    public void A_newer_signed_build_is_downloaded_verified_and_stored()
    {
        _server.Offer = OfferFor("0.3.0");

        var result = Check();

        Assert.Equal(UpdateStatus.Ready, result.Status);
        Assert.Equal(_downloads, Path.GetDirectoryName(result.FilePath));
        Assert.Equal(_server.File, File.ReadAllBytes(result.FilePath!));
    }

    [Fact]
    public void A_build_that_does_not_match_its_offer_is_refused_and_not_stored()
    {
        // The checksum is right, but the signature comes from a different random key.
        _server.Offer = OfferFor("0.3.0", signature: Sign(_server.File, new Ed25519PrivateKeyParameters(new SecureRandom())));
        var otherSigner = Check();
        _server.Offer = OfferFor("0.3.0");
        // The offer was built for the old bytes, so the served file no longer matches its checksum
        // or signature.
        _server.File = new byte[] { 77, 90, 1, 2, 4 };
        var changedFile = Check();

        Assert.Equal(UpdateStatus.Failed, otherSigner.Status);
        Assert.Equal(UpdateStatus.Failed, changedFile.Status);
        Assert.False(Directory.Exists(_downloads));
    }

    [Theory]
    [InlineData("https://downloads.elsewhere.example/QuaroNex.ViewerCompanion.exe")]
    [InlineData("http://api.viewer-updates.example/files/QuaroNex.ViewerCompanion.exe")]
    public void A_download_elsewhere_or_over_http_is_refused(string url)
    {
        _server.Offer = OfferFor("0.3.0", url);

        var result = Check();

        Assert.Equal(UpdateStatus.Failed, result.Status);
        // Only the check request was made; the refused URL was never fetched.
        Assert.Single(_server.Asked);
    }

    [Fact]
    public void Without_a_usable_key_an_update_is_only_reported()
    {
        _server.Offer = OfferFor("0.3.0");

        // The settings key is not a usable key, and the result is only a report even though the
        // checker also holds the test key. Nothing is fetched.
        var result = Check(settingsKey: "not a key");

        Assert.Equal(UpdateStatus.ReportOnly, result.Status);
        Assert.Single(_server.Asked);
    }

    [Fact]
    public void Versions_compare_as_dotted_numbers()
    {
        // Versions compare part by part as numbers: 2 > 1 decides the first case, missing parts
        // count as zero, and a non-numeric suffix fails parsing.
        Assert.True(VersionOrder.Compare("1.2", "1.1.9") > 0);
        Assert.Equal(0, VersionOrder.Compare("1.2", "1.2.0.0"));
        Assert.False(VersionOrder.TryParse("1.2-beta", out _));
    }

    [Fact]
    public void The_updated_note_is_taken_once_and_only_by_the_version_asked_for()
    {
        // The marker sits in the real log folder, so the finally block removes it even when an
        // assertion fails.
        string marker = Path.Combine(Directory.CreateDirectory(FileLaunchLog.DefaultDirectory).FullName, "updated.txt");
        File.WriteAllText(marker, "0.3.0");
        try
        {
            // Asking with a different version returns null and leaves the marker in place for the
            // matching call, which takes it.
            Assert.Null(UpdateRunner.TakeUpdatedMarker("0.2.0"));
            Assert.Equal("0.3.0", UpdateRunner.TakeUpdatedMarker("0.3.0"));
            Assert.Null(UpdateRunner.TakeUpdatedMarker("0.3.0"));
        }
        finally
        {
            File.Delete(marker);
        }
    }
}
