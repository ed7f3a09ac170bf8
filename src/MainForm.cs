/*
 * Builds the updater window: tabs for hand-drawn notes, a list of links and a language choice,
 * above a status line, a progress bar and Update, Pause and Cancel buttons. The update check, the
 * notes and links downloads and the update itself run on thread-pool tasks through Background,
 * which posts their callbacks back to the UI thread. A non-null _cts marks an update in progress:
 * check results and rechecks are held back, and a 250 ms UI timer copies the updater's counters
 * into the bar. Notes markdown is parsed into lines of styled spans, then laid out and painted,
 * recording link rectangles for clicks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SyveZo.Updater {
    /// <summary>
    /// The values are used as indexes into _pages, so their order must match the order of the tab
    /// pages.
    /// </summary>
    internal enum UiTab {
        Notes,
        Links,
        Settings
    }

    /// <summary>
    /// Produced by ParseNotes; each kind selects the indent, font size and vertical spacing used in
    /// DrawNotesLine.
    /// </summary>
    internal enum NotesLineKind {
        Text,
        Heading,
        Bullet,
        Rule,
        Callout,
        Blank
    }

    /// <summary>
    /// One ClientUpdater serves the whole window; its Pause event and progress counters are read on
    /// the UI thread while Update runs on a worker.
    /// </summary>
    internal sealed class MainForm : Form {
        static readonly Color TextColor = Color.Black, LinkColor = Color.Blue, CodeColor = Color.DarkRed;
        /// <summary>
        /// Order matters: ParseSpans stops at the first marker that matches at a position, so "**"
        /// must come before "*" or bold text would be read as italic.
        /// </summary>
        static readonly string[] Markers = { "**", "~~", "*", "`" };

        readonly string _root;
        readonly AppSettings _settings;
        readonly ClientUpdater _updater;
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        readonly TabPage[] _pages = { new TabPage(), new TabPage(), new TabPage() };
        readonly Label _status = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Fill };
        readonly Button _update = new Button { AutoSize = true }, _pause = new Button { AutoSize = true, Enabled = false },
            _cancel = new Button { AutoSize = true, Enabled = false };
        readonly Label _languageLabel = new Label { AutoSize = true, Margin = new Padding(3, 7, 3, 3) };
        readonly ComboBox _language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        readonly FlowLayoutPanel _links = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8)
        };
        /// <summary>
        /// Fires every three minutes (3 * 60 * 1000 ms); SynchronizingObject, set in the
        /// constructor, makes its handler run on the UI thread.
        /// </summary>
        readonly System.Timers.Timer _recheck = new System.Timers.Timer(3 * 60 * 1000);
        /// <summary>
        /// Started and stopped only by SetRunning, so it refreshes progress four times a second
        /// while an update runs.
        /// </summary>
        readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// With trailing spaces measured, each word piece in DrawNotesLine carries the width of its
        /// space, which gives the gaps between words.
        /// </summary>
        readonly StringFormat _typo = new StringFormat(StringFormat.GenericTypographic);
        /// <summary>
        /// Link rectangles from the last paint of the notes page, in client coordinates; cleared at
        /// the start of every paint.
        /// </summary>
        readonly List<NotesHit> _hits = new List<NotesHit>();
        List<NotesLine> _notes = new List<NotesLine>();
        /// <summary>
        /// UTC start time of the last successful notes download, passed to GetStringIfChanged as
        /// since; cleared on a language change and on failure.
        /// </summary>
        DateTime? _notesTime;
        LinksDto _linksDto;
        string _linksError;
        /// <summary>
        /// Both translations of the current status are kept so ApplyLanguage can redisplay it after
        /// a language switch.
        /// </summary>
        string _statusRu = "", _statusEn = "";
        /// <summary>
        /// Non-null only from StartUpdate until FinishUpdate, so it also serves as the "update
        /// running" flag.
        /// </summary>
        CancellationTokenSource _cts;

        public MainForm(string root) {
            _root = root;
            _settings = AppSettings.Load(root);
            _updater = new ClientUpdater(root, Program.Origin, Program.GeoIp);
            _typo.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            ClientSize = new Size(720, 480);
            StartPosition = FormStartPosition.CenterScreen;

            TabPage notes = _pages[(int)UiTab.Notes];
            notes.AutoScroll = true;
            notes.BackColor = Color.White;
            notes.Paint += PaintNotes;
            // The notes page is drawn by hand, so it must be repainted whenever its size or scroll
            // position changes.
            notes.Resize += (s, e) => notes.Invalidate();
            notes.Scroll += (s, e) => notes.Invalidate();
            // Shows a hand only over rectangles recorded during the last paint.
            notes.MouseMove += (s, e) => notes.Cursor = HitAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
            notes.MouseClick += (s, e) => {
                NotesHit hit = HitAt(e.Location);
                if (hit != null) Open(hit.Url);
            };
            _pages[(int)UiTab.Links].Controls.Add(_links);
            var settingsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            settingsPanel.Controls.AddRange(new Control[] { _languageLabel, _language });
            _pages[(int)UiTab.Settings].Controls.Add(settingsPanel);
            _tabs.TabPages.AddRange(_pages);

            _language.Items.AddRange(new object[] { "Русский", "English" });
            // Any stored language other than "ru" selects English, matching Lang.
            _language.SelectedIndex = Lang == "ru" ? 0 : 1;
            _language.SelectedIndexChanged += (s, e) => {
                _settings.language = _language.SelectedIndex == 0 ? "ru" : "en";
                _settings.Save(_root);
                // Clearing _notesTime keeps the old language's download time from being sent with
                // the new language's request.
                _notesTime = null;
                ApplyLanguage();
                ShowLinks();
                LoadNotes();
            };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
            buttons.Controls.AddRange(new Control[] { _update, _pause, _cancel });
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(6) };
            // Docked controls are laid out from the last added to the first, so _status takes the
            // full top strip, the buttons the right side, and the progress bar fills the rest.
            bottom.Controls.Add(_progress);
            bottom.Controls.Add(buttons);
            bottom.Controls.Add(_status);
            Controls.Add(_tabs);
            Controls.Add(bottom);

            _update.Click += (s, e) => StartUpdate();
            // An unset Pause means paused (see ShowProgress): resetting pauses, setting resumes,
            // and ApplyLanguage relabels the button to match.
            _pause.Click += (s, e) => {
                if (_updater.Pause.IsSet) _updater.Pause.Reset();
                else _updater.Pause.Set();
                ApplyLanguage();
            };
            // Cancel is enabled only by SetRunning(true), which StartUpdate calls after creating
            // _cts.
            _cancel.Click += (s, e) => _cts.Cancel();
            _tick.Tick += (s, e) => ShowProgress();
            _recheck.SynchronizingObject = this;
            // The notes are reloaded on every tick, but the update check is skipped while an
            // update runs so its progress keeps the status line.
            _recheck.Elapsed += (s, e) => {
                if (_cts == null) CheckAsync();
                LoadNotes();
            };
            Load += (s, e) => {
                SetStatus("Проверка обновлений...", "Checking for updates...");
                CheckAsync();
                LoadNotes();
                LoadLinks();
                _recheck.Start();
            };
            FormClosed += (s, e) => _recheck.Stop();
            ApplyLanguage();
        }

        /// <summary>
        /// Normalises the stored setting to "ru" or "en"; null or any other value means English.
        /// </summary>
        string Lang {
            get { return _settings.language == "ru" ? "ru" : "en"; }
        }

        string L(string ru, string en) {
            return Lang == "ru" ? ru : en;
        }

        void ApplyLanguage() {
            Text = "SyveZo Updater " + Program.Version;
            _pages[(int)UiTab.Notes].Text = L("Новости", "Notes");
            _pages[(int)UiTab.Links].Text = L("Ссылки", "Links");
            _pages[(int)UiTab.Settings].Text = L("Настройки", "Settings");
            _update.Text = L("Обновить", "Update");
            _pause.Text = _updater.Pause.IsSet ? L("Пауза", "Pause") : L("Продолжить", "Resume");
            _cancel.Text = L("Отмена", "Cancel");
            _languageLabel.Text = L("Язык:", "Language:");
            _status.Text = L(_statusRu, _statusEn);
        }

        void SetStatus(string ru, string en) {
            _statusRu = ru;
            _statusEn = en;
            _status.Text = L(ru, en);
        }

        void Fail(string ru, string en, Exception ex) {
            SetStatus(ru + ": " + ex.Message, en + ": " + ex.Message);
        }

        /// <summary>
        /// work runs on a thread-pool task; done is posted to the UI thread with BeginInvoke only
        /// when work returns normally, otherwise failed receives the exception there.
        /// </summary>
        void Background(Action work, Action done, Action<Exception> failed) {
            Task.Run(() => {
                try {
                    work();
                    BeginInvoke(done);
                }
                catch (Exception ex) {
                    BeginInvoke(failed, ex);
                }
            });
        }

        void CheckAsync() {
            // ShowCheck reads what Check leaves in Latest, TooOld and UpToDate.
            Background(_updater.Check, ShowCheck, ex => Fail("Сервер обновлений недоступен", "The update server is unreachable", ex));
        }

        void ShowCheck() {
            // A check result arriving while an update runs is dropped, so it cannot replace the
            // progress text.
            if (_cts != null) return;
            LatestDto l = _updater.Latest;
            if (_updater.TooOld)
                SetStatus("Программа обновления устарела: нужна версия " + l.min_updater + " или новее",
                    "This updater is too old: version " + l.min_updater + " or newer is needed");
            else if (_updater.UpToDate)
                SetStatus("Клиент актуален, сборка " + l.build, "The client is up to date, build " + l.build);
            else
                SetStatus("Доступно обновление: сборка " + l.build + " от " + l.published_at,
                    "An update is available: build " + l.build + " of " + l.published_at);
            // Only a too-old updater blocks updating; the button stays enabled even when the
            // client is current.
            _update.Enabled = !_updater.TooOld;
        }

        void StartUpdate() {
            if (GameDetector.IsOurGameRunning(_root)) {
                SetStatus("Игра запущена: закройте её перед обновлением", "The game is running: close it before updating");
                return;
            }
            // _cts is created before SetRunning so Cancel and the recheck timer already see an
            // update in progress.
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            // Setting Pause makes every run start in the running state, even if an earlier run
            // ended paused.
            _updater.Pause.Set();
            SetRunning(true);
            // FinishUpdate serves as both callbacks: null on success, the exception on failure.
            Background(() => _updater.Update(ct), () => FinishUpdate(null), FinishUpdate);
        }

        void FinishUpdate(Exception error) {
            // Cleared first, so the ShowProgress call below only moves the bar and ShowCheck is
            // not held back.
            _cts = null;
            SetRunning(false);
            ShowProgress();
            // Cancellation gets its own message; other errors show their text unless the updater
            // is too old, in which case ShowCheck reports that, as it does after success.
            if (error is OperationCanceledException)
                SetStatus("Обновление отменено", "The update was cancelled");
            else if (error != null && !_updater.TooOld)
                Fail("Ошибка обновления", "The update failed", error);
            else
                ShowCheck();
        }

        void SetRunning(bool running) {
            _update.Enabled = !running;
            _pause.Enabled = _cancel.Enabled = running;
            if (running) _tick.Start();
            else _tick.Stop();
            ApplyLanguage();
        }

        void ShowProgress() {
            ClientUpdater u = _updater;
            // Counts bytes once a byte total is known, otherwise files, with the file total kept
            // at least 1 to avoid dividing by zero. Example: 3 MB of 12 MB gives 25; with no byte
            // total, 40 of 160 files also gives 25.
            long total = u.BytesTotal > 0 ? u.BytesTotal : Math.Max(u.FilesTotal, 1);
            long done = u.BytesTotal > 0 ? u.BytesDone : u.FilesChecked;
            _progress.Value = (int)Math.Min(100, done * 100 / total);
            // Outside an update only the bar is refreshed; the status line belongs to FinishUpdate
            // and ShowCheck.
            if (_cts == null) return;
            // KB figures use integer division, so 1536 bytes shows as 1.
            string files = u.FilesChecked + "/" + u.FilesTotal, kb = u.BytesDone / 1024 + "/" + u.BytesTotal / 1024;
            if (!u.Pause.IsSet)
                SetStatus("Пауза: проверено файлов " + files + ", загружено КБ " + kb, "Paused: files checked " + files + ", KB downloaded " + kb);
            else
                SetStatus("Проверено файлов " + files + ", загружено КБ " + kb, "Files checked " + files + ", KB downloaded " + kb);
        }

        void Open(string url) {
            try {
                // On Unix the URL goes to xdg-open; elsewhere Process.Start opens it through the
                // shell. Any failure only changes the status line.
                if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", url);
                else Process.Start(url);
            }
            catch (Exception ex) {
                Fail("Не удалось открыть ссылку", "Could not open the link", ex);
            }
        }

        void LoadNotes() {
            // The language and since value are captured before the request so a late result can be
            // checked against the language in use when it arrives.
            string lang = Lang, md = null;
            DateTime? since = _notesTime;
            // Taken before the request starts, so the stored time is never later than the moment
            // the request was made.
            DateTime now = DateTime.UtcNow;
            Background(() => md = HttpDownload.GetStringIfChanged(Program.Origin + "notes_" + lang + ".md", since, 15000),
                () => {
                    // A null result leaves the shown notes and _notesTime untouched, and a result
                    // for a language switched away from is discarded.
                    if (md == null || lang != Lang) return;
                    ShowNotes(ParseNotes(md));
                    _notesTime = now;
                },
                ex => {
                    // The error text goes through the same parser so it shows as a notes line;
                    // clearing _notesTime means the next attempt passes no since value.
                    ShowNotes(ParseNotes(L("Не удалось загрузить новости: ", "Could not load the notes: ") + ex.Message));
                    _notesTime = null;
                });
        }

        void ShowNotes(List<NotesLine> lines) {
            _notes = lines;
            _pages[(int)UiTab.Notes].Invalidate();
        }

        void LoadLinks() {
            LinksDto links = null;
            // Runs once, on Load; a language change only redraws the already loaded list.
            Background(() => links = JsonUtil.Parse<LinksDto>(HttpDownload.GetString(Program.Origin + "links.json", 15000)),
                () => {
                    _linksDto = links;
                    ShowLinks();
                },
                ex => {
                    // The message is kept so ShowLinks can repeat it in the current language.
                    _linksError = ex.Message;
                    ShowLinks();
                });
        }

        void ShowLinks() {
            // Rebuilt from scratch on every call, so labels and chosen URLs follow the current
            // language.
            _links.Controls.Clear();
            if (_linksError != null)
                _links.Controls.Add(new Label { AutoSize = true, Text = L("Не удалось загрузить ссылки: ", "Could not load the links: ") + _linksError });
            if (_linksDto == null || _linksDto.items == null) return;
            foreach (LinkDto item in _linksDto.items) {
                if (item.spacer) {
                    _links.Controls.Add(new Label { Height = 12 });
                    continue;
                }
                // English uses url_en when it is non-empty, else url; Russian always uses url.
                string url = Lang == "en" && !string.IsNullOrEmpty(item.url_en) ? item.url_en : item.url;
                var link = new LinkLabel { AutoSize = true, Text = L(item.ru, item.en) };
                // url is a new local on each pass, so each handler opens its own item's address.
                link.LinkClicked += (s, e) => Open(url);
                _links.Controls.Add(link);
            }
        }

        /// <summary>The markdown subset of the notes: one NotesLine a line.</summary>
        internal static List<NotesLine> ParseNotes(string md) {
            var lines = new List<NotesLine>();
            // Carriage returns are removed so CRLF and LF text split alike; leading whitespace is
            // trimmed before the kind is chosen, and the remaining text still goes through
            // ParseSpans.
            foreach (string raw in md.Replace("\r", "").Split('\n')) {
                string t = raw.TrimStart();
                var line = new NotesLine { Kind = NotesLineKind.Text };
                if (t.Length == 0) line.Kind = NotesLineKind.Blank;
                else if (t.TrimEnd() == "---") line.Kind = NotesLineKind.Rule;
                else if (Regex.IsMatch(t, "^#{1,3} ")) {
                    line.Kind = NotesLineKind.Heading;
                    t = t.TrimStart('#').Trim();
                }
                else if (t.StartsWith("- ") || t.StartsWith("* ")) {
                    line.Kind = NotesLineKind.Bullet;
                    // Indent is the count of leading whitespace characters, e.g. four spaces
                    // before "- item" give 4, drawn 32 px further right.
                    line.Indent = raw.Length - t.Length;
                    t = t.Substring(2);
                }
                else if (t.StartsWith("> ")) {
                    line.Kind = NotesLineKind.Callout;
                    t = t.Substring(2);
                }
                line.Spans = ParseSpans(t);
                lines.Add(line);
            }
            return lines;
        }

        static List<NotesSpan> ParseSpans(string s) {
            var spans = new List<NotesSpan>();
            var plain = new StringBuilder();
            int i = 0;
            while (i < s.Length) {
                NotesSpan span = null;
                int end = 0, literal = 0;
                foreach (string mark in Markers) {
                    // Only the first marker matching at i is tried; the break stops the search
                    // even when that marker has no partner.
                    if (string.CompareOrdinal(s, i, mark, 0, mark.Length) != 0) continue;
                    int close = s.IndexOf(mark, i + mark.Length, StringComparison.Ordinal);
                    // The pair must enclose at least one character: "**bold**" gives close 6, text
                    // "bold" and end 8, while an unclosed "**x" or an empty "****" is copied
                    // literally.
                    if (close > i + mark.Length) {
                        span = new NotesSpan {
                            Text = s.Substring(i + mark.Length, close - i - mark.Length), Bold = mark == "**", Strike = mark == "~~",
                            Italic = mark == "*", Code = mark == "`", Color = mark == "`" ? CodeColor : TextColor
                        };
                        end = close + mark.Length;
                    }
                    else literal = mark.Length;
                    break;
                }
                if (literal > 0) {
                    plain.Append(s, i, literal);
                    i += literal;
                    continue;
                }
                // For "[a](b)", mid is 2 and stop is 5, giving text "a", URL "b" and end 6.
                if (span == null && s[i] == '[') {
                    int mid = s.IndexOf("](", i, StringComparison.Ordinal), stop = mid < 0 ? -1 : s.IndexOf(')', mid);
                    if (stop > 0) {
                        span = new NotesSpan { Text = s.Substring(i + 1, mid - i - 1), Url = s.Substring(mid + 2, stop - mid - 2), Color = LinkColor };
                        end = stop + 1;
                    }
                }
                // A bare URL runs to the next space or the end of the line, so trailing
                // punctuation stays in it.
                if (span == null && (string.CompareOrdinal(s, i, "http://", 0, 7) == 0 || string.CompareOrdinal(s, i, "https://", 0, 8) == 0)) {
                    end = s.IndexOf(' ', i);
                    if (end < 0) end = s.Length;
                    span = new NotesSpan { Text = s.Substring(i, end - i), Url = s.Substring(i, end - i), Color = LinkColor };
                }
                // Nothing starts here, so the character joins the plain run.
                if (span == null) {
                    plain.Append(s[i++]);
                    continue;
                }
                if (plain.Length > 0) spans.Add(new NotesSpan { Text = plain.ToString(), Color = TextColor });
                plain.Clear();
                spans.Add(span);
                i = end;
            }
            if (plain.Length > 0) spans.Add(new NotesSpan { Text = plain.ToString(), Color = TextColor });
            return spans;
        }

        NotesHit HitAt(Point p) {
            return _hits.Find(h => h.Rect.Contains(p));
        }

        /// <summary>
        /// Lays out every line from the top on each paint, offset by the scroll position so y is in
        /// client coordinates. A callout is first measured with draw false to find its bottom, so
        /// its band can be filled before the text is drawn over it.
        /// </summary>
        void PaintNotes(object sender, PaintEventArgs e) {
            TabPage page = _pages[(int)UiTab.Notes];
            int width = page.ClientSize.Width;
            float y = 8 + page.AutoScrollPosition.Y;
            _hits.Clear();
            foreach (NotesLine line in _notes) {
                if (line.Kind == NotesLineKind.Callout) {
                    float bottom = DrawNotesLine(e.Graphics, line, y, width, false);
                    using (var band = new SolidBrush(Color.FromArgb(255, 244, 214)))
                        e.Graphics.FillRectangle(band, 8, y - 2, width - 16, bottom - y + 2);
                }
                y = DrawNotesLine(e.Graphics, line, y, width, true);
            }
            // Content height without the scroll offset, plus an 8 px margin, becomes the scroll
            // size; it is assigned only when it changes.
            var size = new Size(0, (int)(y - page.AutoScrollPosition.Y) + 8);
            if (page.AutoScrollMinSize != size) page.AutoScrollMinSize = size;
        }

        /// <summary>
        /// Returns the y where the next line starts; with draw false it only measures, drawing
        /// nothing and recording no hits.
        /// </summary>
        float DrawNotesLine(Graphics g, NotesLine line, float top, int width, bool draw) {
            if (line.Kind == NotesLineKind.Blank) return top + 8;
            if (line.Kind == NotesLineKind.Rule) {
                if (draw) g.DrawLine(Pens.Gray, 12, top + 6, width - 12, top + 6);
                return top + 12;
            }
            // Bullets start at 28 px plus 8 px per indent character, callouts at 20 and other text
            // at 12.
            float left = line.Kind == NotesLineKind.Bullet ? 28 + line.Indent * 8 : line.Kind == NotesLineKind.Callout ? 20 : 12;
            float size = line.Kind == NotesLineKind.Heading ? 13f : 9.5f, x = left, y = top, height = 0;
            if (draw && line.Kind == NotesLineKind.Bullet) g.DrawString("•", Font, Brushes.Black, left - 14, top);
            foreach (NotesSpan span in line.Spans) {
                FontStyle style = (span.Bold || line.Kind == NotesLineKind.Heading ? FontStyle.Bold : 0) | (span.Italic ? FontStyle.Italic : 0)
                    | (span.Strike ? FontStyle.Strikeout : 0) | (span.Url != null ? FontStyle.Underline : 0);
                using (var font = new Font(span.Code ? FontFamily.GenericMonospace : Font.FontFamily, size, style))
                using (var brush = new SolidBrush(span.Color)) {
                    // Row height is the tallest font seen on the line so far, and a wrap advances
                    // by that height.
                    height = Math.Max(height, font.GetHeight(g));
                    // Splitting after each space keeps a space on its word, so "a b" gives "a "
                    // and "b"; empty pieces are skipped.
                    foreach (string word in Regex.Split(span.Text, "(?<= )")) {
                        if (word.Length == 0) continue;
                        float w = g.MeasureString(word, font, PointF.Empty, _typo).Width;
                        // A piece wraps when it would pass the 12 px right margin, but never when
                        // it is first on its row, so an over-long word stays on its own row.
                        if (x + w > width - 12 && x > left) {
                            x = left;
                            y += height;
                        }
                        if (draw) g.DrawString(word, font, brush, x, y, _typo);
                        // Each link word gets its own rectangle, so a link wrapped over rows stays
                        // clickable on each of them.
                        if (draw && span.Url != null) _hits.Add(new NotesHit { Rect = new RectangleF(x, y, w, height), Url = span.Url });
                        x += w;
                    }
                }
            }
            return y + height + (line.Kind == NotesLineKind.Heading ? 6 : 2);
        }
    }
}
