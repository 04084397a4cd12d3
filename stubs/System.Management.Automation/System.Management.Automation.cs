// Stand-in for Windows PowerShell 5.1's engine (System.Management.Automation), which exists only on
// Windows. It holds only what the launcher calls so that the launcher compiles and starts under
// Mono; it runs no PowerShell: Invoke always throws PlatformNotSupportedException.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace System.Management.Automation
{
    public class AuthorizationManager
    {
        public AuthorizationManager(string shellId) { }
    }

    public class PSObject { }

    public class ErrorRecord
    {
        public Exception Exception { get; set; }
    }

    public sealed class PSCommand
    {
        internal readonly List<string> Lines = new List<string>();
        public void Clear() { Lines.Clear(); }
    }

    public sealed class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        public static PowerShell Create() { return new PowerShell(); }
        public Runspace Runspace { get; set; }
        public PSCommand Commands { get; } = new PSCommand();
        public PSDataStreams Streams { get; } = new PSDataStreams();
        /// <summary>
        /// HadErrors is always false in this stub, since nothing sets it; in PowerShell it is true
        /// when the last invocation wrote errors.
        /// </summary>
        public bool HadErrors { get; }
        public PowerShell AddCommand(string command) { Commands.Lines.Add(command); return this; }
        public PowerShell AddParameter(string name, object value) { Commands.Lines.Add("-" + name + " " + value); return this; }
        public Collection<PSObject> Invoke()
        {
            throw new PlatformNotSupportedException("Windows PowerShell 5.1 is needed to run: " + string.Join(" ", Commands.Lines));
        }
        public void Dispose() { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { Default, UseCurrentThread }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
        public AuthorizationManager AuthorizationManager { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState state) { return new Runspace(); }
    }

    public sealed class Runspace : IDisposable
    {
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        /// <summary>
        /// Open does nothing here, whereas PowerShell's Runspace.Open builds the session and makes
        /// the runspace usable.
        /// </summary>
        public void Open() { }
        public void Dispose() { }
    }
}

namespace Microsoft.PowerShell
{
    public sealed class PSAuthorizationManager : System.Management.Automation.AuthorizationManager
    {
        public PSAuthorizationManager(string shellId) : base(shellId) { }
    }
}
