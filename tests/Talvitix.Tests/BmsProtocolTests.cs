using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Talvitix.Bms;
using Xunit;

namespace Talvitix.Tests;

public class BmsProtocolTests
{
    const string Fp = "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

    [Fact]
    public void EnrollmentCode_CreateEncodeParse_RoundTrips()
    {
        var code = EnrollmentCode.Create("https://bms.example:8443", Fp);
        Assert.Equal(32, code.Secret.Length);
        var parsed = EnrollmentCode.Parse("  " + code.Encode() + "\n");
        Assert.Equal(code.Url, parsed.Url);
        Assert.Equal(Fp.ToLowerInvariant(), parsed.Fingerprint);
        Assert.Equal(code.Secret, parsed.Secret);
        Assert.Equal(64, EnrollmentCode.HashSecret(code.Secret).Length);
    }

    [Theory]
    [InlineData("BMS2.", "https://h", Fp)]
    [InlineData("BMS1.", "http://h", Fp)]
    [InlineData("BMS1.", "https://h", "abcd")]
    public void EnrollmentCode_Parse_RejectsBadCodes(string prefix, string url, string fp)
    {
        var body = Json.B64Url(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { u = url, f = fp, k = "secret" }));
        Assert.Throws<ArgumentException>(() => EnrollmentCode.Parse(prefix + body));
        Assert.Throws<ArgumentException>(() => EnrollmentCode.Parse("BMS1.%%%"));
    }

    [Fact]
    public void Json_B64Url_RoundTripsWithoutPaddingAndRejectsGarbage()
    {
        var data = new byte[] { 0xfb, 0xff, 0xfe, 1 };
        var s = Json.B64Url(data);
        Assert.DoesNotContain('=', s);
        Assert.DoesNotContain('+', s);
        Assert.Equal(data, Json.FromB64Url(s));
        Assert.Throws<FormatException>(() => Json.FromB64Url("a*b"));
    }

    [Fact]
    public void RequestSigning_SignVerify_FailsOnTamperedBody()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var body = Encoding.UTF8.GetBytes("{\"a\":1}");
        var canonical = RequestSigning.Canonical("post", "/api/v1/me", 1700000000, "n1", body);
        Assert.StartsWith("BMS-REQ1\nPOST\n/api/v1/me\n1700000000\nn1\n", canonical);
        Assert.EndsWith(Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant(), canonical);
        var sig = RequestSigning.Sign(key, canonical);
        Assert.True(RequestSigning.Verify(pub, canonical, sig));
        var tampered = RequestSigning.Canonical("POST", "/api/v1/me", 1700000000, "n1", Encoding.UTF8.GetBytes("{\"a\":2}"));
        Assert.False(RequestSigning.Verify(pub, tampered, sig));
        Assert.False(RequestSigning.Verify("not-base64", canonical, sig));
    }

    [Fact]
    public void Pin_Fingerprint_IsLowercaseSha256OfCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=test", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var fp = Pin.Fingerprint(cert);
        Assert.Matches("^[0-9a-f]{64}$", fp);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant(), fp);
    }
}
