/*
 * Runs a sound board window in which each pad on a page plays an audio file through MCI string
 * commands sent to winmm. Clicks, letter and digit keys (mapped by KeyCell) and Ctrl+Alt global
 * hotkeys (arriving as WM_HOTKEY) all go through Press, which decides between Play and Stop. Each
 * sounding pad owns a Voice in the voices dictionary, keyed by its board-wide index
 * page*CELLS+cell. A 60 ms timer runs Poll while any voice exists; Poll steps fades and closes
 * sounds that have ended. Most edits call SaveAll, and LoadAll or Import read a board back, with
 * the unread flag blocking writes until a board has loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace NekoSoundPad {

  /// <summary>
  /// Acts as both the window and the audio controller, so every handler can reach pads, voices and
  /// the MCI helpers directly.
  /// </summary>
  internal class App : Form {
    internal static readonly Color AMBER = Color.FromArgb(245, 158, 11);
    static readonly Color CREAM = Color.FromArgb(255, 250, 242);
    internal static readonly Color INK = Color.FromArgb(34, 34, 34);
    internal static readonly Color GRAY = Color.FromArgb(140, 130, 120);
    const string FILTER = "音のファイル|*.mp3;*.wav;*.wma;*.mid;*.midi|すべて|*.*";
    /// <summary>
    /// Default folder for board.txt, used only when BoardArg is null.
    /// </summary>
    readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NekoSoundPad");
    /// <summary>
    /// Flat list covering every page; idx / CELLS is a pad's page and idx % CELLS its cell on
    /// screen.
    /// </summary>
    List<Pad> pads = Logic.Blank(Logic.CELLS * Logic.MAX_PAGES);
    string[] pageNames = Enumerable.Range(1, Logic.MAX_PAGES).Select(i => i.ToString()).ToArray();
    /// <summary>
    /// page is the shown page and pages is how many tabs exist; master runs 0 to 100 and fadeMs 0
    /// means fades are off.
    /// </summary>
    int page = 0, pages = 1, master = 100, fadeMs = 1500;
    bool global = false, restartOnPress = false;
    readonly PadView[] views = new PadView[Logic.CELLS];
    FlowLayoutPanel tabs;
    internal readonly Font Bold;
    TrackBar vol;
    Label status, volLbl;
    Timer tick, toast;
    ToolStripMenuItem topItem, globalItem, restartItem;

    /// <summary>
    /// One open MCI device per sounding pad; FadeLen &gt; 0 means a fade from From to To started at
    /// FadeT0 is under way, and StopAfter marks a fade-out whose end closes the device.
    /// </summary>
    sealed class Voice {
      public string Alias;
      public int Len, Vol;
      public int From, To;
      public long FadeT0;
      public int FadeLen;
      public bool StopAfter;
    }
    /// <summary>
    /// A key being present means that pad is playing; IsPlaying, the tab ♪ marks and Poll all read
    /// this.
    /// </summary>
    readonly Dictionary<int, Voice> voices = new Dictionary<int, Voice>();
    /// <summary>
    /// Only ever incremented, so each open gets a fresh alias ("p1", "p2", …) and a closed device's
    /// name is not reused.
    /// </summary>
    int aliasNo;
    /// <summary>
    /// Keys that began a press, so auto-repeat KeyDown does not replay a pad and KeyUp acts only
    /// for those keys.
    /// </summary>
    readonly HashSet<Keys> held = new HashSet<Keys>();
    bool hotOn;
    int hotFail;

    // ---------------------------------------------- MCI（Windows の音声 API）
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    static extern int mciSendString(string cmd, StringBuilder ret, int len, IntPtr hwnd);

    /// <summary>
    /// Returns null when MCI reports a nonzero error, otherwise the reply text; callers treat null
    /// as failure, and int.TryParse on null leaves 0.
    /// </summary>
    static string Mci(string cmd) {
      var r = new StringBuilder(128);
      return mciSendString(cmd, r, r.Capacity, IntPtr.Zero) != 0 ? null : r.ToString();
    }
    static void SetVol(string a, int v) { Mci("setaudio " + a + " volume to " + v); }
    // A voice's new steady volume is also where a fade-in under way now ends.
    static void SetVoiceVol(Voice v, int vol) { v.Vol = vol; if (v.FadeLen > 0 && !v.StopAfter) v.To = vol; SetVol(v.Alias, vol); }

    // ---------------------------------------------- グローバルホットキー
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);

    /// <summary>
    /// LoadAll runs before vol.Value is set, so the slider starts from the stored master volume.
    /// </summary>
    public App() {
      Text = "ネコ効果音ボード";
      Font = new Font("Yu Gothic UI", 9.5f);
      Bold = new Font(Font, FontStyle.Bold);
      BackColor = CREAM;
      ClientSize = new Size(620, 560);
      MinimumSize = new Size(600, 440);
      KeyPreview = true;
      AllowDrop = true;
      // If no icon can be extracted, the window keeps the default icon.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

      var menu = new MenuStrip { BackColor = CREAM, Padding = new Padding(4, 1, 0, 1) };
      var mnuBoard = new ToolStripMenuItem("ボード");
      mnuBoard.DropDownItems.Add("音をまとめて入れる…", null, (s, e) => PickMany());
      mnuBoard.DropDownItems.Add("ボードをファイルに保存…", null, (s, e) => Export());
      mnuBoard.DropDownItems.Add("ボードのファイルを開く…", null, (s, e) => Import());
      mnuBoard.DropDownItems.Add(new ToolStripSeparator());
      mnuBoard.DropDownItems.Add("このページを空にする", null, (s, e) => ClearPage());
      var mnuSet = new ToolStripMenuItem("設定");
      // The toggle re-registers hotkeys immediately, so the change takes effect without a restart.
      globalItem = new ToolStripMenuItem("ほかのアプリを使っている時も鳴らす（Ctrl+Alt+キー）", null, (s, e) => {
        global = !global; Hotkeys(); SaveAll(); Ticks();
      });
      restartItem = new ToolStripMenuItem("鳴っているボタンを押したら最初から（オフなら止める）", null, (s, e) => {
        restartOnPress = !restartOnPress; SaveAll(); Ticks();
      });
      var mnuFade = new ToolStripMenuItem("フェードの長さ");
      // Each item's Tag holds its length in milliseconds so Ticks can check the one equal to
      // fadeMs.
      foreach (int f in new[] { 0, 500, 1500, 3000, 5000 })
        mnuFade.DropDownItems.Add(new ToolStripMenuItem(f == 0 ? "なし" : (f / 1000.0) + " 秒", null, (s, e) => { fadeMs = f; SaveAll(); Ticks(); }) { Tag = f });
      topItem = new ToolStripMenuItem("いつも手前に表示", null, (s, e) => { TopMost = !TopMost; SaveAll(); Ticks(); });
      mnuSet.DropDownItems.AddRange(new ToolStripItem[] { globalItem, restartItem, mnuFade, topItem });
      // Refreshing check marks on opening keeps them in step with values changed elsewhere, such
      // as TopMost after loading.
      mnuSet.DropDownOpening += (s, e) => Ticks();
      var mnuHelp = new ToolStripMenuItem("使い方", null, (s, e) => MessageBox.Show(this,
        "・音のファイル（mp3・wav・wma・mid）をこの画面にドラッグすると、空いているボタンに並びます\n" +
        "・ボタンを押すか、ボタンの左上のキー（1234 / QWER / ASDF / ZXCV）で鳴らします\n" +
        "・鳴っているボタンをもう一度押すと止まります\n" +
        "・Esc で全部止める、Space でフェードして止める\n" +
        "・右クリックで、名前・音量・くり返し・押している間だけ・BGM・色を変えられます\n" +
        "・BGM にしたボタンどうしは、新しい方を鳴らすと前の BGM がフェードして止まります\n" +
        "・ボタンをドラッグして別のボタンに落とすと入れかわります\n" +
        "・ページは 9 まで（Ctrl+1〜9、PageUp/PageDown で切りかえ）\n" +
        "・設定の「ほかのアプリを使っている時も鳴らす」で、Ctrl+Alt+キーがどこでも効きます\n" +
        "・ボードは自動で保存されます。音のファイルは元の場所から読むので、動かさないでください",
        "ネコ効果音ボードの使い方"));
      var mnuShare = new ToolStripMenuItem("相手に聞かせるには？", null, (s, e) => Share());
      menu.Items.Add(mnuBoard); menu.Items.Add(mnuSet); menu.Items.Add(mnuShare); menu.Items.Add(mnuHelp);
      MainMenuStrip = menu;

      // ---- 上：ページの切り替えと、まとめて止める・音量
      var top = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 6, 6, 0) };
      tabs = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
      var right = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 400, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
      var stop = Btn("■ 全部止める", (s, e) => StopAll(false)); stop.BackColor = INK; stop.ForeColor = Color.White;
      var fade = Btn("フェード", (s, e) => StopAll(true));
      vol = new TrackBar { Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, Width = 90, AutoSize = false, Height = 28, TabStop = false };
      // This also fires when vol.Value is set in code, which makes the startup and Import
      // assignments save the board as well.
      vol.ValueChanged += (s, e) => {
        master = vol.Value; volLbl.Text = "音量 " + master;
        // A master volume change is applied at once to every playing voice, including one in
        // mid-fade, and kept as its steady volume and as the target of a fade-in.
        foreach (var kv in voices) SetVoiceVol(kv.Value, Logic.MciVolume(pads[kv.Key].Volume, master));
        SaveAll();
      };
      // volLbl is created after the handler that uses it; this only works because vol.Value is
      // first changed in code after this point.
      volLbl = new Label { AutoSize = false, Width = 72, Height = 28, TextAlign = ContentAlignment.MiddleRight, Margin = new Padding(0), ForeColor = GRAY };
      right.Controls.AddRange(new Control[] { stop, fade, vol, volLbl });
      top.Controls.Add(tabs); top.Controls.Add(right);

      // ---- 中：ボタンの並び
      var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = Logic.COLS, RowCount = Logic.ROWS, Padding = new Padding(6) };
      for (int c = 0; c < Logic.COLS; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
      for (int r = 0; r < Logic.ROWS; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
      // Cells fill row by row: i % COLS is the column and i / COLS the row.
      for (int i = 0; i < Logic.CELLS; i++) {
        var v = new PadView(this, i) { Dock = DockStyle.Fill, Margin = new Padding(4) };
        views[i] = v;
        grid.Controls.Add(v, i % Logic.COLS, i / Logic.COLS);
      }

      status = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = GRAY, Padding = new Padding(8, 3, 0, 0) };
      // The Fill grid is added first, so it is docked last and takes the space left after the
      // status bar, top bar and menu.
      Controls.Add(grid); Controls.Add(top); Controls.Add(status); Controls.Add(menu);

      // 長さ・時間を読むのは再生中だけ
      tick = new Timer { Interval = 60 };
      tick.Tick += (s, e) => Poll();
      toast = new Timer { Interval = 3000 };
      // Three seconds after the latest Toast, the status line returns to the standing Hint text.
      toast.Tick += (s, e) => { toast.Stop(); Hint(); };

      DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
      // Files dropped on the form fill empty pads starting from the first cell of the shown page.
      DragDrop += (s, e) => DropFiles(e.Data.GetData(DataFormats.FileDrop) as string[], 0);

      LoadAll();
      // The label is set here as well because the handler does not fire when master equals the
      // slider's starting value of 0.
      vol.Value = master; volLbl.Text = "音量 " + master;
      Tabs(); Redraw(); Hint();
      // Saves, unregisters hotkeys and closes every open MCI device before the window goes away.
      FormClosing += (s, e) => { SaveAll(); Hotkeys(true); foreach (var v in voices.Values) Mci("close " + v.Alias); };
      // Hotkeys returns early without a window handle, so registration waits until the form is
      // shown; Trim is queued to run after the first paint.
      Shown += (s, e) => { Hotkeys(); BeginInvoke(new Action(Trim)); };
      // Memory is only trimmed when no sound is playing.
      Deactivate += (s, e) => { if (voices.Count == 0) Trim(); };
    }

    static Button Btn(string t, EventHandler h) {
      var b = new Button { Text = t, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(3, 0, 3, 0), Height = 28, TabStop = false };
      b.FlatAppearance.BorderColor = Color.FromArgb(220, 210, 195);
      b.Click += h;
      return b;
    }

    // ---------------------------------------------- ページ
    void Tabs() {
      // Rebuilt after any change to the shown page, the page count, page names or the set of
      // playing pads.
      tabs.SuspendLayout();
      foreach (var c in tabs.Controls.Cast<Control>().ToList()) c.Dispose();   // Clear alone keeps each old button's window
      for (int i = 0; i < pages; i++) {
        int k = i;
        // k copies i so each button's handler keeps its own page number.
        var b = Btn(pageNames[i], (s, e) => { page = k; Tabs(); Redraw(); });
        b.Font = i == page ? Bold : Font;
        if (i == page) { b.BackColor = AMBER; b.ForeColor = Color.White; }
        // Counts voices on page i; a page other than the shown one gets ♪ when any of its pads is
        // playing.
        int playing = voices.Keys.Count(x => x / Logic.CELLS == i);
        if (playing > 0 && i != page) b.Text += " ♪";
        b.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) RenamePage(k); };
        tabs.Controls.Add(b);
      }
      if (pages < Logic.MAX_PAGES)
        tabs.Controls.Add(Btn("＋", (s, e) => { pages++; page = pages - 1; Tabs(); Redraw(); SaveAll(); }));
      tabs.ResumeLayout();
    }

    void RenamePage(int i) {
      string t = Ask("ページの名前", pageNames[i]);
      // Ask returns null on cancel, which leaves the name unchanged; an empty answer restores the
      // page number, and "|" is swapped for "｜".
      if (t != null) { pageNames[i] = t.Length > 0 ? t.Replace("|", "｜") : (i + 1).ToString(); Tabs(); SaveAll(); }
    }

    void Redraw() { foreach (var v in views) v.Invalidate(); }
    /// <summary>
    /// Converts a cell on the shown page to a board-wide index.
    /// </summary>
    int Idx(int cell) { return page * Logic.CELLS + cell; }

    // ---------------------------------------------- 再生
    /// <summary>ボタンを押した時・キーを離した時</summary>
    public void Press(int idx, bool down) {
      // An empty pad opens a file picker on press; a release only matters for Hold pads; a second
      // press on a playing pad stops it unless restart is on, and Hold pads always replay because
      // Play closes the old device first.
      var p = pads[idx];
      if (p.IsEmpty) { if (down) PickOne(idx); return; }
      if (!down) { if (p.Mode == PlayMode.Hold) Stop(idx, false); return; }
      if (voices.ContainsKey(idx) && !restartOnPress && p.Mode != PlayMode.Hold)
        Stop(idx, false);   // もう一度押すと止まる
      else
        Play(idx);
    }

    void Play(int idx) {
      var p = pads[idx];
      // A missing file only shows a message; the repaint lets the pad show its missing state.
      if (!File.Exists(p.File)) {
        Toast("「" + p.Label + "」のファイルが見つかりません（動かした？）。右クリック →「別の音を選ぶ」");
        views[idx % Logic.CELLS].Invalidate(); return;
      }
      if (p.Bgm) // BGM はひとつだけ。前の BGM はフェードしながら止まる
        foreach (int k in voices.Keys.ToList())
          if (k != idx && pads[k].Bgm) Stop(k, fadeMs > 0);
      // A pad that is already playing has its old device closed before the new alias is opened.
      if (voices.TryGetValue(idx, out Voice v)) { Mci("close " + v.Alias); voices.Remove(idx); }

      string a = "p" + (++aliasNo);
      string open = Logic.OpenCmd(p.File, a);
      // If opening fails, any earlier voice for this pad is already gone, so the pad ends up
      // silent.
      if (open == null || Mci(open) == null) { Toast("「" + p.Label + "」は鳴らせませんでした（この形式に対応していないかも）"); return; }
      Mci("set " + a + " time format milliseconds");
      // If the length cannot be read, Len stays 0 and Progress reports no bar.
      int.TryParse(Mci("status " + a + " length"), out int len);

      var nv = new Voice { Alias = a, Len = len, Vol = Logic.MciVolume(p.Volume, master) };
      // A fade-in happens only while some voice is fading out; for example, with fadeMs 1500,
      // pressing BGM B while BGM A plays starts A falling and B rising over the same 1500 ms.
      bool fadeIn = p.Bgm && fadeMs > 0 && voices.Values.Any(x => x.StopAfter);   // BGM を切り替える時はふわっと
      SetVol(a, fadeIn ? 0 : nv.Vol);
      if (fadeIn) { nv.From = 0; nv.To = nv.Vol; nv.FadeT0 = Environment.TickCount; nv.FadeLen = fadeMs; }
      // The voice is stored only after play succeeds, so a failed start leaves no entry and no
      // open device.
      if (Mci(Logic.PlayCmd(a, p.Mode == PlayMode.Loop)) == null) { Mci("close " + a); Toast("「" + p.Label + "」は鳴らせませんでした"); return; }

      voices[idx] = nv;
      // Starting an already running timer is harmless, so each Play can start it.
      tick.Start();
      Tabs(); views[idx % Logic.CELLS].Invalidate();
    }

    void Stop(int idx, bool fade) {
      if (!voices.TryGetValue(idx, out Voice v)) return;
      // A fade-out only marks the voice; Poll closes it when the fade ends. Starting from CurVol
      // avoids a jump when a fade-in is cut short.
      if (fade && fadeMs > 0) { v.From = CurVol(v); v.To = 0; v.FadeT0 = Environment.TickCount; v.FadeLen = fadeMs; v.StopAfter = true; return; }
      Mci("close " + v.Alias); voices.Remove(idx);
      // Only pads on the shown page have a view to repaint; Tabs then drops the ♪ if that page
      // went quiet.
      if (idx / Logic.CELLS == page) views[idx % Logic.CELLS].Invalidate();
      Tabs();
    }

    /// <summary>
    /// During a fade the current level is interpolated by Logic.Fade from elapsed ticks; otherwise
    /// it is the steady volume.
    /// </summary>
    int CurVol(Voice v) { return v.FadeLen > 0 ? Logic.Fade(v.From, v.To, Environment.TickCount - v.FadeT0, v.FadeLen) : v.Vol; }

    void StopAll(bool fade) {
      // Iterates over a copy because Stop removes entries from voices.
      foreach (int k in voices.Keys.ToList()) Stop(k, fade);
      if (!fade) Toast("全部止めました");
    }

    /// <summary>鳴り終わりの確認とフェード。フェードの終わりで止める。</summary>
    void Poll() {
      // Iterates over a copy because Stop can remove the entry being visited.
      foreach (var kv in voices.ToList()) {
        var v = kv.Value;
        if (v.FadeLen > 0) {
          double t = Environment.TickCount - v.FadeT0;
          SetVol(v.Alias, Logic.Fade(v.From, v.To, t, v.FadeLen));
          // At the end of a fade, a fade-out closes the voice; a fade-in settles its steady volume
          // at To and clears FadeLen so later ticks skip fading.
          if (t >= v.FadeLen) { if (v.StopAfter) { Stop(kv.Key, false); continue; } v.FadeLen = 0; v.Vol = v.To; }
        }
        // A non-loop sound whose MCI mode reads "stopped" has finished and is closed; playing pads
        // on the shown page are repainted so their progress advances.
        if (Mci("status " + v.Alias + " mode") == "stopped" && pads[kv.Key].Mode != PlayMode.Loop) Stop(kv.Key, false);
        else if (kv.Key / Logic.CELLS == page) views[kv.Key % Logic.CELLS].Invalidate();
      }
      // With nothing left to play, the timer stops and memory is trimmed.
      if (voices.Count == 0) { tick.Stop(); Trim(); }
    }

    /// <summary>再生位置（0〜1）と残り・くり返しの残り（無ければ -1）</summary>
    public double Progress(int idx, out string left) {
      // Returns -1 when the pad is not playing or its length is unknown. For a loop with Len 4000
      // and position 5000, pos becomes 1000, the label shows the time for 3000 ms, and the
      // fraction is 0.25.
      left = "";
      if (!voices.TryGetValue(idx, out Voice v) || v.Len <= 0) return -1;
      int.TryParse(Mci("status " + v.Alias + " position"), out int pos);
      if (pads[idx].Mode == PlayMode.Loop) pos %= v.Len;
      left = (pads[idx].Mode == PlayMode.Loop ? "くり返し " : "残り ") + Logic.Time(v.Len - pos);
      return Math.Min(1, pos / (double)v.Len);
    }
    public bool IsPlaying(int idx) { return voices.ContainsKey(idx); }
    public Pad PadAt(int cell) { return pads[Idx(cell)]; }
    /// <summary>
    /// Lets a view turn its cell into the index used by Press, Swap and IsPlaying.
    /// </summary>
    public int IdxOf(int cell) { return Idx(cell); }

    // ---------------------------------------------- キー
    protected override bool ProcessCmdKey(ref Message msg, Keys k) {
      // Runs before the focused control sees the key, so Esc, Space and paging work wherever focus
      // is.
      if (k == Keys.Escape) { StopAll(false); return true; }
      if (k == Keys.Space) { StopAll(true); Toast("フェードして止めます"); return true; }
      // Adding pages-1 and taking the remainder steps back one page with wrap-around: with 3
      // pages, PageUp on page 0 gives (0+2)%3 = 2.
      if (k == Keys.Next || k == Keys.Prior) { page = (page + (k == Keys.Next ? 1 : pages - 1)) % pages; Tabs(); Redraw(); return true; }
      if ((k & Keys.Control) == Keys.Control && (k & Keys.KeyCode) >= Keys.D1 && (k & Keys.KeyCode) <= Keys.D9) {
        // Ctrl+3 gives p = 2; a number beyond the existing pages is still consumed but does
        // nothing.
        int p = (k & Keys.KeyCode) - Keys.D1; if (p < pages) { page = p; Tabs(); Redraw(); } return true;
      }
      return base.ProcessCmdKey(ref msg, k);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
      base.OnKeyDown(e);
      // Keys with Ctrl or Alt never play a pad, which keeps them free for the page shortcuts.
      if (e.Control || e.Alt) return;
      int c = KeyCell(e.KeyCode);
      if (c < 0 || held.Contains(e.KeyCode)) return;   // 押しっぱなしで何度も鳴らない
      // SuppressKeyPress keeps the key from also reaching a control as typed text.
      held.Add(e.KeyCode); e.Handled = e.SuppressKeyPress = true;
      Press(Idx(c), true);
    }
    protected override void OnKeyUp(KeyEventArgs e) {
      base.OnKeyUp(e);
      // Only keys recorded in held produce a release, so a key pressed elsewhere and released here
      // is ignored.
      if (!held.Remove(e.KeyCode)) return;
      int c = KeyCell(e.KeyCode);
      if (c >= 0) Press(Idx(c), false);
    }
    static int KeyCell(Keys k) {
      // Digit and letter key codes become the characters '0'–'9' and 'A'–'Z' for Logic.KeyToIndex;
      // any other key returns -1.
      if (k >= Keys.D0 && k <= Keys.D9) return Logic.KeyToIndex((char)('0' + (k - Keys.D0)));
      if (k >= Keys.A && k <= Keys.Z) return Logic.KeyToIndex((char)('A' + (k - Keys.A)));
      return -1;
    }

    // ---------------------------------------------- グローバルホットキー
    void Hotkeys(bool off = false) {
      // Unregisters ids 100 through 100+CELLS inclusive, which also covers the Ctrl+Alt+Esc id
      // registered below.
      if (hotOn) { for (int i = 0; i <= Logic.CELLS; i++) UnregisterHotKey(Handle, 100 + i); hotOn = false; }
      // The off path at closing and a missing handle both leave hotkeys unregistered.
      if (off || !global || !IsHandleCreated) return;
      hotFail = 0;
      // Pad i uses id 100+i with its key from Logic.KEYS; each combination already claimed
      // elsewhere adds to hotFail.
      for (int i = 0; i < Logic.CELLS; i++) if (!RegisterHotKey(Handle, 100 + i, 0x0001 | 0x0002 | 0x4000, Logic.KEYS[i])) hotFail++;
      if (!RegisterHotKey(Handle, 100 + Logic.CELLS, 0x0001 | 0x0002 | 0x4000, (uint)Keys.Escape)) hotFail++;   // Ctrl+Alt+Esc
      // hotOn is set even after failures, so the next call still unregisters every id.
      hotOn = true;
      Toast(hotFail == 0 ? "Ctrl+Alt+キーで、ほかのアプリからも鳴らせます（Ctrl+Alt+Esc で全部止める）" : hotFail + " 個のキーはほかのアプリが使っているため効きません");
    }

    const int WM_HOTKEY = 0x0312;
    protected override void WndProc(ref Message m) {
      if (m.Msg == WM_HOTKEY) {
        // Subtracting 100 gives the pad cell, and CELLS is the stop-all key; a hotkey message
        // carries only the press, so Press always gets down = true here.
        int key = m.WParam.ToInt32() - 100;
        if (key == Logic.CELLS) StopAll(false);
        else if (key >= 0 && key < Logic.CELLS) Press(Idx(key), true);
        return;
      }
      base.WndProc(ref m);
    }

    // ---------------------------------------------- ドロップと移動
    void DropFiles(string[] files, int start) {
      // Folders are expanded one level into their sound files sorted by path, while loose files
      // are kept as given.
      if (files == null) return;
      var list = new List<string>();
      foreach (var f in files) {
        if (Directory.Exists(f)) list.AddRange(Directory.GetFiles(f).Where(Logic.IsSound).OrderBy(x => x));
        else list.Add(f);
      }
      int skipped = list.Count(f => !Logic.IsSound(f));   // 音でないファイルは飛ばす
      // Logic.Fill reports one index per file, negative when no pad was free.
      var added = Logic.Fill(pads, Idx(start), list);
      int n = added.Count(i => i >= 0), full = added.Count(i => i < 0);
      // pages grows to reach the highest page filled; a highest index on page 2 makes pages at
      // least 3.
      if (n > 0) { pages = Math.Max(pages, added.Where(i => i >= 0).Max() / Logic.CELLS + 1); Tabs(); }
      Redraw(); SaveAll();
      Toast(n + " 個の音を入れました" + (full > 0 ? "（" + full + " 個はボタンが足りません）" : "") + (skipped > 0 ? "（音でないファイル " + skipped + " 個は飛ばしました）" : ""));
    }

    /// <summary>ボタンの上にドロップされた音（入れかえ・指定した音への差し替え）</summary>
    public void DropOnPad(int cell, string[] files) {
      // A single sound file replaces this pad's file but keeps its volume, mode, BGM flag and
      // colour; the name is not carried over.
      if (files == null || files.Length == 0) return;
      int idx = Idx(cell);
      if (files.Length == 1 && Logic.IsSound(files[0])) {   // 1 つだけなら、そのボタンの音に差し替える
        // The old sound is stopped first so it does not keep playing under the new file.
        Stop(idx, false);
        var old = pads[idx];
        pads[idx] = new Pad { File = files[0], Volume = old.Volume, Mode = old.Mode, Bgm = old.Bgm, Color = old.Color };
        views[cell].Invalidate(); SaveAll(); Toast("入れました: " + pads[idx].Label);
        return;
      }
      // Several files, or a non-sound file, are laid out from this cell onward instead.
      DropFiles(files, cell);   // 複数なら、そのボタンから並べる
    }

    public void Swap(int fromIdx, int cell) {
      // fromIdx is board-wide and cell is on the shown page, so a drag can move a pad between
      // pages.
      int to = Idx(cell);
      if (fromIdx == to) return;
      // Both pads are stopped because voices are keyed by index and would otherwise belong to the
      // swapped pad.
      Stop(fromIdx, false); Stop(to, false);
      var tmp = pads[fromIdx]; pads[fromIdx] = pads[to]; pads[to] = tmp;
      Redraw(); SaveAll();
    }

    void PickOne(int idx) {
      // idx % CELLS turns idx back into a cell on the shown page, so idx must lie on the shown
      // page.
      using (var d = new OpenFileDialog { Filter = FILTER, Title = "このボタンの音を選ぶ" })
        if (d.ShowDialog(this) == DialogResult.OK) DropOnPad(idx % Logic.CELLS, new[] { d.FileName });
    }

    void PickMany() {
      using (var d = new OpenFileDialog { Filter = FILTER, Multiselect = true, Title = "音をまとめて選ぶ（空いているボタンに並びます）" })
        if (d.ShowDialog(this) == DialogResult.OK) DropFiles(d.FileNames, 0);
    }

    void ClearPage() {
      if (MessageBox.Show(this, "このページのボタンを全部空にしますか？（音のファイルは消えません）", "ネコ効果音ボード", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
      // Each pad is stopped before being replaced with an empty one, so no voice is left pointing
      // at a cleared index.
      for (int k = 0; k < Logic.CELLS; k++) { Stop(Idx(k), false); pads[Idx(k)] = new Pad(); }
      Redraw(); SaveAll();
    }

    public void PadMenu(int cell, Point at, Control c) {
      // Handlers capture p and change that Pad object directly, so edits reach the board without
      // reassigning pads[idx].
      int idx = Idx(cell);
      var p = pads[idx];
      var m = new ContextMenuStrip();
      if (p.IsEmpty) { m.Items.Add("音を選ぶ…", null, (s, e) => PickOne(idx)); m.Show(c, at); return; }

      m.Items.Add("名前を変える…", null, (s, e) => { string t = Ask("ボタンの名前（空にするとファイル名）", p.Name); if (t != null) { p.Name = t; views[cell].Invalidate(); SaveAll(); } });
      var vm = new ToolStripMenuItem("音量 " + p.Volume + "%");
      foreach (int v in new[] { 100, 80, 60, 40, 20 }) {
        vm.DropDownItems.Add(new ToolStripMenuItem(v + "%", null, (s, e) => {
          // A new volume is applied at once if the pad is playing, and becomes the fade-in target
          // if one is running.
          p.Volume = v; if (voices.TryGetValue(idx, out Voice x)) SetVoiceVol(x, Logic.MciVolume(v, master));
          views[cell].Invalidate(); SaveAll();
        }) { Checked = p.Volume == v });
      }
      m.Items.Add(vm);
      m.Items.Add(new ToolStripMenuItem("くり返す（ループ）", null, (s, e) => { p.Mode = p.Mode == PlayMode.Loop ? PlayMode.Normal : PlayMode.Loop; views[cell].Invalidate(); SaveAll(); }) { Checked = p.Mode == PlayMode.Loop });
      m.Items.Add(new ToolStripMenuItem("押している間だけ鳴らす", null, (s, e) => { p.Mode = p.Mode == PlayMode.Hold ? PlayMode.Normal : PlayMode.Hold; views[cell].Invalidate(); SaveAll(); }) { Checked = p.Mode == PlayMode.Hold });
      m.Items.Add(new ToolStripMenuItem("BGM（ほかの BGM はフェードして止まる）", null, (s, e) => { p.Bgm = !p.Bgm; views[cell].Invalidate(); SaveAll(); }) { Checked = p.Bgm });
      m.Items.Add("色…", null, (s, e) => {
        // The stored colour has no alpha, so the top byte is set to make it opaque; on return it
        // is masked back to 24 bits, for example 0xFFFF0000 becomes 0xFF0000.
        using (var d = new ColorDialog { Color = Color.FromArgb(Logic.ColorOf(p, idx) | unchecked((int)0xFF000000)), FullOpen = true })
          if (d.ShowDialog(this) == DialogResult.OK) { p.Color = d.Color.ToArgb() & 0xFFFFFF; views[cell].Invalidate(); SaveAll(); }
      });
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add("別の音を選ぶ…", null, (s, e) => PickOne(idx));
      // Opens Explorer with the file selected.
      m.Items.Add("ファイルの場所を開く", null, (s, e) => { if (File.Exists(p.File)) Process.Start("explorer.exe", "/select,\"" + p.File + "\""); else Toast("ファイルが見つかりません"); });
      // "空にする" replaces pads[idx], so the captured p no longer belongs to the board once this
      // runs.
      m.Items.Add("空にする", null, (s, e) => { Stop(idx, false); pads[idx] = new Pad(); views[cell].Invalidate(); SaveAll(); });
      m.Show(c, at);
    }

    /// <summary>
    /// Returns trimmed text on OK or null on cancel, so callers can tell cancel apart from an empty
    /// answer.
    /// </summary>
    string Ask(string title, string val) {
      using (var d = new Form {
        Text = title, ClientSize = new Size(320, 80), FormBorderStyle = FormBorderStyle.FixedDialog,
        StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, Font = Font, BackColor = CREAM
      }) {
        var t = new TextBox { Text = val, Left = 10, Top = 10, Width = 300 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 154, Top = 42, Width = 74 };
        var no = new Button { Text = "やめる", DialogResult = DialogResult.Cancel, Left = 236, Top = 42, Width = 74 };
        d.Controls.AddRange(new Control[] { t, ok, no }); d.AcceptButton = ok; d.CancelButton = no;
        return d.ShowDialog(this) == DialogResult.OK ? t.Text.Trim() : null;
      }
    }

    /// <summary>
    /// 音はこのパソコンのスピーカーから出る。相手に聞かせるには、相手のスピーカー・イヤホンに届ける。
    /// すぐできる道：会場のスピーカーや機材（OBS・Zoom）の音量ミキサーを、このアプリの出力先にする。
    /// Windows の音量ミキサー（アプリごとの出力先）を開く。
    /// </summary>
    void Share() {
      var r = MessageBox.Show(this,
        "このアプリの音は、パソコンのスピーカー（イヤホン）から鳴ります。\n\n" +
        "■ 会場・教室・会議室のスピーカーで鳴らす → そのまま使えます\n" +
        "■ OBS で配信・録画する → OBS の「デスクトップ音声」に入ります。追加の道具はいりません\n" +
        "■ Zoom・Teams で相手に聞かせる → 画面共有の「コンピューターの音を共有」をオンに\n" +
        "■ Discord やゲームのボイスチャット → 無料の仮想オーディオ（VB-CABLE など）を入れ、" +
        "Windows の音量ミキサーでこのアプリの出力先をその仮想ケーブルにし、ボイスチャットのマイクに選びます。" +
        "自分にも聞こえるようにするには、録音デバイスの「このデバイスを聴く」をオンに\n\n" +
        "「OK」で Windows の音量ミキサー（アプリごとの出力先）を開きます。",
        "相手に聞かせるには？", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
      if (r == DialogResult.OK) {
        // If the settings page cannot be opened, only a message is shown.
        try { Process.Start("ms-settings:apps-volume"); } catch (Exception) { Toast("音量ミキサーを開けませんでした"); }
      }
    }

    // ---------------------------------------------- 保存と読み込み
    // 既定はこの場所。起動時に board.txt を渡すと、そのファイル（のある場所）を使う
    public static string BoardArg;
    /// <summary>
    /// Worked out on each access, so setting BoardArg before App is built changes where both
    /// loading and saving go.
    /// </summary>
    string Store { get { return BoardArg ?? Path.Combine(dir, "board.txt"); } }
    bool unread;   // 読めなかったボードのファイルは、ボードを開き直すまで上書きしない

    void SaveAll() {
      // The guard keeps a board file that could not be read from being overwritten with blank
      // pads.
      if (unread) return;
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(Store));
        // Logic.Save gets a base folder only when a board file was given on the command line.
        string baseDir = BoardArg != null ? Path.GetDirectoryName(Store) : null;
        // The opt line after the board text stores the global, restart and topmost flags as 1 or
        // 0, then the window position and size.
        File.WriteAllText(Store, Logic.Save(pads, pages, master, fadeMs, pageNames, baseDir)
          + "opt\t" + (global ? 1 : 0) + "\t" + (restartOnPress ? 1 : 0) + "\t" + (TopMost ? 1 : 0)
          + "\t" + Left + "\t" + Top + "\t" + Width + "\t" + Height + "\n", Encoding.UTF8);
      } catch (Exception) { Toast("ボードを保存できませんでした"); }
    }

    void LoadAll() {
      StartPosition = FormStartPosition.CenterScreen;   // ボードのファイルの窓の位置より先に決める
      try {
        if (!File.Exists(Store)) return;
        // unread is set before reading, so an exception or a null Doc leaves saving blocked; only
        // Apply clears it.
        unread = true;
        string txt = File.ReadAllText(Store, Encoding.UTF8);
        Apply(Logic.Load(txt, Path.GetDirectoryName(Store)));
        // 窓の位置は、ボードのファイルに入っている場合がある（空のパソコンで前回の位置に戻すため）
        string o = txt.Replace("\r", "").Split('\n').FirstOrDefault(l => l.StartsWith("opt\t"));
        if (o == null) return;
        var f = o.Split('\t');
        // A short or malformed opt line throws here and is swallowed by the catch, leaving
        // whatever was already applied.
        global = f[1] == "1"; restartOnPress = f[2] == "1"; TopMost = f[3] == "1";
        int x, y, w, h;
        if (f.Length >= 8 && int.TryParse(f[4], out x) && int.TryParse(f[5], out y)
            && int.TryParse(f[6], out w) && int.TryParse(f[7], out h)) {
          var r = new Rectangle(x, y, w, h);
          // 外付けのディスプレイがつながっていないパソコンに移したら画面の外に出るので、見える時だけ使う
          if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)) && w >= MinimumSize.Width && h >= MinimumSize.Height) {
            StartPosition = FormStartPosition.Manual;
            Bounds = r;
          }
        }
      } catch (Exception) { }
    }

    void Apply(Logic.Doc d) {
      // A null Doc leaves every field unchanged and unread still set.
      if (d == null) return;
      unread = false;
      pads = d.Pads; pages = d.Pages; master = d.Master; fadeMs = d.FadeMs; pageNames = d.PageNames;
      // Keeps the shown page within range when the loaded board has fewer pages.
      page = Math.Min(page, pages - 1);
    }

    void Export() {
      using (var d = new SaveFileDialog { Filter = "ネコ効果音ボード|*.nekopad.txt", FileName = "効果音ボード.nekopad.txt" })
        if (d.ShowDialog(this) == DialogResult.OK)
          try { File.WriteAllText(d.FileName, Logic.Save(pads, pages, master, fadeMs, pageNames, Path.GetDirectoryName(d.FileName)), Encoding.UTF8); Toast("保存しました。このファイルと同じフォルダの音は、フォルダごと動かしても使えます"); }
          catch (Exception) { Toast("保存できませんでした"); }
    }

    void Import() {
      using (var d = new OpenFileDialog { Filter = "ネコ効果音ボード|*.nekopad.txt;*.txt" }) {
        if (d.ShowDialog(this) != DialogResult.OK) return;
        Logic.Doc doc = null;
        // Read or parse errors are treated the same as a null Doc.
        try { doc = Logic.Load(File.ReadAllText(d.FileName, Encoding.UTF8), Path.GetDirectoryName(d.FileName)); } catch (Exception) { }
        if (doc == null) { Toast("ネコ効果音ボードのファイルではありません"); return; }
        // All voices are stopped before Apply because their keys index the old pads; setting
        // vol.Value also saves through its handler.
        StopAll(false); Apply(doc); vol.Value = master; Tabs(); Redraw(); SaveAll();
        // Counts filled pads whose file is not found.
        int missing = pads.Count(p => !p.IsEmpty && !File.Exists(p.File));
        Toast("開きました" + (missing > 0 ? "（" + missing + " 個の音が見つかりません）" : ""));
      }
    }

    // ---------------------------------------------- 表示
    void Ticks() {
      // The fade submenu is found by its text under the menu that owns globalItem, and its item
      // whose Tag equals fadeMs is checked.
      topItem.Checked = TopMost; globalItem.Checked = global; restartItem.Checked = restartOnPress;
      foreach (ToolStripMenuItem i in ((ToolStripMenuItem)globalItem.OwnerItem).DropDownItems.OfType<ToolStripMenuItem>().Where(x => x.Text == "フェードの長さ").SelectMany(x => x.DropDownItems.OfType<ToolStripMenuItem>()))
        i.Checked = (int)i.Tag == fadeMs;
    }
    /// <summary>
    /// An unreadable board file takes priority over the empty-board prompt, which in turn takes
    /// priority over the usage tip.
    /// </summary>
    void Hint() { status.Text = unread ? "ボードのファイルを読めませんでした。上書きしないよう、保存はしません" : pads.All(p => p.IsEmpty) ? "音のファイル（mp3・wav など）を、ここにドラッグしてください" : "キーで鳴らす・Esc で全部止める・Space でフェード・右クリックで設定"; }
    /// <summary>
    /// Restarting the timer gives the newest message the full three seconds before Hint returns.
    /// </summary>
    void Toast(string t) { status.Text = t; toast.Stop(); toast.Start(); }

    // ---------------------------------------------- メモリ
    [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);
    static void Trim() {
      // After a collection, passing -1 for both sizes asks Windows to trim the process working
      // set; any failure is ignored.
      try { GC.Collect(); SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch (Exception) { }
    }

    [STAThread]
    static void Main(string[] args) {
      // エクスプローラから「開く」で.nekopad.txt を渡された時は、そのファイルの保存先として使う
      if (args.Length > 0 && args[0].EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) BoardArg = Path.GetFullPath(args[0]);
      bool created;
      // The named mutex is held for the whole run, so a second start finds created false, shows a
      // notice and exits.
      using (new Mutex(true, "NekoSoundPad_1", out created)) {
        if (!created) { MessageBox.Show("ネコ効果音ボードはもう開いています。", "ネコ効果音ボード"); return; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new App());
      }
    }
  }

}
