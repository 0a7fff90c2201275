/*
 * Runs the built program under mono with --self-test and expects exit code 0, exactly seven output
 * lines and no "FAIL".
 */
using System.Diagnostics;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class StartTests
    {
        [Fact]
        public void SelfTestPrintsOnePassingLineACheck()
        {
            // This needs mono on the PATH and ItemManiaAutoRelist.exe in the working directory.
            var start = new ProcessStartInfo("mono", "ItemManiaAutoRelist.exe --self-test")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit avoids a deadlock when the pipe buffer
                // fills.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                // Trim removes the trailing newline, so the split does not count an extra empty
                // line.
                Assert.Equal(7, output.Trim().Split('\n').Length);
                Assert.DoesNotContain("FAIL", output);
            }
        }
    }
}
