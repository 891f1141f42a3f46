/*
 * Runs the built sidecar end to end, one process per command, and checks its JSON answers. State
 * passes between the commands of one test only through the key files in _tpmDir, so a decrypt
 * works only after setup or update in the same test. The WINDOWS_HELLO_STANDIN value chosen per
 * call decides the person's answer.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace HwKey.Tests;

/// <summary>
/// Starts the built HwKey as its app does (parent-app from the sidecar's output folder),
/// writes one JSON command to it and reads its JSON answer.
/// </summary>
public class SidecarTests : IDisposable
{
    // tests/HwKey.Tests/bin/<Configuration>/net10.0/ mirrors src/sidecar-src/bin/<Configuration>/net10.0/
    private static readonly string TestProject = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
    /// <summary>
    /// For example, a base directory of tests/HwKey.Tests/bin/Debug/net10.0 gives the relative part
    /// bin/Debug/net10.0, so the sidecar is looked for in src/sidecar-src/bin/Debug/net10.0.
    /// </summary>
    private static readonly string SidecarOut = Path.Combine(TestProject, "../../src/sidecar-src",
        Path.GetRelativePath(TestProject, AppContext.BaseDirectory));

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with an empty key folder of
    /// its own.
    /// </summary>
    private readonly string _tpmDir = Directory.CreateTempSubdirectory("hwkey-tpm").FullName;

    /// <summary>
    /// Recursive delete, since the folder holds the key files that the sidecar wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_tpmDir, true);

    private record Answer(int ExitCode, bool Success, string? Data, string? Error, string StdErr);

    private Answer Run(string input, string hello = "Verified", string program = "parent-app")
    {
        var start = new ProcessStartInfo(Path.Combine(SidecarOut, program))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["TPM_STANDIN_DIR"] = _tpmDir;
        start.Environment["WINDOWS_HELLO_STANDIN"] = hello;
        using var process = Process.Start(start)!;
        // Closing standard input marks the end of the command; the empty-input case sends nothing
        // and closes at once.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Standard error is drained asynchronously while standard output is read, so that a full
        // error pipe cannot block the child while the test waits on its output.
        var stdErr = process.StandardError.ReadToEndAsync();
        string stdOut = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The output must be one JSON object; anything else makes Parse throw and fails the test.
        using var json = JsonDocument.Parse(stdOut);
        var root = json.RootElement;
        // data and error are optional because responses leave out null properties.
        return new Answer(process.ExitCode, root.GetProperty("success").GetBoolean(),
            root.TryGetProperty("data", out var data) ? data.GetString() : null,
            root.TryGetProperty("error", out var error) ? error.GetString() : null,
            stdErr.Result);
    }

    /// <summary>
    /// The anonymous type's lowercase property names give the camelCase wire names, and missing
    /// arguments are sent as JSON null.
    /// </summary>
    private static string Cmd(string action, string? data = null, string? reason = null) =>
        JsonSerializer.Serialize(new { action, data, reason });

    private string Setup(string pdk)
    {
        var answer = Run(Cmd("setup", pdk));
        Assert.True(answer.Success, answer.Error);
        return answer.Data!;
    }

    /// <summary>
    /// Thirty-two bytes 1, 2, … 32, in base64.
    /// </summary>
    private static readonly string Pdk = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());

    [Fact]
    public void RefusesACallerThatIsNotItsApp()
    {
        // Started directly by the test host, the sidecar's parent is not in its folder, so it
        // refuses with exit code 1.
        var answer = Run(Cmd("check-bio"), program: "HwKey");
        Assert.Equal((1, false, "not available"), (answer.ExitCode, answer.Success, answer.Error));
    }

    [Fact]
    public void SetupThenDecryptGivesBackThePdkAfterWindowsHello()
    {
        string blob = Setup(Pdk);
        Assert.NotEqual(Pdk, blob);

        var answer = Run(Cmd("decrypt", blob, "unlock the vault"));
        Assert.True(answer.Success, answer.Error);
        Assert.Equal(Pdk, answer.Data);
        Assert.Contains("unlock the vault", answer.StdErr);
    }

    [Fact]
    public void DecryptIsRefusedWhenThePersonCancels()
    {
        string blob = Setup(Pdk);
        var answer = Run(Cmd("decrypt", blob), hello: "Canceled");
        // A refused prompt is a handled failure with exit code 0, unlike input that cannot be
        // read, which gives 1.
        Assert.Equal((0, false, "USER_CANCELLED"), (answer.ExitCode, answer.Success, answer.Error));
    }

    [Fact]
    public void UpdateGivesABlobOfTheNewPdk()
    {
        string newPdk = Convert.ToBase64String(new byte[] { 9, 8, 7, 6, 5 });
        // No setup runs first here, so update succeeds on an empty key folder.
        var updated = Run(Cmd("update", newPdk));
        Assert.True(updated.Success, updated.Error);

        Assert.Equal(newPdk, Run(Cmd("decrypt", updated.Data)).Data);
    }

    [Fact]
    public void DeleteKeyLeavesOldBlobsUndecryptable()
    {
        string blob = Setup(Pdk);
        Assert.True(Run(Cmd("delete-key")).Success);

        var answer = Run(Cmd("decrypt", blob));
        // With the key removed, the old blob gets the same answer as a missing key.
        Assert.Equal((false, "not available"), (answer.Success, answer.Error));
    }

    [Theory]
    [InlineData("Verified", "available", "windowshello")]
    [InlineData("DeviceNotPresent", "not available", "none")]
    public void CheckBioAndBiometricTypeFollowWindowsHello(string hello, string bio, string type)
    {
        Assert.Equal(bio, Run(Cmd("check-bio"), hello).Data);
        Assert.Equal(type, Run(Cmd("biometric-type"), hello).Data);
    }

    [Fact]
    public void CheckEnrollmentNamesEachWindowsHelloState()
    {
        var states = new Dictionary<string, string>
        {
            ["Verified"] = "enrolled",
            ["NotConfiguredForUser"] = "not_enrolled",
            ["DeviceNotPresent"] = "not_available",
            ["DisabledByPolicy"] = "disabled",
            ["DeviceBusy"] = "busy",
        };
        foreach (var (hello, status) in states)
        {
            Assert.Equal(status, Run(Cmd("check-enrollment"), hello).Data);
        }
    }

    /// <summary>
    /// Exit code 1 marks input that cannot be read as a command; a readable command that fails
    /// gives 0. Setup, decrypt and update without data all answer "not available".
    /// </summary>
    [Theory]
    [InlineData("", 1, "No input provided")]
    [InlineData("not json", 1, "Invalid JSON command")]
    [InlineData("{\"action\":\"\"}", 1, "Invalid command")]
    [InlineData("{\"action\":\"open-vault\"}", 0, "Unknown Action")]
    [InlineData("{\"action\":\"setup\"}", 0, "not available")]
    [InlineData("{\"action\":\"decrypt\"}", 0, "not available")]
    [InlineData("{\"action\":\"update\"}", 0, "not available")]
    public void RefusesInputItCannotServe(string input, int exitCode, string error)
    {
        var answer = Run(input);
        Assert.Equal((exitCode, false, error), (answer.ExitCode, answer.Success, answer.Error));
    }
}
