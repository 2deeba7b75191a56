/*
 * Drives LicenseService's static licence state through the calls the program makes: activation,
 * start-up loading of a stored licence file, deactivation and status checks. Each runs against the
 * local HTTP server in _server, which records the requests it receives and answers with a refusal
 * whose code and error text a test can set. xUnit builds a new instance for each test, so the
 * constructor wipes the licence file and re-runs Initialize before every test. Tests that need a
 * stored licence write it with Store and call Initialize again. Each test checks through
 * AssertFree that nothing was unlocked.
 */
using Newtonsoft.Json;
using PrisarixPlayer.Stubs;
using VallaTix.Helpers;
using VallaTix.Services;
using Xunit;

namespace PrisarixPlayer.Tests;

/// <summary>
/// The Pro licence, through LicenseService as the program calls it, against the refusing licence server
/// stand-in on 127.0.0.1. No test unlocks anything: the certificates written here are forged and can only fail.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// A fresh server for each test instance. Its Requests list lets a test prove whether
    /// LicenseService contacted it at all, and if so with what fields.
    /// </summary>
    private readonly LicenseServerStandIn _server = new();

    public LicenseTests()
    {
        // LicenseService is static and Store writes to the real LicenseFilePath. A file left by an
        // earlier test would be loaded here unless it is deleted first, so Initialize always
        // starts each test from the Free state.
        if (File.Exists(LicenseService.LicenseFilePath))
            File.Delete(LicenseService.LicenseFilePath);
        LicenseService.Initialize();
    }

    /// <summary>
    /// Stops this test's server once the test has finished.
    /// </summary>
    public void Dispose() => _server.Dispose();

    /// <summary>
    /// 256 bytes of zeros, the size of a 2048-bit signature, unlike the "AAAA" case in
    /// AMalformedSignatureDoesNotVerify.
    /// </summary>
    private static readonly string Zero256 = Convert.ToBase64String(new byte[256]);

    /// <summary>A licence file as LicenseService stores it, with a certificate that no licence server signed.</summary>
    private static string Forged(string fingerprint, string signature) => JsonConvert.SerializeObject(new LicenseFileModel
    {
        Certificate = new LicenseCertificate
        {
            LicenseId = 1, LicenseKey = "NOT-A-REAL-KEY-FORGED", BuyerEmail = "buyer@example.com", Tier = "pro_lifetime",
            HardwareFingerprint = fingerprint, IssuedAt = 1_700_000_000, ValidUntil = 0,
        },
        Signature = signature,
    });

    private static void Store(string text)
    {
        // On a clean machine the licence folder may not exist yet, and File.WriteAllText would
        // then throw DirectoryNotFoundException.
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseService.LicenseFilePath)!);
        File.WriteAllText(LicenseService.LicenseFilePath, text);
    }

    /// <summary>
    /// The Free state as each public member exposes it: not Pro, neither Pro feature, the tier name
    /// "Free", an empty masked key and no issue date.
    /// </summary>
    private static void AssertFree()
    {
        Assert.False(LicenseService.IsPro);
        Assert.False(LicenseService.HasFeature("private_mode"));
        Assert.False(LicenseService.HasFeature("vr_3d_sbs"));
        Assert.Equal("Free", LicenseService.CurrentTier);
        Assert.Equal(string.Empty, LicenseService.LicenseKeyMasked);
        Assert.Null(LicenseService.IssuedDate);
    }

    [Fact]
    public async Task ActivationGoesToTheServerAndItsRefusalUnlocksNothing()
    {
        // Email and key are passed padded and in mixed case. The request asserts below show the
        // email trimmed and lower-cased and the key trimmed and upper-cased before sending.
        var result = await LicenseService.ActivateAsync("  Buyer@Example.COM ", " test-key-not-real ", _server.Url("activate"));

        Assert.False(result.Success);
        Assert.Equal("INVALID_CREDENTIALS", result.ErrorCode);
        Assert.Contains("do not match", result.Message);
        // Exactly one request must reach the server. Assert.Single returns it, so its form fields
        // can be checked.
        var sent = Assert.Single(_server.Requests);
        Assert.Equal("activate", sent.Action);
        Assert.Equal("buyer@example.com", sent.Fields["email"]);
        Assert.Equal("TEST-KEY-NOT-REAL", sent.Fields["product_key"]);
        // The activation request ties the key to this machine through its hardware fingerprint and
        // its machine name.
        Assert.Equal(HardwareFingerprintHelper.GetFingerprint(), sent.Fields["hardware_fp"]);
        Assert.Equal(Environment.MachineName, sent.Fields["device_name"]);
        AssertFree();
        // A refused activation writes no licence file to disk.
        Assert.False(File.Exists(LicenseService.LicenseFilePath));
    }

    /// <summary>
    /// An empty email and an email with no "@" each give INVALID_EMAIL, and a key of only spaces
    /// gives EMPTY_KEY. The empty Requests list shows these checks run before any HTTP call.
    /// </summary>
    [Theory]
    [InlineData("", "test-key-not-real", "INVALID_EMAIL")]
    [InlineData("buyer.example.com", "test-key-not-real", "INVALID_EMAIL")]
    [InlineData("buyer@example.com", "   ", "EMPTY_KEY")]
    public async Task AMissingEmailOrKeyIsRefusedWithoutARequest(string email, string key, string code)
    {
        var result = await LicenseService.ActivateAsync(email, key, _server.Url("activate"));

        Assert.False(result.Success);
        Assert.Equal(code, result.ErrorCode);
        Assert.Empty(_server.Requests);
        AssertFree();
    }

    [Theory]
    [MemberData(nameof(CertificatesThatDoNotVerify))]
    public void StartUpRejectsAStoredCertificateThatDoesNotVerify(string file)
    {
        // Store followed by Initialize is the start-up path: the file is read and its certificate
        // is verified locally.
        Store(file);
        LicenseService.Initialize();

        AssertFree();
        // Verification needs no server, so no request is made.
        Assert.Empty(_server.Requests);
        // A certificate that fails verification is deleted from disk, not merely ignored.
        Assert.False(File.Exists(LicenseService.LicenseFilePath));
    }

    public static TheoryData<string> CertificatesThatDoNotVerify => new()
    {
        Forged(new string('0', 64), Zero256),                            // another device's fingerprint
        Forged(HardwareFingerprintHelper.GetFingerprint(), Zero256),     // this device, tampered: the signature does not match
    };

    [Fact]
    public async Task DeactivatingWithoutALicenceClearsTheLocalStateAndSendsNothing()
    {
        // As the theory above shows, loading this forged file leaves the service Free. The
        // deactivation below therefore runs with no licence held.
        Store(Forged(HardwareFingerprintHelper.GetFingerprint(), Zero256));
        LicenseService.Initialize();
        int changed = 0;
        EventHandler onChanged = (_, _) => changed++;
        // The handler is attached only after Initialize, so events raised at start-up are not
        // counted.
        LicenseService.LicenseStateChanged += onChanged;
        try
        {
            // With no licence to release, DeactivateAsync still returns true. It clears the local
            // state without calling the server.
            Assert.True(await LicenseService.DeactivateAsync(_server.Url("deactivate")));
        }
        finally
        {
            LicenseService.LicenseStateChanged -= onChanged;
        }

        // Exactly one LicenseStateChanged event for the deactivation.
        Assert.Equal(1, changed);
        AssertFree();
        Assert.False(File.Exists(LicenseService.LicenseFilePath));
        Assert.Empty(_server.Requests);
    }

    // The rules under these jobs: each error path once.

    [Theory]
    [InlineData("MAX_ACTIVATIONS_EXCEEDED", "ignored", "MAX_ACTIVATIONS_EXCEEDED", "Maximum device limit")] // known code: the program's text
    [InlineData("KEY_BLOCKED", "This key is blocked.", "KEY_BLOCKED", "This key is blocked.")]             // other code: the server's text
    [InlineData(null, null, "ACTIVATION_FAILED", "Error contacting the activation server.")]                 // no code, no text
    public async Task ARefusalReportsTheServersCode(string code, string error, string expectedCode, string expectedMessage)
    {
        // Both values shape the single refusal the server returns. Null for both means a reply
        // that carries neither a code nor an error text.
        _server.Code = code;
        _server.Error = error;

        var result = await LicenseService.ActivateAsync("buyer@example.com", "test-key-not-real", _server.Url("activate"));

        Assert.False(result.Success);
        Assert.Equal(expectedCode, result.ErrorCode);
        Assert.Contains(expectedMessage, result.Message);
        AssertFree();
    }

    [Fact]
    public async Task AnUnreachableServerIsAConnectionError()
    {
        // The URL is taken from a server that is then disposed, so the address refuses
        // connections. ActivateAsync then fails in transport and reports CONNECTION_ERROR, not a
        // server refusal code.
        var gone = new LicenseServerStandIn();
        string url = gone.Url("activate");
        gone.Dispose();

        var result = await LicenseService.ActivateAsync("buyer@example.com", "test-key-not-real", url);

        Assert.Equal("CONNECTION_ERROR", result.ErrorCode);
        AssertFree();
    }

    [Theory]
    [InlineData("{ not json")]                                                              // unreadable file
    [InlineData("{\"certificate\":{\"tier\":\"pro_lifetime\"},\"signature\":\"\"}")]       // no signature
    [InlineData("{\"certificate\":{\"tier\":\"pro_lifetime\"},\"signature\":\"AAAA\"}")]   // no fingerprint
    public void StartUpTreatsAMalformedLicenceFileAsFree(string file)
    {
        // Initialize must not throw on a malformed file. Each of these files falls back to Free.
        Store(file);
        LicenseService.Initialize();

        AssertFree();
    }

    [Theory]
    [InlineData("not base64 !")]
    [InlineData("AAAA")] // base64, but not a 2048-bit signature
    public void AMalformedSignatureDoesNotVerify(string signature)
    {
        // This device's fingerprint is used, so the malformed signature is the only thing wrong
        // with the certificate.
        Store(Forged(HardwareFingerprintHelper.GetFingerprint(), signature));
        LicenseService.Initialize();

        AssertFree();
    }

    [Fact]
    public async Task NoStatusCheckIsSentWithoutALicence()
    {
        // With no licence held, CheckLicenseStatusAsync returns false and sends nothing.
        Assert.False(await LicenseService.CheckLicenseStatusAsync(_server.Url("verify_status")));
        Assert.Empty(_server.Requests);
    }
}
