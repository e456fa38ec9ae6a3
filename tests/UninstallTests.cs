/*
 * Runs the built uninstall.dll under dotnet with a temporary product list named by MSI_PRODUCTS,
 * and with the stubs folder first on LD_LIBRARY_PATH and, when asked, on PATH. The three facts
 * expect exit 0 with the traced msiexec command line, exit 1 when no listed product matches, and
 * exit 2 with an error prefix when msiexec can't be found.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Starts the built program as its users do, on the stand-ins in stubs/ and a product list of its own.
public class UninstallTests
{
    const string Related = "{76FBED63-0171-4028-B2E6-C4004F5825AB} {3C1D9A52-7E4B-4F08-9A61-D2B5E8F04C17} Zalbevan App";
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

    static (int Exit, string Output, string Error) Run(string products, bool msiexecOnPath = true)
    {
        var list = Path.GetTempFileName();
        File.WriteAllText(list, products + "\n");
        // The log path contains a space and is quoted so that the program receives it as a single
        // argument.
        var start = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "uninstall.dll")} /qn /l*v \"my logs/remove.log\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["MSI_PRODUCTS"] = list;
        start.Environment["LD_LIBRARY_PATH"] = Stubs;
        if (msiexecOnPath)
        {
            // The stubs folder goes in front, joined with ':', so its msiexec is found before any
            // other on PATH.
            start.Environment["PATH"] = Stubs + ":" + start.Environment["PATH"];
        }

        using var process = Process.Start(start);
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        File.Delete(list);
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void StartsMsiexecToRemoveTheRelatedProduct()
    {
        var (exit, output, _) = Run(Related);

        Assert.Equal(0, exit);
        Assert.Contains("of product [Zalbevan App]", output);
        // Each argument is printed in brackets, so [my logs/remove.log] shows that the quoted path
        // arrived as one argument.
        Assert.Contains("msiexec.exe [/x] [{3C1D9A52-7E4B-4F08-9A61-D2B5E8F04C17}] [/qn] [/l*v] [my logs/remove.log]", output);
    }

    [Fact]
    public void ExitsOneWhenNoRelatedProductIsInstalled()
    {
        Assert.Equal(1, Run("{00000000-0000-0000-0000-000000000000} {3C1D9A52-7E4B-4F08-9A61-D2B5E8F04C17} Other App").Exit);
    }

    [Fact]
    public void ReportsTheErrorAndExitsTwoWhenMsiexecIsMissing()
    {
        var (exit, _, error) = Run(Related, msiexecOnPath: false);

        Assert.Equal(2, exit);
        Assert.StartsWith("uninstall error: ", error);
    }
}
