/*
 * Checks the installation diagnosis against a temporary game folder holding a program file,
 * launcher.json and two data files. Each test alters that folder or writes signed JSON under
 * ".launcher", runs the diagnosis once, and then compares the ordered problem list and the written
 * report text. Signatures use an RSA key created per test instance, whose public half is
 * registered under the kid "test", so a document is accepted only while that entry exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using launcher.App.Integrity;
using Newtonsoft.Json;
using SelviFen.Scripts.App.Diag.HealthCheck;
using SelviFen.Scripts.App.Diag.Processes;
using Xunit;

public class DiagInstallationTests : IDisposable
{
    readonly DiagRun _run = new DiagRun();
    readonly RSA _key = RSA.Create();
    string Game => _run.Setting.ProdDirectory;

    public DiagInstallationTests()
    {
        // SchemeKeys is reached through the type, so it outlives this instance; Dispose clears it
        // so the key does not stay registered after the test.
        LauncherTrust.SchemeKeys["test"] = _key.ToXmlString(false);
        File.WriteAllText(Path.Combine(Game, "AlraNo.exe"), "exe");
        File.WriteAllText(Path.Combine(Game, "launcher.json"), "{}");
        Directory.CreateDirectory(Path.Combine(Game, "Data"));
        File.WriteAllText(Path.Combine(Game, "Data", "a.bin"), "alpha");
        File.WriteAllText(Path.Combine(Game, "Data", "b.bin"), "beta");
    }

    public void Dispose()
    {
        LauncherTrust.SchemeKeys.Clear();
        _key.Dispose();
        _run.Dispose();
    }

    /// <summary>
    /// Builds one scheme entry from the file as it is on disk at call time: the relative path, the
    /// byte length and the uppercase SHA-256 hex with BitConverter's dashes removed. A missing file
    /// gives size 0 and the hash of no bytes.
    /// </summary>
    string Entry(string relative)
    {
        var full = Path.Combine(Game, relative);
        var bytes = File.Exists(full) ? File.ReadAllBytes(full) : new byte[0];
        using (var sha = SHA256.Create())
        {
            var hex = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            return JsonConvert.SerializeObject(new { path = relative, size = bytes.Length, sha256 = hex });
        }
    }

    /// <summary>
    /// Writes name.json and a name.sig JSON holding a Base64 PKCS#1 SHA-256 signature over those
    /// exact UTF-8 bytes. The kid is always "test", even when another key signs.
    /// </summary>
    byte[] Sign(string name, string json, RSA key = null)
    {
        var folder = Path.Combine(Game, ".launcher");
        Directory.CreateDirectory(folder);
        var bytes = Encoding.UTF8.GetBytes(json);
        File.WriteAllBytes(Path.Combine(folder, name + ".json"), bytes);
        var sig = Convert.ToBase64String((key ?? _key).SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        File.WriteAllText(Path.Combine(folder, name + ".sig"), JsonConvert.SerializeObject(new { kid = "test", sig }));
        return bytes;
    }

    /// <summary>
    /// With no paths given, the scheme lists both data files; version 1.2.3 and publishIndex 7
    /// reappear in the verified report line.
    /// </summary>
    void SignScheme(string channel = "live", RSA key = null, params string[] paths)
    {
        var files = (paths.Length == 0 ? new[] { "Data/a.bin", "Data/b.bin" } : paths).Select(Entry);
        Sign("scheme", "{\"version\":\"1.2.3\",\"publishIndex\":7,\"channel\":\"" + channel + "\",\"files\":[" + string.Join(",", files) + "]}", key);
    }

    Task<DiagRun> RunAsync() => _run.RunAsync(DiagProcessType.Installation);

    [Fact]
    public async Task NoProgramStopsTheCheck()
    {
        // Without the program, no other problem is expected, not even the missing scheme.
        File.Delete(Path.Combine(Game, "AlraNo.exe"));
        await RunAsync();
        Assert.Equal(new[] { DiagHelthProblemType.NotFoundProgram }, _run.ProblemTypes);
    }

    [Fact]
    public async Task NoLauncherJsonGoesOnAndNoSchemeIsUnverified()
    {
        File.Delete(Path.Combine(Game, "launcher.json"));
        await RunAsync();
        Assert.Equal(new[] { DiagHelthProblemType.NotFoundLauncherJson, DiagHelthProblemType.UnverifiedInstallation }, _run.ProblemTypes);
        // launcher.json is gone but the run goes on, and because no .launcher folder exists the
        // scheme is reported as not found.
        Assert.Contains("[Integrity] No verified scheme (signed scheme cache not found)", _run.ReportText);
    }

    [Theory]
    [InlineData("untrusted key", "unknown key")]
    [InlineData("changed byte", "bad signature")]
    [InlineData("other channel", "other channel (beta)")]
    public async Task RefusedSchemeIsUnverifiedWithItsReason(string fault, string reason)
    {
        if (fault == "untrusted key")
        {
            // A second key signs, then the registry is emptied, so kid "test" resolves to nothing
            // and the reason is "unknown key".
            using (var stranger = RSA.Create()) SignScheme(key: stranger);
            LauncherTrust.SchemeKeys.Clear();
        }
        else if (fault == "changed byte")
        {
            SignScheme();
            var path = Path.Combine(Game, ".launcher", "scheme.json");
            // Same-length edit after signing, so the bytes no longer match the signature.
            File.WriteAllText(path, File.ReadAllText(path).Replace("1.2.3", "1.2.4"));
        }
        else
        {
            SignScheme("beta");
        }

        await RunAsync();

        Assert.Equal(new[] { DiagHelthProblemType.UnverifiedInstallation }, _run.ProblemTypes);
        Assert.Contains("[Integrity] No verified scheme (" + reason + ")", _run.ReportText);
    }

    [Fact]
    public async Task VerifiedSchemeFindsChangedAndMissingFiles()
    {
        SignScheme();
        // "alphA" has the same size as "alpha", so only the hash differs; it is reported as
        // [Deprecated] and the deleted b.bin as [Missing], in scheme order.
        File.WriteAllText(Path.Combine(Game, "Data", "a.bin"), "alphA");
        File.Delete(Path.Combine(Game, "Data", "b.bin"));

        await RunAsync();

        Assert.Equal(new[] { DiagHelthProblemType.FileHashMismatch, DiagHelthProblemType.MissingFile }, _run.ProblemTypes);
        Assert.Contains("[Integrity] Verified scheme 1.2.3 (kid test, publishIndex 7)", _run.ReportText);
        Assert.Contains("[Deprecated] Data/a.bin", _run.ReportText);
        Assert.Contains("[Missing] Data/b.bin", _run.ReportText);
    }

    [Theory]
    [InlineData(1794182400L, new DiagHelthProblemType[0])]
    [InlineData(1794182399L, new[] { DiagHelthProblemType.FileHashMismatch })]
    public async Task SecModuleManifestVouchesForAChangedFileFromTheFloorOn(long issuedAt, DiagHelthProblemType[] problems)
    {
        SignScheme();
        File.WriteAllText(Path.Combine(Game, "Data", "a.bin"), "alpha secmodule");
        // The manifest lists a.bin's new hash; at issuedAt 1794182400 the change is accepted, and
        // at one less the mismatch stands.
        Sign("secmodule", "{\"channel\":\"live\",\"issuedAt\":" + issuedAt + ",\"files\":[" + Entry("Data/a.bin") + "]}");

        await RunAsync();

        Assert.Equal(problems, _run.ProblemTypes);
    }

    [Fact]
    public async Task SchemePathLeavingTheRootCountsAsMissing()
    {
        // Game lies inside Root, so this file lands in Root and is removed by Dispose; the run
        // must still count "../outside.txt" as missing.
        File.WriteAllText(Path.Combine(Game, "..", "outside.txt"), "outside");
        SignScheme(paths: new[] { "Data/a.bin", "../outside.txt" });

        await RunAsync();

        Assert.Equal(new[] { DiagHelthProblemType.MissingFile }, _run.ProblemTypes);
        Assert.Contains("[Missing] ../outside.txt", _run.ReportText);
    }

    [Fact]
    public async Task FileHeldOpenIsInUse()
    {
        // No scheme is signed here, hence UnverifiedInstallation; while the stream is open, b.bin
        // must be reported as in use.
        using (new FileStream(Path.Combine(Game, "Data", "b.bin"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            await RunAsync();
        }
        Assert.Equal(new[] { DiagHelthProblemType.UnverifiedInstallation, DiagHelthProblemType.FileInUse }, _run.ProblemTypes);
        Assert.Contains("b.bin is being used by another process.", _run.ReportText);
    }
}
