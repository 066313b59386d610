/*
 * Runs Host.exe under mono against a copy of the built subassembly DLL and checks its exit code,
 * its combined output and whether a proxy DLL is written next to that DLL. The constructor builds
 * a fresh temporary tree for each test, and Dispose deletes it. The host and template share one
 * folder and the DLL sits in another, so the tests can see where the proxy lands. Tests call
 * CopyTemplate before StaleProxy, because StaleProxy sets the template's write time.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Subassembly.Tests
{
    // Each test runs the stand-in host as a child process, since the static constructor runs
    // once a process and reads the template beside the running executable.
    public class ProxyTests : IDisposable
    {
        /// <summary>
        /// Suffix expected after each method name on every line that a forwarded call prints.
        /// </summary>
        private const string Names = ": Mutterbodenabtrag_V2021 55cbbc302f91416c98f2ed9e4c9d286b 13.2.1758.0";
        private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _root;
        private readonly string _hostDir;
        private readonly string _dll;
        private readonly string _template;
        private readonly string _proxy;

        /// <summary>
        /// A GUID in "N" format gives each test its own folder, so parallel or leftover runs cannot
        /// share files.
        /// </summary>
        public ProxyTests()
        {
            _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            _hostDir = Directory.CreateDirectory(Path.Combine(_root, "host")).FullName;
            string libDir = Directory.CreateDirectory(Path.Combine(_root, "lib")).FullName;
            File.Copy(Path.Combine(Built, "Host.exe"), Path.Combine(_hostDir, "Host.exe"));
            _dll = Path.Combine(libDir, "Mutterbodenabtrag_V2021.dll");
            File.Copy(Path.Combine(Built, "Mutterbodenabtrag_V2021.dll"), _dll);
            _template = Path.Combine(_hostDir, "ProxyDllTemplate.tpl");
            _proxy = Path.Combine(libDir, "55cbbc302f91416c98f2ed9e4c9d286b_Proxy.dll");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private void CopyTemplate()
        {
            File.Copy(Path.Combine(Built, "ProxyDllTemplate.tpl"), _template, true);
        }

        private int Run(out string output)
        {
            // The DLL path is quoted so that spaces in the temporary path stay one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "Host.exe \"" + _dll + "\"")
            {
                WorkingDirectory = _hostDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard output comes first and standard error after it, so Contains checks
                // search both streams.
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Puts non-assembly text at the proxy path, then dates it relative to the template: -1
        /// makes it one second older, and 0 gives it the same time.
        /// </summary>
        private void StaleProxy(int secondsAfterTemplate)
        {
            File.WriteAllText(_proxy, "not an assembly");
            DateTime templateTime = new DateTime(2026, 1, 1, 12, 0, 0);
            File.SetLastWriteTime(_template, templateTime);
            File.SetLastWriteTime(_proxy, templateTime.AddSeconds(secondsAfterTemplate));
        }

        [Fact]
        public void FreshRunCompilesProxyBesideDllAndForwardsAllCalls()
        {
            CopyTemplate();
            string output;
            Assert.Equal(0, Run(out output));
            // Dropping carriage returns makes the expected text hold on any line-ending
            // convention.
            Assert.Equal("GetLogicalNames" + Names + "\nGetInputParameters" + Names + "\nGetOutputParameters" + Names
                + "\nDraw" + Names + "\n", output.Replace("\r", ""));
            Assert.True(File.Exists(_proxy));
            // The proxy must go beside the subassembly DLL, not into the host's folder.
            Assert.False(File.Exists(Path.Combine(_hostDir, Path.GetFileName(_proxy))));
        }

        /// <summary>
        /// With -1 the older proxy is rebuilt, so the run succeeds and the junk text is gone. With
        /// 0, equal times count as current, so the junk file is loaded and the run fails.
        /// </summary>
        [Theory]
        [InlineData(-1, true)]
        [InlineData(0, false)]
        public void ProxyIsRecompiledOnlyWhenOlderThanTemplate(int secondsAfterTemplate, bool recompiled)
        {
            CopyTemplate();
            StaleProxy(secondsAfterTemplate);
            string output;
            Assert.Equal(recompiled, Run(out output) == 0);
            Assert.Equal(recompiled, output.Contains("Draw" + Names));
            Assert.Equal(recompiled, File.ReadAllText(_proxy) != "not an assembly");
        }

        [Fact]
        public void MissingTemplateFailsAndProxyWithoutTemplateIsLoaded()
        {
            string output;
            Assert.NotEqual(0, Run(out output));
            Assert.Contains("ProxyDllTemplate.tpl", output);
            Assert.False(File.Exists(_proxy));

            // After one successful run the template is deleted, and the next run still works from
            // the proxy that already exists.
            CopyTemplate();
            Assert.Equal(0, Run(out output));
            File.Delete(_template);
            Assert.Equal(0, Run(out output));
            Assert.Contains("Draw" + Names, output);
        }

        [Fact]
        public void TemplateThatDoesNotCompileThrowsAndLeavesNoProxy()
        {
            // An unclosed brace cannot compile, and StaleProxy(-1) makes sure a compile is
            // attempted. Afterwards even the junk proxy file must be gone.
            File.WriteAllText(_template, "public class %SubassemblyClassName_Proxy% {");
            StaleProxy(-1);
            string output;
            Assert.NotEqual(0, Run(out output));
            Assert.Contains("Failed to compile assembly from source!", output);
            Assert.Contains("error CS", output);
            Assert.False(File.Exists(_proxy));
        }
    }
}
