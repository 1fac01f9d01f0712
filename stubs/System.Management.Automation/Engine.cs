// Stand-in for the Windows PowerShell 3.0 engine (System.Management.Automation), which Linux lacks.
// It has only the members that Program.cs calls. Each Invoke hands its pipeline to pwsh (NuGet's
// PowerShell dotnet tool, found on PATH), after replaying the scripts that the runspace already ran.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace System.Management.Automation.Runspaces
{
    public sealed class InitialSessionState
    {
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// The state argument is ignored here and the runspace always starts empty, unlike
        /// PowerShell, where the initial session state shapes the runspace.
        /// </summary>
        public static Runspace CreateRunspace(InitialSessionState state) { return new Runspace(); }
    }

    public sealed class Runspace : IDisposable
    {
        // The scripts that ran without errors, replayed before each pipeline.
        internal readonly List<string> Scripts = new List<string>();
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        /// <summary>
        /// Open does nothing in this stub, unlike PowerShell, where a runspace must be opened
        /// before a pipeline can run in it.
        /// </summary>
        public void Open() { }
        public void Dispose() { }
    }
}

namespace System.Management.Automation
{
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }

    public sealed class PSNoteProperty
    {
        public PSNoteProperty(object value) { Value = value; }
        public object Value { get; private set; }
    }

    public sealed class PSObject
    {
        private readonly object value;
        private readonly Dictionary<string, PSNoteProperty> properties = new Dictionary<string, PSNoteProperty>(StringComparer.OrdinalIgnoreCase);
        public PSObject(object value)
        {
            this.value = value;
            IDictionary<string, object> fields = value as IDictionary<string, object>;
            if (fields != null) foreach (KeyValuePair<string, object> field in fields) properties[field.Key] = new PSNoteProperty(field.Value);
        }
        /// <summary>
        /// A missing property name throws KeyNotFoundException in this stub, unlike PowerShell,
        /// whose property collection gives null.
        /// </summary>
        public Dictionary<string, PSNoteProperty> Properties { get { return properties; } }
        public override string ToString() { return Convert.ToString(value); }
    }

    public sealed class PSDataStreams
    {
        private readonly Collection<PSObject> error = new Collection<PSObject>();
        public Collection<PSObject> Error { get { return error; } }
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly List<StringBuilder> commands = new List<StringBuilder>();
        private readonly PSDataStreams streams = new PSDataStreams();
        private string script;
        public static PowerShell Create() { return new PowerShell(); }
        public Runspace Runspace { get; set; }
        public bool HadErrors { get; private set; }
        public PSDataStreams Streams { get { return streams; } }
        public PowerShell AddScript(string script)
        {
            // Dot-sourcing runs the script in the current scope, as the engine does.
            this.script = script; commands.Add(new StringBuilder(". {\n" + script + "\n}")); return this;
        }
        public PowerShell AddCommand(string command) { commands.Add(new StringBuilder(command)); return this; }
        public PowerShell AddParameter(string name, object value) { commands[commands.Count - 1].Append(" -" + name + ":" + Literal(value)); return this; }
        private static string Literal(object value)
        {
            if (value == null) return "$null";
            if (value is bool) return (bool)value ? "$true" : "$false";
            // PowerShell also takes the typographic single quotes as quotes, so they are doubled too.
            return "'" + Regex.Replace(value.ToString(), "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }
        public Collection<PSObject> Invoke()
        {
            StringBuilder text = new StringBuilder("try {\n");
            foreach (string replay in Runspace.Scripts) text.Append("$null = . {\n" + replay + "\n}\n");
            text.Append(String.Join(" | ", commands) + " | ForEach-Object { ConvertTo-Json -InputObject $_ -Compress -Depth 1 }\n");
            text.Append("} catch { [Console]::Error.WriteLine($_.ToString()); exit 1 }\n");
            ProcessStartInfo start = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(text.ToString())));
            start.UseShellExecute = false; start.RedirectStandardOutput = true; start.RedirectStandardError = true;
            start.StandardOutputEncoding = Encoding.UTF8; start.StandardErrorEncoding = Encoding.UTF8;
            Process process;
            try { process = Process.Start(start); }
            catch (Win32Exception) { throw new InvalidOperationException("PowerShell (pwsh) was not found on PATH. Install it with: dotnet tool install -g PowerShell --version 7.6.10"); }
            Collection<PSObject> result = new Collection<PSObject>();
            using (process)
            {
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Each output item is one line of JSON: a string stays a string, an object keeps its
                // properties with their types.
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                foreach (string line in output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) result.Add(new PSObject(serializer.DeserializeObject(line)));
                // HadErrors is set only when pwsh exits with a nonzero code, unlike PowerShell,
                // which also sets it for non-terminating errors.
                HadErrors = process.ExitCode != 0;
                if (HadErrors) streams.Error.Add(new PSObject(error.Result.Trim()));
            }
            if (!HadErrors && script != null) Runspace.Scripts.Add(script);
            return result;
        }
        public void Dispose() { }
    }
}
