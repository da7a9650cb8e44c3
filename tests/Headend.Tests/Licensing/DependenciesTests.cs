/*
 * Tests the dependency controller and root command for the shipped build-ffmpeg.sh script.
 * Instructions carry its SHA-256, install refuses unknown components, and the root command checks
 * the script's hash before running it. RunVerification runs the command in a local bash without
 * sudo, with the build step swapped for an echo. The hash check therefore runs for real, but
 * nothing is built.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Headend.Licensing;
using Headend.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Headend.Tests.Licensing;

public class DependenciesTests
{
    private static readonly DependenciesController Controller = new(NullLoggerFactory.Instance);

    /// <summary>
    /// Lower-case hex; instructions are expected to list it in sha256sum form, two spaces and then
    /// the file name.
    /// </summary>
    private static string ScriptHash() => Convert.ToHexStringLower(
        SHA256.HashData(File.ReadAllBytes(Path.Combine(Dependencies.ToolsDir, "build-ffmpeg.sh"))));

    [Fact]
    public void Get_answers_ffmpeg_with_the_hash_of_the_shipped_script()
    {
        TestPlugin.Create();

        var status = Assert.Single(Assert.IsType<List<DependencyStatus>>(Controller.GetDependencies(new GetDependencies())));

        Assert.Equal("ffmpeg", status.Key);
        Assert.StartsWith("#!/usr/bin/env bash", File.ReadAllText(Path.Combine(Dependencies.ToolsDir, "build-ffmpeg.sh")));
        Assert.Contains(ScriptHash() + "  build-ffmpeg.sh", status.Instructions);
        Assert.Contains("sudo bash -c", status.Instructions);
    }

    [Fact]
    public async Task Install_answers_the_command_and_refuses_an_unknown_component()
    {
        TestPlugin.Create();

        // The answer is not Ok, and its output must carry the script hash.
        var status = Assert.IsType<DependencyStatus>(await Controller.PostInstallDependency(new PostInstallDependency { Component = "ffmpeg" }));
        Assert.False(status.Ok);
        Assert.Contains(ScriptHash(), status.Output);

        await Assert.ThrowsAsync<ArgumentException>(() => Controller.PostInstallDependency(new PostInstallDependency { Component = "guard" }));
    }

    [Fact]
    public void Root_command_runs_the_script_only_when_its_hash_matches()
    {
        TestPlugin.Create();
        string dir = Dependencies.Extract();
        // A copy with one extra line, so its hash cannot match the expected one.
        string tampered = Directory.CreateTempSubdirectory("headend-tampered-").FullName;
        File.WriteAllText(Path.Combine(tampered, "build-ffmpeg.sh"), File.ReadAllText(Path.Combine(dir, "build-ffmpeg.sh")) + "\necho changed\n");

        Assert.Equal((0, "verified"), RunVerification(dir));
        // A non-zero exit means verification stopped before reaching the echo.
        Assert.NotEqual(0, RunVerification(tampered).Code);
    }

    // The root command without sudo, its last step (running the script) replaced by an echo.
    private static (int Code, string Output) RunVerification(string dir)
    {
        string command = Dependencies.RootCommand("ffmpeg", dir);
        // Keeps the text between "sudo bash -c '" and the last "' _ ", which drops the sudo
        // wrapper and the trailing arguments.
        string runner = command["sudo bash -c '".Length..command.LastIndexOf("' _ ", StringComparison.Ordinal)]
            .Replace("bash \"$d/build-ffmpeg.sh\"", "echo verified", StringComparison.Ordinal);
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        // "_" fills $0, so the directory arrives as $1, as in the root command.
        foreach (string arg in new[] { "-c", runner, "_", dir })
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
        // block the child.
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
