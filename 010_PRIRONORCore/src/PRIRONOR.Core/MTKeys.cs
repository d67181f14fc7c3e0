/*
 * Declares the configurable key bindings in the «0. Keys» section and offers helpers that read
 * them through ZInput. Bind must run before any helper is used, because every entry stays null
 * until it is assigned. After each Bind, some checks rewrite certain stored values so that keys do
 * not collide. Down and Held are suppressed while a GUI control has keyboard focus or the
 * blueprint window is open, except for the Planos key; Up is never suppressed.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PRIRONOR.Core
{
    public static class MTKeys
    {
        /// <summary>
        /// Stays null until Bind assigns it, like the key entries.
        /// </summary>
        public static ConfigEntry<bool> RuedaConAlt;
        /// <summary>
        /// Each entry is null until Bind runs, and Down, Held and Up read its Value, so calling
        /// them earlier throws.
        /// </summary>
        public static ConfigEntry<KeyCode> Manto, MantoAlt, Meditar, Paso, PoderDesterrados, Lanzar,
            SiguienteHechizo, OcultarHechizo, MenuHechizos, Levitar, Aterrizar, Diario, Tecnicas, Rueda,
            BotonBarra1, BotonBarra2, Curarse, Recurso, Packs, Planos;

        /// <summary>
        /// Each check runs right after its own Bind, so it sees the value loaded from the config
        /// file and changes what every later reader gets.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Manto = cfg.Bind("0. Keys", "Mantle", KeyCode.B, "Light or recharge the tōki mantle (tap). Hold 0.6 s to turn it off.");
            MantoAlt = cfg.Bind("0. Keys", "MantleAlt", KeyCode.None, "Optional second key for the tōki mantle. None = no second key.");
            // Reads the value just loaded, so a stored F1 comes back as B.
            if (Manto.Value == KeyCode.F1) Manto.Value = KeyCode.B;
            // Runs after the check above: with Mantle = B and MantleAlt = B, the second key
            // becomes None, so one key never triggers the mantle twice. Any MantleAlt of B is
            // cleared, even if Mantle is on another key.
            if (MantoAlt.Value == KeyCode.B || MantoAlt.Value == Manto.Value) MantoAlt.Value = KeyCode.None;
            Meditar = cfg.Bind("0. Keys", "Meditate", KeyCode.H, "Meditate / stop meditating. Sitting with X only rests (recovers mana without spending it).");
            // Meditate can never end up unbound: a stored None goes back to H.
            if (Meditar.Value == KeyCode.None) Meditar.Value = KeyCode.H;
            Paso = cfg.Bind("0. Keys", "TokiStep", KeyCode.F, "Tōki Step (MT Paso mod). On F, next to WASD; Valheim's Forsaken Power moves to «ForsakenPower».");
            // Moving a stored Z to F also keeps the Step off ForsakenPower's default key, which is
            // Z.
            if (Paso.Value == KeyCode.F3 || Paso.Value == KeyCode.Z) Paso.Value = KeyCode.F; // migración: F3/Z → F
            PoderDesterrados = cfg.Bind("0. Keys", "ForsakenPower", KeyCode.Z, "Key that uses Valheim's Forsaken Power (from a defeated boss). While the Tōki Step is on the same key Valheim uses for the Power, that key only does the Step. None = don't touch Valheim's Power.");
            Lanzar = cfg.Bind("0. Keys", "CastSpell", KeyCode.None, "Optional key to cast the selected spell (MT Magia). None by default: cast with left click and a wand or staff.");
            SiguienteHechizo = cfg.Bind("0. Keys", "NextSpell", KeyCode.PageUp, "Next spell; with Alt, the previous one (MT Magia mod).");
            MenuHechizos = cfg.Bind("0. Keys", "SpellMenu", KeyCode.K, "Open or close the grimoire: all your spells (MT Magia mod).");
            if (MenuHechizos.Value == KeyCode.F9 || MenuHechizos.Value == KeyCode.F3) MenuHechizos.Value = KeyCode.K; // migración: K (antes F9, F3)
            Levitar = cfg.Bind("0. Keys", "Levitate", KeyCode.None, "Optional: while levitating, stop and come down (you also land by touching the ground or casting Levitate again) (MT Magia mod). None = no key.");
            Aterrizar = cfg.Bind("0. Keys", "Land", KeyCode.None, "Optional: stop levitating and come down without fall damage (you also land by touching the ground or casting Levitate again) (MT Magia mod). None = no key.");
            // A stored J is cleared because J is the Journal's default below.
            if (Levitar.Value == KeyCode.J) Levitar.Value = KeyCode.None;
            // A stored K is cleared because K is the SpellMenu default above.
            if (Aterrizar.Value == KeyCode.K) Aterrizar.Value = KeyCode.None;
            Diario = cfg.Bind("0. Keys", "Journal", KeyCode.J, "Open or close the Adventurer's Journal: chronicle, body and tōki, magic, sword and recipes.");
            if (Diario.Value == KeyCode.F8 || Diario.Value == KeyCode.F4) Diario.Value = KeyCode.J; // migración: J (antes F8, F4)
            Tecnicas = cfg.Bind("0. Keys", "SwordTechniques", KeyCode.F8, "Open the journal on the sword techniques page (MT Espada mod).");
            // Diario's check turns a stored F8 into J, which leaves F8 for this entry's default.
            if (Tecnicas.Value == KeyCode.F10) Tecnicas.Value = KeyCode.F8; // migración: F8 (antes F10)
            Rueda = cfg.Bind("0. Keys", "SkillWheel", KeyCode.Q, "Hold this key: wheel with your skill groups; scroll to switch group (it gets equipped), release over a power to use it. While held, it does not trigger auto-run.");
            Packs = cfg.Bind("0. Keys", "PacksWindow", KeyCode.P, "Open or close the skill group editor: create up to 10, assign powers and show or hide them in the wheel. None = no key.");
            Planos = cfg.Bind("0. Keys", "BlueprintsWindow", KeyCode.F7, "Open or close the blueprint tool: save what you built around you and place copies. None = no key.");
            // Bound between Rueda and its check; the order has no effect because the check reads
            // only Rueda.
            RuedaConAlt = cfg.Bind("0. Keys", "WheelWithAlt", false, "Also require Alt to open the wheel (Alt + key), in case you want the key alone for something else.");
            if (Rueda.Value == KeyCode.G) Rueda.Value = KeyCode.Q; // migración: G → Q
            BotonBarra1 = cfg.Bind("0. Keys", "BarSlot1Mouse", KeyCode.Mouse3, "Side mouse button (back) that uses skill slot 1, like key 1. None = none.");
            BotonBarra2 = cfg.Bind("0. Keys", "BarSlot2Mouse", KeyCode.Mouse4, "Side mouse button (front) that uses skill slot 2, like key 2. None = none.");
            Curarse = cfg.Bind("0. Keys", "Heal", KeyCode.None, "Drink the best health potion in your inventory (the smallest that fills what's missing); if none, the healing scroll. Does not use the bar (MT Magia mod). None = no key.");
            Recurso = cfg.Bind("0. Keys", "Resource", KeyCode.None, "Drink the potion of the resource you lack most: mana, stamina or tōki (with the mantle on) (MT Magia mod). None = no key.");
            OcultarHechizo = cfg.Bind("0. Keys", "HideSpell", KeyCode.PageDown, "(Unused since Magia 2.13: hiding spells was removed.)");
        }

        // Control de teclado (TextFields/ventanas) — al estilo de TextInput.IsVisible.
        public static bool Bloqueadas => GUIUtility.keyboardControl != 0 || PRIRONOR.Core.Planos.VentanaPlanos.Abierta;
        // La tecla del editor de planos abre su ventana aunque el juego esté 'bloqueado': si no,
        // no se podría cerrar mientras se está pulsando un TextField (o con la ventana abierta).
        static bool Libre(ConfigEntry<KeyCode> k) => k == Planos || !Bloqueadas;
        /// <summary>
        /// Libre is checked first, so a blocked key never queries ZInput.
        /// </summary>
        public static bool Down(ConfigEntry<KeyCode> k) => Libre(k) && ZInput.GetKeyDown(k.Value, false);
        /// <summary>
        /// Same filter as Down, so a held key stops counting as held once a text field takes focus.
        /// </summary>
        public static bool Held(ConfigEntry<KeyCode> k) => Libre(k) && ZInput.GetKey(k.Value, false);
        /// <summary>
        /// Because release is not filtered, a key pressed before a text field got focus still
        /// reports being let go.
        /// </summary>
        public static bool Up(ConfigEntry<KeyCode> k) => ZInput.GetKeyUp(k.Value, false);   // sin bloqueo: soltar siempre acaba el modo correspondiente
    }
}
