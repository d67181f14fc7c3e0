/*
 * Plays animation clips from an asset bundle on the local player's humanoid Animator through a
 * PlayableGraph whose output weight fades in and out over the normal animation. Load fills the
 * clip table; OnStart, SetState, OnStop, Pose and EndPose pick a clip and set a target output
 * weight. Tick runs every frame and moves the crossfade and output weight toward their targets. It
 * also replaces a finished one-shot clip with the flight loop during flight, starts the landing
 * clip on touching ground, and destroys the graph once it has fully faded out. The graph and every
 * flag are static and shared by all callers. A Harmony prefix drops the local player's root motion
 * while the output is audible, and a console command toggles a float setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Animaciones de Mixamo (bundle mt_anim) reproducidas por un grafo de Playables
    /// superpuesto al Animator humanoide del jugador, con fundido entre clips y del output.
    /// </summary>
    public static class LevitarAnim
    {
        /// <summary>volar = loop base del vuelo; flotar = loop de idle; subir/bajar = vuelo dirigido.</summary>
        public enum Estado { Volar, Flotar, Subir, Bajar }
        private static AssetBundle _bundle;
        private static readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();
        private static PlayableGraph _graph;
        private static AnimationPlayableOutput _output;
        private static AnimationMixerPlayable _mixer;
        /// <summary>
        /// Two mixer inputs hold the outgoing and incoming clips. _active indexes the incoming one,
        /// and a null entry marks an empty input whose weight ApplyMix forces to zero.
        /// </summary>
        private static readonly AnimationClip[] Slot = new AnimationClip[2];
        private static int _active;
        /// <summary>
        /// Weight of the active input, from 0 to 1; the other input gets 1 - _mix.
        /// </summary>
        private static float _mix = 1f;          // clip nuevo
        private static float _outWeight;          // peso del output
        private static float _outTarget;
        /// <summary>
        /// float.MaxValue for looping clips, otherwise the start time plus the clip length.
        /// </summary>
        private static float _until;              // cuándo cabe cambiar de loop en vuelo
        private static bool _flying;
        private static bool _landingPending;
        private static bool _rising;               // subiendo activo
        private static bool _posing;                // clip de pose manual
        private static Estado _estado = Estado.Volar;
        /// <summary>
        /// Length in seconds of every fade, floored at 0.05 so the per-frame step dt / Fade stays
        /// bounded; with a setting of 0.25 and dt 0.02, weights move 0.08 per frame.
        /// </summary>
        private static float Fade => Mathf.Max(0.05f, MTMagiaPlugin.AnimFundido.Value);

        public static void Load(string pluginDir)
        {
            var path = Path.Combine(pluginDir, "Bundles", "mt_anim");
            if (!File.Exists(path))
            {
                MTMagiaPlugin.Log.LogWarning("No está el paquete de animaciones: " + path);
                return;
            }
            try { _bundle = AssetBundle.LoadFromMemory(File.ReadAllBytes(path)); }
            catch (Exception e)
            {
                // Algunos bundles no cargan desde memoria; caer a LoadFromFile.
                MTMagiaPlugin.Log.LogWarning("Error al cargar mt_anim desde memoria, intentando LoadFromFile: " + e.Message);
                _bundle = AssetBundle.LoadFromFile(path);
            }
            if (_bundle == null) { MTMagiaPlugin.Log.LogWarning("No se pudo cargar mt_anim"); return; }
            // Clips are keyed by name, so a duplicate name keeps the last clip loaded.
            var all = _bundle.LoadAllAssets<AnimationClip>();
            foreach (var c in all)
                Clips[c.name] = c;
            MTMagiaPlugin.Log.LogInfo("Animaciones cargadas: " + string.Join(", ", Clips.Keys));
        }

        private static AnimationClip Clip(string name) => Clips.TryGetValue(name, out var c) ? c : null;

        private static Animator AnimatorOf(Player p)
        {
            var a = p.GetComponentInChildren<Animator>();
            if (a == null) return null;
            // A non-humanoid Animator is refused only when clips were loaded, because the humanoid
            // clips cannot be retargeted onto it.
            if (!a.isHuman && Clips.Count > 0)
            {
                MTMagiaPlugin.Log.LogWarning("El Animator del jugador no es humanoide: no se pueden usar las animaciones de Mixamo");
                return null;
            }
            return a;
        }

        /// <summary>
        /// True while the overlay contributes more than 1% of the pose; the root-motion prefix keys
        /// off this.
        /// </summary>
        public static bool Playing => _graph.IsValid() && _outWeight > 0.01f;

        public static bool Enabled => MTMagiaPlugin.LevitarAnimaciones.Value && Clips.Count > 0;

        private static bool EnsureGraph(Player p)
        {
            // The graph is created lazily on the first Play and reused until Destroy releases it.
            if (_graph.IsValid()) return true;
            var anim = AnimatorOf(p);
            if (anim == null) return false;
            _graph = PlayableGraph.Create("MT_Levitar");
            // GameTime makes clips advance with scaled game time.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _output = AnimationPlayableOutput.Create(_graph, "MT_Levitar", anim);
            _mixer = AnimationMixerPlayable.Create(_graph, 2);
            _output.SetSourcePlayable(_mixer);
            // Starts silent so the first clip fades in through Tick instead of popping.
            _output.SetWeight(0f);
            _outWeight = 0f;
            Slot[0] = Slot[1] = null;
            _active = 0;
            _mix = 1f;
            _graph.Play();
            return true;
        }

        private static void Play(Player p, AnimationClip clip, bool loop)
        {
            if (clip == null || !EnsureGraph(p)) return;
            // On a fresh graph the active input is empty and is used directly. Otherwise the other
            // input is used, so the current clip stays connected as the outgoing half of the
            // blend. For example, with the flight loop on input 0, the new clip goes to input 1
            // after whatever was there is destroyed.
            var slot = Slot[_active] == null ? _active : 1 - _active;
            if (_mixer.GetInput(slot).IsValid())
            {
                var old = _mixer.GetInput(slot);
                _graph.Disconnect(_mixer, slot);
                old.Destroy();
            }
            var cp = AnimationClipPlayable.Create(_graph, clip);
            cp.SetTime(0);
            cp.SetApplyFootIK(true);
            _graph.Connect(cp, 0, _mixer, slot);
            // Read before Slot is updated: with nothing to crossfade from, the first clip starts
            // at full mix.
            bool first = Slot[_active] == null;
            Slot[slot] = clip;
            _active = slot;
            _mix = first ? 1f : 0f;
            ApplyMix();
            _outTarget = 1f;
            // Tick compares this end time against Time.time to leave a one-shot clip one Fade
            // early.
            _until = loop ? float.MaxValue : Time.time + clip.length;
        }

        private static void ApplyMix()
        {
            _mixer.SetInputWeight(_active, _mix);
            // An empty other input stays at zero so the blend never fades toward a missing clip.
            _mixer.SetInputWeight(1 - _active, Slot[1 - _active] != null ? 1f - _mix : 0f);
        }

        /// <summary>
        /// Only the target changes; Tick lowers the weight gradually and destroys the graph at
        /// zero.
        /// </summary>
        private static void FadeOut() => _outTarget = 0f;

        private static void Destroy()
        {
            if (_graph.IsValid()) _graph.Destroy();
            Slot[0] = Slot[1] = null;
            _outWeight = _outTarget = 0f;
        }

        public static void OnStart(Player p)
        {
            if (!Enabled) return;
            _flying = true;
            _rising = false;
            // The state starts as Bajar, so a SetState(Bajar) right after takeoff is ignored by
            // the equality guard.
            _estado = Estado.Bajar;
            _landingPending = false;
            // An empty takeoff name means no takeoff clip.
            var clip = string.IsNullOrEmpty(MTMagiaPlugin.AnimDespegue.Value) ? null : Clip(MTMagiaPlugin.AnimDespegue.Value);
            if (clip != null)
            {
                Play(p, clip, false);  // despegue sin loop
                return;
            }
            // Sin clip de despegue: arranca en Flotar.
            SetState(p, Estado.Flotar);
        }

        public static Estado CurrentState => _estado;

        public static void SetState(Player p, Estado st)
        {
            if (!Enabled || !_flying || p == null || st == _estado) return;
            // No cortar de golpe un clip sin loop (despegue/aterrizaje): dejar que termine.
            if (Slot[_active] != null && _estado == Estado.Volar && !_rising
                && Slot[_active].name != MTMagiaPlugin.AnimVuelo.Value
                && Time.time < _until) return;
            // Volar, and any other value, maps to the flight loop clip.
            var clipName = st == Estado.Flotar ? MTMagiaPlugin.AnimFlotar.Value
                          : st == Estado.Subir ? MTMagiaPlugin.AnimSubir.Value
                          : st == Estado.Bajar ? MTMagiaPlugin.AnimBajar.Value
                          : MTMagiaPlugin.AnimVuelo.Value;
            var clip = Clip(clipName);
            _estado = st;
            // True for every state except Volar.
            _rising = st != Estado.Volar;
            // Flotar/Bajar → fundido al render normal.
            if (st == Estado.Flotar || st == Estado.Bajar)
            {
                // Flotar and Bajar play no clip and only fade to the normal pose. With _until at
                // MaxValue, Tick's switch to the flight loop can never fire.
                _until = float.MaxValue;
                FadeOut();
                return;
            }
            // A missing Subir clip falls back to the flight loop.
            if (clip == null) clip = Clip(MTMagiaPlugin.AnimVuelo.Value);
            // If the clip is already active, it is not restarted; only the output target rises
            // again, which undoes an earlier fade-out.
            if (clip != null && clip != Slot[_active])
                Play(p, clip, true);
            else if (clip != null)
                _outTarget = 1f;
        }

        public static void OnStop(Player p)
        {
            if (!Enabled) return;
            _flying = false;
            _rising = false;
            _estado = Estado.Volar;
            // Keeps Tick running, even without a graph, until the player touches ground or water.
            _landingPending = true;
            var land = Clip(MTMagiaPlugin.AnimCaida.Value);
            // Si no hay clip de caída o el suelo está cerca, cortar ya en vez de arrastrar la postura de vuelo.
            if (!p.IsOnGround() && land != null && !Physics.Raycast(p.transform.position, Vector3.down, 1.5f))
                Play(p, land, true);
            else
                FadeOut();
        }

        /// <summary>
        /// Pose manual: reproduce una animación en bucle hasta que se llame a EndPose.
        /// Solo fuera de vuelo.
        /// </summary>
        public static void Pose(Player p, string clip)
        {
            // Poses are refused during flight.
            if (!Enabled || _flying || p == null) return;
            var c = Clip(clip);
            if (c == null) return;
            _posing = true;
            // Clearing the pending landing stops Tick from replacing the pose with the landing
            // clip.
            _landingPending = false;
            Play(p, c, true);
        }

        /// <summary>Termina la pose manual con un fundido al render normal.</summary>
        public static void EndPose()
        {
            if (!_posing) return;
            _posing = false;
            FadeOut();
        }

        public static void Tick(Player p)
        {
            // When animations are disabled or there is no player, any graph is torn down every
            // frame.
            if (!Enabled || p == null) { Destroy(); return; }
            if (p.IsDead()) { Destroy(); _flying = _landingPending = false; return; }
            if (!_graph.IsValid() && !_landingPending) return;
            float dt = Time.deltaTime;
            if (_graph.IsValid())
            {
                // Both weights move at 1 / Fade per second; with Fade 0.3, a full crossfade or
                // fade-out takes 0.3 s.
                _mix = Mathf.MoveTowards(_mix, 1f, dt / Fade);
                ApplyMix();
                _outWeight = Mathf.MoveTowards(_outWeight, _outTarget, dt / Fade);
                _output.SetWeight(_outWeight);

                // A pending landing keeps the graph alive even at zero weight.
                if (_outTarget <= 0f && _outWeight <= 0f && !_landingPending)
                {
                    Destroy();
                    return;
                }
            }
            // En vuelo: al acabar un clip sin loop, pasar al loop de vuelo.
            if (_flying && Slot[_active] != null && Time.time >= _until - Fade)
                Play(p, Clip(MTMagiaPlugin.AnimVuelo.Value), true);
            // Aterrizaje al pisar (o nadar).
            if (_landingPending && (p.IsOnGround() || p.IsSwimming()))
            {
                // Setting _until to now makes the ground check below fade out at once when no
                // landing clip plays, either while swimming or when the clip is missing. Otherwise
                // Play moves _until to the landing clip's end.
                _landingPending = false;
                _until = Time.time;
                if (!p.IsSwimming()) Play(p, Clip(MTMagiaPlugin.AnimAterrizaje.Value), false);
            }
            // En suelo: al acabar el aterrizaje, atacar o moverse, volver al render normal.
            if (!_flying && !_landingPending && !_posing && _outTarget > 0f)
            {
                // The overlay ends one Fade before the clip finishes, or at once on attacking or
                // on moving faster than 2 m/s.
                if (Time.time >= _until - Fade || p.InAttack() || p.GetVelocity().magnitude > 2f)
                    FadeOut();
            }
        }
    }

    /// <summary>
    /// Mientras se reproducen los clips, quitar el root motion del jugador local: sin esto
    /// cada clip arrastraría al jugador por su cuenta.
    /// </summary>
    [HarmonyPatch(typeof(Character), "AddRootMotion")]
    public static class LevitarRootMotionPatch
    {
        /// <summary>
        /// Returning false skips AddRootMotion, but only for the local player and only while
        /// Playing.
        /// </summary>
        private static bool Prefix(Character __instance) =>
            !LevitarAnim.Playing || __instance != Player.m_localPlayer;
    }

    /// <summary>
    /// Animación al flotar sin moverte: sin argumentos alterna caída suave ↔ pie; con 0/1 la fija.
    /// </summary>
    public class LevitarAnimCommand : ConsoleCommand
    {
        public override string Name => "mt_levitar_anim";
        public override string Help => "mt_levitar_anim [0|1] — Animación al flotar sin moverte: 0=caída suave (default), 1=pose de pie. Sin argumentos: alternar.";
        public override bool IsCheat => false;
        public override List<string> CommandOptionList() => new List<string> { "0", "1" };
        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) { Console.instance.Print("No player"); return; }
            // Only 0 or 1 is accepted as an argument; anything else, or no argument, flips the
            // value between 0 and 1.
            if (args.Length > 0 && int.TryParse(args[0], out int v) && (v == 0 || v == 1))
                MTMagiaPlugin.LevitarFlotarAnimacion.Value = v;
            else
                MTMagiaPlugin.LevitarFlotarAnimacion.Value = 1 - MTMagiaPlugin.LevitarFlotarAnimacion.Value;
            var nombre = MTMagiaPlugin.LevitarFlotarAnimacion.Value == 0 ? "caída suave" : "pose de pie";
            Console.instance.Print("Levitar flotando: " + nombre);
        }
    }
}
