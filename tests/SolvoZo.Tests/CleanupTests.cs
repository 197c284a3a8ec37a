/*
 * Runs the cleanup tool as a child dotnet process and checks its exit code, its output and its
 * effect on disk. For either accepted product, the tool runs the folder's uninstall.exe with /S,
 * reports that program's exit code 3, exits with 0 itself and deletes the folder. A missing folder
 * or an unknown product gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SolvoZo.Tests;

public class CleanupTests
{
    static (int code, string output) Run(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SolvoZoNoiseToolsCleanup.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info);
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Theory]
    [InlineData("NoiseTools")]
    [InlineData("CirrusSMS")]
    public void RunsUninstallerThenRemovesFolder(string product)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ran");
        var script = Path.Combine(dir, "uninstall.exe");
        // The script writes its first argument to a marker outside the folder, so the proof
        // survives the folder's deletion.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > '{marker}'\nexit 3\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // The folder arrives with literal quotes and a trailing space, which the tool has to strip
        // to find it.
        var (code, output) = Run(product, $"\"{dir} \"");

        Assert.Equal(0, code);
        Assert.Equal("/S", File.ReadAllText(marker).Trim());
        Assert.Contains("exited with code 3", output);
        Assert.False(Directory.Exists(dir));
        File.Delete(marker);
    }

    [Fact]
    public void MissingFolderOrWrongArgumentsExitWithOne()
    {
        Assert.Equal(1, Run("NoiseTools", "/no/such/folder").code);
        Assert.Equal(1, Run("Other", "/tmp").code);
    }
}
