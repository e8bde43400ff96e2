/*
 * Drives a SetupForm inside the test process and counts the message boxes it raises. A WinForms
 * timer closes every other open form each 100 ms. First a ROM with the wrong title, then a valid
 * ROM whose install stops with an error.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void SetupWindowKeepsABadRomEditableAndRefusesToCloseWhileInstalling()
    {
        string folder = Build.Folder();
        // A ROM with title ID 1 is the bad ROM the first click must refuse.
        using (var form = new SetupForm(Path.Combine(folder, "Dr Mario"), Build.Rom(folder, titleId: 1)))
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            int messages = 0;
            // Each error box is counted and closed once it shows.
            timer.Tick += delegate { foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) { messages++; box.Close(); } };
            timer.Start();
            form.Show();
            // This relies on the ROM field being the last TextBox in the form's controls.
            TextBox rom = form.Controls.OfType<TextBox>().Last();
            Button install = form.Controls.OfType<Button>().Single(b => b.Text == "Install");
            install.PerformClick();
            // Exactly one box must have shown and been closed by the time the click returns.
            Assert.Equal(1, messages);
            Assert.True(install.Enabled && rom.Enabled);

            // Here the install stops at the payload, which only Setup.exe carries.
            rom.Text = Build.Rom(folder);
            install.PerformClick();
            Assert.False(install.Enabled);
            form.Close();
            // Close during the install must be refused, leaving the form visible.
            Assert.True(form.Visible);
            // DoEvents lets the timer run while waiting up to 600 × 50 ms = 30 s for Install to be
            // enabled again.
            for (int i = 0; i < 600 && !install.Enabled; i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.Equal(2, messages);
            form.Close();
            Assert.False(form.Visible);
        }
    }
}
