/*
 * Runs a PowerShell module shipped beside the executable inside an in-process Windows PowerShell
 * runspace, then calls its Start-AiconFactory command with a root folder. The root is the
 * executable's folder, or with "--test-root <path>" a folder under Tests\Sandbox that has an
 * ownership marker above it. The host and candidate paths pass through Plain before use. Startup
 * success or failure is appended as one JSON line under the root's Logs folder. Any exception
 * shows an error dialog and makes the exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.PowerShell;
internal static class IconFactoryLauncher
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    [DllImport("kernel32.dll")] static extern IntPtr GetConsoleWindow();
    /// <summary>
    /// Accepts only drive-letter absolute paths such as "C:\a\b", so relative paths, UNC paths and
    /// any later colon (alternate data streams) are rejected. Segments that are ".", "..", or end
    /// in a dot or space are refused, because Windows would quietly normalize them into a different
    /// name. It then walks from the full path up toward the drive and throws if any existing
    /// element is a reparse point. The result has no trailing backslash.
    /// </summary>
    static string Plain(string p)
    {
        if (string.IsNullOrWhiteSpace(p) || p.Length < 3 || p[1] != ':' || p[2] != '\\' || p.Substring(2).Contains(':')) throw new InvalidOperationException("Local path required");
        string rest = p.Substring(3);
        foreach (string x in rest.Split('\\')) if (x == "." || x == ".." || x.EndsWith(".") || x.EndsWith(" ")) throw new InvalidOperationException("Ambiguous path");
        string full = Path.GetFullPath(p).TrimEnd('\\');
        for (string x = full; !string.IsNullOrEmpty(x); x = Path.GetDirectoryName(x))
            if ((File.Exists(x) || Directory.Exists(x)) && (File.GetAttributes(x) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Reparse path rejected");
        return full;
    }
    static void Log(string root, string operation, bool success, object details)
    {
        // Logs is validated again on each call, so a log write can throw just like startup can.
        string logs = Plain(Path.Combine(root, "Logs"));
        Directory.CreateDirectory(logs);
        // GetConsoleWindow returns 0 when the process has no console.
        Dictionary<string, object> record = new Dictionary<string, object> { { "Timestamp", DateTime.UtcNow.ToString("o") }, { "Operation", operation }, { "Success", success }, { "ProcessId", Process.GetCurrentProcess().Id }, { "ConsoleHandle", GetConsoleWindow().ToInt64() }, { "Details", details } };
        File.AppendAllText(Path.Combine(logs, "launcher.jsonl"), Json.Serialize(record) + Environment.NewLine, new UTF8Encoding(true));
    }
    [STAThread]
    static int Main(string[] args)
    {
        string host = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // Root starts as the raw host folder so the catch block has somewhere to log even if
        // validating host throws. In that case Log's own Plain check may throw too, and the dialog
        // reports that nothing was saved.
        string root = host;
        try
        {
            host = Plain(host); root = host;
            if (args.Length != 0)
            {
                if (args.Length != 2 || args[0] != "--test-root") throw new InvalidOperationException("Unsupported launcher arguments");
                string candidate = Plain(args[1]);
                string sandbox = Path.Combine(host, "Tests", "Sandbox");
                // Appending the separator makes Sandbox itself, or a sibling such as "SandboxX",
                // fail the prefix test.
                if (!candidate.StartsWith(sandbox + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Test Root outside Sandbox");
                string owner = candidate;
                while (owner.Length > sandbox.Length && !File.Exists(Path.Combine(owner, ".aicon-test-owner.json"))) owner = Path.GetDirectoryName(owner);
                if (owner.Length <= sandbox.Length) throw new InvalidOperationException("Owned test marker missing");
                Dictionary<string, object> owned = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(owner, ".aicon-test-owner.json"), Encoding.UTF8));
                // The marker's Root must name the folder the marker sits in, compared without
                // regard to case. A missing key or a non-string value throws, which also ends
                // startup.
                if (!string.Equals((string)owned["Purpose"], "AiconFactory.Automation", StringComparison.Ordinal) ||
                    !string.Equals((string)owned["Root"], owner, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid test ownership");
                root = candidate;
            }
            InitialSessionState state = InitialSessionState.CreateDefault();
            // This authorization manager makes the imported script module subject to the
            // execution-policy check.
            state.AuthorizationManager = new PSAuthorizationManager("Microsoft.PowerShell");
            using(Runspace runspace = RunspaceFactory.CreateRunspace(state))
            {
                // The STA apartment and the current-thread option run the module on this
                // [STAThread] Main thread, where Windows Forms needs to run.
                runspace.ApartmentState = ApartmentState.STA;
                runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                runspace.Open();
                using(PowerShell ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("Get-ExecutionPolicy");
                    string policies = string.Join(",", ps.Invoke().Select(x=>x.ToString()).ToArray());
                    ps.Commands.Clear();
                    if (ps.HadErrors) throw ps.Streams.Error[0].Exception;
                    // The ShellPath field holds the execution policy values joined with commas.
                    Log(root, "Startup", true, new { Executable = "In-process Windows PowerShell", AuthorizationManager = state.AuthorizationManager.GetType().FullName, ShellPath = policies, ConsoleSubsystem = "Windows GUI" });
                    ps.AddCommand("Import-Module").AddParameter("Name", Path.Combine(host, "App", "AiconFactory.psm1")).AddParameter("Force", true).AddParameter("ErrorAction", "Stop");
                    // ErrorAction Stop turns import failures into exceptions, and HadErrors also
                    // catches errors that were only written to the error stream.
                    ps.Invoke(); if (ps.HadErrors) throw ps.Streams.Error[0].Exception; ps.Commands.Clear();
                    ps.AddCommand("Start-AiconFactory").AddParameter("Root", root);
                    ps.Invoke(); if (ps.HadErrors) throw ps.Streams.Error[0].Exception;
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            bool recorded = true;
            try { Log(root, "Startup", false, new { Error = ex.ToString(), Type = ex.GetType().FullName, StackTrace = ex.StackTrace }); }
            catch { recorded = false; }
            string message = "アプリを起動できませんでした。配置先と必要なファイルを確認してください。";
            // Recorded picks the second line of the message: either the log was saved in Logs, or
            // saving also failed.
            message += recorded ? "\n詳しい記録はアプリのLogsフォルダに保存しました。" : "\n詳しい記録も保存できませんでした。保存先の空き容量や権限を確認してください。";
            MessageBox.Show(message, "あいこんふぁくとりー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
