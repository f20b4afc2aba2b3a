/*
 * Runs the built cleanup program end to end. The constructor bundles it into a fresh temp folder,
 * each test writes a list file and passes a process id, and Dispose removes the folder. A good run
 * must wait for the given process, then delete every listed file and finally the program itself.
 * Bad arguments must leave one line in CleanupErrorLog.txt and delete nothing. Run fails the test
 * on any nonzero exit and shows the process output as the message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZALNOLIX.Installers.Tests
{
    /// <summary>
    /// Runs the cleanup program as a native bundle (so its own path is the bundle's, never the
    /// Mono runtime's), with the cmd.exe stand-in from stubs/ on the PATH.
    /// </summary>
    public class CleanupTests : IDisposable
    {
        const string CLEANUP_EXE = "ZALNOLIX.Installers.Cleanup.exe";
        private readonly string _dir;
        private readonly string _exe;

        public CleanupTests()
        {
            _dir = Path.Combine(Path.GetTempPath(), "CleanupTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(_dir);
            _exe = Path.Combine(_dir, CLEANUP_EXE);
            var built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CLEANUP_EXE);
            // mkbundle runs from the test output folder, is given Mono's machine and runtime
            // config files explicitly, and writes the bundle straight into the temp folder.
            Run("mkbundle", $"--simple --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config -o \"{_exe}\" \"{built}\"", AppDomain.CurrentDomain.BaseDirectory);
            Assert.True(File.Exists(_exe));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void DeletesListedFilesThenItself()
        {
            var a = WriteFile("a.txt");
            var b = WriteFile("b.txt");
            // The program's own path is in the list, so it is asked to delete itself too.
            var list = WriteFile("list.txt", string.Join("\n", a, b, _exe));
            // A two-second sleep process plays the wizard; HasExited being true once Run returns
            // shows the program waited for it.
            var wizard = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false });

            Run(_exe, $"{wizard.Id} \"{list}\"");

            Assert.True(wizard.HasExited);
            Assert.False(File.Exists(a));
            Assert.False(File.Exists(b));
            Assert.False(File.Exists(Path.Combine(_dir, "CleanupErrorLog.txt")));
            // The program's own file can disappear only after it exits, so this polls up to 100
            // times at 100 ms, ten seconds in all.
            for (int i = 0; i < 100 && File.Exists(_exe); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(_exe));
        }

        [Theory]
        [InlineData("1", "Invalid arguement count")]
        [InlineData("abc list.txt", "No pid given")]
        [InlineData("{0} missing.txt", "File doesn't exist: missing.txt")]
        public void BadArgumentsAreLoggedAndNothingIsDeleted(string args, string message)
        {
            var a = WriteFile("a.txt");
            WriteFile("list.txt", a);

            // An already finished process supplies a pid that names no running process; only the
            // third case formats it in through {0}.
            var ended = Process.Start("true");
            ended.WaitForExit();

            Run(_exe, string.Format(args, ended.Id));
            Thread.Sleep(3500);

            Assert.Equal(message + "\r\n", File.ReadAllText(Path.Combine(_dir, "CleanupErrorLog.txt")));
            Assert.True(File.Exists(a));
            Assert.True(File.Exists(_exe));
        }

        private string WriteFile(string name, string text = "x")
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private void Run(string fileName, string args, string workingDirectory = null)
        {
            var startInfo = new ProcessStartInfo(fileName, args) { UseShellExecute = false, WorkingDirectory = workingDirectory ?? _dir, RedirectStandardError = true, RedirectStandardOutput = true };
            startInfo.EnvironmentVariables["PATH"] = TestPaths.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
            }
        }
    }
}
