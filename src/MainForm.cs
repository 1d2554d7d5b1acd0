/*
 * A Windows Forms main window collects STL files into a list, previews each as a 3D mesh and
 * converts the list to STEP files on one background thread. Files arrive by drag and drop, the
 * open dialog or the constructor argument, and `AddFiles` filters and deduplicates them.
 * `ShowSelected` and `StartConversion` each start a worker thread that never touches controls.
 * Results, status and log lines go back through `Dispatch`, which posts to the window's message
 * queue. The `busy` flag, set only by `SetBusy`, locks out editing while a run is active. A second
 * part records each control's palette role once, then recolours every control whenever the system
 * light or dark preference changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace StlToStep {
    internal class MainForm : Form {
        /// <summary>
        /// Display names for the unit picker, index-aligned with `UnitScale`, so the combo's
        /// selected index picks both.
        /// </summary>
        static readonly string[] UnitNames = { "millimeter (mm)", "centimeter (cm)", "meter (m)", "inch (in)" };
        /// <summary>
        /// Millimetres per unit: 1 for mm, 10 for cm, 1000 for m and 25.4 for inch. Choosing inch
        /// passes `Scale = 25.4` to the converter.
        /// </summary>
        static readonly double[] UnitScale = { 1.0, 10.0, 1000.0, 25.4 };

        DropZone drop;
        ListBox lstFiles;
        RoundButton btnRemove, btnClear, btnConvert, btnBrowse, btnLog;
        ComboBox cmbUnit;
        ToggleSwitch chkMerge, chkSameFolder, chkReconstruct, chkStrict;
        NumericUpDown numAngle;
        TextBox txtOut, txtLog;
        SlimProgress progress;
        PreviewControl preview;
        Label lblStatus;
        Panel logPanel;
        /// <summary>
        /// True from `SetBusy(true)` until the conversion worker's final dispatched callback. Drop,
        /// remove, add and convert handlers all check it, and it is only read and written on the UI
        /// thread.
        /// </summary>
        bool busy;

        /// <summary>
        /// Palette role of each control, recorded once by `RegisterThemeRoles`.
        /// `RefreshSystemTheme` reassigns colours from these maps, so a control left out of them
        /// keeps whatever colour it had.
        /// </summary>
        readonly Dictionary<Control, ColourRole> backgroundRoles = new Dictionary<Control, ColourRole>();
        readonly Dictionary<Control, ColourRole> foregroundRoles = new Dictionary<Control, ColourRole>();
        /// <summary>
        /// Returns true when dark mode is wanted. It is injectable through the constructor and
        /// otherwise defaults to the system preference.
        /// </summary>
        readonly Func<bool> readSystemTheme;
        /// <summary>
        /// Stays false until the roles are registered, so a theme message arriving during
        /// construction cannot recolour a half-registered form.
        /// </summary>
        bool themeReady;
        /// <summary>
        /// Null until the first refresh, which makes that first comparison with a bool always
        /// differ and forces one full apply.
        /// </summary>
        bool? appliedDark;

        /// <summary>
        /// `initialFiles` may be null, and `AddFiles` ignores a null array.
        /// </summary>
        public MainForm(string[] initialFiles, Func<bool> themePreference = null) {
            readSystemTheme = themePreference ?? SystemTheme.ReadDarkPreference;
            Text = "ms-step";
            Icon = Theme.AppIcon();
            ClientSize = new Size(1120, 740);
            MinimumSize = new Size(980, 680);
            Font = Theme.Body;
            BackColor = Theme.Background;
            StartPosition = FormStartPosition.CenterScreen;
            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragLeave += delegate { drop.Hot = false; };
            DragDrop += OnDragDrop;
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Delete && lstFiles.Focused) RemoveSelected();
            };

            // The header is painted entirely by `PaintHeader`. The panel itself holds no child
            // controls.
            Panel header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Header };
            header.Paint += PaintHeader;

            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = Theme.Background };
            Panel left = new Panel { Dock = DockStyle.Left, Width = 392, Padding = new Padding(0, 0, 16, 0), BackColor = Theme.Background };

            // The drop zone accepts drops itself and also opens the file dialog on click, but not
            // during a conversion.
            drop = new DropZone { Dock = DockStyle.Top, Height = 104 };
            drop.Click += delegate { if (!busy) AddFilesDialog(); };
            drop.DragEnter += OnDragEnter;
            drop.DragLeave += delegate { drop.Hot = false; };
            drop.DragDrop += OnDragDrop;

            Panel gap = new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Theme.Background };

            Card filesCard = new Card("Bestanden");
            filesCard.Dock = DockStyle.Fill;
            // The list is owner-drawn at 52 px per row by `DrawFileItem`, and its items are
            // `FileEntry` objects, not strings.
            lstFiles = new ListBox {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 52, SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false,
                AllowDrop = true, BackColor = Theme.Card
            };
            lstFiles.DrawItem += DrawFileItem;
            lstFiles.SelectedIndexChanged += delegate { ShowSelected(); };
            lstFiles.DragEnter += OnDragEnter;
            lstFiles.DragDrop += OnDragDrop;

            Panel listFooter = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Theme.Card, Padding = new Padding(0, 10, 0, 0) };
            btnRemove = new RoundButton("Verwijderen", false) { Dock = DockStyle.Left, Width = 112 };
            btnRemove.Click += delegate { RemoveSelected(); };
            btnClear = new RoundButton("Lijst leegmaken", false) { Dock = DockStyle.Right, Width = 132 };
            // Clearing skips the busy check that `RemoveSelected` has, but `SetBusy` disables this
            // button during a run.
            btnClear.Click += delegate { lstFiles.Items.Clear(); ShowSelected(); UpdateStatus(); };
            listFooter.Controls.Add(btnRemove); listFooter.Controls.Add(btnClear);

            filesCard.Controls.Add(lstFiles);
            filesCard.Controls.Add(listFooter);
            // WinForms docks controls from the back of the z-order forward. Bringing a Fill
            // control to the front makes it take only the space the edge-docked siblings leave, so
            // the list sits above the footer rather than under it.
            lstFiles.BringToFront();

            left.Controls.Add(filesCard);
            left.Controls.Add(gap);
            left.Controls.Add(drop);
            filesCard.BringToFront();

            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
            Card previewCard = new Card(null) { Dock = DockStyle.Fill, Padding = new Padding(1) };
            preview = new PreviewControl { Dock = DockStyle.Fill };
            previewCard.Controls.Add(preview);
            // The preview is clipped to a rounded region that has to be rebuilt at every new size.
            previewCard.Resize += delegate { RoundCorners(preview, 10); };

            Card settings = new Card("Instellingen") { Dock = DockStyle.Bottom, Height = 196 };
            BuildSettings(settings);

            Card actionCard = new Card(null) { Dock = DockStyle.Bottom, Height = 76 };
            BuildAction(actionCard);

            Panel gap2 = new Panel { Dock = DockStyle.Bottom, Height = 12, BackColor = Theme.Background };
            Panel gap3 = new Panel { Dock = DockStyle.Bottom, Height = 12, BackColor = Theme.Background };
            right.Controls.Add(previewCard);
            right.Controls.Add(gap2);
            right.Controls.Add(settings);
            right.Controls.Add(gap3);
            right.Controls.Add(actionCard);
            previewCard.BringToFront();

            // The log panel starts hidden. The Log button toggles it, and a run with failures
            // opens it automatically.
            logPanel = new Panel { Dock = DockStyle.Bottom, Height = 150, Visible = false, Padding = new Padding(0, 12, 0, 0), BackColor = Theme.Background };
            txtLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None, Font = Theme.Mono, BackColor = Theme.Console, ForeColor = Theme.ConsoleText };
            logPanel.Controls.Add(txtLog);

            body.Controls.Add(right);
            body.Controls.Add(left);
            body.Controls.Add(logPanel);
            right.BringToFront();

            Controls.Add(body);
            Controls.Add(header);
            body.BringToFront();

            // The preview of the first file loads on a worker whose result is posted to this
            // window, which needs its handle for that.
            CreateHandle();
            // `AddFiles` returns early on a null array without calling `UpdateStatus`. The extra
            // call below sets the status text and the convert button state in that case too.
            AddFiles(initialFiles);
            UpdateStatus();
            // This runs last, so the role walk sees every control the constructor built, with its
            // initial colours.
            InitializeSystemTheme();
        }

        /// <summary>
        /// Builds the four toggles and the unit, angle and output-folder inputs, and lays them out
        /// in two columns on every resize of the card.
        /// </summary>
        void BuildSettings(Card card) {
            chkMerge = new ToggleSwitch("Vlakke driehoeken samenvoegen tot één vlak", true);
            chkReconstruct = new ToggleSwitch("Rondingen herkennen (cilinders en kegels)", true);
            chkStrict = new ToggleSwitch("Alleen opslaan zonder driehoekvlakken", false);
            chkSameFolder = new ToggleSwitch("STEP opslaan naast het STL-bestand", true);

            Label lblUnit = new Label { Text = "Eenheid van de STL", AutoSize = true, ForeColor = Theme.Muted, BackColor = Theme.Card, Font = Theme.Small };
            cmbUnit = new ThemedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = Theme.Body, Width = 170 };
            cmbUnit.Items.AddRange(UnitNames);
            // Index 0 selects millimetres, a scale of 1.0.
            cmbUnit.SelectedIndex = 0;

            Label lblAngle = new Label { Text = "Hoektolerantie (°)", AutoSize = true, ForeColor = Theme.Muted, BackColor = Theme.Card, Font = Theme.Small };
            // The angle tolerance ranges from 0 to 10 in steps of 0.1 and starts at 0.5.
            // `StartConversion` passes it as `AngleTolDeg`.
            numAngle = new NumericUpDown {
                DecimalPlaces = 2, Increment = new decimal(0.1), Minimum = new decimal(0), Maximum = new decimal(10),
                Value = new decimal(0.5), Width = 80, BorderStyle = BorderStyle.FixedSingle
            };

            Label lblOut = new Label { Text = "Uitvoermap", AutoSize = true, ForeColor = Theme.Muted, BackColor = Theme.Card, Font = Theme.Small };
            // The folder box and browse button start disabled because the same-folder toggle
            // starts on. Their `CheckedChanged` handler only fires on a later change.
            txtOut = new TextBox { Enabled = false, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Body };
            btnBrowse = new RoundButton("Bladeren…", false) { Enabled = false, Width = 96, Height = 28 };
            btnBrowse.Click += delegate {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Kies de map voor de STEP-bestanden" }) {
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtOut.Text = dlg.SelectedPath;
                }
            };

            // Both handlers also check `busy`, so flipping a toggle during a run cannot enable an
            // input that `SetBusy` disabled.
            chkMerge.CheckedChanged += delegate { numAngle.Enabled = chkMerge.Checked && !busy; };
            chkSameFolder.CheckedChanged += delegate { txtOut.Enabled = btnBrowse.Enabled = !chkSameFolder.Checked && !busy; };

            foreach (Control c in new Control[] { chkMerge, chkReconstruct, chkStrict, chkSameFolder, lblUnit, cmbUnit, lblAngle, numAngle, lblOut, txtOut, btnBrowse })
                card.Controls.Add(c);

            // Left column: toggles stacked 34 px apart from y = 40. Right column: unit, angle and
            // folder inputs. For a card 700 px wide, `col` = max(300, 672 / 2) = 336, `rx` = 358
            // and `rw` = 328, so the folder box is 224 px wide and Browse sits at x = 590.
            card.Resize += delegate {
                int x = 14, y = 40;
                int col = Math.Max(300, (card.Width - 28) / 2);
                foreach (Control c in new Control[] { chkMerge, chkReconstruct, chkStrict, chkSameFolder }) {
                    c.SetBounds(x, y, col - 12, 26);
                    y += 34;
                }
                int rx = x + col + 8;
                int rw = card.Width - rx - 14;
                lblUnit.Location = new Point(rx, 42);
                cmbUnit.Location = new Point(rx, 60);
                lblAngle.Location = new Point(rx + 186, 42);
                numAngle.Location = new Point(rx + 186, 61);
                lblOut.Location = new Point(rx, 104);
                // The folder box is never narrower than 80 px, and the browse button is placed
                // with the same width term so it stays 8 px to its right.
                txtOut.SetBounds(rx, 123, Math.Max(80, rw - 104), 26);
                btnBrowse.Location = new Point(rx + Math.Max(80, rw - 104) + 8, 122);
            };
        }

        /// <summary>
        /// Builds the action strip with a status label, a slim progress bar and the convert and log
        /// buttons.
        /// </summary>
        void BuildAction(Card card) {
            lblStatus = new Label { AutoSize = false, ForeColor = Theme.Text, BackColor = Theme.Card, Font = Theme.Bold, TextAlign = ContentAlignment.MiddleLeft };
            progress = new SlimProgress();
            btnConvert = new RoundButton("Converteren naar STEP", true);
            btnConvert.Click += delegate { StartConversion(); };
            btnLog = new RoundButton("Log", false);
            btnLog.Click += delegate { logPanel.Visible = !logPanel.Visible; btnLog.Text = logPanel.Visible ? "Log verbergen" : "Log"; };

            card.Controls.Add(lblStatus);
            card.Controls.Add(progress);
            card.Controls.Add(btnConvert);
            card.Controls.Add(btnLog);
            // Layout runs from right to left. With a 800 px card the convert button starts at x =
            // 556 and the log button at 428, which leaves 398 px for the status label and progress
            // bar.
            card.Resize += delegate {
                btnConvert.SetBounds(card.Width - 14 - 230, 16, 230, 44);
                btnLog.SetBounds(btnConvert.Left - 10 - 118, 22, 118, 32);
                int w = Math.Max(60, btnLog.Left - 30);
                lblStatus.SetBounds(16, 14, w, 24);
                progress.SetBounds(16, 48, w, 6);
            };
        }

        /// <summary>
        /// A zero-sized control has no shape to round, so the method returns and keeps the previous
        /// region.
        /// </summary>
        static void RoundCorners(Control c, int radius) {
            if (c.Width <= 0 || c.Height <= 0) return;
            using (GraphicsPath path = Theme.Rounded(new RectangleF(0, 0, c.Width, c.Height), radius))
                c.Region = new Region(path);
        }

        /// <summary>
        /// Paints a horizontal gradient background, a rounded gradient logo tile with a white cube
        /// outline, the title and subtitle, and a translucent pill badge aligned to the right.
        /// </summary>
        void PaintHeader(object sender, PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            Panel p = (Panel)sender;
            using (LinearGradientBrush accent = new LinearGradientBrush(new Rectangle(0, 0, p.Width, p.Height), Theme.Header, Color.FromArgb(34, 40, 66), 0f))
                g.FillRectangle(accent, p.ClientRectangle);

            RectangleF logo = new RectangleF(20, 16, 44, 44);
            using (GraphicsPath path = Theme.Rounded(logo, 11)) {
                using (LinearGradientBrush gb = new LinearGradientBrush(logo, Theme.Accent, Color.FromArgb(124, 92, 255), 45f))
                    g.FillPath(gb, path);
            }
            using (Pen pen = new Pen(Color.White, 2f) { LineJoin = LineJoin.Round }) {
                float cx = 42, cy = 38;
                PointF top = new PointF(cx, cy - 12), topL = new PointF(cx - 11, cy - 6), topR = new PointF(cx + 11, cy - 6);
                PointF mid = new PointF(cx, cy), midL = new PointF(cx - 11, cy + 7), midR = new PointF(cx + 11, cy + 7);
                PointF bot = new PointF(cx, cy + 13);
                // The outer hexagon plus three lines from `mid` (to `topL`, `topR` and `bot`) form
                // the outline of a cube seen from a corner.
                g.DrawPolygon(pen, new[] { top, topR, midR, bot, midL, topL });
                g.DrawLines(pen, new[] { topL, mid, topR });
                g.DrawLine(pen, mid, bot);
            }
            TextRenderer.DrawText(g, "ms-step", Theme.Title, new Point(76, 12), Theme.HeaderText);
            TextRenderer.DrawText(g, "Meshes omzetten naar bewerkbare solids voor SolidWorks", Theme.Body, new Point(79, 46), Theme.HeaderMuted);

            string badge = "STEP AP214 · solid B-rep · vlakken, cilinders, kegels";
            Size bs = TextRenderer.MeasureText(badge, Theme.Small);
            // The pill is 24 px wider than the text and starts 44 px before the text width from
            // the right edge, so its right end lands 20 px from the panel edge.
            RectangleF br = new RectangleF(p.Width - bs.Width - 44, 26, bs.Width + 24, 24);
            using (GraphicsPath path = Theme.Rounded(br, 12))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                g.FillPath(fill, path);
            TextRenderer.DrawText(g, badge, Theme.Small, new Point((int)br.X + 12, (int)br.Y + 4), Theme.HeaderText);
        }

        /// <summary>
        /// Draws one file row: a coloured state dot, the file name and detail line with ellipsis,
        /// and a state pill on the right whose colour and label come from `entry.State`.
        /// </summary>
        void DrawFileItem(object sender, DrawItemEventArgs e) {
            // Owner drawing can be asked for an index outside the list, for example -1 while the
            // list is empty, so those calls draw nothing.
            if (e.Index < 0 || e.Index >= lstFiles.Items.Count) return;
            FileEntry entry = (FileEntry)lstFiles.Items[e.Index];
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush bg = new SolidBrush(Theme.Card)) g.FillRectangle(bg, e.Bounds);
            if (selected) {
                RectangleF r = new RectangleF(e.Bounds.X + 1, e.Bounds.Y + 3, e.Bounds.Width - 3, e.Bounds.Height - 6);
                using (GraphicsPath path = Theme.Rounded(r, 8))
                using (SolidBrush fill = new SolidBrush(Theme.AccentSoft)) g.FillPath(fill, path);
            }
            Color stateColor;
            switch (entry.State) {
                case FileState.Busy: stateColor = Theme.Accent; break;
                case FileState.Done: stateColor = Theme.Success; break;
                case FileState.Facets: stateColor = Theme.Warning; break;
                case FileState.Failed: stateColor = Theme.Error; break;
                // `Waiting`, and any other state not listed, falls to the muted colour and the
                // fallback label.
                default: stateColor = Theme.Muted; break;
            }
            string state;
            switch (entry.State) {
                case FileState.Busy: state = "bezig"; break;
                case FileState.Done: state = "glad"; break;
                case FileState.Facets: state = "solid"; break;
                case FileState.Failed: state = "fout"; break;
                default: state = "wacht"; break;
            }
            using (SolidBrush sb = new SolidBrush(stateColor)) g.FillEllipse(sb, e.Bounds.X + 12, e.Bounds.Y + 20, 10, 10);
            Size badge = TextRenderer.MeasureText(state, Theme.Small);
            // The pill is 16 px wider than its label, and its right edge sits 10 px inside the
            // row.
            RectangleF pill = new RectangleF(e.Bounds.Right - badge.Width - 26, e.Bounds.Y + 15, badge.Width + 16, 22);
            using (GraphicsPath path = Theme.Rounded(pill, 11))
            using (SolidBrush fill = new SolidBrush(Theme.Blend(stateColor, Theme.Card, 0.85))) g.FillPath(fill, path);
            TextRenderer.DrawText(g, state, Theme.Small, new Point((int)pill.X + 8, (int)pill.Y + 3), stateColor);
            string name = Path.GetFileName(entry.Path);
            // The name and detail text end 8 px before the pill, and longer text is cut with an
            // ellipsis instead of running under it.
            int nameWidth = (int)pill.X - (e.Bounds.X + 32) - 8;
            TextRenderer.DrawText(g, name, Theme.Bold, new Rectangle(e.Bounds.X + 32, e.Bounds.Y + 7, nameWidth, 20), Theme.Text, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, entry.Detail, Theme.Small, new Rectangle(e.Bounds.X + 32, e.Bounds.Y + 27, nameWidth, 18),
                entry.State == FileState.Failed ? Theme.Error : Theme.Muted, TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// The form, the drop zone and the list share this handler. It accepts only file drops
        /// while idle and lights the drop zone to match.
        /// </summary>
        void OnDragEnter(object sender, DragEventArgs e) {
            bool ok = !busy && e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
            drop.Hot = ok;
        }

        /// <summary>
        /// Dropped folders are searched recursively for STL files. Everything else is passed
        /// through, and `AddFiles` does the filtering.
        /// </summary>
        void OnDragDrop(object sender, DragEventArgs e) {
            drop.Hot = false;
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // The highlight is cleared before this check, so a drop refused during a run still
            // leaves the drop zone unlit.
            if (files == null || busy) return;
            List<string> paths = new List<string>();
            foreach (string f in files) {
                if (Directory.Exists(f)) paths.AddRange(Directory.GetFiles(f, "*.stl", SearchOption.AllDirectories));
                else paths.Add(f);
            }
            AddFiles(paths.ToArray());
        }

        void AddFilesDialog() {
            using (OpenFileDialog dlg = new OpenFileDialog {
                Filter = "STL-bestanden (*.stl)|*.stl|Alle bestanden (*.*)|*.*", Multiselect = true, Title = "Kies STL-bestanden"
            }) {
                if (dlg.ShowDialog(this) == DialogResult.OK) AddFiles(dlg.FileNames);
            }
        }

        /// <summary>
        /// Adds each existing file ending in `.stl` (any case) whose path string is not already
        /// listed, ignoring case. Other paths are skipped silently.
        /// </summary>
        void AddFiles(string[] files) {
            if (files == null) return;
            int before = lstFiles.Items.Count;
            foreach (string f in files) {
                if (!File.Exists(f) || !f.EndsWith(".stl", StringComparison.OrdinalIgnoreCase)) continue;
                bool duplicate = false;
                // This is a linear scan of the whole list for each incoming file.
                foreach (FileEntry existing in lstFiles.Items)
                    if (string.Equals(existing.Path, f, StringComparison.OrdinalIgnoreCase)) duplicate = true;
                if (!duplicate) lstFiles.Items.Add(new FileEntry { Path = f });
            }
            // A new item is selected only when nothing was selected before. If three files were
            // listed and two are added, index 3 becomes selected, and the selection change starts
            // its preview load.
            if (lstFiles.Items.Count > before && lstFiles.SelectedIndex < 0) {
                lstFiles.ClearSelected();
                lstFiles.SelectedIndex = before;
            }
            UpdateStatus();
        }

        /// <summary>
        /// The same busy check covers the Delete key handler, which also calls this method.
        /// </summary>
        void RemoveSelected() {
            if (busy) return;
            List<object> sel = new List<object>();
            // The selection is copied first, because removing items while enumerating
            // `SelectedItems` would change the collection under the loop.
            foreach (object o in lstFiles.SelectedItems) sel.Add(o);
            foreach (object o in sel) lstFiles.Items.Remove(o);
            ShowSelected();
            UpdateStatus();
        }

        /// <summary>
        /// Shows the selected entry's conversion result if it has one, or else its source mesh.
        /// When neither exists, it loads the source on a worker thread and shows a loading message
        /// meanwhile.
        /// </summary>
        void ShowSelected() {
            FileEntry entry = lstFiles.SelectedItem as FileEntry;
            if (entry == null) {
                preview.Title = "";
                preview.Message = lstFiles.Items.Count == 0 ? "Voeg STL-bestanden toe om te beginnen" : "Kies een bestand om een 3D-voorbeeld te zien";
                preview.Mesh = null;
                return;
            }
            preview.Title = Path.GetFileName(entry.Path);
            if (entry.Result != null) { preview.Mesh = entry.Result; return; }
            if (entry.Source != null) { preview.Mesh = entry.Source; return; }
            preview.Mesh = null;
            preview.Message = "Voorbeeld laden…";
            preview.Invalidate();
            // This flag stops reselecting the same file from starting a second reader while one is
            // still running.
            if (entry.Loading) return;
            entry.Loading = true;
            string path = entry.Path;
            Thread worker = new Thread(delegate() {
                PreviewMesh mesh = null;
                string error = null;
                try { mesh = PreviewMesh.FromTriangles(StlReader.Read(path)); }
                catch (Exception ex) { error = ex.Message; }
                // The callback stores the mesh even if the user has since selected another file.
                // It only draws it if the entry is still selected and no conversion result has
                // arrived in the meantime.
                Dispatch(delegate() {
                    entry.Loading = false;
                    // A failed read leaves `Source` null, so selecting the file again retries the
                    // load.
                    entry.Source = mesh;
                    if (lstFiles.SelectedItem != entry) return;
                    if (mesh == null) { preview.Message = "Voorbeeld niet beschikbaar: " + error; preview.Invalidate(); return; }
                    if (entry.Result == null) preview.Mesh = mesh;
                });
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Log may be called from any thread. Off the UI thread it re-posts itself, and since the
        /// posts are queued in order, lines keep their order.
        /// </summary>
        void Log(string s) {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) { Dispatch(delegate { Log(s); }); return; }
            txtLog.AppendText(s + Environment.NewLine);
        }

        /// <summary>
        /// The action is posted asynchronously with `BeginInvoke` and silently dropped once the
        /// form is closing or has no handle.
        /// </summary>
        void Dispatch(Action action) {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Does nothing while busy, so the worker's per-file progress text is not overwritten.
        /// Files still waiting count toward the total only.
        /// </summary>
        void UpdateStatus() {
            if (busy) return;
            int total = lstFiles.Items.Count, ok = 0, facets = 0, fail = 0;
            foreach (FileEntry e in lstFiles.Items) {
                if (e.State == FileState.Done) ok++;
                if (e.State == FileState.Facets) facets++;
                if (e.State == FileState.Failed) fail++;
            }
            if (total == 0) lblStatus.Text = "Nog geen bestanden toegevoegd";
            else if (ok + facets + fail == 0) lblStatus.Text = total + (total == 1 ? " bestand klaar om te converteren" : " bestanden klaar om te converteren");
            else lblStatus.Text = string.Format("{0} glad · {1} met facetten · {2} fout", ok, facets, fail);
            btnConvert.Enabled = total > 0;
        }

        /// <summary>
        /// Enables or disables every input for a run. The angle and folder controls also respect
        /// their toggles, matching the `CheckedChanged` handlers.
        /// </summary>
        void SetBusy(bool value) {
            busy = value;
            btnConvert.Enabled = !value && lstFiles.Items.Count > 0;
            btnRemove.Enabled = btnClear.Enabled = !value;
            cmbUnit.Enabled = chkMerge.Enabled = chkReconstruct.Enabled = chkStrict.Enabled = chkSameFolder.Enabled = !value;
            numAngle.Enabled = !value && chkMerge.Checked;
            txtOut.Enabled = btnBrowse.Enabled = !value && !chkSameFolder.Checked;
            drop.Hint = value ? "conversie bezig…" : "of klik om bestanden te kiezen";
            drop.Invalidate();
            btnConvert.Text = value ? "Bezig…" : "Converteren naar STEP";
            UseWaitCursor = value;
        }

        /// <summary>
        /// Checks the inputs, plans the output files, resets every entry to waiting, then converts
        /// the jobs one by one on a background thread and reports each result back through
        /// `Dispatch`.
        /// </summary>
        void StartConversion() {
            if (busy) return;
            if (lstFiles.Items.Count == 0) {
                MessageBox.Show(this, "Voeg eerst een of meer STL-bestanden toe.", Text);
                return;
            }
            // Null means each STEP file is written next to its STL file. It is passed as-is to
            // `OutputPlanner.Plan`.
            string outDir = null;
            if (!chkSameFolder.Checked) {
                outDir = txtOut.Text.Trim();
                if (outDir.Length == 0 || !Directory.Exists(outDir)) {
                    MessageBox.Show(this, "Kies een bestaande map om de STEP-bestanden in op te slaan.", Text);
                    return;
                }
            }

            List<FileEntry> entries = new List<FileEntry>();
            List<string> inputs = new List<string>();
            foreach (FileEntry entry in lstFiles.Items) { entries.Add(entry); inputs.Add(entry.Path); }

            // The options are read here on the UI thread, before the worker exists, so the whole
            // run uses one fixed set of settings.
            ConvertOptions opt = new ConvertOptions {
                Scale = UnitScale[cmbUnit.SelectedIndex],
                MergePlanar = chkMerge.Checked,
                ReconstructCylinders = chkReconstruct.Checked,
                RequireNoTriangles = chkStrict.Checked,
                AngleTolDeg = (double)numAngle.Value
            };

            List<OutputJob> jobs;
            // A planning failure is shown as a message and returns before any entry or control has
            // been changed.
            try { jobs = OutputPlanner.Plan(inputs, outDir); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); return; }

            // Jobs are matched back to list entries by full path, ignoring case. An input with no
            // match leaves `entry` null, and every dispatched callback checks for that.
            Dictionary<string, FileEntry> entryFor = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (FileEntry entry in entries) {
                entryFor[Path.GetFullPath(entry.Path)] = entry;
                entry.State = FileState.Waiting;
                entry.Detail = "In de wachtrij";
                entry.Result = null;
            }
            lstFiles.Invalidate();
            SetBusy(true);
            // The progress bar counts planned jobs, which need not equal the number of list
            // entries.
            progress.Maximum = jobs.Count;
            progress.Value = 0;
            txtLog.Clear();
            lblStatus.Text = "Converteren…";

            Thread worker = new Thread(delegate() {
                int okCount = 0, facetCount = 0, failCount = 0;
                // The loop stops early once the form is disposed. Callbacks posted before that are
                // dropped by `Dispatch`.
                for (int i = 0; i < jobs.Count && !IsDisposed; i++) {
                    string input = jobs[i].Input;
                    FileEntry entry;
                    entryFor.TryGetValue(Path.GetFullPath(input), out entry);
                    // A `for` loop variable is shared across iterations, so each queued callback
                    // needs its own copy. Otherwise it would read a later value of `i`. `done`
                    // below is copied for the same reason.
                    int index = i;
                    Dispatch(delegate {
                        lblStatus.Text = string.Format("Bezig met {0} ({1} van {2})", Path.GetFileName(input), index + 1, jobs.Count);
                        if (entry != null) { entry.State = FileState.Busy; entry.Detail = "Reconstrueren en controleren…"; lstFiles.Invalidate(); }
                    });
                    try {
                        string output = jobs[i].Output;
                        Log("Bezig: " + Path.GetFileName(input));
                        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                        // `Log` is passed as the converter's message callback, and it marshals
                        // itself to the UI thread.
                        ConvertResult r = new Converter(opt, Log).Run(input, output);
                        Log(string.Format("  Klaar in {0:0.0} s: {1} vlakken, {2} randen -> {3} ({4})",
                            sw.Elapsed.TotalSeconds, r.Faces, r.Edges, output, r.Solid ? "solid" : "oppervlak"));
                        // The preview mesh is built on the worker so the UI callback only has to
                        // assign it.
                        PreviewMesh mesh = PreviewMesh.FromResult(r);
                        // Any leftover triangular faces mark the file as Facets rather than Done,
                        // although it was still written.
                        bool facets = r.TriangularFaces > 0;
                        if (facets) facetCount++; else okCount++;
                        Dispatch(delegate {
                            if (entry == null) return;
                            entry.State = facets ? FileState.Facets : FileState.Done;
                            entry.Detail = string.Format("{0} · {1} vlakken · {2} glad{3}",
                                r.Solid ? "Solid" : "Oppervlak", r.Faces, r.Cylinders, facets ? " · " + r.TriangularFaces + " driehoekvlakken" : "");
                            entry.Result = mesh;
                            lstFiles.Invalidate();
                            if (lstFiles.SelectedItem == entry) preview.Mesh = mesh;
                        });
                    } catch (IncompleteReconstructionException ex) {
                        failCount++;
                        Log("  ONVOLLEDIG: " + ex.Message);
                        Log("  Zet 'Alleen opslaan zonder driehoekvlakken' uit om de geldige solid met gefacetteerde rondingen toch op te slaan.");
                        Dispatch(delegate {
                            if (entry != null) { entry.State = FileState.Failed; entry.Detail = "Niet opgeslagen: " + ex.TriangularFaces + " driehoekvlakken (strenge modus)"; lstFiles.Invalidate(); }
                        });
                    } catch (Exception ex) {
                        failCount++;
                        Log("  FOUT: " + ex.Message);
                        Dispatch(delegate {
                            if (entry != null) { entry.State = FileState.Failed; entry.Detail = ex.Message; lstFiles.Invalidate(); }
                        });
                    }
                    // Progress advances after every job, whatever the outcome.
                    int done = i + 1;
                    Dispatch(delegate { progress.Value = done; });
                }
                Dispatch(delegate {
                    Log(string.Format("{0} glad, {1} met facetten, {2} fout.", okCount, facetCount, failCount));
                    // `SetBusy(false)` must come first, because `UpdateStatus` does nothing while
                    // busy.
                    SetBusy(false);
                    UpdateStatus();
                    if (failCount > 0 && !logPanel.Visible) { logPanel.Visible = true; btnLog.Text = "Log verbergen"; }
                });
            });
            worker.IsBackground = true;
            worker.Start();
        }
        /// <summary>
        /// Roles must be recorded before `themeReady` is set, and the first refresh then applies
        /// the current preference.
        /// </summary>
        void InitializeSystemTheme() {
            RegisterThemeRoles(this);
            themeReady = true;
            RefreshSystemTheme();
        }

        /// <summary>
        /// Walks the control tree recursively. Each control's role is decided by its type or by its
        /// colour, compared with the current `Theme` values, so this only works while controls
        /// still have their initial palette.
        /// </summary>
        void RegisterThemeRoles(Control control) {
            // Editable controls and the inner children of `NumericUpDown` always get the Card
            // background and Text foreground, whatever colour they currently have.
            bool custom = control is TextBox || control is ComboBox || control is NumericUpDown || control is ListBox || control.Parent is NumericUpDown;
            if (control == txtLog) {
                backgroundRoles[control] = ColourRole.Console;
                foregroundRoles[control] = ColourRole.ConsoleText;
            } else {
                if (custom || control is ToggleSwitch || control is SlimProgress)
                    backgroundRoles[control] = ColourRole.Card;
                else if (control.BackColor == Theme.Background)
                    backgroundRoles[control] = ColourRole.Background;
                else if (control.BackColor == Theme.Card)
                    backgroundRoles[control] = ColourRole.Card;
                if (custom || control.ForeColor == Theme.Text)
                    foregroundRoles[control] = ColourRole.Text;
                else if (control.ForeColor == Theme.Muted)
                    foregroundRoles[control] = ColourRole.Muted;
            }
            // Controls whose handle is created after a refresh, such as ones first shown later,
            // get the applied native theme at that moment.
            control.HandleCreated += delegate { SystemTheme.ApplyNativeTheme(control, appliedDark ?? Theme.IsDark); };
            foreach (Control child in control.Controls) RegisterThemeRoles(child);
        }

        /// <summary>
        /// Colours are read from `Theme` at call time, so after `Theme.SetDark` they come from the
        /// new palette. The last case covers `ConsoleText`.
        /// </summary>
        static Color RoleColour(ColourRole role) {
            switch (role) {
                case ColourRole.Background: return Theme.Background;
                case ColourRole.Card: return Theme.Card;
                case ColourRole.Text: return Theme.Text;
                case ColourRole.Muted: return Theme.Muted;
                case ColourRole.Console: return Theme.Console;
                default: return Theme.ConsoleText;
            }
        }

        /// <summary>
        /// `appliedDark` is compared before any work, so repeated calls with an unchanged
        /// preference cost one read. `Theme.SetDark` runs before the role colours are read.
        /// </summary>
        internal void RefreshSystemTheme() {
            if (!themeReady || IsDisposed || Disposing) return;
            bool dark = readSystemTheme();
            if (appliedDark == dark) return;
            appliedDark = dark;
            Theme.SetDark(dark);

            // The `finally` block resumes layout even if recolouring throws, so layout is never
            // left suspended.
            SuspendLayout();
            try {
                foreach (KeyValuePair<Control, ColourRole> pair in backgroundRoles)
                    pair.Key.BackColor = RoleColour(pair.Value);
                foreach (KeyValuePair<Control, ColourRole> pair in foregroundRoles)
                    pair.Key.ForeColor = RoleColour(pair.Value);
                ApplyNativeThemes(this, dark);
                preview.RefreshTheme();
                // `Invalidate(true)` repaints every child as well, including the owner-drawn
                // header and file list.
                Invalidate(true);
            } finally {
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Applies the native theme to a control and all its descendants, depth first.
        /// </summary>
        static void ApplyNativeThemes(Control control, bool dark) {
            SystemTheme.ApplyNativeTheme(control, dark);
            foreach (Control child in control.Controls) ApplyNativeThemes(child, dark);
        }

        protected override void WndProc(ref Message message) {
            int code = message.Msg;
            // The base handler runs first, so the message is fully processed before a refresh is
            // considered.
            base.WndProc(ref message);
            // 0x1A is the system setting-change notification and 0x31A the theme change. Both
            // codes trigger the same comparison, so an extra message costs one preference read and
            // nothing more.
            if (code == 0x1A || code == 0x031A) {
                if (themeReady && IsHandleCreated && !Disposing && !IsDisposed && appliedDark != readSystemTheme())
                    BeginInvoke(new Action(RefreshSystemTheme));
            }
        }

        /// <summary>
        /// Palette slots that `RoleColour` maps to the current `Theme` colours.
        /// </summary>
        private enum ColourRole {
            Background,
            Card,
            Text,
            Muted,
            Console,
            ConsoleText
        }

    }
}
