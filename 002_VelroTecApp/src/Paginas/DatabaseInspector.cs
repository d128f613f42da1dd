/*
 * Builds the editing panel for one or several Database entries: a header, a summary and a date
 * editor when exactly one entry is shown, a text box with a suggestion menu for each tag field,
 * notes, and, for a single entry, a lap list read from its file in the background. Each handler
 * writes into a draft (`_drafts`, `_notes`, `_dateText`/`_resetDate`, `_excluded`) and calls
 * `Edited`, which records a key in `_edited` and enables the save button. `Save` writes back only
 * the parts whose keys are in `_edited`. The date and excluded laps go to the single entry, and
 * tags and notes go to all entries. It then clears the set and calls the close callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using VelroTec.App.Infra;
using VelroTec.App.Paginas;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;

namespace VelroTec.App.Paginas
{
    /// <summary>
    /// The record inside the Database: session details, the tags, and the list of its laps (with
    /// the junk ones off). Returns to the picker when edited.
    /// </summary>
    public sealed class DatabaseInspector
    {
        /// <summary>
        /// A fixed pt-BR culture is used for every date and time format and parse here, so
        /// day/month order and day and month names don't depend on the machine's culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        private readonly MainWindow _w;
        private readonly Palette _p;
        /// <summary>
        /// `_entries` are the entries being edited; `_all` is only handed to `SuggestionsFor` as
        /// the pool that the suggestion menus draw from.
        /// </summary>
        private readonly List<DatabaseEntry> _entries;
        private readonly List<DatabaseEntry> _all;
        private readonly Action _onClose;

        /// <summary>
        /// Draft text per tag field. It starts as the value shared by all entries, or empty when
        /// they differ. `Save` copies only edited fields from here.
        /// </summary>
        private readonly Dictionary<DatabaseField, string> _drafts = new();
        /// <summary>
        /// Keys of what changed: "date", "notes", "laps" or `DatabaseFieldText.Raw` of a field.
        /// `Dirty` and the guard in `Save` read it, and `Save` clears it after writing.
        /// </summary>
        private readonly HashSet<string> _edited = new();
        /// <summary>
        /// `_dateText` holds the chosen date as pt-BR text for `Save` to parse. `_resetDate` marks
        /// that the file's own date was chosen, which `Save` writes as a null date and time.
        /// </summary>
        private string _notes;
        private string _dateText = "";
        private bool _resetDate;
        /// <summary>
        /// Lap numbers left out of the best lap, taken from the single entry's `ExcludedLaps` or a
        /// new empty set.
        /// </summary>
        private HashSet<int> _excluded;
        /// <summary>
        /// Result of reading the file. It stays null until `LoadLaps` succeeds, and `Save` writes
        /// excluded laps only when it is set.
        /// </summary>
        private XrkSession _lapSession;
        /// <summary>
        /// Child 0 is the "Voltas" header and stays put; `LoadLaps` and `RenderLaps` replace
        /// everything after it.
        /// </summary>
        private readonly StackPanel _laps = Ui.V(3);
        private readonly Button _save;

        public string Key { get; }
        public bool Dirty => _edited.Count > 0;
        public FrameworkElement View { get; }

        private Store S => _w.Store;

        public DatabaseInspector(MainWindow w, Palette p, List<DatabaseEntry> entries, List<DatabaseEntry> all, string key, Action onClose, Action onRemove)
        {
            _w = w;
            _p = p;
            _entries = entries;
            _all = all;
            Key = key;
            _onClose = onClose;

            // For each field, collects the distinct values across entries. For example, two
            // sessions with karts "A" and "B" give two values and an empty draft, while two with
            // "A" give the draft "A".
            foreach (DatabaseField f in DatabaseFieldText.All)
            {
                List<string> values = entries.Select(e => e.Value(f)).Distinct().ToList();
                _drafts[f] = values.Count == 1 ? values[0] : "";
            }
            List<string> notes = entries.Select(e => e.Notes).Distinct().ToList();
            _notes = notes.Count == 1 ? notes[0] : "";
            _excluded = Single?.ExcludedLaps ?? new HashSet<int>();

            StackPanel body = Ui.V(14);
            body.Padding = new Thickness(14);
            Grid nameBar = new();
            Ui.Col(nameBar, Ui.Star(1), Ui.Auto);
            // Closing calls `onClose` directly, without saving.
            Button close = Ui.Plain(Ui.I("\uE711", 12, p.Secondary), onClose, "Fechar");
            Ui.Add(nameBar,
                Ui.At(Ui.T(Single != null ? $"{Single.Session.Date} · {Single.Session.StartHHMM}" : $"{entries.Count} sessões", 16, FontWeights.Bold)),
                Ui.At(close, 0, 1));
            body.Children.Add(nameBar);

            DatabaseEntry e = Single;
            if (e != null)
            {
                body.Children.Add(Summary(e));
                body.Children.Add(DateField(e));
            }
            body.Children.Add(Ui.T("Etiquetas", 13, FontWeights.SemiBold, p.Secondary));
            foreach (DatabaseField f in DatabaseFieldText.All)
            {
                body.Children.Add(Field(f));
            }
            body.Children.Add(NotesField());

            DatabaseEntry one = Single;
            if (one != null)
            {
                // The lap panel goes into the body before `LoadLaps` runs, so its "reading"
                // placeholder shows while the file loads.
                body.Children.Add(_laps);
                LoadLaps(one);
            }

            // Starts disabled; only `Edited` turns it on.
            _save = new Button { Content = "Salvar", Style = (Style)Application.Current.Resources["AccentButtonStyle"], IsEnabled = false };
            _save.Click += (_, _) => Save();

            Button remove = Ui.Plain(Ui.I("\uE74D", 14, p.Red),
                onRemove,
                Single == null ? $"Excluir as {entries.Count} sessões da Database (para baixar de novo)" : "Excluir a sessão da Database (para baixar de novo)");

            // Footer columns are: remove, "show in Explorer" (single entry only), a stretching
            // spacer, and save in column 3.
            Grid footer = new() { Padding = new Thickness(12), ColumnSpacing = 10 };
            Ui.Col(footer, Ui.Auto, Ui.Auto, Ui.Star(1), Ui.Auto);
            Ui.Add(footer, Ui.At(remove));
            DatabaseEntry one2 = Single;
            if (one2 != null)
            {
                Button show = new() { Content = "Mostrar no Explorador" };
                show.Click += (_, _) => Store.Reveal(one2.FilePath);
                Ui.Add(footer, Ui.At(show, 0, 1));
            }
            Ui.Add(footer, Ui.At(_save, 0, 3));

            Grid content = new();
            // Rows are the scrolling body, a divider line, and the footer pinned below the scroll
            // area.
            Ui.Row(content, Ui.Star(1), Ui.Auto, Ui.Auto);
            Ui.Add(content,
                Ui.At(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }),
                Ui.At(Ui.Line(p, vertical: false), 1),
                Ui.At(footer, 2));
            View = Ui.Card(p, content, 0);
        }

        private void Edited(string what)
        {
            _edited.Add(what);
            _save.IsEnabled = true;
        }

        /// <summary>
        /// Returns the entry only when exactly one is being edited, else null; every single-entry
        /// part of the panel and of `Save` hinges on this.
        /// </summary>
        private DatabaseEntry Single => _entries.Count == 1 ? _entries[0] : null;

        // -- Details --

        private FrameworkElement Summary(DatabaseEntry e)
        {
            StackPanel grid = Ui.V(5);
            // A best lap shows only when `BestLapSeconds` has a value above zero (the pattern
            // fails on null). For example, 62.5 s on lap 3 gives `Fmt.Lap(62.5)` plus " (volta
            // 3)"; otherwise it shows "—".
            string best = e.Session.BestLapSeconds is > 0 ? Fmt.Lap(e.Session.BestLapSeconds.Value) + (e.Session.BestLapNumber is int n ? $" (volta {n})" : "") : "—";
            grid.Children.Add(Info("Dispositivo", e.DeviceName));
            grid.Children.Add(Info("Arquivo", e.Session.FileName + (e.FileExists ? "" : " (não encontrado)")));
            grid.Children.Add(Info("Voltas", e.Session.Laps > 0 ? e.Session.Laps.ToString() : "—"));
            grid.Children.Add(Info("Melhor volta", best));
            // The stored download time is converted to local time before formatting.
            grid.Children.Add(Info("Baixada em", e.Record.DownloadedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Br)));
            return grid;
        }

        private FrameworkElement Info(string label, string value)
        {
            Grid row = new();
            // Fixed 86 px label column; the value takes the rest and is cut with an ellipsis when
            // too long.
            Ui.Col(row, Ui.Px(86), Ui.Star(1));
            TextBlock v = Ui.Num(Ui.T(value, 12));
            v.TextTrimming = TextTrimming.CharacterEllipsis;
            Ui.Add(row, Ui.At(Ui.T(label, 12, null, _p.Secondary)), Ui.At(v, 0, 1));
            return row;
        }

        private static string DateText(DatabaseEntry e, bool original)
        {
            // With `original` true it reads `Record.Session` (the values the "No arquivo" hint
            // shows), else the current `e.Session`. It prefers `StartDate`, otherwise joining
            // `Date` and `Time` and trimming, so an empty `Time` leaves no trailing space.
            DashSession session = original ? e.Record.Session : e.Session;
            return session.StartDate is DateTime d ? d.ToString("dd/MM/yyyy HH:mm:ss", Br) : (session.Date + " " + session.Time).Trim();
        }

        /// <summary>
        /// The date and time used for the session: a day picked on a calendar and a typed clock.
        /// When the date was changed before, the one from the file can be restored.
        /// </summary>
        private FrameworkElement DateField(DatabaseEntry e)
        {
            StackPanel block = Ui.V(4);

            Grid grid = new();
            Ui.Col(grid, Ui.Star(1), Ui.Auto);
            Ui.Add(grid, Ui.At(Ui.T("Data e hora", 12, null, _p.Secondary)));
            // Set while `Refresh` pushes the date into the label, clock and calendar, so the
            // calendar and clock handlers skip those updates instead of feeding them back into
            // `Set`.
            bool syncing = false;
            // If the current text doesn't parse, starts at `DateTime.Today`, which is midnight of
            // the current day.
            DateTime date = ParseDate(DateText(e, false)) ?? DateTime.Today;
            _dateText = date.ToString("dd/MM/yyyy HH:mm:ss", Br);

            TextBlock hint = Ui.T($"No arquivo: {e.Record.Session.Date} {e.Record.Session.StartHHMM}", 11, null, _p.Secondary);
            TextBlock dayLabel = Ui.T("", 13);
            dayLabel.VerticalAlignment = VerticalAlignment.Center;
            CalendarView calendar = new() { SelectionMode = CalendarViewSelectionMode.Single, Language = "pt-BR", FirstDayOfWeek = Windows.Globalization.DayOfWeek.Sunday, IsTodayHighlighted = true };
            Flyout flyout = new() { Content = calendar, Placement = FlyoutPlacementMode.Bottom };
            Button day = new Button { Content = Ui.H(8, Ui.I("\uE787", 13, Palette.Orange), dayLabel), Flyout = flyout };
            day.HorizontalAlignment = HorizontalAlignment.Stretch;
            day.HorizontalContentAlignment = HorizontalAlignment.Left;
            Ui.Tip(day, "Escolher o dia no calendário");

            TextBox clock = new() { FontFamily = Ui.Mono, Width = 96, PlaceholderText = "hh:mm:ss", MaxLength = 8 };
            // With `fromClock` true the clock text is left alone, so typing "9:05" isn't rewritten
            // to "09:05:00" while the user is still editing.
            void Refresh(bool fromClock = false)
            {
                syncing = true;
                dayLabel.Text = date.ToString("ddd, d MMM yyyy", Br).Replace(".", "");
                if (!fromClock)
                {
                    clock.Text = date.ToString("HH:mm:ss", Br);
                }
                calendar.SelectedDates.Clear();
                calendar.SelectedDates.Add(new DateTimeOffset(date.Date));
                // Selects the day and also moves the calendar's view to that day's month.
                calendar.SetDisplayDate(new DateTimeOffset(date.Date));
                syncing = false;
            }

            // Every change path ends here. It clears `_resetDate`, so a manual change made after
            // "Usar a do arquivo" wins.
            void Set(DateTime d, bool fromClock = false)
            {
                date = d;
                _dateText = date.ToString("dd/MM/yyyy HH:mm:ss", Br);
                _resetDate = false;
                Edited("date");
                Refresh(fromClock);
            }

            calendar.SelectedDatesChanged += (_, a) =>
            {
                // Ignores refresh-driven changes and events that only remove a selection.
                if (syncing || a.AddedDates.Count == 0)
                {
                    return;
                }
                DateTime picked = a.AddedDates[0].Date;
                flyout.Hide();
                if (picked != date.Date)
                {
                    // Replaces the day and keeps the time of day. The flyout closes even when the
                    // same day is picked, which changes nothing.
                    Set(picked + date.TimeOfDay);
                }
            };
            clock.TextChanged += (_, _) =>
            {
                if (syncing)
                {
                    return;
                }
                // Accepts hours with or without a leading zero and optional seconds, so "9:05"
                // becomes 09:05:00. Values of a full day or more are rejected.
                if (TimeSpan.TryParseExact(clock.Text.Trim(), [@"hh\:mm\:ss", @"h\:mm\:ss", @"hh\:mm", @"h\:mm"], Br, out TimeSpan t) && t < TimeSpan.FromDays(1))
                {
                    clock.BorderBrush = null;
                    if (t != date.TimeOfDay)
                    {
                        Set(date.Date + t, fromClock: true);
                    }
                }
                else
                {
                    // Invalid text only turns the border red; `date` keeps its last valid value,
                    // and that is what gets saved.
                    clock.BorderBrush = _p.Red;
                }
            };
            clock.PreviewKeyDown += (_, k) =>
            {
                // Enter saves right away, like the tag boxes.
                if (k.Key == Windows.System.VirtualKey.Enter)
                {
                    Save();
                    return;
                }
                if (k.Key != Windows.System.VirtualKey.Up && k.Key != Windows.System.VirtualKey.Down)
                {
                    return;
                }
                // Up/Down steps one part of the time, chosen by caret position to match
                // "HH:mm:ss": 0–2 is hours, 3–5 is minutes, 6 and later is seconds.
                k.Handled = true;
                int step = k.Key == Windows.System.VirtualKey.Up ? 1 : -1;
                int at = clock.SelectionStart;
                int field = at <= 2 ? 0 : at <= 5 ? 1 : 2;
                int h = date.Hour, m = date.Minute, s = date.Second;
                // Each part wraps alone, with no carry and no day change: 23:59:59 with Up on
                // hours becomes 00:59:59. Adding 24 or 60 keeps Down from 0 positive: (0 − 1 + 24)
                // % 24 = 23.
                if (field == 0) { h = (h + step + 24) % 24; }
                else if (field == 1) { m = (m + step + 60) % 60; }
                else { s = (s + step + 60) % 60; }
                // `Set` without `fromClock` rewrites the clock text, then the stepped part's two
                // digits are reselected at `field * 3` (0, 3 or 6).
                Set(date.Date + new TimeSpan(h, m, s));
                clock.Select(field * 3, 2);
            };
            // Focusing the clock selects the hours so Up/Down acts on them first.
            clock.GotFocus += (_, _) => clock.Select(0, 2);

            // Only an entry whose date was changed before gets the link to go back to the file's
            // date; otherwise the hint is hidden too.
            if (e.DateFixed)
            {
                HyperlinkButton useFile = new() { Content = "Usar a do arquivo", FontSize = 11, Padding = new Thickness(0) };
                useFile.Click += (_, _) =>
                {
                    if (ParseDate(DateText(e, original: true)) is DateTime fileDate)
                    {
                        // If the file's date parses, the editor shows it. `_resetDate` must be set
                        // after `Set`, since `Set` clears it. If parsing fails, only the reset
                        // flag is recorded.
                        Set(fileDate);
                    }
                    _resetDate = true;
                    Edited("date");
                    useFile.Visibility = Visibility.Collapsed;
                    hint.Visibility = Visibility.Collapsed;
                };
                Ui.Add(grid, Ui.At(useFile, 0, 1));
            }
            else
            {
                hint.Visibility = Visibility.Collapsed;
            }
            // First fill of the label, clock and calendar; `syncing` keeps this from counting as
            // an edit.
            Refresh();

            Grid row = new() { ColumnSpacing = 8 };
            Ui.Col(row, Ui.Star(1), Ui.Auto);
            Ui.Add(row, Ui.At(day), Ui.At(clock, 0, 1));

            block.Children.Add(grid);
            block.Children.Add(row);
            block.Children.Add(hint);
            return block;
        }

        private static DateTime? ParseDate(string text)
        {
            // Accepts the pt-BR day/month/year form with or without seconds and leading zeros;
            // anything else yields null.
            return DateTime.TryParseExact(text.Trim(), ["dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "d/M/yyyy H:mm:ss", "d/M/yyyy H:mm"], Br,
                System.Globalization.DateTimeStyles.None, out DateTime d)
                ? d
                : null;
        }

        private (List<string> Champ, List<string> Others) Suggestions(DatabaseField f)
        {
            // For fields other than Kart, every suggestion goes to the second list.
            List<string> others = S.Database.SuggestionsFor(_all, f);
            if (f != DatabaseField.Kart)
            {
                return (new List<string>(), others);
            }
            // For Kart, the current championship draft (unsaved typing included) picks a
            // championship by case-insensitive name. Its categories come first, and they are
            // dropped from the other list. For example, categories [A, B] and suggestions [b, C]
            // give A, B, a separator, then C.
            string champ = _drafts[DatabaseField.Championship].Trim();
            List<string> cats = S.Database.Championships
                .FirstOrDefault(c => string.Equals(c.Name, champ, StringComparison.OrdinalIgnoreCase))?.Categories ?? new List<string>();
            return (cats, others.Where(x => !cats.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList());
        }

        private FrameworkElement Field(DatabaseField f)
        {
            // When entries differ, the box starts empty, so the placeholder says "Vários valores";
            // the field is only written if something is typed.
            bool split = _entries.Select(e => e.Value(f)).Distinct().Count() > 1;
            TextBox box = new() { Text = _drafts[f], PlaceholderText = split ? "Vários valores" : DatabaseFieldText.Title(f) };
            box.TextChanged += (_, _) =>
            {
                // Skips TextChanged events whose text already equals the draft, such as the one
                // from the initial text, so opening the panel doesn't mark it edited.
                if (box.Text == _drafts[f])
                {
                    return;
                }
                _drafts[f] = box.Text;
                Edited(DatabaseFieldText.Raw(f));
            };
            box.KeyDown += (_, k) =>
            {
                if (k.Key == Windows.System.VirtualKey.Enter)
                {
                    Save();
                }
            };

            MenuFlyout menu = new();
            Button chevron = new() { Content = Ui.I("\uE70D", 10), Width = 28, Padding = new Thickness(0), Flyout = menu, VerticalAlignment = VerticalAlignment.Stretch };
            Ui.Tip(chevron, "Usar um valor já cadastrado");
            // The menu is rebuilt on every open so Kart categories follow the current championship
            // draft. Choosing an item sets the box text, which marks the field edited through
            // TextChanged.
            menu.Opening += (_, _) =>
            {
                menu.Items.Clear();
                (List<string> champ, List<string> others) = Suggestions(f);
                foreach (string v in champ)
                {
                    menu.Items.Add(Ui.Item(v, () => box.Text = v));
                }
                if (champ.Count > 0 && others.Count > 0)
                {
                    menu.Items.Add(new MenuFlyoutSeparator());
                }
                foreach (string v in others)
                {
                    menu.Items.Add(Ui.Item(v, () => box.Text = v));
                }
                // With no suggestions at all, one item with an empty action is shown.
                if (menu.Items.Count == 0)
                {
                    menu.Items.Add(Ui.Item("Nada cadastrado ainda", () => { }, false));
                }
            };

            Grid boxRow = new() { ColumnSpacing = 4 };
            Ui.Col(boxRow, Ui.Star(1), Ui.Auto);
            Ui.Add(boxRow, Ui.At(box), Ui.At(chevron, 0, 1));
            return Ui.V(4, Ui.T(DatabaseFieldText.Title(f), 12, null, _p.Secondary), boxRow);
        }

        private FrameworkElement NotesField()
        {
            TextBox box = new() { Text = _notes, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 60 };
            box.TextChanged += (_, _) =>
            {
                if (box.Text == _notes)
                {
                    return;
                }
                // Same rule as the tag boxes: only a real change counts. `Save` stores
                // whitespace-only notes as null.
                _notes = box.Text;
                Edited("notes");
            };
            return Ui.V(4, Ui.T("Notas", 12, null, _p.Secondary), box);
        }

        // -- Laps --

        private void LoadLaps(DatabaseEntry e)
        {
            // Child 0 is the header and child 1 the loading text, which both result paths remove.
            _laps.Children.Add(Ui.T("Voltas", 13, FontWeights.SemiBold, _p.Secondary));
            _laps.Children.Add(Ui.T("Lendo as voltas…", 12, null, _p.Secondary));
            // The continuation runs off the UI thread, so every change to the controls is enqueued
            // on the window's dispatcher.
            DispatcherQueue ui = _w.DispatcherQueue;
            // The file is read on a pool thread. The continuation runs whether the read failed or
            // not, and `t.Result` is only touched when there is no exception.
            Task.Run(() => XrkReader.Read(e.FilePath)).ContinueWith(t => ui.TryEnqueue(() =>
            {
                if (t.Exception == null)
                {
                    _lapSession = t.Result;
                    RenderLaps();
                    return;
                }
                // The file could not be read: falls back to the lap times kept in the record.
                _laps.Children.RemoveAt(1);
                List<int> lapTimes = e.Record.LapTimesMs;
                if (lapTimes != null && lapTimes.Count > 0)
                {
                    // The fallback list is read-only: laps numbered from 1, milliseconds to
                    // seconds (62500 → 62.5), no toggles. `_lapSession` stays null, so `Save`
                    // skips laps.
                    for (int i = 0; i < lapTimes.Count; i++)
                    {
                        _laps.Children.Add(Ui.Num(Ui.T($"{i + 1}   {Fmt.Lap(lapTimes[i] / 1000d)}", 12, null, _p.Text)));
                    }
                    return;
                }
                _laps.Children.Add(Ui.T(e.FileExists ? "Não foi possível ler as voltas do arquivo." : "Arquivo não encontrado no disco.",
                    12, null, _p.Secondary, wrap: true));
            }));
        }

        /// <summary>
        /// Rebuilds the whole list after loading and after each toggle, so the best-lap highlight
        /// follows the exclusions.
        /// </summary>
        private void RenderLaps()
        {
            XrkSession s = _lapSession;
            if (s == null)
            {
                return;
            }
            while (_laps.Children.Count > 1)
            {
                _laps.Children.RemoveAt(1);
            }
            _laps.Children.Add(Ui.Pad(Ui.T(
                "Desmarque as voltas que não valem (corte de pista, volta lançada…): ficam fora da melhor volta e da Análise.",
                11, null, _p.Secondary, wrap: true), bottom: 4));
            // The best lap is the shortest timed lap not excluded, or null if none remain. For
            // example, with laps 2 (61.2) and 3 (60.9) and lap 3 excluded, the best is lap 2.
            int? best = s.TimedLaps.Where(l => !_excluded.Contains(l.Number)).OrderBy(l => l.Duration).FirstOrDefault()?.Number;
            // Every lap is listed, out and in laps included, and each can be toggled.
            foreach (XrkLap lap in s.Laps)
            {
                int n = lap.Number;
                bool on = !_excluded.Contains(n);
                Grid row = new() { Height = 20, ColumnSpacing = 8 };
                Ui.Col(row, Ui.Px(18), Ui.Px(22), Ui.Px(74), Ui.Star(1));
                Button box = Ui.Plain(Ui.I(on ? "\uE73A" : "\uE739", 13, on ? Palette.Orange : _p.GrayBrush), () =>
                {
                    // `Remove` returns false when the number wasn't excluded, so one click flips
                    // the state either way.
                    if (!_excluded.Remove(n))
                    {
                        _excluded.Add(n);
                    }
                    Edited("laps");
                    RenderLaps();
                });
                TextBlock number = Ui.Num(Ui.T(n.ToString(), 12, null, _p.Secondary));
                number.HorizontalAlignment = HorizontalAlignment.Right;
                // The best lap is bold green. Excluded laps are gray and struck through.
                TextBlock time = Ui.Num(Ui.T(Fmt.Lap(lap.Duration), 12, n == best && on ? FontWeights.Bold : FontWeights.Normal,
                    on ? (n == best ? _p.Green : _p.Text) : _p.Secondary));
                if (!on)
                {
                    time.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
                }
                Ui.Add(row, Ui.At(box), Ui.At(number, 0, 1), Ui.At(time, 0, 2));
                if (lap.Kind != LapKind.Timed)
                {
                    Ui.Add(row, Ui.At(Ui.T(lap.Kind == LapKind.Out ? "saída" : "entrada", 12, null, _p.Secondary), 0, 3));
                }
                _laps.Children.Add(row);
            }
        }

        // -- Saving --

        private async void Save()
        {
            if (_edited.Count == 0)
            {
                return;
            }
            SessionDatabase db = S.Database;
            DatabaseEntry one = Single;
            // The date is handled first. If `_dateText` doesn't parse, a dialog is shown and
            // nothing at all is written, and `_edited` stays as it was.
            if (one != null && _edited.Contains("date"))
            {
                if (_resetDate)
                {
                    // Null date and time are written when the file's date was chosen.
                    db.SetDate(new[] { one.Id }, null, null);
                }
                else if (ParseDate(_dateText) is DateTime d)
                {
                    // The parsed value is stored split into a date string and a time string.
                    db.SetDate(new[] { one.Id }, d.ToString("dd/MM/yyyy", Br), d.ToString("HH:mm:ss", Br));
                }
                else
                {
                    XamlRoot root = _w.Root;
                    if (root != null)
                    {
                        await Ui.Tell(root, "Data inválida", "Use o formato dd/mm/aaaa hh:mm:ss, por exemplo 05/12/2026 14:32:10.");
                    }
                    return;
                }
            }
            DatabaseEntry one2 = Single;
            // Excluded laps are written only for a single entry whose file was read, together with
            // that read session.
            if (one2 != null && _edited.Contains("laps") && _lapSession != null)
            {
                db.SetExcludedLaps(one2.Id, _excluded, _lapSession);
            }
            // Edited tag fields are found by matching their `Raw` keys against `_edited`.
            List<DatabaseField> fields = DatabaseFieldText.All.Where(f => _edited.Contains(DatabaseFieldText.Raw(f))).ToList();
            bool notesEdited = _edited.Contains("notes");
            if (fields.Count > 0 || notesEdited)
            {
                // One update applies to every entry being edited, but only the edited fields, so a
                // "Vários valores" field left untouched keeps each entry's own value.
                db.Update(_entries.Select(x => x.Id), t =>
                {
                    foreach (DatabaseField f in fields)
                    {
                        t[f] = _drafts[f];
                    }
                    if (notesEdited)
                    {
                        t.Notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes;
                    }
                });
            }
            // Cleared before `_onClose` so `Dirty` is already false when the panel closes.
            _edited.Clear();
            _onClose();
        }
    }
}
