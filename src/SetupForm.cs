/*
 * Shows a fixed-size setup dialog where the user picks an installation folder and a ROM file, then
 * runs Program.Install on a worker thread while its progress reports drive a bar and a status
 * label. While an install runs, the inputs and Cancel are disabled, and the disabled Cancel also
 * stops the window from closing. On success the Install button is rewired to open the installed
 * guide; on failure an error box appears and the inputs are enabled again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SetupForm : Form {
  readonly TextBox destination = new TextBox();
  readonly TextBox rom = new TextBox();
  readonly ProgressBar progress = new ProgressBar();
  readonly Label status = new Label();
  readonly Button install = new Button();
  readonly Button cancel = new Button();
  readonly Button browseDestination = new Button();
  readonly Button browseRom = new Button();

  /// <summary>
  /// target and source only prefill the folder and ROM boxes; the values actually installed are
  /// read from the boxes when Install is clicked.
  /// </summary>
  public SetupForm(string target, string source) {
    Text = "Dr. Mario HD PC-Port 1.1 Setup";
    ClientSize = new Size(720, 470);
    Font = new Font("Segoe UI", 10F);
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

    var title = new Label { Text = "Dr. Mario Miracle Cure 3DS HD PC-Port by renretix",
      Font = new Font("Segoe UI", 16F, FontStyle.Bold),
      ForeColor = Color.FromArgb(0, 87, 101), Location = new Point(24, 20), Size = new Size(672, 62) };
    Controls.Add(title);
    Controls.Add(new Label { Text = "Release 1.1 | Windows x64 | ROM Import\nIncludes Citra and all 428 HD textures.", Location = new Point(24, 88), Size = new Size(672, 52) });
    Controls.Add(new Label { Text = "Installation folder", Location = new Point(24, 148), AutoSize = true });
    destination.Text = target; destination.SetBounds(24, 174, 565, 28); Controls.Add(destination);
    browseDestination.Text = "Browse..."; browseDestination.SetBounds(600, 172, 96, 30); browseDestination.Click += delegate {
      // The folder dialog opens at whatever path is currently typed, and the box changes only when
      // the user confirms with OK.
      using (var dialog = new FolderBrowserDialog()) { dialog.Description = "Choose the Dr. Mario installation folder"; dialog.SelectedPath = destination.Text; dialog.ShowNewFolderButton = true; if (dialog.ShowDialog(this) == DialogResult.OK) destination.Text = dialog.SelectedPath; }
    }; Controls.Add(browseDestination);

    Controls.Add(new Label { Text = "Dr. Mario ROM (.3ds, .cci or .cxi)", Location = new Point(24, 222), Size = new Size(672, 24) });
    rom.Text = source; rom.SetBounds(24, 250, 565, 28); rom.Enabled = true; Controls.Add(rom);
    browseRom.Text = "Browse..."; browseRom.Enabled = true; browseRom.SetBounds(600, 248, 96, 30); browseRom.Click += delegate {
      using (var dialog = new OpenFileDialog()) { dialog.Title = "Select your Dr. Mario: Miracle Cure ROM"; dialog.Filter = "3DS ROM files|*.3ds;*.cci;*.cxi|All files|*.*"; dialog.CheckFileExists = true; if (dialog.ShowDialog(this) == DialogResult.OK) rom.Text = dialog.FileName; }
    }; Controls.Add(browseRom);

    Controls.Add(new Label { Text = "Setup checks the game title ID and copies the selected ROM into the installation.\nThe source ROM stays in place. Close the game before updating.",
      Location = new Point(24, 290), Size = new Size(672, 50) });
    progress.SetBounds(24, 350, 672, 20); Controls.Add(progress);
    status.SetBounds(24, 376, 672, 24); status.Text = "Ready to install."; Controls.Add(status);
    install.Text = "Install"; install.SetBounds(480, 420, 104, 32); install.Click += InstallClicked; Controls.Add(install);
    cancel.Text = "Cancel"; cancel.SetBounds(594, 420, 102, 32); cancel.Click += delegate { Close(); }; Controls.Add(cancel);
    // Cancel is disabled only while an install is running, so during that time this also blocks
    // the title-bar close button and Alt+F4.
    FormClosing += delegate(object s, FormClosingEventArgs args) { if (!cancel.Enabled) args.Cancel = true; };
  }

  async void InstallClicked(object sender, EventArgs e) {
    try {
      // Validation runs before the controls are disabled, so a rejected ROM goes straight to the
      // catch and the form stays editable.
      Program.ValidateRom(rom.Text);
      // The paths are read here on the UI thread because the worker lambda below must not touch
      // the text boxes.
      var target = destination.Text;
      var source = rom.Text;
      install.Enabled = cancel.Enabled = destination.Enabled = rom.Enabled = browseDestination.Enabled = browseRom.Enabled = false;
      // Progress is created on the UI thread, so each Report from the worker runs this callback
      // back on that thread, where the bar and label may be changed; n goes to ProgressBar.Value,
      // whose default range is 0 to 100.
      var updates = new Progress<Tuple<int, string>>(p => { progress.Value = p.Item1; status.Text = p.Item2; });
      await Task.Run(() => Program.Install(target, source, false, (n, text) => ((IProgress<Tuple<int, string>>)updates).Report(Tuple.Create(n, text))));
      status.Text = "Installation complete. Use the desktop or Start menu shortcuts.";
      cancel.Text = "Close"; cancel.Enabled = true; install.Text = "Open guide"; install.Enabled = true;
      // Without removing InstallClicked, clicking "Open guide" would also start the install again.
      install.Click -= InstallClicked;
      install.Click += delegate { Process.Start(Path.Combine(target, "Documentation\\Installation-and-Setup.html")); };
    } catch (Exception ex) {
      MessageBox.Show(this, ex.Message, "Installation could not be completed", MessageBoxButtons.OK, MessageBoxIcon.Error);
      // InstallClicked stays attached after a failure, so pressing Install again retries with the
      // current field values.
      install.Enabled = cancel.Enabled = destination.Enabled = browseDestination.Enabled = true; rom.Enabled = browseRom.Enabled = true;
    }
  }
}
