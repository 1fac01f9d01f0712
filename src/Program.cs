/*
 * Starts a Windows Forms helper that hosts an in-process PowerShell runspace, loads an embedded
 * script into it, and calls that script's functions to read status for a user folder and to enable
 * mods. Main marks the process DPI-aware and installs an assembly resolver for the system
 * PowerShell folder. It then loads the automation assembly before any code that refers to it is
 * compiled. RunHelper reads the arguments, then either writes the status as JSON to a file and
 * exits or shows HelperWindow. Both paths share one HelperBackend runspace that runs on the
 * calling thread, so each backend call blocks until it returns.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static int Main(string[] args)
    {
        // Called before any window exists, so the form's own Dpi autoscaling does the sizing
        // instead of the system stretching a bitmap.
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            string psHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0");
            // The runtime raises this only for assemblies it cannot find by itself; the handler
            // maps a simple name such as Foo to psHome\Foo.dll, and returning null lets normal
            // load failure continue.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
            {
                string name = new AssemblyName(e.Name).Name;
                // Path.GetInvalidFileNameChars includes both slash characters, so rejecting them
                // keeps the combined path inside psHome.
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
                string path = Path.Combine(psHome, name + ".dll");
                if (!File.Exists(path)) return null;
                return Assembly.LoadFrom(path);
            };
            // Loading by full strong name here, after the resolver is in place and inside the try,
            // makes a missing PowerShell install show the message box below.
            Assembly.Load("System.Management.Automation, Version=3.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            return RunHelper(args);
        }
        catch (Exception ex)
        {
            // Catches anything thrown out of RunHelper, such as a bad argument or a script error
            // raised while building the backend or the window, and exits with code 1.
            MessageBox.Show(ex.Message, "TS4 Access helper could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Kept out of line so Main itself never refers to automation types, which would require the
    /// assembly to load before the resolver is registered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunHelper(string[] args)
    {
        string userFolder = null, statusFile = null;
        // Each flag consumes the following argument. For example, "--status-file out.json" sets
        // statusFile and skips past "out.json". A flag given as the last argument, or any other
        // token, throws.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--user-folder" && i + 1 < args.Length) userFolder = args[++i];
            else if (args[i] == "--status-file" && i + 1 < args.Length) statusFile = args[++i];
            else throw new ArgumentException("Unknown or incomplete helper argument: " + args[i]);
        }
        using (HelperBackend backend = new HelperBackend())
        {
            // The script may return nothing, and then userFolder stays null and is passed on
            // unchanged.
            if (userFolder == null) userFolder = backend.FindUserFolder();
            // Status mode overwrites the file with the JSON and returns before any window is
            // created.
            if (statusFile != null) { File.WriteAllText(statusFile, backend.StatusJson(userFolder)); return 0; }
            using (HelperWindow window = new HelperWindow(backend, userFolder))
                Application.Run(window);
        }
        return 0;
    }
}

internal sealed class HelperBackend : IDisposable
{
    /// <summary>
    /// Opened once and shared by every call, so the functions defined by the embedded script stay
    /// available until Dispose.
    /// </summary>
    private readonly Runspace runspace;
    internal HelperBackend()
    {
        InitialSessionState state = InitialSessionState.CreateDefault();
        runspace = RunspaceFactory.CreateRunspace(state);
        // With UseCurrentThread, the pipelines run on the UI thread that created the backend, and
        // that thread is STA because of Main's attribute.
        runspace.ApartmentState = ApartmentState.STA;
        runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
        runspace.Open();
        // The resource name must match exactly. A null stream makes the StreamReader constructor
        // throw, and that failure reaches Main's catch.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TS4Access.Core.ps1"))
        using (StreamReader reader = new StreamReader(stream))
        using (PowerShell shell = PowerShell.Create())
        {
            shell.Runspace = runspace;
            // The Stop preference is prepended so an error inside the script halts it rather than
            // letting it run on.
            shell.AddScript("$ErrorActionPreference = 'Stop'\n" + reader.ReadToEnd());
            shell.Invoke();
            CheckErrors(shell);
        }
    }
    /// <summary>
    /// Only the first recorded error becomes the exception message.
    /// </summary>
    private static void CheckErrors(PowerShell shell) { if (shell.HadErrors) throw new InvalidOperationException(shell.Streams.Error[0].ToString()); }
    /// <summary>
    /// Builds a single-command pipeline with one named string parameter. When json is true, the
    /// output is piped through ConvertTo-Json -Compress, which yields one compact string. A new
    /// PowerShell object is made for each call, but they all share the runspace.
    /// </summary>
    private Collection<PSObject> Invoke(string command, string key, string value, bool json)
    {
        using (PowerShell shell = PowerShell.Create())
        {
            shell.Runspace = runspace;
            shell.AddCommand(command).AddParameter(key, value);
            if (json) shell.AddCommand("ConvertTo-Json").AddParameter("Compress", true);
            Collection<PSObject> result = shell.Invoke(); CheckErrors(shell); return result;
        }
    }
    internal string FindUserFolder()
    {
        Collection<PSObject> result = Invoke("Find-HelperUserFolder", "StartFolder", AppDomain.CurrentDomain.BaseDirectory, false);
        // Takes the first output object as text; empty output gives null.
        return result.Count > 0 ? result[0].ToString() : null;
    }
    /// <summary>
    /// Indexing [0] throws if the function writes no output.
    /// </summary>
    internal PSObject Status(string folder) { return Invoke("Get-HelperStatus", "UserFolder", folder, false)[0]; }
    internal string StatusJson(string folder) { return Invoke("Get-HelperStatus", "UserFolder", folder, true)[0].ToString(); }
    /// <summary>
    /// The first output object must carry a boolean Changed property, or the cast fails.
    /// </summary>
    internal bool Enable(string folder) { return (bool)Invoke("Enable-HelperMods", "UserFolder", folder, false)[0].Properties["Changed"].Value; }
    public void Dispose() { runspace.Dispose(); }
}

internal sealed class HelperWindow : Form
{
    private readonly HelperBackend backend;
    private string userFolder;
    private readonly Label status;
    private readonly Button enable;
    private readonly LinkLabel choose;
    /// <summary>
    /// Not added to any container, so the Dispose override below releases it.
    /// </summary>
    private readonly ToolTip folderTip = new ToolTip();
    private readonly Color ink = Color.FromArgb(30, 38, 49);
    private readonly Color accent = Color.FromArgb(31, 86, 179);
    internal HelperWindow(HelperBackend backend, string userFolder)
    {
        this.backend = backend; this.userFolder = userFolder;
        Text = "TS4 Access Helper";
        AccessibleName = Text;
        Font = new Font("Segoe UI", 11F);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 320);
        MinimumSize = new Size(480, 330);
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        // In high contrast mode, system colors replace the fixed white and ink colors.
        BackColor = SystemInformation.HighContrast ? SystemColors.Window : Color.White;
        ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : ink;
        // KeyPreview lets the form see Escape (close) and Alt+F (open the folder picker) before
        // the focused control does.
        KeyPreview = true;
        KeyDown += delegate(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); }
            else if (e.Alt && e.KeyCode == Keys.F) { e.Handled = true; ChooseFolder(choose, null); }
        };
        TableLayoutPanel layout = new TableLayoutPanel();
        layout.Dock = DockStyle.Fill; layout.Padding = new Padding(28); layout.ColumnCount = 1; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowCount = 5;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Title and intro rows size to their text, the status row takes all leftover height, the
        // button row is fixed at 50, and the link row sizes to fit.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);
        Label title = new Label(); title.Text = "TS4 Access"; title.Font = new Font("Segoe UI", 24F, FontStyle.Bold); title.AutoSize = true; title.Margin = new Padding(0, 0, 0, 8); layout.Controls.Add(title, 0, 0);
        Label intro = new Label(); intro.Text = "Close The Sims 4 before enabling mods."; intro.AutoSize = true; intro.Dock = DockStyle.Fill; intro.Margin = new Padding(0, 0, 0, 12); layout.Controls.Add(intro, 0, 1);
        status = new Label(); status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft; status.AccessibleName = "Status"; status.Margin = new Padding(0, 0, 0, 14); layout.Controls.Add(status, 0, 2);
        // The ampersand makes Alt+E the button's mnemonic; the accessible name is set separately
        // so it carries no ampersand.
        enable = new Button(); enable.Text = "&Enable Script Mods"; enable.AccessibleName = "Enable Script Mods"; enable.Dock = DockStyle.Fill; enable.Margin = new Padding(0); enable.TabIndex = 0;
        enable.Font = new Font(Font, FontStyle.Bold);
        if (!SystemInformation.HighContrast) { enable.FlatStyle = FlatStyle.Flat; enable.FlatAppearance.BorderSize = 1; enable.BackColor = accent; enable.ForeColor = Color.White; }
        enable.Click += EnableMods; layout.Controls.Add(enable, 0, 3);
        choose = new LinkLabel(); choose.Text = "Choose Sims folder..."; choose.AccessibleName = "Choose Sims folder"; choose.AutoSize = true; choose.Anchor = AnchorStyles.None;
        choose.Margin = new Padding(0, 16, 0, 0);
        choose.TabIndex = 1;
        choose.LinkColor = SystemInformation.HighContrast ? SystemColors.HotTrack : accent;
        choose.ActiveLinkColor = choose.LinkColor;
        choose.VisitedLinkColor = choose.LinkColor;
        choose.LinkClicked += ChooseFolder; layout.Controls.Add(choose, 0, 4);
        // Enter now presses the Enable button. RefreshStatus calls the backend during
        // construction, so a failure here propagates out of the constructor to Main.
        AcceptButton = enable; RefreshStatus();
        // Focus is set after Shown because controls cannot take focus before the form is visible.
        Shown += delegate { if (enable.Enabled) enable.Focus(); else choose.Focus(); };
    }
    private void SetStatus(string text, bool success)
    {
        status.Text = text;
        status.AccessibleName = text;
        // The green color is used only for the success state.
        status.ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : success ? Color.FromArgb(28, 104, 59) : ink;
    }
    private void RefreshStatus()
    {
        PSObject result = backend.Status(userFolder);
        // Each property must exist on the status object and hold a bool; Error is read through
        // Convert.ToString, so a null error becomes an empty string.
        bool found = (bool)result.Properties["OptionsFound"].Value;
        string error = Convert.ToString(result.Properties["Error"].Value);
        bool ready = (bool)result.Properties["ModsEnabled"].Value;
        bool hidden = (bool)result.Properties["StartupModListHidden"].Value;
        // For example, OptionsFound true with an empty Error enables the button, whatever the
        // other two flags say.
        enable.Enabled = found && String.IsNullOrEmpty(error);
        enable.AccessibleDescription = "Enables custom content and script mods and hides the startup mod list. " + (found ? "Sims folder: " + userFolder : "Choose your Sims folder first.");
        folderTip.SetToolTip(choose, found ? userFolder : "Select Options.ini in your Sims 4 user folder.");
        choose.AccessibleDescription = folderTip.GetToolTip(choose);
        // Checks run in order: missing folder, then error, then mods off, then list shown. Only
        // the final state is shown as success.
        if (!found) SetStatus("Choose your Sims folder to continue.", false);
        else if (!String.IsNullOrEmpty(error)) SetStatus(error, false);
        else if (!ready) SetStatus("Script mods are off.", false);
        else if (!hidden) SetStatus("Script mods are enabled. The startup mod list is still shown.", false);
        else SetStatus("Script mods are enabled. The startup mod list is hidden.", true);
    }
    /// <summary>
    /// The finally block re-enables and focuses the button whether or not Enable succeeded; the
    /// status text comes from the result rather than a new RefreshStatus call.
    /// </summary>
    private void EnableMods(object sender, EventArgs e)
    {
        enable.Enabled = false; UseWaitCursor = true;
        try
        {
            bool changed = backend.Enable(userFolder);
            string result = changed ? "Custom content and script mods are enabled. The startup mod list is hidden." : "Custom content and script mods were already enabled, and the startup mod list was already hidden.";
            SetStatus(result, true);
            // The cursor is reset before the modal box, so the box does not open under a wait
            // cursor.
            UseWaitCursor = false;
            MessageBox.Show(this, result + "\nYou can now open The Sims 4.", "TS4 Access", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any failure from the script shows a fixed status line, and the exception's message
            // appears in the error box.
            SetStatus("Could not enable script mods. Try again after fixing the problem.", false); UseWaitCursor = false;
            MessageBox.Show(this, ex.Message, "TS4 Access", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; enable.Enabled = true; enable.Focus(); }
    }
    private void ChooseFolder(object sender, LinkLabelLinkClickedEventArgs e)
    {
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Title = "Choose Options.ini in your Sims 4 user folder";
            dialog.Filter = "Sims 4 settings (Options.ini)|Options.ini";
            dialog.FileName = "Options.ini";
            dialog.CheckFileExists = true; dialog.Multiselect = false;
            // Starts in the current folder if it exists, otherwise in the user's Documents folder.
            dialog.InitialDirectory = Directory.Exists(userFolder) ? userFolder : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The filter can be bypassed by typing another name in the dialog, so the chosen file
            // name is checked again, ignoring case.
            if (!String.Equals(Path.GetFileName(dialog.FileName), "Options.ini", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Choose the file named Options.ini.", "TS4 Access", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The user folder is the directory that holds the chosen Options.ini.
            userFolder = Path.GetDirectoryName(dialog.FileName);
            RefreshStatus();
            if (enable.Enabled) enable.Focus();
        }
    }
    protected override void Dispose(bool disposing)
    {
        // The tooltip is released only on explicit disposal, not from the finalizer path.
        if (disposing) folderTip.Dispose();
        base.Dispose(disposing);
    }
}
