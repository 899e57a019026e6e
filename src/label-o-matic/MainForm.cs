// MainForm.cs
// The label-o-matic window: print area, printer controls and templates.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LabelOMatic {
    /// <summary>
    /// Main window that edits label text and copy count, keeps these fields and named templates in
    /// a settings file, and sends a rendered label to a printer over TCP. Text and copy changes are
    /// saved with a short delay. The printer address, port and connection-test button live in a
    /// separate dialog.
    /// </summary>
    public class MainForm : Form {
        private readonly TextBox address = new TextBox();
        private readonly TextBox port = new TextBox();
        private readonly TextBox heading = new TextBox();
        private readonly TextBox contents = new TextBox();
        private readonly ComboBox templates = new ComboBox();
        private readonly NumericUpDown copies = new NumericUpDown();
        private readonly Label status = new Label();
        private readonly Button print = new OmaticButton { Primary = true };
        private readonly Button test = new OmaticButton();
        private readonly Timer saveTimer = new Timer();
        /// <summary>
        /// Default settings location under the user's local application data folder. A non-empty
        /// constructor argument replaces it.
        /// </summary>
        private readonly string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zebra-Etiketten", "einstellungen.json");
        private Settings settings;
        /// <summary>
        /// True while the constructor or code fills fields. While set, ScheduleSave and
        /// ClearPreview do nothing, so filling fields neither starts a save nor drops the preview.
        /// </summary>
        private bool loading = true;
        /// <summary>
        /// Set for the whole network job in Send. While set, the form and printer dialog refuse to
        /// close, the dialog refuses to open, and a second Send returns at once.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Cleared when the existing settings file could not be read. TrySave then always fails, so
        /// the unreadable file is never overwritten with defaults.
        /// </summary>
        private bool canSave = true;
        /// <summary>
        /// Last rendered label. It is dropped whenever heading or contents change, rebuilt by
        /// TryPreview, encoded by Send and cloned by the preview window.
        /// </summary>
        private Bitmap bitmap;

        public MainForm(string settingsPath = null) {
            if (!string.IsNullOrEmpty(settingsPath)) configPath = settingsPath;
            Text = "label-o-matic"; Icon = Omatic.AppIcon;
            Font = Omatic.Body(10f); ForeColor = Omatic.Ink; BackColor = Omatic.Paper;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(450, 600); MinimumSize = Size; StartPosition = FormStartPosition.CenterScreen;
            TableLayoutPanel p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12), BackColor = Color.Transparent };
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            Controls.Add(p);
            p.Controls.Add(new BrandHeader { Dock = DockStyle.Fill }, 0, 0);
            RoundPanel field = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(16), Margin = new Padding(0, 8, 0, 0) };
            p.Controls.Add(field, 0, 1);
            TableLayoutPanel c = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, BackColor = Omatic.PaperStrong, Margin = Padding.Empty };
            c.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            field.Controls.Add(c);
            // A value of -1 marks the one percent row, the contents box, which takes all height
            // left after the fixed rows. The fixed rows add up to 294 pixels.
            foreach (float r in new[]{22, 44, 50, 28, 44, 28, -1, 56, 22}) c.RowStyles.Add(new RowStyle(r < 0 ? SizeType.Percent : SizeType.Absolute, r < 0 ? 100 : r));
            c.Controls.Add(Caption("Vorlage auswählen oder neuen Namen eingeben"), 0, 0);
            templates.Dock = DockStyle.Fill;
            templates.DropDownStyle = ComboBoxStyle.DropDown;
            // Most controls leave the tab order. Tab is handled in ProcessCmdKey as a cycle
            // through heading, contents and print.
            templates.TabStop = false;
            c.Controls.Add(Omatic.Field(templates), 0, 1);
            FlowLayoutPanel templateActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, BackColor = Color.Transparent };
            Button save = MakeButton("&Speichern", 104), erase = MakeButton("&Löschen", 90), printer = MakeButton("&Drucker …", 108);
            foreach (Button b in new[]{save, erase, printer}) b.Margin = new Padding(0, 4, 10, 6);
            save.TabStop = false; erase.TabStop = false; printer.TabStop = false;
            templateActions.Controls.Add(save); templateActions.Controls.Add(erase); templateActions.Controls.Add(printer); c.Controls.Add(templateActions, 0, 2);
            c.Controls.Add(Caption("Überschrift / Gruppe"), 0, 3);
            heading.Multiline = false; heading.Dock = DockStyle.Fill; heading.TabIndex = 0;
            c.Controls.Add(Omatic.Field(heading), 0, 4);
            c.Controls.Add(Caption("Paketinhalt – ein Eintrag pro Zeile"), 0, 5);
            contents.Multiline = true; contents.AcceptsReturn = true; contents.AcceptsTab = false; contents.ScrollBars = ScrollBars.Vertical; contents.Dock = DockStyle.Fill; contents.TabIndex = 1;
            c.Controls.Add(Omatic.Field(contents, true), 0, 6);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0), BackColor = Color.Transparent };
            Label copiesLabel = new Label { Text = "E&xemplare", AutoSize = false, Width = 68, Height = 40, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Omatic.Muted, Font = Omatic.Body(9) };
            actions.Controls.Add(copiesLabel);
            copies.Minimum = 1; copies.Maximum = 999; copies.Value = 3; copies.Width = 64; copies.TabStop = false;
            // NumericUpDown holds its own child controls, and these would otherwise still take Tab
            // focus.
            foreach (Control child in copies.Controls) child.TabStop = false;
            RoundPanel copyField = Omatic.Field(copies);
            copyField.Dock = DockStyle.None; copyField.Size = new Size(72, 40); copyField.Margin = new Padding(2, 3, 10, 3);
            actions.Controls.Add(copyField);
            Button preview = MakeButton("&Vorschau", 104);
            preview.TabStop = false;
            preview.Margin = new Padding(4, 3, 8, 3);
            // The test button is never added to this window. CreatePrinterWindow places it inside
            // the printer dialog each time that dialog opens.
            test.Text = "Verbindung testen"; test.Width = 150; test.Height = 40;
            print.Text = "Drucken"; print.Width = 104; print.Height = 40; print.TabIndex = 2; print.Margin = new Padding(0, 3, 0, 3);
            actions.Controls.Add(preview); actions.Controls.Add(print);
            c.Controls.Add(actions, 0, 7);
            Label size = Caption("10 × 15 cm hochkant · 203 dpi"); size.ForeColor = Omatic.Muted; size.Font = Omatic.Body(8.5f);
            c.Controls.Add(size, 0, 8);
            status.Dock = DockStyle.Fill; status.Padding = new Padding(0, 6, 0, 0); status.ForeColor = Omatic.Muted; status.Font = Omatic.Body(9f); status.AutoEllipsis = true;
            p.Controls.Add(status, 0, 2);
            LinkLabel website = new LinkLabel
            {
                Text = "etiketten-werkstatt.example", Dock = DockStyle.Fill,
                Font = Omatic.Body(9f), LinkColor = Omatic.Muted,
                ActiveLinkColor = Omatic.Ink, VisitedLinkColor = Omatic.Muted,
                LinkBehavior = LinkBehavior.HoverUnderline, TabStop = false,
                AccessibleName = "Website etiketten-werkstatt.example"
            };
            // The link data is stored as a Uri and cast back in the click handler.
            website.Links.Add(0, website.Text.Length, new Uri("https://etiketten-werkstatt.example"));
            website.LinkClicked += (s, e) => {
                try {
                    // UseShellExecute hands the address to the system's default handler instead of
                    // starting it as a program.
                    Process.Start(new ProcessStartInfo(((Uri)e.Link.LinkData).AbsoluteUri) { UseShellExecute = true });
                    website.LinkVisited = true;
                } catch (Exception ex) { status.Text = "Website konnte nicht geöffnet werden: " + ex.Message; }
            };
            p.Controls.Add(website, 0, 3);
            // If loading fails, defaults are used, saving is blocked, and a warning naming the
            // file appears once the window is shown.
            try { settings = Settings.Load(configPath); }
            catch (Exception ex) { settings = new Settings(); canSave = false; status.Text = "Einstellungen konnten nicht gelesen werden: " + ex.Message; Shown += (s, e) => MessageBox.Show(this, "Die Einstellungsdatei konnte nicht gelesen werden. Sie wird nicht überschrieben. Bitte die Datei prüfen: " + configPath, "Speicherfehler", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            // A missing port falls back to 9100, the default also named in the printer dialog.
            address.Text = settings.address ?? ""; port.Text = settings.port ?? "9100";
            heading.Text = settings.heading ?? ""; contents.Text = settings.contents ?? "";
            // loading is cleared only after every field is filled. RefreshTemplates restores the
            // true value it found, so none of these assignments schedule a save.
            copies.Value = Settings.ValidCopies(settings.copies); RefreshTemplates(settings.templateName ?? ""); loading = false;
            // Debounce: each change restarts the timer, so one save runs 700 ms after the last
            // edit, not once per keystroke.
            saveTimer.Interval = 700; saveTimer.Tick += (s, e) => { saveTimer.Stop(); TrySave(); };
            // The template box is included because its text is stored as the current template
            // name.
            foreach (Control child in new Control[] { address, port, heading, contents, templates })
                child.TextChanged += (s, e) => ScheduleSave();
            // Only text changes drop the preview, because the bitmap depends on heading and
            // contents. The copy count is applied later, when Send encodes the label.
            heading.TextChanged += (s, e) => ClearPreview();
            contents.TextChanged += (s, e) => ClearPreview();
            copies.ValueChanged += (s, e) => ScheduleSave();
            // SelectionChangeCommitted fires only when the user picks an entry, not when
            // RefreshTemplates sets the text in code.
            templates.SelectionChangeCommitted += (s, e) => LoadTemplate();
            save.Click += (s, e) => SaveTemplate();
            erase.Click += (s, e) => DeleteTemplate();
            preview.Click += (s, e) => ShowPreview();
            printer.Click += (s, e) => ShowPrinterSettings();
            print.Click += async (s, e) => await Send(true);
            test.Click += async (s, e) => await Send(false);
            // Closing during a network job is refused. Otherwise the pending delayed save is
            // cancelled and done at once. If it fails, a warning is shown, but the window still
            // closes.
            FormClosing += (s, e) => {
                if (busy) {
                    e.Cancel = true;
                    status.Text = "Bitte warten, bis der Netzwerkauftrag abgeschlossen ist.";
                    return;
                }
                saveTimer.Stop();
                if (!TrySave()) { MessageBox.Show(this, "Der letzte Stand konnte nicht gespeichert werden. " + status.Text, "Speicherfehler", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            FormClosed += (s, e) => { saveTimer.Dispose(); if (bitmap != null) bitmap.Dispose(); };
        }
        private static Label Caption(string text) { return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Omatic.Muted, Font = Omatic.Body(8.5f, true), BackColor = Color.Transparent }; }
        private static Button MakeButton(string text, int width) { return new OmaticButton { Text = text, Width = width, Height = 40 }; }
        /// <summary>
        /// Each time the window becomes active, focus goes back to the heading. BeginInvoke delays
        /// this until activation has finished, and the check skips it if the form is being disposed
        /// by then.
        /// </summary>
        protected override void OnActivated(EventArgs e) {
            base.OnActivated(e);
            if (IsHandleCreated) BeginInvoke(new Action(() => {
                if (!IsDisposed && !Disposing) { ActiveControl = heading; heading.Focus(); }
            }));
        }
        protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
            // Alt+X matches the mnemonic on the "E&xemplare" label and moves focus straight to the
            // copy count.
            if (keyData == (Keys.Alt | Keys.X)) { copies.Focus(); return true; }
            // Tab moves forward through heading, contents, print and back to heading, and
            // Shift+Tab moves backward. Print is disabled during Send, so the move goes to heading
            // instead. With focus anywhere else, normal handling applies.
            if (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift)) {
                Control next = null; bool backward = keyData == (Keys.Tab | Keys.Shift);
                if (heading.ContainsFocus) next = backward ? print : contents;
                else if (contents.ContainsFocus) next = backward ? heading : print;
                else if (print.ContainsFocus) next = backward ? contents : heading;
                if (next != null) { if (next.Enabled) next.Focus(); else heading.Focus(); return true; }
            }
            return base.ProcessCmdKey(ref message, keyData);
        }
        /// <summary>
        /// Needs bitmap to be set, so callers must run TryPreview first.
        /// </summary>
        private Form CreatePreviewWindow() {
            Form p = new Form { Text = "Vorschau · " + copies.Value + " Exemplare", Icon = Omatic.AppIcon, Font = Font, ForeColor = Omatic.Ink, BackColor = Omatic.Paper, ClientSize = new Size(420, 660), MinimumSize = new Size(280, 400), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
            // Keeps the window inside the screen. With a 700-pixel working area the height is
            // capped at 640, and it is never set below 400.
            Rectangle work = Screen.FromControl(this).WorkingArea; p.Height = Math.Min(p.Height, Math.Max(400, work.Height - 60));
            TableLayoutPanel l = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent };
            l.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            l.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            l.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            l.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            p.Controls.Add(l);
            l.Controls.Add(Caption("10 × 15 cm hochkant · 203 dpi"), 0, 0);
            // The window shows its own copy, which is disposed with the window, so clearing or
            // replacing bitmap while it is open does not affect it.
            Bitmap image = (Bitmap)bitmap.Clone();
            PictureBox preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Image = image };
            l.Controls.Add(preview, 0, 1);
            Button close = MakeButton("Schließen", 104); close.DialogResult = DialogResult.Cancel; close.Anchor = AnchorStyles.Right;
            l.Controls.Add(close, 0, 2);
            p.CancelButton = close;
            p.Disposed += (sender, args) => image.Dispose();
            return p;
        }
        private void ShowPreview() {
            if (!TryPreview(true)) return;
            using (Form preview = CreatePreviewWindow()) preview.ShowDialog(this);
        }
        /// <summary>
        /// Dialog that borrows controls owned by the main form. Disposing a form disposes its child
        /// controls, so on dispose this one first removes each borrowed control from its current
        /// parent. That keeps the controls alive to be placed again the next time the dialog opens.
        /// </summary>
        private sealed class PrinterSettingsDialog : Form
        {
            private readonly Control[] retained;
            public PrinterSettingsDialog(params Control[] controls)
            {
                retained = controls;
            }
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    foreach (Control child in retained)
                        if (child.Parent != null) child.Parent.Controls.Remove(child);
                base.Dispose(disposing);
            }
        }
        private Form CreatePrinterWindow() {
            // Each call builds a new dialog and moves the shared address, port and test controls
            // into it.
            PrinterSettingsDialog p = new PrinterSettingsDialog(address, port, test) { Text = "Drucker", Icon = Omatic.AppIcon, ShowIcon = true, Font = Font, ForeColor = Omatic.Ink, BackColor = Omatic.Paper, ClientSize = new Size(380, 286), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
            TableLayoutPanel l = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 6, BackColor = Color.Transparent };
            l.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (int h in new[]{24,46,28,46,54,64}) l.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            p.Controls.Add(l);
            l.Controls.Add(Caption("Drucker-IP oder Hostname"), 0, 0);
            address.Dock = DockStyle.Fill; address.TabIndex = 0;
            l.Controls.Add(Omatic.Field(address), 0, 1);
            l.Controls.Add(Caption("Port (Standard: 9100)"), 0, 2);
            port.Dock = DockStyle.Fill; port.TabIndex = 1;
            l.Controls.Add(Omatic.Field(port), 0, 3);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, BackColor = Color.Transparent };
            test.TabIndex = 2;
            Button close = MakeButton("Schließen", 110); close.TabIndex = 3; close.DialogResult = DialogResult.OK;
            actions.Controls.Add(test); actions.Controls.Add(close);
            l.Controls.Add(actions, 0, 4);
            p.CancelButton = close;
            Label info = Caption("Adresse und Port werden automatisch gespeichert.");
            l.Controls.Add(info, 0, 5);
            // While the dialog is open, its info line repeats the main status text, so results of
            // the connection test show inside the dialog. The handler is removed on dispose so it
            // stops updating the dialog's label.
            EventHandler mirror = (s, e) => info.Text = status.Text;
            status.TextChanged += mirror;
            p.Disposed += (s, e) => { status.TextChanged -= mirror; };
            p.Shown += (s, e) => address.Focus();
            // Closing is refused while a test runs. Otherwise address and port are saved at once
            // instead of waiting for the timer.
            p.FormClosing += (s, e) => { if (busy) { e.Cancel = true; info.Text = "Bitte warten, bis der Verbindungstest abgeschlossen ist."; } else TrySave(); };
            return p;
        }
        private void ShowPrinterSettings() {
            // Opening the dialog during a job is refused, because it would move the test button
            // while Send is using it.
            if (busy) { status.Text = "Bitte warten, bis der Netzwerkauftrag abgeschlossen ist."; return; }
            using (Form printerForm = CreatePrinterWindow()) printerForm.ShowDialog(this);
        }
        private void ScheduleSave() { if (loading) return; saveTimer.Stop(); saveTimer.Start(); }
        private void ClearPreview() { if (loading) return; if (bitmap != null) { bitmap.Dispose(); bitmap = null; } }
        /// <summary>
        /// Renders before disposing the old bitmap, so it is replaced only on success. On failure
        /// the preview is dropped and the renderer's message is shown. report chooses whether the
        /// status line is updated.
        /// </summary>
        private bool TryPreview(bool report) {
            try { Bitmap fresh = LabelRenderer.Render(heading.Text, contents.Text); if (bitmap != null) bitmap.Dispose(); bitmap = fresh; if (report) status.Text = "Vorschau aktualisiert."; return true; }
            catch (Exception ex) { ClearPreview(); if (report) status.Text = ex.Message; return false; }
        }
        /// <summary>
        /// Copies every field from the controls into settings. It does not change the template
        /// list.
        /// </summary>
        private void CaptureSettings() {
            settings.address = address.Text; settings.port = port.Text; settings.heading = heading.Text;
            settings.contents = contents.Text; settings.copies = (int)copies.Value; settings.templateName = templates.Text;
        }
        /// <summary>
        /// Any failure, including the blocked state set when the file could not be read, is turned
        /// into a status message and a false result.
        /// </summary>
        private bool TrySave() {
            try {
                if (!canSave) throw new IOException("Die vorhandene Einstellungsdatei muss zuerst repariert werden.");
                CaptureSettings(); settings.Save(configPath); return true;
            }
            catch (Exception ex) { status.Text = "Speichern fehlgeschlagen: " + ex.Message; return false; }
        }
        private void RefreshTemplates(string name) {
            // Clearing items and setting the text raise TextChanged. Setting loading keeps that
            // from scheduling a save. The earlier value is restored, so the constructor's own true
            // survives.
            bool wasLoading = loading; loading = true;
            templates.Items.Clear();
            // Names are listed in sorted order, whatever order the stored list uses.
            foreach (Template t in settings.templates.OrderBy(t => t.name)) templates.Items.Add(t.name);
            templates.Text = name;
            loading = wasLoading;
        }
        private void LoadTemplate() {
            // Match ignores case. A selection that no longer matches any stored template does
            // nothing.
            Template t = settings.templates.FirstOrDefault(x => string.Equals(x.name, templates.SelectedItem as string, StringComparison.OrdinalIgnoreCase));
            if (t == null) return;
            // Fields are filled with loading set, so no save is scheduled for each field. Then one
            // render and one direct save follow.
            loading = true;
            heading.Text = t.heading ?? ""; contents.Text = t.contents ?? ""; copies.Value = Settings.ValidCopies(t.copies);
            loading = false;
            TryPreview(false);
            if (TrySave()) status.Text = "Vorlage geladen: " + t.name + " · " + copies.Value + " Exemplare";
        }
        private void SaveTemplate() {
            // The name is trimmed, so " Kiste " is stored as "Kiste".
            string name = templates.Text.Trim();
            if (name.Length == 0) { status.Text = "Bitte einen Vorlagennamen eingeben."; return; }
            // A template is saved only if its text renders. A render failure stops the save and
            // leaves the failure message in the status line.
            if (!TryPreview(true)) return;
            // Matching ignores case, so saving "kiste" over "Kiste" asks for confirmation and
            // replaces it with the new spelling.
            Template old = settings.templates.FirstOrDefault(t => string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase));
            if (old != null && MessageBox.Show(this, "Vorlage „" + name + "“ ersetzen?", "Vorlage speichern", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            List<Template> original = settings.templates;
            // A new list is built, so the original list can be put back unchanged if writing the
            // file fails.
            settings.templates = settings.templates.Where(t => t != old).ToList();
            settings.templates.Add(new Template { name = name, heading = heading.Text, contents = contents.Text, copies = (int)copies.Value });
            if (!TrySave()) { settings.templates = original; return; }
            // RefreshTemplates sets the trimmed name while saving is suppressed, so a second save
            // records it as the current template name.
            RefreshTemplates(name); TrySave(); status.Text = "Vorlage gespeichert: " + name;
        }
        private void DeleteTemplate() {
            // Deletion only works on a stored name typed or picked in the box. The match ignores
            // case and trims spaces.
            Template old = settings.templates.FirstOrDefault(t => string.Equals(t.name, templates.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (old == null) { status.Text = "Bitte eine gespeicherte Vorlage auswählen."; return; }
            if (MessageBox.Show(this, "Vorlage „" + old.name + "“ löschen?", "Vorlage löschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            List<Template> original = settings.templates;
            settings.templates = settings.templates.Where(t => t != old).ToList();
            if (!TrySave()) { settings.templates = original; return; }
            // Clears the template box, and the second save records the empty template name.
            // Heading, contents and copies are kept.
            RefreshTemplates(""); TrySave(); status.Text = "Vorlage gelöscht. Aktueller Text und Kopienzahl bleiben erhalten.";
        }
        /// <summary>
        /// doPrint true renders, encodes and sends the label. False only opens and closes a TCP
        /// connection to test it. All checks and the encoding run on the UI thread before anything
        /// is marked busy.
        /// </summary>
        private async Task Send(bool doPrint) {
            if (busy) return;
            if (string.IsNullOrWhiteSpace(address.Text)) { status.Text = "Bitte eine Drucker-IP oder einen Hostnamen eingeben."; return; }
            // Ports are accepted only from 1 to 65535. "0", "70000" or text all stop with a
            // message.
            int p; if (!int.TryParse(port.Text, out p) || p < 1 || p > 65535) { status.Text = "Bitte einen gültigen Port eingeben."; return; }
            string zpl = null; int count = (int)copies.Value;
            // The bitmap is rendered again so it matches the current text, and the copy count is
            // passed to the encoder.
            if (doPrint) { if (!TryPreview(true)) return; zpl = LabelRenderer.Encode(bitmap, count); }
            // Settings are saved before connecting. The save result is not checked, so the send
            // goes ahead even if the save failed.
            string host = address.Text.Trim(); CaptureSettings(); TrySave();
            busy = true; print.Enabled = false; test.Enabled = false; UseWaitCursor = true;
            try {
                // Socket work runs on a pool thread. The code after the await returns to the UI
                // thread, where it sets the status line.
                await Task.Run(async () => {
                    using (TcpClient client = new TcpClient()) {
                        Task connecting = client.ConnectAsync(host, p);
                        // Waits at most 4 seconds for the connection. If the delay finishes first,
                        // a timeout message is raised.
                        Task finished = await Task.WhenAny(connecting, Task.Delay(4000));
                        if (finished != connecting) throw new TimeoutException("Drucker antwortet nicht. IP, Port und Netzwerk prüfen.");
                        // Awaiting the finished connect raises its exception, such as a refused
                        // connection or an unknown host.
                        await connecting;
                        if (doPrint) {
                            // The encoded label is sent as ASCII bytes, with 10-second send and
                            // write timeouts.
                            client.SendTimeout = 10000; byte[] data = Encoding.ASCII.GetBytes(zpl);
                            using (NetworkStream stream = client.GetStream()) { stream.WriteTimeout = 10000; stream.Write(data, 0, data.Length); stream.Flush(); }
                        }
                    }
                });
                // Success only means the bytes were written. The message states that printing
                // itself is not confirmed.
                status.Text = doPrint ? "Auftrag für " + count + " Etiketten gesendet. Physischer Druck nicht bestätigt." : "TCP-Verbindung erfolgreich. Es wurde nichts gedruckt.";
            } catch (Exception ex) { status.Text = "Fehler: " + ex.Message + (doPrint ? " Vor erneutem Drucken den Drucker prüfen." : ""); }
            finally { busy = false; print.Enabled = true; test.Enabled = true; UseWaitCursor = false; }
        }
    }
}
