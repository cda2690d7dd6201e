/*
 * Turns each raw key event, together with the foreground program's name, into an Out that says
 * whether to swallow the key and which key events to inject instead. Key is the only entry point.
 * It must see every down and up in order, because held modifiers, remapped keys still down and the
 * held layer key are remembered between calls. A rule fires on key down and is stored in active,
 * so its matching up and any auto-repeat downs replay the same output even if rules or modifiers
 * change meanwhile. ReleaseAll lifts the outputs of every remapped key still down.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorroTor
{
    // キーの読み替え（ここは画面と切り離して動く）
    public class Engine
    {
        /// <summary>
        /// Read on every key down through Logic.Find and Logic.IsLayerKey; list order decides which
        /// rule wins.
        /// </summary>
        public IList<Rule> Rules = new List<Rule>();
        /// <summary>
        /// While set, only the modifier bits are tracked, but remapped keys already down and a held
        /// layer key still finish normally because those checks come first in Key.
        /// </summary>
        public bool Paused;

        public int ModsNow => mods;

        // いま置きかえているキー → その時の決まり
        private readonly Dictionary<int, Rule> active = new Dictionary<int, Rule>();
        // 修飾キーを外した印（つじつまを合わせて戻す）: 修飾の印 → 外したキー
        private readonly Dictionary<int, int> released = new Dictionary<int, int>();
        // 修飾の印 → 押している修飾キー（左か右か）
        private readonly Dictionary<int, int> modKey = new Dictionary<int, int>();
        private int mods;                 // 修飾キーで押しているもの（KeyNames.Ctrl|...）
        /// <summary>
        /// Virtual key of the held layer key, 0 when none; only one can be held, since a new one is
        /// taken only while this is 0.
        /// </summary>
        private int layerHeld;            // 押しながらにするキー（押している間だけ）
        private bool layerUsed;           // 押しながらにした後で別のキーを押した（単独でない）
        private bool layerSent;           // 押しながらのキーそのものを送った

        // キーが押された／離された時。止める・送るキーを返す
        public Out Key(int vk, bool down, string exe)
        {
            var o = new Out();
            int me = KeyNames.ModOf(vk);
            // Remembering the physical left or right key lets a rule lift the exact modifier the
            // user holds; the test expects A3↑ for right Ctrl rather than A2↑.
            if (down && me != 0) modKey[me] = vk;
            Rule r;

            // Key up of a remapped key: outputs are lifted in reverse order of pressing, so a
            // Ctrl+C output is released as C, then Ctrl.
            if (!down && active.TryGetValue(vk, out r))
            {
                active.Remove(vk);
                o.Block = true;
                for (int i = r.To.Length - 1; i >= 0; i--) o.Send.Add(new KeyValuePair<int, bool>(r.To[i], false));
                // 置きかえのところで外した修飾キーを、もう一度戻す
                foreach (var kv in released.ToList())
                    if ((mods & kv.Key) != 0) o.Send.Add(new KeyValuePair<int, bool>(kv.Value, true));
                released.Clear();
                if (me != 0) mods &= ~me;
                return o;
            }
            // Auto-repeat: only the last output key is pressed again, so a Ctrl+C output repeats C
            // while Ctrl stays down.
            if (down && active.ContainsKey(vk))
            {
                r = active[vk]; o.Block = true;
                if (r.To.Length > 0) o.Send.Add(new KeyValuePair<int, bool>(r.To[r.To.Length - 1], true));
                return o;
            }

            // 押しながらのキー（単独で押して離したら、その時に本当に送る）
            if (layerHeld != 0 && vk == layerHeld)
            {
                if (down) { o.Block = true; return o; }
                layerHeld = 0;
                o.Block = true;
                // A tap with no other key in between is replayed as a full press and release on
                // the key up, so the layer key still works on its own.
                if (!layerUsed && !layerSent) { o.Send.Add(new KeyValuePair<int, bool>(vk, true)); o.Send.Add(new KeyValuePair<int, bool>(vk, false)); }
                return o;
            }

            // Placed after the active and layer cases so keys pressed before pausing can still be
            // released cleanly.
            if (Paused) { if (me != 0) { if (down) mods |= me; else mods &= ~me; } return o; }

            // 押しながらにするキー（押す時は決めない。離す時に「単独ならそのまま送る」）
            if (down && layerHeld == 0 && me == 0 && Logic.IsLayerKey(Rules, vk, exe))
            {
                layerHeld = vk; layerUsed = false; layerSent = false; o.Block = true;
                return o;
            }

            if (down)
            {
                // When the pressed key is itself a modifier, rules are searched with no modifiers,
                // so a rule for plain left Ctrl still matches while Shift is held.
                var r2 = Logic.Find(Rules, exe, layerHeld, me != 0 ? 0 : mods, vk);
                // A key with no rule while a layer key is held: the layer key is sent once as a
                // tap and this key is let through, so layer key then X types both.
                if (r2 == null && me == 0 && layerHeld != 0)
                {
                    if (!layerUsed && !layerSent) { o.Send.Add(new KeyValuePair<int, bool>(layerHeld, true)); o.Send.Add(new KeyValuePair<int, bool>(layerHeld, false)); layerSent = true; }
                    return o;
                }
                if (r2 != null)
                {
                    if (layerHeld != 0) layerUsed = true;   // 押しながら＋別のキーを使った（単独ではない）
                    o.Block = true;
                    active[vk] = r2;
                    // 決まりの修飾キーのうち、送るキーに無い物はいったん離す
                    for (int m = KeyNames.Ctrl; m <= KeyNames.Win; m <<= 1)
                        if ((r2.Mods & m) != 0 && !r2.To.Any(k2 => KeyNames.ModOf(k2) == m))
                        {
                            int mv;
                            // If that modifier was never seen going down, the left-side key from
                            // KeyNames.ModVk is used.
                            if (!modKey.TryGetValue(m, out mv)) mv = KeyNames.ModVk(m);
                            o.Send.Add(new KeyValuePair<int, bool>(mv, false));
                            released[m] = mv;
                        }
                    foreach (int k in r2.To) o.Send.Add(new KeyValuePair<int, bool>(k, true));
                    // 押した修飾キーを覚えておく
                    if (me != 0) mods |= me;
                    return o;
                }
            }
            if (me != 0) { if (down) mods |= me; else mods &= ~me; }
            return o;
        }

        // つじつまが合わなくなりそうな時は、置きかえているキーを全部離す
        public List<KeyValuePair<int, bool>> ReleaseAll()
        {
            var o = new List<KeyValuePair<int, bool>>();
            // Each remapped key has its outputs lifted in reverse order; modifiers recorded in
            // released are not pressed again here.
            foreach (var r in active.Values)
                for (int i = r.To.Length - 1; i >= 0; i--) o.Add(new KeyValuePair<int, bool>(r.To[i], false));
            active.Clear();
            released.Clear();
            layerHeld = 0;
            return o;
        }
    }
}
