/*
 * Tests the plug-in by running the example host as a separate mono process against copies of its
 * dll and template, laid out in a fresh temporary tree for each test. The constructor builds that
 * tree, Dispose deletes it, and Run starts the host and returns its exit code with standard output
 * and error joined. Tests check where the first run writes the proxy dll, when later runs reuse or
 * recompile it depending on the template's write time, and what a broken template reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests {
  // The plug-in's static constructor runs once a process, so each test runs the example's exe
  // under mono, with the exe and the template in one folder and the plug-in's dll in another.
  public class PluginTests : IDisposable {
    private const string PluginFile = "RStO12_Tafel_1_Zeile_5_V2019_1.dll";
    /// <summary>
    /// A random name under the temp path gives each test instance its own tree, so no proxy carries
    /// over between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string _hostDir;
    private readonly string _pluginDir;

    public PluginTests() {
      _hostDir = Directory.CreateDirectory(Path.Combine(_root, "host")).FullName;
      _pluginDir = Directory.CreateDirectory(Path.Combine(_root, "plugin")).FullName;
      string bin = AppDomain.CurrentDomain.BaseDirectory;
      File.Copy(Path.Combine(bin, "Host.exe"), Path.Combine(_hostDir, "Host.exe"));
      // The template sits beside Host.exe, while the proxy is expected in the plug-in's folder.
      File.Copy(Path.Combine(bin, "ProxyDllTemplate.tpl"), Template);
      File.Copy(Path.Combine(bin, PluginFile), Path.Combine(_pluginDir, PluginFile));
    }

    public void Dispose() {
      Directory.Delete(_root, true);
    }

    private string Template => Path.Combine(_hostDir, "ProxyDllTemplate.tpl");

    private string ProxyDll => Path.Combine(_pluginDir, "eeafa0d96b9142908847cca4fc5bb7dd_Proxy.dll");

    // The four calls in the order the example makes them, with the three values filled in.
    private static readonly string[] Expected = new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" }
      .Select(method => method + " RStO12_Tafel_1_Zeile_5_V2019_1 eeafa0d96b9142908847cca4fc5bb7dd 13.0.613.0").ToArray();

    private (int ExitCode, string Output) Run() {
      var start = new ProcessStartInfo("mono", $"\"{Path.Combine(_hostDir, "Host.exe")}\" \"{Path.Combine(_pluginDir, PluginFile)}\" Subassembly.RStO12_Tafel_1_Zeile_5_V2019_1") {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
      };
      using (Process process = Process.Start(start)) {
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither pipe can fill and block the child; error text is appended after all output.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
      }
    }

    private static string[] Lines(string output) {
      // Splitting on both characters with RemoveEmptyEntries turns a "\r\n" ending into one break,
      // so lines compare the same on any platform.
      return output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void FirstUseCompilesTheProxyBesideThePluginAndForwardsTheFourCalls() {
      var (exitCode, output) = Run();
      Assert.Equal(0, exitCode);
      Assert.True(File.Exists(ProxyDll));
      Assert.False(File.Exists(Path.Combine(_hostDir, Path.GetFileName(ProxyDll))));
      Assert.Equal(Expected, Lines(output));
    }

    [Fact]
    public void AnExistingProxyIsUsedWhenTheTemplateIsGone() {
      Assert.Equal(0, Run().ExitCode);
      // With the template deleted, the second run can only succeed by loading the proxy the first
      // run compiled.
      File.Delete(Template);
      var (exitCode, output) = Run();
      Assert.Equal(0, exitCode);
      Assert.Equal(Expected, Lines(output));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(-1, false)]
    public void AChangedTemplateIsCompiledOnlyWhenNewerThanTheProxy(double minutesAfterProxyDll, bool changeShows) {
      Assert.Equal(0, Run().ExitCode);
      // Prefixing each WriteLine string makes a recompiled proxy visible, e.g. "changed Draw …" in
      // the output.
      File.WriteAllText(Template, File.ReadAllText(Template).Replace("WriteLine(\"", "WriteLine(\"changed "));
      // One minute after the proxy's time should trigger a recompile; one minute before should
      // keep the old proxy.
      File.SetLastWriteTime(Template, File.GetLastWriteTime(ProxyDll).AddMinutes(minutesAfterProxyDll));
      var (exitCode, output) = Run();
      Assert.Equal(0, exitCode);
      Assert.Equal(changeShows, output.Contains("changed Draw"));
    }

    // A template that does not compile, or whose proxy lacks the class that is looked up, fails
    // with the cause and not with a null reference in the first call.
    [Theory]
    [InlineData("%SubassemblyClassName_Proxy%", "%SubassemblyClassName%", "Failed to compile assembly from source!", @"error CS\d+")]
    [InlineData("namespace ", "namespace Other.", "Failed to load the proxy from ", "TypeLoadException")]
    public void ATemplateThatFailsShowsTheCause(string text, string replacement, string message, string cause) {
      // The first case expects a compiler error code; the second prefixes each namespace with
      // "Other.", so the looked-up class name no longer exists in the proxy.
      File.WriteAllText(Template, File.ReadAllText(Template).Replace(text, replacement));
      var (exitCode, output) = Run();
      Assert.NotEqual(0, exitCode);
      Assert.Contains(message, output);
      Assert.Matches(cause, output);
    }
  }
}
