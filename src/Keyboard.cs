/*
 * Holds the data the engine and the list share: a Rule is one remapping, an Out is the engine's
 * answer for one key event, and KeyNames converts between Windows virtual key numbers and the
 * names on screen. Name and Parse are meant as inverses, with fallbacks for letters, digits, F
 * keys, numpad digits and a hex form for anything else. Modifiers are kept as a bit set (Ctrl 1,
 * Shift 2, Alt 4, Win 8), which ModOf, ModVk and ModsText translate.
 */
using System;
using System.Collections.Generic;

namespace NorroTor
{
    // 1つの決まり: このキー（と押しているキー）を、別のキーに置きかえる。
    public class Rule
    {
        /// <summary>
        /// Rules with On false are skipped by Logic.Find and Logic.IsLayerKey but stay in the list
        /// and the saved file.
        /// </summary>
        public bool On = true;
        /// <summary>
        /// Several programs can be given, split by comma, semicolon or 、, and a leading ! makes the
        /// rule apply to every other program.
        /// </summary>
        public string App = "";        // 空=すべてのアプリ。"excel" / "!excel"
        public int Layer;              // 押しながらにするキー。0=なし
        /// <summary>
        /// Compared exactly in Logic.Find, so a Ctrl rule does not fire while Ctrl+Shift is held.
        /// </summary>
        public int Mods;               // そのとき押しているキー（KeyNames.Ctrl|Shift|Alt|Win）
        public int From;               // 押すキー
        /// <summary>
        /// Pressed in order and released in reverse by Engine; may include modifier keys such as
        /// 162 for Ctrl.
        /// </summary>
        public int[] To = new int[0];  // 送るキー。空=押しても何もしない
        public bool Block => To.Length == 0;
    }

    // キーが押された時に返す決まり一式
    public class Out
    {
        public bool Block;                                  // 押したキーは止める
        /// <summary>
        /// Key events to inject, in order; true means key down.
        /// </summary>
        public List<KeyValuePair<int, bool>> Send = new List<KeyValuePair<int, bool>>();
    }

    // 仮想キーの名前あて
    public static class KeyNames
    {
        public const int Ctrl = 1, Shift = 2, Alt = 4, Win = 8;
        public const int VK_NONCONVERT = 29, VK_CONVERT = 28, VK_CAPITAL = 20, VK_OEM_ATTN = 240, VK_KANA = 21;
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { 8, "BackSpace" }, { 9, "Tab" }, { 13, "Enter" }, { 19, "Pause" }, { 20, "CapsLock" },
            { 21, "かな" }, { 27, "Esc" }, { 28, "変換" }, { 29, "無変換" }, { 32, "スペース" },
            { 33, "PageUp" }, { 34, "PageDown" }, { 35, "End" }, { 36, "Home" },
            { 37, "←" }, { 38, "↑" }, { 39, "→" }, { 40, "↓" },
            { 44, "PrintScreen" }, { 45, "Insert" }, { 46, "Delete" },
            { 91, "左Win" }, { 92, "右Win" }, { 93, "アプリ" }, { 144, "NumLock" }, { 145, "ScrollLock" },
            { 160, "左Shift" }, { 161, "右Shift" }, { 162, "左Ctrl" }, { 163, "右Ctrl" },
            { 164, "左Alt" }, { 165, "右Alt" },
            { 173, "音を消す" }, { 174, "音を小さく" }, { 175, "音を大きく" }, { 179, "再生/一時停止" },
            { 240, "英数" }, { 242, "カタカナひらがな" }, { 243, "半角/全角" }, { 244, "半角/全角" },
            { 186, ":" }, { 187, ";" }, { 188, "," }, { 189, "-" }, { 190, "." }, { 191, "/" },
            { 192, "@" }, { 219, "[" }, { 220, "\\" }, { 221, "]" }, { 222, "^" }, { 226, "＼(ろ)" },
            { 106, "テンキー*" }, { 107, "テンキー+" }, { 109, "テンキー-" }, { 110, "テンキー." }, { 111, "テンキー/" },
        };

