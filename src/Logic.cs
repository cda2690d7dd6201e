/*
 * Chooses the rule for a key and program, and stores, describes and checks rules. Find and
 * IsLayerKey are called by Engine on key presses and share AppIs for matching a rule's program
 * field against the foreground executable. Save writes one tab-separated line per rule and Load
 * reads it back, dropping any line it cannot fully parse. Preset passes its rows through Load so
 * they get the same checks. Describe and Problem build the text for the list and the messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorroTor
{
    // 決まりの探し方と中身（読み書き・文章）
    public static class Logic
    {
        // その時使う決まり。押しながらのキー（layer）とアプリが合う物の中から
        public static Rule Find(IList<Rule> rules, string exe, int layer, int mods, int vk)
        {
            // The first rule for all programs, or for all but some; kept only in case no rule
            // names this program.
            Rule other = null;
            foreach (var r in rules)
            {
                if (!r.On || r.From != vk || r.Layer != layer || r.Mods != mods) continue;
                if (r.App.Length == 0) { if (other == null) other = r; continue; }
                // A !excel rule counts as a fallback whenever the program is not excel, including
                // when exe is empty, because AppIs then returns false.
                if (r.App.StartsWith("!")) { if (!AppIs(r.App.Substring(1), exe) && other == null) other = r; }
                else if (AppIs(r.App, exe)) return r;   // 合うアプリの物を優先
            }
            // A rule naming this program wins even if it comes later in the list; among fallbacks,
            // the earliest wins.
            return other;
        }

        public static bool AppIs(string ruleApp, string exe)
        {
            // An unknown program matches no named rule.
            if (string.IsNullOrEmpty(exe)) return false;
            string exe2 = exe.ToLowerInvariant();
            // Case and a trailing .exe are ignored on both sides, so chrome.exe matches a rule
            // reading Chrome.
            if (exe2.EndsWith(".exe")) exe2 = exe2.Substring(0, exe2.Length - 4);
            return ruleApp.Split(new[] { ',', ';', '、' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim().ToLowerInvariant())
                .Select(a => a.EndsWith(".exe") ? a.Substring(0, a.Length - 4) : a)
                .Contains(exe2);
        }

        // 押しながらのキーとして使われていないか（押してもすぐには決めない物）
        public static bool IsLayerKey(IList<Rule> rules, int vk, string exe)
        {
            // Uses the same program test as Find but ignores From and Mods, so any enabled rule
            // naming vk as its layer makes vk wait until release.
            return rules.Any(r => r.On && r.Layer == vk
                && (r.App.Length == 0 || (r.App.StartsWith("!") ? !AppIs(r.App.Substring(1), exe) : AppIs(r.App, exe))));
        }

        public static string AppText(string app)
        {
            if (app.Length == 0) return "すべてのアプリ";
            // A leading ! reads as the program name followed by 以外.
            return app.StartsWith("!") ? app.Substring(1) + " 以外" : app;
        }

        // ---- 保存（1決まり1行） ----

        public static string Save(IEnumerable<Rule> rules)
        {
            var sb = new StringBuilder();
            foreach (var r in rules)
                sb.Append(string.Join("\t", new[] {
                    r.On ? "1" : "0", r.App.Replace("\t", " "),
                    r.Layer.ToString("X2"), r.Mods.ToString(), r.From.ToString("X2"),
                    string.Join(",", r.To.Select(k => k.ToString("X2")))}))
                  .Append('\n');
            return sb.ToString();
        }

        public static List<Rule> Load(string text)
        {
            var list = new List<Rule>();
            foreach (string line in (text ?? "").Split('\n'))
            {
                var c = line.TrimEnd('\r').Split('\t');
                // Lines without exactly six fields are skipped, including the empty one after the
                // last newline.
                if (c.Length != 6) continue;
                int layer, mods, from;
                if (!int.TryParse(c[2], System.Globalization.NumberStyles.HexNumber, null, out layer)) continue;
                if (!int.TryParse(c[3], out mods)) continue;
                // From and every To key must be in 1 to 0xFE; a single bad To entry drops the
                // whole line.
                if (!int.TryParse(c[4], System.Globalization.NumberStyles.HexNumber, null, out from) || from <= 0 || from > 0xFE) continue;
                var to = new List<int>();
                bool ok = true;
                // An empty To field gives an empty array, which makes a blocking rule.
                foreach (string s in c[5].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int v;
                    if (!int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out v) || v <= 0 || v > 0xFE) { ok = false; break; }
                    to.Add(v);
                }
                if (!ok) continue;
                // Any first field other than 0 counts as on, and Mods keeps only the four modifier
                // bits.
                list.Add(new Rule { On = c[0] != "0", App = c[1], Layer = layer, Mods = mods & 15, From = from, To = to.ToArray() });
            }
            return list;
        }

        // ---- 一覧に見せる文章 ----

        public static string Describe(Rule r)
        {
            // Example: layer 1D, no mods, From 48, To 25 reads 無変換 を押しながら H → ←.
            string from = (r.Layer != 0 ? KeyNames.Name(r.Layer) + " を押しながら " : "")
                        + (r.Mods != 0 ? KeyNames.ModsText(r.Mods) + "+" : "") + KeyNames.Name(r.From);
            return from + " → " + KeyNames.Combo(r.To);
        }

        // そのまま足すと困りそうな決まり（無ければ空の文章）
        public static string Problem(IList<Rule> rules, Rule r)
        {
            // Checks run in order and return the first message; an empty string means the rule can
            // be added.
            if (r.From == 0) return "置きかえる前のキーを押して決めてください";
            // Only a plain key mapped to itself is refused; the same key with a layer or modifiers
            // is allowed.
            if (r.To != null && r.To.Length == 1 && r.To[0] == r.From && r.Layer == 0 && r.Mods == 0)
                return "同じキーに置きかえています";
            if (r.Layer != 0 && r.Layer == r.From) return "押しながらのキーと同じキーです";
            // Compares with every other enabled rule on key, layer, modifiers and program text;
            // this is only a warning, since Find takes the earlier rule.
            bool dup = rules.Any(x => !ReferenceEquals(x, r) && x.On && x.From == r.From && x.Layer == r.Layer
                && x.Mods == r.Mods && string.Equals(x.App, r.App, StringComparison.OrdinalIgnoreCase));
            return dup ? "同じキーの決まりがもう1つあります（上の方が使われます）" : "";
        }

        // ---- ひな形: { 名前, アプリ, 押しながら, 修飾, 押すキー, 出すキー } ----
        public static readonly string[][] Presets =
        {
            new[] { "CapsLock を Ctrl に",                   "",      "00", "0", "14", "A2" },
            new[] { "英数（CapsLock）を Ctrl に",            "",      "00", "0", "F0", "A2" },
            new[] { "無変換＋H J K L で矢印",                "",      "1D", "0", "48", "25" },
            new[] { "",                                      "",      "1D", "0", "4A", "28" },
            new[] { "",                                      "",      "1D", "0", "4B", "26" },
            new[] { "",                                      "",      "1D", "0", "4C", "27" },
            new[] { "無変換＋U O で Home End",               "",      "1D", "0", "55", "24" },
            new[] { "",                                      "",      "1D", "0", "4F", "23" },
            new[] { "F1（ヘルプ）を止める",                 "",      "00", "0", "70", ""   },
            new[] { "Insert（上書きモード）を止める",        "",      "00", "0", "2D", ""   },
            new[] { "Excel だけ 変換 を F2 に",              "excel", "00", "0", "1C", "71" },
            new[] { "右Alt を かな に（IME オン）",           "",      "00", "0", "A5", "16" },
        };

        public static List<Rule> Preset(int index)
        {
            var list = new List<Rule>();
            int i = index;
            // The row at index is always taken, then following rows while their name is empty;
            // index 2 gives the four 無変換 rules for H, J, K and L.
            do
            {
                var p = Presets[i];
                // The first field is forced to 1 so preset rules start enabled.
                string line = string.Join("\t", new[] { "1", p[1], p[2], p[3], p[4], p[5] });
                list.AddRange(Load(line));
                i++;
            } while (i < Presets.Length && Presets[i][0].Length == 0);
            return list;
        }
    }
}
