/*
 * Checks an update server for a newer companion build and saves it to disk only after validating
 * the offer and verifying the package. CheckAsync fetches the offer, UpdateOfferParser.Parse
 * validates its fields and host, and VersionOrder.Compare decides whether it is newer. If the
 * configured public key decodes, DownloadAndVerifyAsync streams the package under a size cap and
 * VerifyAndStore checks its SHA-256 and Ed25519 signature before writing it. Cleanup runs
 * separately and deletes other files from the same download directory.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuaroNex.ViewerCompanion;

public sealed record UpdateOffer(
   string Version,
   string DownloadUrl,
   string Checksum,
   string Signature,
   string ReleaseNotes,
   bool IsMandatory);

public sealed record UpdateResult(
   UpdateStatus Status,
   string Message,
   UpdateOffer? Offer = null,
   string? FilePath = null);

/// <summary>Parses and validates a release offer before anything is downloaded.</summary>
public static class UpdateOfferParser
{
   static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

   /// <summary>
   /// Mirrors the JSON body. ChecksumType, ReleaseNotes and IsMandatory are nullable so that absent
   /// fields can fall back to sha256, an empty string and false when the offer is built.
   /// </summary>
   sealed record Wire(
      string Version,
      string DownloadUrl,
      string Checksum,
      string? ChecksumType,
      string Signature,
      string? ReleaseNotes,
      bool? IsMandatory);

   /// <summary>baseUrl is the configured API base; an offer naming another host is
   /// refused.</summary>
   public static UpdateOffer? Parse(string json, string baseUrl, out string error)
   {
      // Left empty on success, so callers should test the returned offer rather than this string.
      error = "";
      Wire? wire;
      try
      {
         wire = JsonSerializer.Deserialize<Wire>(json, Options);
      }
      catch (JsonException)
      {
         error = "the offer is not valid JSON";
         return null;
      }
      if (wire is null)
      {
         error = "the offer is empty";
         return null;
      }
      // The version is validated here so that CheckAsync can compare it without a further parse
      // check.
      if (!VersionOrder.TryParse(wire.Version, out _))
      {
         error = "the offered version is not a dotted number";
         return null;
      }
      // A missing checksum type counts as sha256, so only an explicit non-sha256 value is refused.
      if (!string.Equals(wire.ChecksumType ?? "sha256", "sha256", StringComparison.OrdinalIgnoreCase))
      {
         error = "only sha256 checksums are accepted";
         return null;
      }
      var checksum = (wire.Checksum ?? "").Trim();
      // A SHA-256 digest is 32 bytes, which is 64 hex characters. Either letter case passes here,
      // and the digest is lowercased below to match VerifyAndStore's lowercased hash.
      if (checksum.Length != 64 || !checksum.All(Uri.IsHexDigit))
      {
         error = "the checksum is not a 64-character SHA-256 digest";
         return null;
      }
      if (string.IsNullOrWhiteSpace(wire.Signature) || wire.Signature.Length > 512)
      {
         error = "the offer carries no signature";
         return null;
      }
      // UserInfo is the part of the address before "@" (for example "user:pass@"). Any such part
      // is refused along with non-https schemes.
      if (!Uri.TryCreate(wire.DownloadUrl, UriKind.Absolute, out var download)
          || download.Scheme != Uri.UriSchemeHttps
          || download.UserInfo.Length > 0)
      {
         error = "the download address must be https";
         return null;
      }
      if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
          || !string.Equals(download.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase))
      {
         error = "the download address is not on the update server's host";
         return null;
      }
      // AbsoluteUri gives the normalised form of the parsed address, and that form is the one
      // later downloaded.
      return new UpdateOffer(
         wire.Version,
         download.AbsoluteUri,
         checksum.ToLowerInvariant(),
         wire.Signature.Trim(),
         wire.ReleaseNotes ?? "",
         wire.IsMandatory ?? false);
   }
}

/// <summary>Dotted-number version ordering. Two and three part versions are first-class:
/// "1.2" is newer than "1.1.9" and equal to "1.2.0.0".</summary>
public static class VersionOrder
{
   public static bool TryParse(string? text, out Version version)
   {
      // On failure the caller still receives a two-part 0.0 version rather than a null.
      version = new Version(0, 0);
      if (string.IsNullOrWhiteSpace(text) || text.Length > 32)
         return false;
      var parts = text.Split('.');
      if (parts.Length is < 1 or > 4)
         return false;
      // Each part must be 1 to 9 ASCII digits. Nine digits are at most 999,999,999, which fits in
      // an int, so int.Parse below cannot overflow.
      if (parts.Any(p => p.Length == 0 || p.Length > 9 || !p.All(char.IsAsciiDigit)))
         return false;
      int[] numbers = [.. parts.Select(int.Parse), .. Enumerable.Repeat(0, 4)];
      version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
      return true;
   }

   public static int Compare(string? a, string? b)
   {
      // Parse results are not checked here. An unparsed input compares using the 0.0 value set by
      // TryParse.
      TryParse(a, out var va);
      TryParse(b, out var vb);
      return va.CompareTo(vb);
   }
}

/// <summary>Ed25519 verification. An invalid key makes the update check report-only
/// rather than download.</summary>
public static class Ed25519Verifier
{
   /// <summary>Accepts the given number of raw bytes as hex or base64.</summary>
   public static byte[]? DecodeKey(string? text, int length)
   {
      var trimmed = (text ?? "").Trim();
      try
      {
         // Hex is tried first: for a 32-byte key, exactly 64 hex characters are decoded as hex.
         // Anything else must be base64 that decodes to exactly the requested number of bytes.
         if (trimmed.Length == length * 2 && trimmed.All(Uri.IsHexDigit))
            return Convert.FromHexString(trimmed);
         var bytes = Convert.FromBase64String(trimmed);
         return bytes.Length == length ? bytes : null;
      }
      catch (FormatException)
      {
         return null;
      }
   }

   public static bool Verify(byte[] data, string signature, string publicKey)
   {
      // Ed25519 public keys are 32 bytes and signatures are 64 bytes. A wrong length from either
      // decode ends the check as a failed verification.
      var key = DecodeKey(publicKey, 32);
      var sig = DecodeKey(signature, 64);
      if (key is null || sig is null)
         return false;
      try
      {
         var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
         verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(key, 0));
         verifier.BlockUpdate(data, 0, data.Length);
         return verifier.VerifySignature(sig);
      }
      catch (Exception ex) when (ex is ArgumentException or Org.BouncyCastle.Crypto.CryptoException)
      {
         return false;
      }
   }
}

/// <summary>
/// Checks for a newer companion build, downloads it, and verifies the download against the
/// checksum and signature advertised by the update server. Never installs.
/// </summary>
public sealed class UpdateChecker
{
   readonly HttpClient _http;
   readonly ILaunchLog _log;
   readonly string _baseUrl;
   readonly string _publicKey;
   readonly string _currentVersion;
   readonly string _downloadDirectory;

   public UpdateChecker(HttpClient http, ILaunchLog log, CompanionSettings settings,
                        string currentVersion, string? downloadDirectory = null,
                        string? builtInPublicKey = null)
   {
      _http = http;
      _log = log;
      // The trailing slash is removed so that appending "/api/..." does not produce a double
      // slash.
      _baseUrl = (settings.UpdateBaseUrl.Length > 0 ? settings.UpdateBaseUrl : UpdateConfig.DefaultBaseUrl).TrimEnd('/');
      // The release public key is built into the binary; the settings field only supplies an override.
      _publicKey = settings.UpdatePublicKey.Length > 0 ? settings.UpdatePublicKey : builtInPublicKey ?? UpdateConfig.UpdatePublicKey;
      _currentVersion = currentVersion;
      _downloadDirectory = downloadDirectory ?? UpdateConfig.DefaultDownloadDirectory;
   }

   public async Task<UpdateResult> CheckAsync(CancellationToken cancel = default)
   {
      try
      {
         var url = _baseUrl + "/api/releases/viewer-companion/check?current_version="
                   + Uri.EscapeDataString(_currentVersion) + "&platform=windows&arch=x86";
         using var response = await _http.GetAsync(url, cancel).ConfigureAwait(false);
         // A 204 reply means the server has nothing to offer. It is checked before
         // EnsureSuccessStatusCode, which would accept it as a success anyway.
         if (response.StatusCode == HttpStatusCode.NoContent)
            return new UpdateResult(UpdateStatus.UpToDate, "No update available");
         response.EnsureSuccessStatusCode();

         var body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
         // The length cap counts characters of the body after it has been read.
         if (body.Length > 64 * 1024)
            return Fail("the offer is too large");

         var offer = UpdateOfferParser.Parse(body, _baseUrl, out var error);
         if (offer is null)
            return Fail("offer rejected: " + error);
         // An offer equal to or older than the current version is reported as up to date, not as a
         // failure.
         if (VersionOrder.Compare(offer.Version, _currentVersion) <= 0)
            return new UpdateResult(UpdateStatus.UpToDate,
               "Offered version " + offer.Version + " is not newer than " + _currentVersion);

         // The key is checked before downloading. If it does not decode, nothing is fetched and
         // the offer is returned for display only.
         if (Ed25519Verifier.DecodeKey(_publicKey, 32) is null)
         {
            _log.Info("Update " + offer.Version + " is available but no valid update public key is configured; not installing");
            return new UpdateResult(UpdateStatus.ReportOnly,
               "Update " + offer.Version + " available; no update public key, so it is not installed", offer);
         }

         var path = await DownloadAndVerifyAsync(offer, cancel).ConfigureAwait(false);
         if (path is null)
            return Fail("download failed verification");
         return new UpdateResult(UpdateStatus.Ready, "Update " + offer.Version + " downloaded and verified", offer, path);
      }
      catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException or JsonException)
      {
         _log.Error("Update check failed", ex);
         return new UpdateResult(UpdateStatus.Failed, "Update check failed: " + ex.Message);
      }
   }

   UpdateResult Fail(string reason)
   {
      _log.Error("Update refused: " + reason, null);
      return new UpdateResult(UpdateStatus.Failed, "Update refused: " + reason);
   }

   async Task<string?> DownloadAndVerifyAsync(UpdateOffer offer, CancellationToken cancel)
   {
      const long limit = UpdateConfig.MaxDownloadBytes;
      using var response = await _http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancel)
                                      .ConfigureAwait(false);
      response.EnsureSuccessStatusCode();
      // When the server sends Content-Length, an oversized package is refused before any body is
      // read. The loop below enforces the same limit for responses with no length or a wrong one.
      if (response.Content.Headers.ContentLength is > limit)
      {
         _log.Error("Update file is larger than allowed", null);
         return null;
      }
      byte[] bytes;
      using (var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
      {
         using var buffer = new MemoryStream();
         var chunk = new byte[81920];
         int read;
         while ((read = await stream.ReadAsync(chunk, cancel).ConfigureAwait(false)) > 0)
         {
            // The check runs before each write, so the buffer never grows beyond the limit.
            if (buffer.Length + read > limit)
            {
               _log.Error("Update file is larger than allowed", null);
               return null;
            }
            buffer.Write(chunk, 0, read);
         }
         bytes = buffer.ToArray();
      }
      return VerifyAndStore(offer, bytes);
   }

   /// <summary>Checksum, then signature, before the package ever touches disk. A package
   /// whose checksum or signature disagrees is discarded.</summary>
   public string? VerifyAndStore(UpdateOffer offer, byte[] bytes)
   {
      // Hex output is lowercased because Parse stored the offer's checksum in lowercase.
      var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
      if (hash != offer.Checksum)
      {
         _log.Error("Update checksum mismatch; discarded", null);
         return null;
      }
      if (!Ed25519Verifier.Verify(bytes, offer.Signature, _publicKey))
      {
         _log.Error("Update signature did not verify; discarded", null);
         return null;
      }
      // Nothing is written unless both checks above pass. The file name is built from the offered
      // version, which Parse limited to digits and dots.
      Directory.CreateDirectory(_downloadDirectory);
      var path = Path.Combine(_downloadDirectory, "QuaroNex.ViewerCompanion-" + offer.Version + "-win-x86.exe");
      File.WriteAllBytes(path, bytes);
      return path;
   }

   /// <summary>Removes files left in the download directory, keeping the named one.</summary>
   public void Cleanup(string keep)
   {
      try
      {
         if (!Directory.Exists(_downloadDirectory))
            return;
         // GetFiles returns paths combined with _downloadDirectory, so passing the path returned
         // by VerifyAndStore matches its entry. The comparison ignores case.
         foreach (var file in Directory.GetFiles(_downloadDirectory))
         {
            if (!string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
               File.Delete(file);
         }
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
      }
   }
}