        public static string Name(int vk)
        {
            string s;
            if (names.TryGetValue(vk, out s)) return s;
            // Digits 0x30–0x39 and capital letters 0x41–0x5A equal their character codes, so 0x41
            // shows as A.
            if (vk >= 0x30 && vk <= 0x39 || vk >= 0x41 && vk <= 0x5A) return ((char)vk).ToString();
            // F keys start at 0x70, so 0x7B gives F12, and the range ends at F24.
            if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x6F);
            if (vk >= 0x60 && vk <= 0x69) return "テンキー" + (vk - 0x60);
            // Anything else shows as キー plus two hex digits, which Parse reads back.
            return "キー" + vk.ToString("X2");
        }

        // 名前 → キー番号
        public static int Parse(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            string n = name.Trim();
            // The table is checked first, ignoring case, so names such as Enter or CapsLock win
            // over the fallbacks below.
            foreach (var kv in names)
                if (string.Equals(kv.Value, n, StringComparison.OrdinalIgnoreCase)) return kv.Key;
            if (n.Length == 1 && (char.IsDigit(n[0]) || n[0] >= 'A' && n[0] <= 'Z' || n[0] >= 'a' && n[0] <= 'z'))
                return char.ToUpperInvariant(n[0]);
            if (n.Length >= 2 && (n[0] == 'F' || n[0] == 'f'))
            {
                int f;
                // F1 to F24 map to 0x70 to 0x87; F25 or text like Fx falls through.
                if (int.TryParse(n.Substring(1), out f) && f >= 1 && f <= 24) return 0x70 + f - 1;
            }
            if (n.StartsWith("テンキー") && n.Length == 5 && char.IsDigit(n[4])) return 0x60 + (n[4] - '0');
            if (n.StartsWith("キー"))
            {
                int v;
                if (int.TryParse(n.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out v)) return v;
            }
            // 0 means the name was not understood; ParseCombo treats it as a failure.
            return 0;
        }

        // 修飾キーか（修飾の印を返す。違えば0）
        public static int ModOf(int vk)
        {
            switch (vk)
            {
                // Generic and left/right codes all map to one bit, so the side is lost here and is
                // kept by Engine's modKey instead.
                case 17: case 162: case 163: return Ctrl;
                case 16: case 160: case 161: return Shift;
                case 18: case 164: case 165: return Alt;
                case 91: case 92: return Win;
                default: return 0;
            }
        }
        /// <summary>
        /// Gives the left-side key for a single modifier bit, and 0 for combined bits or 0.
        /// </summary>
        public static int ModVk(int m)
        {
            switch (m)
            {
                case Win: return 91;
                case Alt: return 164;
                case Shift: return 160;
                case Ctrl: return 162;
            }
            return 0;
        }

        // 修飾キーの名前を + でつなぐ
        public static string ModsText(int m)
        {
            var list = new List<string>();
            if ((m & Ctrl) != 0) list.Add("Ctrl");
            if ((m & Shift) != 0) list.Add("Shift");
            if ((m & Alt) != 0) list.Add("Alt");
            if ((m & Win) != 0) list.Add("Win");
            return string.Join("+", list);
        }
        public static string Combo(int[] keys)
        {
            // An empty key list is written as （止める）, which ParseCombo turns back into an empty
            // array, a blocking rule.
            if (keys == null || keys.Length == 0) return "（止める）";
            return string.Join("+", ComboNames(keys));
        }
        private static IEnumerable<string> ComboNames(int[] keys)
        {
            foreach (int k in keys)
                yield return ModOf(k) != 0 && k != 92 ? ModsText(ModOf(k)) : Name(k);
        }

        // 「Ctrl+C」→ { Ctrl, C }
        public static int[] ParseCombo(string s)
        {
            var list = new List<int>();
            if (string.IsNullOrWhiteSpace(s) || s.Trim() == "（止める）") return new int[0];
            foreach (string part in s.Split('+'))
            {
                string p = part.Trim();
                // An empty part between pluses becomes key 187, which Name shows as ";". The two
                // empty parts that a written plus key leaves give it once.
                if (p.Length == 0) { if (list.Count == 0 || list[list.Count - 1] != 187) list.Add(187); continue; }   // + そのもの
                // Generic modifier names parse to the left-side key, so right Ctrl 163 becomes 162
                // after Combo and ParseCombo; Ctrl+Shift+F12 gives 162, 160, 123.
                int v = p.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ? 162
                      : p.Equals("Shift", StringComparison.OrdinalIgnoreCase) ? 160
                      : p.Equals("Alt", StringComparison.OrdinalIgnoreCase) ? 164
                      : p.Equals("Win", StringComparison.OrdinalIgnoreCase) ? 91
                      : Parse(p);
                // One unknown part makes the whole combo null, as for Ctrl+ほげ.
                if (v == 0) return null;
                list.Add(v);
            }
            return list.ToArray();
        }
    }
}
