// Stand-in for 7-Zip's 7z.exe (not 7-Zip itself): hands its arguments to Debian's 7z and returns its exit code.
using System;
using System.Diagnostics;

static class SevenZip {
    static int Main(string[] args) {
        var start = new ProcessStartInfo("7z", "\"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false };
        using (var unpack = Process.Start(start)) {
            unpack.WaitForExit();
            return unpack.ExitCode;
        }
    }
}
