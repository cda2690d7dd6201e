/*
 * Runs a self-check of the whole program with no visible window and returns the number of failed
 * checks. It points App.Conf at a test file in the directory given as args[1], builds an App form
 * far off screen, then drives its controls the way a user would. It checks the list, the saved
 * file and reloading in new App instances, then feeds key events straight into the form's Engine
 * and compares the injected keys. It ends by saving a screenshot and deleting the test file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NorroTor
{
    // 内輪のテスト
    internal static class SelfTest
    {
        public static int Run(string[] args)
        {
            int ng = 0;
            // Prints OK or NG with a description and counts failures; the count is the return
            // value.
            Action<bool, string> ok = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };

            var sw = Stopwatch.StartNew();
            // Set before the form is built; the first check expects no keyboard hook and a paused
            // engine.
            App.Testing = true;
            App.Conf = Path.Combine(args[1], "norrotor-remap-test.txt");
            // Starting with no file makes the rule counts below exact.
            if (File.Exists(App.Conf)) File.Delete(App.Conf);
            var f = new App { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false };
            f.Show();
            Application.DoEvents();
            Console.WriteLine("窓まで " + sw.ElapsedMilliseconds + " ms");

            ok(!f.Hooked && f.engine.Paused, "テスト中はキーボードを見張らない");
            // The INPUT struct passed to SendInput must be 40 bytes in a 64-bit process and 28 in
            // a 32-bit one.
            ok(System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.INPUT)) == (IntPtr.Size == 8 ? 40 : 28), "SendInput に渡す形の大きさ（" + System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.INPUT)) + "）");

            // ひな形
            f.preset.SelectedIndex = 1;                                  // CapsLock を Ctrl に
            ok(f.rules.Count == 1 && f.rules[0].From == 0x14, "ひな形: CapsLock を Ctrl に");
            f.preset.SelectedIndex = 3;                                  // HJKL（4件まとめて）
            ok(f.rules.Count == 5, "ひな形: 無変換＋HJKL（4つ）");
            // Choosing the same preset again must leave five rules, and the selection resets to
            // entry 0.
            f.preset.SelectedIndex = 3;
            ok(f.rules.Count == 5, "同じひな形は二重に足さない");
            ok(f.preset.SelectedIndex == 0, "ひな形を選んだら元の表示に戻る");

            // 1つ足す: chrome で F1 を止める
            f.app.Text = "chrome"; f.layer.SelectedIndex = 0; f.fromVk = 0x70; f.fromMods = 0;
            f.block.Checked = true;
            // AddRule returns an empty string on success and the refusal text otherwise.
            ok(f.AddRule(null) == "" && f.rules.Last().App == "chrome" && f.rules.Last().Block, "Chrome だけ F1 を止める");

            // すべてのアプリで、足せない決まり
            f.app.Text = "すべてのアプリ"; f.fromVk = 0x41; f.block.Checked = false; f.toKeys = new[] { 0x41 };
            // A to A with no layer or mods is refused by Logic.Problem.
            ok(f.AddRule(null).Contains("同じキー"), "同じキーへの置きかえはことわる");
            f.toKeys = new int[0];
            ok(f.AddRule(null).Contains("後のキー"), "後のキーが無い時は知らせる");

            // 選ぶと下の欄に出る／印を外しても一覧は残る
            f.lv.Items[0].Selected = true; Application.DoEvents();
            ok(f.fromBox.Text == "CapsLock" && f.toBox.Text == "Ctrl", "選ぶと下に出る（" + f.fromBox.Text + " → " + f.toBox.Text + "）");
            f.lv.Items[0].Checked = false;
            ok(!f.rules[0].On && !f.engine.Rules[0].On, "印を外すとその決まりだけ止まる");
            f.lv.Items[0].Checked = true;

            // 保存
            string t = File.ReadAllText(App.Conf);
            // Six rules: CapsLock, the four 無変換 rules and chrome's F1.
            ok(Logic.Load(t).Count == 6, "保存（6件）");

            // 一覧の文章
            ok(f.lv.Items[1].SubItems[1].Text == "無変換 を押しながら H → ←", "一覧の説明: " + f.lv.Items[1].SubItems[1].Text);

            // 止める／動かす
            f.Pause(true);
            ok(f.power.Text.Contains("止めて"), "止める");
            // The second Pause call switches the engine back on.
            f.Pause(true);

            // 直す: 選んだ決まりのキーを変えて直す（同じ場所に入り、数は変わらない）
            f.lv.SelectedItems.Clear(); f.lv.Items[0].Selected = true; Application.DoEvents();
            f.toKeys = new[] { 0x1B };
            f.upd.PerformClick();
            // Editing must replace the rule in place; the file's first line shows the format: on,
            // empty program, layer 00, mods 0, From 14, To 1B.
            ok(f.rules.Count == 6 && f.rules[0].From == 0x14 && f.rules[0].To.SequenceEqual(new[] { 0x1B })
               && File.ReadAllText(App.Conf).StartsWith("1\t\t00\t0\t14\t1B\n"), "直す: " + f.lv.Items[0].SubItems[1].Text);

            // 消す: 離れた2行（J と L）を消すと、残りだけが保存される
            f.lv.SelectedItems.Clear(); f.lv.Items[2].Selected = true; f.lv.Items[4].Selected = true;
            f.del.PerformClick();
            ok(f.rules.Count == 4 && !f.rules.Any(r => r.From == 0x4A || r.From == 0x4C) && f.rules.Last().App == "chrome"
               && Logic.Load(File.ReadAllText(App.Conf)).Count == 4, "消す（2件）");

            // 起動の時に読む: 壊れた行は飛ばす
            File.AppendAllText(App.Conf, "1\tbad\n1\t\tZZ\t0\t41\t42\n");
            var f2 = new App();
            ok(f2.rules.Count == 4 && Enumerable.Range(0, 4).All(i => f2.lv.Items[i].SubItems[1].Text == f.lv.Items[i].SubItems[1].Text),
               "起動の時に保存した決まりを読む（壊れた行は飛ばす）");
            f2.Close();
            // 読めない時は、次に直しても保存した決まりを上書きしない
            using (new FileStream(App.Conf, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) f2 = new App();
            f2.preset.SelectedIndex = 1;
            ok(f2.rules.Count == 1 && Logic.Load(File.ReadAllText(App.Conf)).Count == 4, "読めなかった決まりを上書きしない");
            f2.Close();

            // 置きかえ（f が渡した決まりで）
            var e = f.engine; e.Paused = false;
            Func<Out, string> sent = o => string.Join(" ", o.Send.Select(kv => kv.Key.ToString("X2") + (kv.Value ? "↓" : "↑")));
            // Traced: 1D is a layer key, so its down is held back; H with 1D held finds the rule
            // to 25 and sets layerUsed, so releasing 1D sends nothing.
            var o1 = e.Key(0x1D, true, "notepad.exe"); var o2 = e.Key(0x48, true, "notepad.exe");
            var o3 = e.Key(0x48, false, "notepad.exe"); var o4 = e.Key(0x1D, false, "notepad.exe");
            ok(o1.Block && o1.Send.Count == 0 && o2.Block && sent(o2) == "25↓" && sent(o3) == "25↑" && o4.Block && o4.Send.Count == 0,
               "無変換+H → ←（無変換は待つ）");
            // A lone tap of 1D is replayed as 1D down and up on release.
            o1 = e.Key(0x1D, true, ""); o2 = e.Key(0x1D, false, "");
            ok(o1.Block && o2.Block && sent(o2) == "1D↓ 1D↑", "無変換だけを押して離すと無変換を送る");
            f.app.Text = "すべてのアプリ"; f.except.Checked = false; f.layer.SelectedIndex = 0;
            f.fromVk = 0x48; f.fromMods = KeyNames.Ctrl; f.block.Checked = false; f.toKeys = new[] { 0x08 };
            string added = f.AddRule(null);
            // Ctrl down passes and sets the Ctrl bit; H finds the Ctrl rule, lifts A2 and presses
            // 08; releasing H lifts 08 and presses A2 again, and ModsNow is 0 after Ctrl up.
            e.Key(0xA2, true, ""); o1 = e.Key(0x48, true, ""); o2 = e.Key(0x48, false, ""); o3 = e.Key(0xA2, false, "");
            ok(added == "" && o1.Block && sent(o1) == "A2↑ 08↓" && sent(o2) == "08↑ A2↓" && !o3.Block && e.ModsNow == 0, "Ctrl+H → BackSpace（Ctrl を外して戻す）");
            // The same with right Ctrl: modKey remembers A3, so A3 is lifted and pressed again
            // instead of A2.
            e.Key(0xA3, true, ""); o1 = e.Key(0x48, true, ""); o2 = e.Key(0x48, false, ""); o3 = e.Key(0xA3, false, "");
            ok(sent(o1) == "A3↑ 08↓" && sent(o2) == "08↑ A3↓" && !o3.Block && e.ModsNow == 0, "右 Ctrl+H → BackSpace（右 Ctrl を外して戻す）");
            // chrome.exe matches the chrome rule once the suffix is dropped, so F1 is blocked with
            // nothing sent; in notepad no rule applies and F1 passes.
            o1 = e.Key(0x70, true, "chrome.exe"); o2 = e.Key(0x70, false, "chrome.exe");
            o3 = e.Key(0x70, true, "notepad.exe"); o4 = e.Key(0x70, false, "notepad.exe");
            ok(o1.Block && o2.Block && o1.Send.Count + o2.Send.Count == 0 && !o3.Block && !o4.Block && o3.Send.Count + o4.Send.Count == 0,
               "F1 は chrome だけ止める");
            e.Paused = true;

            // キーの名前を読み戻す
            ok(KeyNames.ParseCombo(KeyNames.Combo(new[] { 0xA2, 0xA0, 0x7B })).SequenceEqual(new[] { 0xA2, 0xA0, 0x7B })
               && KeyNames.Combo(new[] { 0xA2, 0xA0, 0x7B }) == "Ctrl+Shift+F12" && KeyNames.ParseCombo("Ctrl+ほげ") == null, "Ctrl+Shift+F12 を読み戻す");

            // メモリと、画面の写真
            Console.WriteLine("メモリ " + Process.GetCurrentProcess().WorkingSet64 / 1048576 + " MB");
            f.lv.SelectedItems.Clear(); f.lv.Items[1].Selected = true;
            // The status, power button and extra excel rule are set so the screenshot shows a
            // running state and a program-specific row.
            f.status.Text = "足しました: 無変換 を押しながら H → ←";
            f.power.Text = "● 動いています（押すと止める）"; f.power.BackColor = Color.FromArgb(255, 214, 140);
            f.rules.Add(new Rule { App = "excel", From = 0x1C, To = new[] { 0x71 } });
            f.Refill(); Application.DoEvents();
            // DrawToBitmap captures the off-screen form into key_remap.png in the args[1]
            // directory.
            using (var bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(Path.Combine(args[1], "key_remap.png")); }
            f.Close();
            // Failure to delete the test file is ignored.
            try { File.Delete(App.Conf); } catch (Exception) { }
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }
    }
}
