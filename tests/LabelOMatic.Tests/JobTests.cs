/*
 * Each test builds a MainForm on a fresh temporary settings path and starts its message loop with
 * Application.Run. Its steps run from the Load handler after a short pause, and the form is closed
 * afterwards, which ends the loop; any failure is then rethrown on the test thread. Helpers read
 * MainForm's private fields by reflection, find buttons by text anywhere in a control tree, poll
 * conditions for about ten seconds, and find dialogs among open forms by title prefix. Network
 * tests use a loopback TcpListener as the printer, and Xdotool sends real input, so those tests
 * need an X server and the xdotool program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace LabelOMatic
{
    // The jobs of ../shared/jobs.md, run through a real MainForm in its own message loop, as the program runs it.
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder; the
        /// folder is not created here, so a start sees no settings file.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "einstellungen.json");
        /// <summary>
        /// Replaced on every Run; all helpers read from the current form, so a second Run in one
        /// test reads the new window.
        /// </summary>
        private MainForm form;

        private void Run(Func<Task> steps)
        {
            form = new MainForm(path);
            ExceptionDispatchInfo error = null;
            // The async handler returns at its first await, letting Application.Run show the form;
            // the continuations come back on the UI thread through the Windows Forms
            // synchronization context, so the steps can touch controls directly.
            form.Load += async (s, e) =>
            {
                // The steps begin only after a 200 ms pause following Load.
                try { await Task.Delay(200); await steps(); }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                // A form that is already disposed is neither closed nor disposed again.
                if (form.IsDisposed) return;
                // Close goes through the form's normal closing path, which the save-on-close test
                // relies on.
                if (error == null) form.Close(); else form.Dispose(); // a failed test leaves no warning on closing open
            };
            Application.Run(form);
            // Rethrows after the loop has ended, keeping the original stack trace, so xUnit
            // reports the failing step.
            error?.Throw();
        }

        /// <summary>
        /// GetField returns null for a misspelled or renamed field, and the call then throws a
        /// NullReferenceException.
        /// </summary>
        private T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
        private string Status => Field<Label>("status").Text;
        /// <summary>
        /// Depth-first, with each parent before its children, so controls nested in wrapper panels
        /// are found too.
        /// </summary>
        private static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
        /// <summary>
        /// Single throws when no button or more than one has exactly this text, including any &amp;
        /// mnemonic.
        /// </summary>
        private static Button Button(Control root, string text) { return All(root).OfType<Button>().Single(b => b.Text == text); }
        // Clicks later, so that a dialog it opens runs its own loop while the test goes on.
        private void Click(Control root, string text) { form.BeginInvoke(new Action(() => Button(root, text).PerformClick())); }
        /// <summary>
        /// Polls every 50 ms up to 200 times, about ten seconds, then asserts once more so that a
        /// timeout fails the test.
        /// </summary>
        private static async Task Until(Func<bool> condition) { for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50); Assert.True(condition()); }
        private static async Task<Form> Window(string title)
        {
            Form window = null;
            // The assignment inside the lambda keeps the form that was found; the match is on a
            // title prefix and takes the first visible window.
            await Until(() => (window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.StartsWith(title))) != null);
            return window;
        }
        // Answers the message box or dialog that the code opens, as a user would.
        private static async Task Answer(string title, string button) { Button(await Window(title), button).PerformClick(); }
        // Real mouse and keys through the X server, to the window under the pointer.
        private static void Xdotool(Control target, string action)
        {
            // Aims 20 px in from the left edge at mid-height, in screen coordinates; the pointer
            // moves there first so the click or key goes to that window.
            var spot = target.PointToScreen(new Point(20, target.Height / 2));
            // WaitForExit blocks the UI thread until xdotool has sent the input; the form handles
            // the resulting events only after the steps' next await.
            Process.Start("xdotool", "mousemove " + spot.X + " " + spot.Y + " " + action).WaitForExit();
        }

        [Fact]
        public void StartShowsTheDefaultsWithoutASettingsFile()
        {
            Run(async () =>
            {
                Assert.Equal("Gruppe A", Field<TextBox>("heading").Text);
                // The default contents have three lines.
                Assert.Equal(3, Field<TextBox>("contents").Lines.Length);
                Assert.Equal(3, Field<NumericUpDown>("copies").Value);
                Assert.Equal("9100", Field<TextBox>("port").Text);
                await Task.Yield();
            });
        }

        [Fact]
        public void EditsAreSavedAfterAPauseAndOnCloseAndShownAtTheNextStart()
        {
            Run(async () =>
            {
                Field<TextBox>("heading").Text = "Gruppe B";
                // The first edit reaches the file only after a pause, so the test polls until the
                // file holds it.
                await Until(() => File.Exists(path) && Settings.Load(path).heading == "Gruppe B");
                // These two edits are made just before the form closes, with no wait, so they can
                // reach the file only through the save on closing.
                Field<NumericUpDown>("copies").Value = 9;
                Field<ComboBox>("templates").Text = "Neu";
            });
            Assert.Equal(9, Settings.Load(path).copies);
            // A new form on the same path, as at the next start.
            Run(async () =>
            {
                Assert.Equal("Gruppe B", Field<TextBox>("heading").Text);
                Assert.Equal(9, Field<NumericUpDown>("copies").Value);
                Assert.Equal("Neu", Field<ComboBox>("templates").Text);
                await Task.Yield();
            });
        }

        [Fact]
        public void PreviewShowsTheLabelOrReportsWhyNot()
        {
            Run(async () =>
            {
                // Window then waits for the preview to appear.
                Click(form, "&Vorschau");
                var preview = await Window("Vorschau");
                var image = (Bitmap)All(preview).OfType<PictureBox>().Single().Image;
                var label = LabelRenderer.Render(Field<TextBox>("heading").Text, Field<TextBox>("contents").Text);
                // Compared as one-copy printer data instead of pixel by pixel: the preview is
                // right when it encodes the same as a fresh render of the current fields.
                Assert.Equal(LabelRenderer.Encode(label, 1), LabelRenderer.Encode(image, 1));
                Assert.Equal("Vorschau aktualisiert.", Status);
                Button(preview, "Schließen").PerformClick();
                await Until(() => !preview.Visible);
                // No window opens for an empty heading, so a direct click sets the status at once.
                Field<TextBox>("heading").Text = "";
                Button(form, "&Vorschau").PerformClick();
                Assert.Equal("Bitte eine Überschrift eingeben.", Status);
            });
        }

        [Fact]
        public void PrintSendsTheLabelAsZplWithTheCopies()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            var received = Task.Run(() =>
            {
                using (var client = printer.AcceptTcpClient())
                using (var data = new MemoryStream()) { client.GetStream().CopyTo(data); return Encoding.ASCII.GetString(data.ToArray()); }
            });
            Run(async () =>
            {
                Field<TextBox>("address").Text = "127.0.0.1";
                Field<TextBox>("port").Text = ((IPEndPoint)printer.LocalEndpoint).Port.ToString();
                Field<NumericUpDown>("copies").Value = 7;
                Button(form, "Drucken").PerformClick();
                await Until(() => Status.StartsWith("Auftrag für 7 Etiketten gesendet."));
                var label = LabelRenderer.Render(Field<TextBox>("heading").Text, Field<TextBox>("contents").Text);
                // The whole job must equal the one encoded with seven copies.
                Assert.Equal(LabelRenderer.Encode(label, 7), await received);
            });
            printer.Stop();
        }

        [Fact]
        public void PrintReportsAMissingAddressABadPortAndAPrinterThatDoesNotAnswer()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            // The port is bound and then released, so it is most likely closed when printing
            // starts and the connection is refused.
            var port = ((IPEndPoint)closed.LocalEndpoint).Port.ToString();
            closed.Stop();
            Run(async () =>
            {
                // The missing address is reported at once, without a connection attempt.
                Button(form, "Drucken").PerformClick();
                Assert.Equal("Bitte eine Drucker-IP oder einen Hostnamen eingeben.", Status);
                Field<TextBox>("address").Text = "127.0.0.1";
                // 70000 is above 65535, the highest TCP port.
                Field<TextBox>("port").Text = "70000";
                Button(form, "Drucken").PerformClick();
                Assert.Equal("Bitte einen gültigen Port eingeben.", Status);
                Field<TextBox>("port").Text = port;
                Button(form, "Drucken").PerformClick();
                // Only the prefix is checked, since the rest of the message comes from the failed
                // connection.
                await Until(() => Status.StartsWith("Fehler: "));
            });
        }

        [Fact]
        public void PrinterSettingsTestTheConnectionAndAreSaved()
        {
            var printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            var port = ((IPEndPoint)printer.LocalEndpoint).Port.ToString();
            var received = Task.Run(() =>
            {
                // Read returns 0 when the client closes without sending anything, so the test sees
                // that nothing was printed.
                using (var client = printer.AcceptTcpClient()) return client.GetStream().Read(new byte[1], 0, 1);
            });
            Run(async () =>
            {
                Click(form, "&Drucker …");
                var dialog = await Window("Drucker");
                // These are MainForm fields, set directly while the dialog is open.
                Field<TextBox>("address").Text = "127.0.0.1";
                Field<TextBox>("port").Text = port;
                Button(dialog, "Verbindung testen").PerformClick();
                await Until(() => Status == "TCP-Verbindung erfolgreich. Es wurde nichts gedruckt.");
                // The same status text must also be shown on a label in the dialog.
                Assert.Contains(All(dialog).OfType<Label>(), l => l.Text == Status);
                Assert.Equal(0, await received);
                Button(dialog, "Schließen").PerformClick();
                await Until(() => dialog.IsDisposed);
            });
            printer.Stop();
            // Read after the form has closed, so the values were saved.
            Assert.Equal("127.0.0.1", Settings.Load(path).address);
            Assert.Equal(port, Settings.Load(path).port);
        }

        [Fact]
        public void TemplatesAreSavedReplacedLoadedAndDeleted()
        {
            Run(async () =>
            {
                var templates = Field<ComboBox>("templates");
                var heading = Field<TextBox>("heading");
                Button(form, "&Speichern").PerformClick();
                Assert.Equal("Bitte einen Vorlagennamen eingeben.", Status);
                templates.Text = "Kiste";
                // A name that has not been saved yet cannot be deleted.
                Button(form, "&Löschen").PerformClick();
                Assert.Equal("Bitte eine gespeicherte Vorlage auswählen.", Status);
                // A new name is saved without asking, so the file holds the current heading at
                // once.
                Button(form, "&Speichern").PerformClick();
                Assert.Equal("Gruppe A", Settings.Load(path).templates.Single().heading);

                heading.Text = "Gruppe C";
                // Overwriting an existing name asks first; Click posts it so that Answer can
                // reply.
                Click(form, "&Speichern");
                await Answer("Vorlage speichern", "Yes");
                await Until(() => Status == "Vorlage gespeichert: Kiste");
                Assert.Equal("Gruppe C", Settings.Load(path).templates.Single().heading);

                heading.Text = "Anders";
                // Setting SelectedIndex from code does not raise SelectionChangeCommitted, so the
                // protected handler is invoked by reflection to load the template as a user's pick
                // would.
                templates.SelectedIndex = 0;
                typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(templates, new object[] { EventArgs.Empty });
                // Loading the template replaced the unsaved heading.
                Assert.Equal("Gruppe C", heading.Text);

                Click(form, "&Löschen");
                await Answer("Vorlage löschen", "Yes");
                await Until(() => Status.StartsWith("Vorlage gelöscht."));
                Assert.Empty(Settings.Load(path).templates);
            });
        }

        [Fact]
        public void WebsiteLinkOpensTheSiteOrSaysWhyNot()
        {
            Run(async () =>
            {
                var link = All(form).OfType<LinkLabel>().Single();
                // A LinkLabel has no PerformClick, so a real mouse click is sent.
                Xdotool(link, "click 1");
                // Either outcome passes: the link is marked visited, or the reason it could not
                // open is shown.
                await Until(() => link.LinkVisited || Status.StartsWith("Website konnte nicht geöffnet werden: "));
            });
        }

        [Fact]
        public void ABrokenSettingsFileIsWarnedAboutAndNeverOverwritten()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Invalid JSON before the start.
            File.WriteAllText(path, "{ kaputt");
            Run(async () =>
            {
                // The warning at the start must be answered before the form can be used.
                await Answer("Speicherfehler", "OK");
                Assert.StartsWith("Einstellungen konnten nicht gelesen werden: ", Status);
                Field<TextBox>("heading").Text = "Gruppe D";
                // The edit triggers a save that fails instead of overwriting the broken file.
                await Until(() => Status.StartsWith("Speichern fehlgeschlagen: "));
                // Not awaited: the warning appears only once Run closes the form after the steps
                // return, and this task keeps polling for it meanwhile.
                _ = Answer("Speicherfehler", "OK"); // the warning on closing
            });
            Assert.Equal("{ kaputt", File.ReadAllText(path));
        }

        [Fact]
        public void TabCyclesHeadingContentsPrintAndAltXGoesToCopies()
        {
            Run(async () =>
            {
                var heading = Field<TextBox>("heading");
                // The heading box has the focus at the start.
                await Until(() => heading.Focused);
                Xdotool(form, "key Tab");
                await Until(() => Field<TextBox>("contents").Focused);
                Xdotool(form, "key Tab");
                await Until(() => Field<Button>("print").Focused);
                Xdotool(form, "key Tab");
                await Until(() => heading.Focused);
                Xdotool(form, "key shift+Tab");
                await Until(() => Field<Button>("print").Focused);
                // The Alt+X mnemonic moves the focus into copies; ContainsFocus is used because
                // the focus lands on the NumericUpDown's inner edit box.
                Xdotool(form, "key alt+x");
                await Until(() => Field<NumericUpDown>("copies").ContainsFocus);
                Field<ComboBox>("templates").Text = "";
                // The Alt+S mnemonic saves, and the empty name is refused.
                Xdotool(form, "key alt+s");
                await Until(() => Status == "Bitte einen Vorlagennamen eingeben.");
            });
        }
    }
}
