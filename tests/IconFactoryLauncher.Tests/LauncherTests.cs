/*
 * One test calls the launcher's private static Plain by reflection to confirm which path shapes it
 * refuses and with which message; the other asks a child pwsh whether Start-AiconFactory's Root
 * parameter is mandatory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void PlainRefusesNonLocalAndAmbiguousPaths()
    {
        MethodInfo plain = Type.GetType("IconFactoryLauncher, IconFactoryLauncher", true).GetMethod("Plain", BindingFlags.NonPublic | BindingFlags.Static);
        Action<string, string> refused = (path, message) =>
        {
            // MethodInfo.Invoke wraps whatever Plain throws in TargetInvocationException, so the
            // real exception and its exact message are read from InnerException.
            TargetInvocationException ex = Assert.Throws<TargetInvocationException>(() => plain.Invoke(null, new object[] { path }));
            Assert.IsType<InvalidOperationException>(ex.InnerException);
            Assert.Equal(message, ex.InnerException.Message);
        };
        refused(@"\\server\share", "Local path required");
        refused(@"dir\file", "Local path required");
        refused(@"C:\dir\file:stream", "Local path required");
        refused(@"C:\a\..\b", "Ambiguous path");
        refused(@"C:\a\.\b", "Ambiguous path");
        refused(@"C:\dir.", "Ambiguous path");
        refused(@"C:\dir ", "Ambiguous path");
    }

    [Fact]
    public void ModuleExportsStartAiconFactoryWithMandatoryRoot()
    {
        // Imports the built module as the launcher does, into PowerShell 7 from the local tool manifest.
        string module = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App", "AiconFactory.psm1");
        string script = "Import-Module -Name '" + module + "' -Force -ErrorAction Stop; (Get-Command Start-AiconFactory).Parameters['Root'].Attributes.Mandatory";
        // The script is sent as UTF-16LE Base64, the form -EncodedCommand expects, so the quotes
        // around the module path need no shell escaping.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", "pwsh -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
        };
        using (Process pwsh = Process.Start(start))
        {
            // Output is read to the end before WaitForExit, so a full redirected pipe cannot stall
            // the child; Mandatory prints as True or False.
            string output = pwsh.StandardOutput.ReadToEnd();
            pwsh.WaitForExit();
            Assert.Equal("True", output.Trim());
        }
    }
}
