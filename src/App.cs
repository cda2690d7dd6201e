/*
 * Runs a keyboard remapping window that edits a list of rules, keeps them in a text file, and
 * copies them into the engine each time the list is redrawn. While the window is running, a
 * low-level keyboard hook passes each key event and the foreground program's name to the engine.
 * It then sends whatever key events the engine returns and swallows the original when the engine
 * asks. Events this process injects carry a marker in their extra info, so the hook passes them
 * through unchanged. While either key box has focus, key presses in this window define a rule
 * instead of being remapped, and pausing, locking, suspending and a five-minute timer release held
 * keys or reinstall the hook.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using W = NorroTor.NativeMethods;
using Kb = NorroTor.KeyNames;

namespace NorroTor {

class App : Form {
  public readonly Engine engine = new Engine();
  /// <summary>
  /// Stamped into the extra info of every event that Send injects; OnKey compares injected events
  /// with it to recognise its own output.
  /// </summary>
  static readonly IntPtr MARK = new IntPtr(0x4E454B4F); // 'SOLSAVIK'
  public List<Rule> rules = new List<Rule>();
  IntPtr hook = IntPtr.Zero;
  /// <summary>
  /// Both delegates are kept in fields so the garbage collector cannot free them while native code
  /// still holds pointers to them.
  /// </summary>
  W.HookProc hookProc;
  W.WinEventProc fgProc;
  /// <summary>
  /// Written by the foreground-change callback and read by the hook callback, so it is marked
  /// volatile.
  /// </summary>
  volatile string fgExe = "";
  readonly string myExe = Path.GetFileName(Application.ExecutablePath);

  public readonly Button power = new Button { Text = "", Height = 34, Width = 210, FlatStyle = FlatStyle.Flat,
    Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) };
  public readonly ComboBox preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
  CheckBox startup = new CheckBox { Text = "Windows の起動時に動かす", AutoSize = true, Margin = new Padding(12, 9, 0, 0) };
  public readonly ListView lv = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true,
    Dock = DockStyle.Fill, HideSelection = false };
  public readonly ComboBox app = new ComboBox { Width = 200 };
  public readonly ComboBox layer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
  public readonly TextBox fromBox = new TextBox { Width = 150, ReadOnly = true, BackColor = Color.White, Cursor = Cursors.Hand };
  public readonly TextBox toBox = new TextBox { Width = 170, ReadOnly = true, BackColor = Color.White, Cursor = Cursors.Hand };
  public readonly CheckBox except = new CheckBox { Text = "以外", AutoSize = true, Margin = new Padding(4, 6, 0, 0) };
  public readonly CheckBox block = new CheckBox { Text = "止める", AutoSize = true, Margin = new Padding(6, 6, 0, 0) };
  Button add = new Button { Text = "＋ 足す", AutoSize = true, Height = 28 };
  public readonly Button upd = new Button { Text = "直す", AutoSize = true, Height = 28 };
  public readonly Button del = new Button { Text = "消す", AutoSize = true, Height = 28 };
  public readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 0, 0), ForeColor = Color.DimGray };
  readonly NotifyIcon tray = new NotifyIcon { Text = "ネコキー置きかえ" };
  int learn = 0; // 0:しない 1:おきかえるキーを押してもらう 2:この時おくりだすキーを押してもらう
  /// <summary>
  /// In mode 1, learnFrom and learnMods collect the source key and its modifier bits; in mode 2,
  /// learnTo collects each distinct key pressed, in press order.
  /// </summary>
  int learnFrom = 0; int learnMods = 0; readonly List<int> learnTo = new List<int>();
  /// <summary>
  /// These hold the key, modifier bits and output keys shown in the editor, and AddRule builds its
  /// new rule from them.
  /// </summary>
  public int fromVk = 0, fromMods = 0; public int[] toKeys = new int[0];
  /// <summary>
  /// When set, the window starts paused, closing does not hide it to the tray, Send injects
  /// nothing, Rehook does nothing and the startup registry value is left alone.
  /// </summary>
  public static bool Testing;
  bool quitting;

  public App() {
    Text = "ネコキー置きかえ"; Font = new Font("Yu Gothic UI", 9.5f); ClientSize = new Size(780, 520); StartPosition = FormStartPosition.CenterScreen;
    AutoScaleMode = AutoScaleMode.Dpi; BackColor = Color.FromArgb(255, 253, 248);
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); tray.Icon = Icon; } catch { }

    var h1 = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 6, 8, 0), WrapContents = false };
    preset.Items.Add("よく使う決まりを足す…");
    foreach (var p in Logic.Presets.Where(x => x[0].Length > 0)) preset.Items.Add(p[0]);
    preset.SelectedIndex = 0;
    h1.Controls.AddRange(new Control[] { power, new Label { Width = 10 }, preset, startup });

    lv.Columns.Add("アプリ", 170); lv.Columns.Add("決まり", 520);

    var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 104, ColumnCount = 1, Padding = new Padding(8, 4, 8, 0), BackColor = Color.FromArgb(250, 245, 236) };
    var rowA = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
    var rowB = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
    var rowC = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
    Func<string, Label> l = t => new Label { Text = t, AutoSize = true, Margin = new Padding(0, 7, 4, 0) };
    // The layer items follow the order of Layers, so AddRule maps the selected index straight into
    // Layers and ShowRule maps a rule back through IndexOf.
    foreach (int m in Layers) layer.Items.Add(m == 0 ? "なし" : Kb.Name(m));
    layer.SelectedIndex = 0;
    app.Items.Add("すべてのアプリ"); app.Text = "すべてのアプリ";
    app.DropDown += (o, e) => FillApps();
    fromBox.Text = toBox.Text = "ここを押してからキー";
    fromBox.Enter += (o, e) => StartLearn(1); toBox.Enter += (o, e) => StartLearn(2);
    // Leaving either box ends learning, so keys typed anywhere else are not captured.
    fromBox.Leave += (o, e) => learn = 0; toBox.Leave += (o, e) => learn = 0;
    // Checking block also clears toKeys, so a blocking rule never keeps stale output keys.
    block.CheckedChanged += (o, e) => { toBox.Enabled = !block.Checked; if (block.Checked) toKeys = new int[0]; };
    var tip = new ToolTip();
    tip.SetToolTip(app, "アプリの名前（excel・chrome など）。▼で今動いているアプリから選べます。いくつかなら , で区切る");
    tip.SetToolTip(except, "印を付けると、このアプリ以外のすべてで効きます（ゲームの時は効かせない、など）");
    tip.SetToolTip(layer, "無変換などを押しながら別のキーを押した時だけ置きかえます（無変換だけを押した時はふつうに働きます）");
    add.Click += (o, e) => AddRule(null); upd.Click += (o, e) => { if (lv.SelectedIndices.Count > 0) AddRule(rules[lv.SelectedIndices[0]]); };
    // Rows are removed from the highest index down so that earlier removals do not shift the rest;
    // with rows 1 and 3 selected, row 3 goes first and then row 1.
    del.Click += (o, e) => { var ids = lv.SelectedIndices.Cast<int>().OrderByDescending(i => i).ToList(); foreach (int i in ids) rules.RemoveAt(i); Refill(); SaveConf(); status.Text = ids.Count + " 件消しました"; };
    rowA.Controls.AddRange(new Control[] { l("アプリ"), app, except, l("　押しながら"), layer });
    rowB.Controls.AddRange(new Control[] { l("このキーを"), fromBox, l("→"), toBox, block });
    rowC.Controls.AddRange(new Control[] { add, upd, del });
    bottom.Controls.Add(rowA); bottom.Controls.Add(rowB); bottom.Controls.Add(rowC);

    Controls.Add(lv); Controls.Add(h1); Controls.Add(bottom); Controls.Add(status);

    // filling ignores the ItemChecked events that Refill raises while it adds checked rows;
    // otherwise every redraw would write back into the rules and save them.
    lv.ItemChecked += (o, e) => { if (filling) return; rules[e.Item.Index].On = e.Item.Checked; Apply(); SaveConf(); };
    lv.SelectedIndexChanged += (o, e) => { if (lv.SelectedIndices.Count == 1) ShowRule(rules[lv.SelectedIndices[0]]); };
    lv.KeyDown += (o, e) => { if (e.KeyCode == Keys.Delete) del.PerformClick(); };
    preset.SelectedIndexChanged += (o, e) => {
      if (preset.SelectedIndex <= 0) return;
      // Presets with empty names are left out of the combo, so only named entries are counted.
      // With names "A", "", "B", choosing item 2 counts idx 0 and then idx 2, so the loop stops at
      // idx 2.
      int got = 0, idx = 0; for (; idx < Logic.Presets.Length; idx++) if (Logic.Presets[idx][0].Length > 0 && ++got == preset.SelectedIndex) break;
      // A preset rule that matches an existing rule on From, Layer, Mods and App is skipped, so
      // applying the same preset a second time adds 0 rules.
      var add = Logic.Preset(idx).Where(r => !rules.Any(x => x.From == r.From && x.Layer == r.Layer && x.Mods == r.Mods && x.App == r.App)).ToList();
      rules.AddRange(add); Refill(); SaveConf();
      status.Text = "「" + preset.Text + "」を足しました（" + add.Count + " 件）";
      // Resetting to the placeholder lets the same preset be chosen again, and the handler returns
      // early on index 0.
      preset.SelectedIndex = 0;
    };
    power.Click += (o, e) => Pause(!engine.Paused);
    startup.Checked = StartupOn(); startup.CheckedChanged += (o, e) => SetStartup(startup.Checked);

    tray.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left) { Show(); WindowState = FormWindowState.Normal; Activate(); } };
    tray.ContextMenuStrip = new ContextMenuStrip();
    tray.ContextMenuStrip.Items.Add("止める／動かす", null, (o, e) => Pause(!engine.Paused));
    tray.ContextMenuStrip.Items.Add("開く", null, (o, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
    tray.ContextMenuStrip.Items.Add("終わる", null, (o, e) => { quitting = true; Close(); });
    Resize += (o, e) => { if (WindowState == FormWindowState.Minimized) { Hide(); tray.Visible = true; } };
    // A user close only hides the window to the tray. The hook is removed only by the tray's quit
    // item, which sets quitting, by any other close reason, or while testing.
    FormClosing += (o, e) => { if (!quitting && !Testing && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); tray.Visible = true;
      tray.ShowBalloonTip(3000, "ネコキー置きかえ", "ここで動いています。終わる時は右クリック →「終わる」", ToolTipIcon.Info); }
      else { Unhook(); tray.Visible = false; } };

    // If the file is missing, an empty text is loaded. If loading fails, the rules stay as the
    // empty list, the error is shown, and the file is not written over.
    try { rules = Logic.Load(File.Exists(Conf) ? File.ReadAllText(Conf) : ""); } catch (Exception e) { status.Text = "⚠ " + e.Message; unread = true; }
    Refill();
    // Installs the hook unless testing, in which case the window starts paused.
    Pause(Testing);
    // These system events arrive off the UI thread, so the work is queued with BeginInvoke. Held
    // keys are released before a suspend or lock, and the hook is reinstalled after a resume or
    // unlock.
    SystemEvents.PowerModeChanged += (o, e) => BeginInvoke(new Action(() => { if (e.Mode == PowerModes.Suspend) { Send(engine.ReleaseAll()); } if (e.Mode == PowerModes.Resume) Rehook(); }));
    SystemEvents.SessionSwitch += (o, e) => BeginInvoke(new Action(() => { if (e.Reason == SessionSwitchReason.SessionLock) Send(engine.ReleaseAll()); if (e.Reason == SessionSwitchReason.SessionUnlock) Rehook(); }));
    // Every 300000 ms (five minutes), Rehook reinstalls the hook unless the app is paused.
    var t5 = new System.Windows.Forms.Timer { Interval = 300000 }; t5.Tick += (o, e) => Rehook(); t5.Start();
  }

  bool filling;
  /// <summary>
  /// Rebuilds the rows in the same order as rules, so a row index equals a rule index, which the
  /// check, select, update and delete handlers rely on.
  /// </summary>
  public void Refill() {
    filling = true; lv.BeginUpdate(); lv.Items.Clear();
    foreach (Rule r in rules) { var it = new ListViewItem(new[] { Logic.AppText(r.App), Logic.Describe(r) }) { Checked = r.On }; lv.Items.Add(it); }
    lv.EndUpdate(); filling = false; Apply();
  }
  /// <summary>
  /// The engine gets a copy, so later edits to rules reach it only through another Apply.
  /// </summary>
  void Apply() { engine.Rules = rules.ToList(); }

  void ShowRule(Rule r) {
    // A leading "!" marks an exception rule; it is shown through the except box rather than in the
    // name.
    app.Text = r.App.Length == 0 ? "すべてのアプリ" : r.App.TrimStart('!');
    except.Checked = r.App.StartsWith("!");
    // A layer value that is not in Layers gives IndexOf -1, which Max turns into "none".
    layer.SelectedIndex = Math.Max(0, Array.IndexOf(Layers, r.Layer));
    fromVk = r.From; fromMods = r.Mods; fromBox.Text = (r.Mods != 0 ? Kb.ModsText(r.Mods) + "+" : "") + Kb.Name(r.From);
    block.Checked = r.Block; toKeys = r.To.ToArray(); toBox.Text = r.Block ? "" : Kb.Combo(r.To);
  }

  /// <summary>
  /// Returns "" on success or the warning text on failure; a null replace adds a new rule, and
  /// otherwise the new rule takes replace's position.
  /// </summary>
  public string AddRule(Rule replace) {
    // "!" is added only to a non-empty name, so an empty name with except checked still means all
    // apps.
    string a = app.Text.Trim(); if (a == "すべてのアプリ") a = ""; else if (except.Checked && a.Length > 0) a = "!" + a;
    var r = new Rule { App = a, Layer = Layers[Math.Max(0, layer.SelectedIndex)], Mods = fromMods, From = fromVk, To = block.Checked ? new int[0] : toKeys };
    if (!block.Checked && toKeys.Length == 0) { status.Text = "⚠ 置きかえた後のキーを押して決めるか、「止める」に印を付けてください"; return status.Text; }
    // Leaving out the rule being replaced keeps an edited rule from conflicting with its old self.
    var rest = rules.Where(x => !ReferenceEquals(x, replace)).ToList();
    string p = Logic.Problem(rest, r);
    // A problem containing "もう1つ" does not stop the change and is appended to the success message;
    // any other problem aborts it.
    if (p.Length > 0 && !p.Contains("もう1つ")) { status.Text = "⚠ " + p; return status.Text; }
    if (replace != null) { int i = rules.IndexOf(replace); rules[i] = r; } else rules.Add(r);
    Refill(); SaveConf();
    status.Text = (replace != null ? "直しました: " : "足しました: ") + Logic.Describe(r) + (p.Length > 0 ? "（" + p + "）" : "");
    return "";
  }

  void FillApps() {
    string keep = app.Text; app.Items.Clear(); app.Items.Add("すべてのアプリ");
    // Lists each lowercased name of a process that has a titled main window once, sorted and
    // without this program; a process that throws on access is dropped.
    foreach (var p in System.Diagnostics.Process.GetProcesses().Where(x => { try { return x.MainWindowHandle != IntPtr.Zero && x.MainWindowTitle.Length > 0; } catch { return false; } })
             .Select(x => x.ProcessName.ToLowerInvariant()).Distinct().OrderBy(x => x)) if (p + ".exe" != myExe.ToLowerInvariant()) app.Items.Add(p);
    // The typed text is restored because clearing Items can change it.
    app.Text = keep;
  }

  void StartLearn(int which) { learn = which; learnTo.Clear(); learnFrom = 0; learnMods = 0; (which == 1 ? fromBox : toBox).Text = "キーを押してください…"; }
  /// <summary>
  /// Returns true whenever learning is on, so OnKey swallows every key in that state.
  /// </summary>
  bool Learn(int vk, bool down) {
    if (learn == 0) return false;
    int mod = Kb.ModOf(vk);
    if (learn == 1) {
      if (down) { if (mod != 0) learnMods |= mod; else learnFrom = vk; }
      else if ((learnFrom != 0 && vk == learnFrom) || (mod != 0 && learnFrom == 0 && learnMods == mod)) {
        fromVk = learnFrom != 0 ? learnFrom : vk; fromMods = learnFrom != 0 ? learnMods : 0;
        string t = (fromMods != 0 ? Kb.ModsText(fromMods) + "+" : "") + Kb.Name(fromVk);
        // The UI update runs after the hook returns, and moving focus to toBox starts mode 2
        // through its Enter handler.
        BeginInvoke(new Action(() => { fromBox.Text = t; learn = 0; toBox.Focus(); }));
      }
      return true;
    }
    if (down && !learnTo.Contains(vk)) learnTo.Add(vk);
    if (!down && learnTo.Count > 0) {
      // The first release ends capture. The stable sort moves modifiers to the front and keeps
      // press order, so pressing A and then Ctrl gives Ctrl, A.
      toKeys = learnTo.OrderBy(z => Kb.ModOf(z) == 0 ? 1 : 0).ToArray(); string t = Kb.Combo(toKeys); learnTo.Clear();
      BeginInvoke(new Action(() => { toBox.Text = t; block.Checked = false; learn = 0; add.Focus(); }));
    }
    return true;
  }

  public void Pause(bool p) {
    engine.Paused = p;
    // When pausing, keys that the engine holds down are released before the hook goes away.
    if (p) Send(engine.ReleaseAll());
    if (!p) Hook(); else Unhook();
    power.Text = p ? "○ 止めています（押すと動く）" : "● 動いています（押すと止める）";
    power.BackColor = p ? Color.FromArgb(235, 230, 222) : Color.FromArgb(255, 214, 140);
    tray.Text = p ? "ネコキー置きかえ（止めています）" : "ネコキー置きかえ";
  }

  public bool Hooked { get { return hook != IntPtr.Zero; } }
  void Hook() {
    // An installed hook is kept, so calling Pause(false) again is harmless.
    if (hook != IntPtr.Zero) return;
    hookProc = OnKey;
    // Hook id 13 is the low-level keyboard hook, and thread 0 covers every thread on the desktop.
    hook = W.SetWindowsHookEx(13, hookProc, W.GetModuleHandle(null), 0);
    // Installed once and never removed. An empty executable name for a real window puts the
    // administrator warning in the tray text.
    if (fgProc == null) { fgProc = (h, ev, hwnd, o, c, th, t) => { fgExe = W.ExeOf(hwnd); tray.Text = fgExe.Length == 0 && hwnd != IntPtr.Zero ? "ネコキー置きかえ（今のアプリは管理者で動いているので効きません）" : (engine.Paused ? "ネコキー置きかえ（止めています）" : "ネコキー置きかえ"); };
      // Event 3 is a foreground change, and fgExe is set once for the window that is current now.
      W.SetWinEventHook(3, 3, IntPtr.Zero, fgProc, 0, 0, 0); fgExe = W.ExeOf(W.GetForegroundWindow()); }
    if (hook == IntPtr.Zero) status.Text = "⚠ キーボードを見張れませんでした";
  }
  void Rehook() { if (engine.Paused || Testing) return; Unhook(); Hook(); }
  void Unhook() { if (hook != IntPtr.Zero) { W.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; } }

  IntPtr OnKey(int code, IntPtr w, IntPtr l) {
    // Negative codes must be passed on without processing.
    if (code < 0) return W.CallNextHookEx(hook, code, w, l);
    var k = (W.KB)Marshal.PtrToStructure(l, typeof(W.KB));
    // Injected flag plus marker means this process sent the event, so it is not remapped again.
    if ((k.flags & 16) != 0 && k.extra == MARK) return W.CallNextHookEx(hook, code, w, l);
    // 0x100 and 0x104 are key-down messages; any other message counts as a release.
    int m = w.ToInt32(); bool down = m == 0x100 || m == 0x104;
    int vk = (int)k.vk;
    try {
      // Learning applies only while this window is in front, and it runs before the injected-event
      // check.
      if (fgExe == myExe && learn != 0 && Learn(vk, down)) return (IntPtr)1;
      if ((k.flags & 16) != 0) return W.CallNextHookEx(hook, code, w, l);
      // This window is passed to the engine as an empty name rather than its own executable name.
      var o = engine.Key(vk, down, fgExe == myExe ? "" : fgExe);
      if (o.Send.Count > 0) Send(o.Send);
      if (o.Block) return (IntPtr)1;
    } catch { }
    return W.CallNextHookEx(hook, code, w, l);
  }

  /// <summary>
  /// Keys in this set are sent with the extended-key flag.
  /// </summary>
  readonly static HashSet<int> Ext = new HashSet<int> { 0x21,0x22,0x23,0x24,0x25,0x26,0x27,0x28,0x2D,0x2E,0x5B,0x5C,0x5D,0xA3,0xA5,0x6F,0x90 };
  /// <summary>
  /// Each pair becomes one keyboard input, where false adds the key-up flag and the scan code comes
  /// from MapVirtualKey. The whole list goes in one SendInput call.
  /// </summary>
  void Send(List<KeyValuePair<int, bool>> keys) {
    if (keys.Count == 0 || Testing) return;
    var a = keys.Select(kv => new W.INPUT { type = 1, u = new W.UNION { ki = new W.KEYBDINPUT { vk = (ushort)kv.Key,
        scan = (ushort)W.MapVirtualKey((uint)kv.Key, 0), flags = (uint)((kv.Value ? 0 : 2) | (Ext.Contains(kv.Key) ? 1 : 0)), extra = MARK } } }).ToArray();
    W.SendInput((uint)a.Length, a, Marshal.SizeOf(typeof(W.INPUT)));
  }

  public static string Conf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools", "key-remap.txt");
  // The rules file could not be read at start, so it is kept as it is.
  bool unread;
  /// <summary>
  /// Saving is skipped once loading has failed, and write errors are ignored.
  /// </summary>
  public void SaveConf() { if (unread) return; try { Directory.CreateDirectory(Path.GetDirectoryName(Conf)); File.WriteAllText(Conf, Logic.Save(rules)); } catch { } }

  const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  static bool StartupOn() { try { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("NorroTorRemap") != null; } catch { return false; } }
  /// <summary>
  /// The stored command adds --tray, so a start at sign-in goes straight to the tray; deleting a
  /// missing value raises no error.
  /// </summary>
  void SetStartup(bool on) { if (Testing) return; try { using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) { if (on) k.SetValue("NorroTorRemap", "\"" + Application.ExecutablePath + "\" --tray"); else k.DeleteValue("NorroTorRemap", false); } } catch (Exception e) { status.Text = "⚠ " + e.Message; } }

  /// <summary>
  /// Entry 0 means no held layer key.
  /// </summary>
  static readonly int[] Layers = { 0, Kb.VK_NONCONVERT, Kb.VK_CONVERT, Kb.VK_CAPITAL, Kb.VK_OEM_ATTN, 0x20 };

  [STAThread]
  static int Main(string[] args) {
    // -4 requests per-monitor DPI awareness, and any failure of the call is ignored.
    try { W.SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch { }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    // The self test runs before the single-instance check.
    if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args);
    bool first;
    // The named mutex allows only one instance and stays held until Run returns; a second instance
    // shows a message and returns 0.
    using (new System.Threading.Mutex(true, "NorroTorRemap", out first)) {
    if (!first) { MessageBox.Show("ネコキー置きかえは、もう動いています（右下の通知領域）。", "ネコキー置きかえ"); return 0; }
    var window = new App();
    bool tray = args.Contains("--tray");
    // With --tray, the window hides right after it is first shown. Three seconds later, and only
    // once, a garbage collection and SetProcessWorkingSetSize with -1 and -1 trim the working set.
    window.Shown += (o, e) => { if (tray) { window.Hide(); window.tray.Visible = true; } var t = new System.Windows.Forms.Timer { Interval = 3000 }; t.Tick += (x, y) => { t.Stop(); t.Dispose(); try { GC.Collect(); W.SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch { } }; t.Start(); };
    Application.Run(window); }
    return 0;
  }
}

}
