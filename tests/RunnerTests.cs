/*
 * Runs real commands through Runner and compares the returned text, so each expected string pins
 * down the exact output format.
 */
using Xunit;

namespace roustabout.oauth2.Tests
{
    // These need stubs/ and .tools (PowerShell) on PATH, as .ci/run sets it.
    public class RunnerTests
    {
        [Fact]
        public void RunCommandReturnsTheOutputLines()
        {
            // Each output line keeps its trailing newline, so two echoes give "a\nb\n".
            Assert.Equal("a\nb\n", Runner.RunCommand("echo a && echo b", false));
        }

        [Fact]
        public void RunCommandReturnsWhatAFailingCommandWritesToStderr()
        {
            Assert.Contains("not found", Runner.RunCommand("no-such-command", false));
        }

        [Fact]
        public void RunPSCommandReturnsTheExpressionsOutput()
        {
            Assert.Equal("6\n", Runner.RunPSCommand("Write-Output (2 * 3)", false));
        }
    }
}
