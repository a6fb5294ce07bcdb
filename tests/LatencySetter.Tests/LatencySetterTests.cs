/*
 * Starts the setter program under mono with the given arguments, waits for it, then checks its
 * exit code and its combined output. Called with no argument, it must exit with 10. Called with a
 * registry key that does not exist, it must echo the key and exit with 2.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Xunit;

public class LatencySetterTests
{
    /// <summary>
    /// Single throws if the SetterExe metadata entry is missing or appears twice, so the whole test
    /// class then fails to load.
    /// </summary>
    static readonly string Exe = typeof(LatencySetterTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SetterExe").Value!;

    static (int Code, string Out) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both streams are read asynchronously before the wait, so a full pipe cannot block the
        // child while the test waits.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // Kill(true) ends the whole process tree after the 30-second limit before the test fails.
        if (!p.WaitForExit(30_000)) { p.Kill(true); Assert.Fail("setter timed out"); }
        return (p.ExitCode, stdout.Result + stderr.Result);
    }

    [Fact]
    public void NoArgument_ExitsUnknownError() => Assert.Equal(10, Run().Code);

    [Fact]
    public void MissingKey_EchoesKeyAndExitsNoKey()
    {
        const string key = @"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_0403+PID_6001+NOSUCHDEV\0000\Device Parameters";
        var (code, output) = Run(key);
        Assert.Contains(key, output);
        Assert.Equal(2, code);
    }
}
