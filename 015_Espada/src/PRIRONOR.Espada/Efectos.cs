/*
 * Provides the status effects a hit leaves on its victim, the passive postures built on
 * SE_PosturaBase, and two helpers that play game sounds for abilities and for the whirlwind. Each
 * effect exposes a Name and a Hash derived from it, which other code uses to look the effect up on
 * a character's SEMan. Two of the victim effects deal damage on a timer of about one second and
 * also scale up the damage their carrier receives. The sound helpers resolve prefabs from the
 * current ZNetScene, cache what they find and spawn those prefabs at a position.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Estados que el golpe aplica a la víctima. No afectan al portador.
    /// </summary>
    public class SE_Torrente : StatusEffect
    {
        /// <summary>
        /// Hash comes from Name through GetStableHashCode, so renaming Name changes the key that
        /// other code uses to look this effect up.
        /// </summary>
        public const string Name = "MT_Torrente";
        public static readonly int Hash = Name.GetStableHashCode();
        /// <summary>
        /// Base is not called, so the result is only this factor: a speed of 5 becomes 3.25.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed *= 0.65f; }
        /// <summary>
        /// Scales the victim's own outgoing hits: 40 damage becomes 30.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { hitData.m_damage.Modify(0.75f); }
    }

    /// <summary>Hendidura Lunar: +30 % del daño recibido y desangrado.</summary>
    public class SE_HendiduraLunar : StatusEffect, IDanoPorTick
    {
        public const string Name = "MT_HendiduraLunar";
        public static readonly int Hash = Name.GetStableHashCode();

        /// <summary>
        /// The public setter, through IDanoPorTick, lets code that applies the effect set the
        /// damage of each tick.
        /// </summary>
        public float DanoTick { get; set; } = 10f;
        /// <summary>
        /// Holds the time gathered since the last tick.
        /// </summary>
        private float _tickTimer;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // With no character or a dead one the timer stops advancing, so no tick builds up.
            if (m_character == null || m_character.IsDead()) return;
            _tickTimer += dt;
            if (_tickTimer < 1f) return;
            // The timer is reset to zero, not reduced by one, so the overshoot is dropped. With
            // frames of 0.3 s it reaches 0.3, 0.6, 0.9 and 1.2, ticks, then starts again from
            // zero.
            _tickTimer = 0f;
            // No attacker is set on this hit; it is pure slash damage of DanoTick at the
            // character's centre.
            var hit = new HitData
            {
                m_damage = new HitData.DamageTypes { m_slash = DanoTick },
                m_point = m_character.GetCenterPoint(),
                m_dir = Vector3.up,
            };
            m_character.Damage(hit);
        }

        /// <summary>
        /// Every hit received is raised by 30 %: 50 becomes 65.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker) { hit.m_damage.Modify(1.30f); }
    }

    /// <summary>Ceguera Radiante: +40 % y desangrado luz/fuego.</summary>
    public class SE_CegueraRadiante : StatusEffect, IDanoPorTick
    {
        public const string Name = "MT_CegueraRadiante";
        public static readonly int Hash = Name.GetStableHashCode();

        public float DanoTick { get; set; } = 15f;
        private float _tickTimer;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_character == null || m_character.IsDead()) return;
            _tickTimer += dt;
            if (_tickTimer < 1f) return;
            _tickTimer = 0f;
            var hit = new HitData
            {
                m_damage = new HitData.DamageTypes { m_spirit = DanoTick, m_fire = DanoTick * 0.5f },
                m_point = m_character.GetCenterPoint(),
                m_dir = Vector3.up,
            };
            m_character.Damage(hit);
        }

        /// <summary>
        /// Every hit received is raised by 40 %: 50 becomes 70.
        /// </summary>
        public override void OnDamaged(HitData hit, Character attacker) { hit.m_damage.Modify(1.40f); }
    }

    /// <summary>
    /// These posture classes only supply their Tecnica through Pasiva; all other behaviour comes
    /// from SE_PosturaBase.
    /// </summary>
    public class SE_PasoViento : SE_PosturaBase
    {
        public const string Name = "MT_PasivaPasoViento";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.PasoViento;
    }
    public class SE_FiloSangrante : SE_PosturaBase
    {
        public const string Name = "MT_PasivaFiloSangrante";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.FiloSangrante;
    }
    public class SE_GuardiaHierro : SE_PosturaBase
    {
        public const string Name = "MT_PasivaGuardiaHierro";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.GuardiaHierro;
    }
    public class SE_Nagare : SE_PosturaBase
    {
        public const string Name = "MT_PasivaNagare";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.Nagare;
    }
    public class SE_RupturaMana : SE_PosturaBase
    {
        public const string Name = "MT_PasivaRupturaMana";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.RupturaMana;
    }

    public class SE_LuchaDesesperada : SE_PosturaBase
    {
        public const string Name = "MT_PasivaLuchaDesesperada";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.LuchaDesesperada;

        // Solo delata la Tenacidad cuando está a punto de morir; el resto del tiempo, nada.
        private bool Activa => m_character != null && m_character.GetHealthPercentage() <= 0.3f;

        /// <summary>
        /// Shows "!" on the icon only while the 30 % health condition holds.
        /// </summary>
        public override string GetIconText() => Activa ? "!" : "";

        /// <summary>
        /// Countdown until the next flame effect.
        /// </summary>
        private float _llamas;
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // The flames are drawn only for the local player's own character.
            if (!Activa || m_character != Player.m_localPlayer) return;
            _llamas -= dt;
            if (_llamas > 0f) return;
            // While the effect stays active, flames repeat every 0.6 seconds.
            _llamas = 0.6f;
            PasivasNuevasVfx.Llamas(m_character.transform.position, new Color(1f, 0.48f, 0.1f));
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            base.ModifySpeed(baseSpeed, ref speed, character, dir);
            // Applied after the base posture's change: a speed of 6 becomes 6.9.
            if (Activa) speed *= 1.15f;
        }
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            // While active, outgoing damage rises by 30 % on top of the base change.
            if (Activa) hitData.m_damage.Modify(1.30f);
        }
    }

    public class SE_GolpeCerteo : SE_PosturaBase
    {
        public const string Name = "MT_PasivaGolpeCerteo";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.GolpeCerteo;
        /// <summary>
        /// Four percent per stack: three Certeros show "+12%", and zero shows nothing.
        /// </summary>
        public override string GetIconText() => PasivasNuevas.Certeros > 0 ? "+" + (PasivasNuevas.Certeros * 4) + "%" : "";
    }

    public class SE_FiloAcero : SE_PosturaBase
    {
        public const string Name = "MT_PasivaFiloAcero";
        public static readonly int Hash = Name.GetStableHashCode();
        protected override Tecnica Pasiva => Tecnica.FiloAcero;
    }

    /// <summary>
    /// Sonido de habilidad por perfil. Prueba los sonidos del perfil en orden; si no
    /// hay ninguno, cae al primer sonido de tajo del juego. El resultado se cachea.
    /// </summary>
    public static class SonidoHabilidad
    {
        // Perfil → sonidos candidatos, en orden de preferencia.
        private static readonly Dictionary<string, string[]> Perfiles = new Dictionary<string, string[]>
        {
            { "aire",    new[] { "sfx_sword_swing", "sfx_atgeir_attack", "sfx_sledge_swing" } },
            { "vida",    new[] { "sfx_Potion_health_medium", "sfx_Potion_stamina_medium", "sfx_sword_swing" } },
            { "fuego",   new[] { "sfx_goblinbrute_alerted", "sfx_dverger_vo_attack", "sfx_sword_swing" } },
            { "rotura",  new[] { "sfx_shield_blocked", "sfx_sword_hit", "sfx_sword_swing" } },
            { "trueno",  new[] { "sfx_eikthyr_hit", "sfx_thunder", "sfx_sledge_hit", "sfx_sword_hit" } },
            { "hielo",   new[] { "sfx_dragon_ice_hit", "sfx_sword_hit", "sfx_sword_swing" } },
        };

        /// <summary>
        /// Maps each profile to its resolved prefab. A null result is stored as well, so a profile
        /// with no sound is not searched again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Profiles already warned about. It is never cleared, so each profile logs at most once.
        /// </summary>
        private static readonly HashSet<string> Avisados = new HashSet<string>();
        /// <summary>
        /// The scene the cache was filled from.
        /// </summary>
        private static ZNetScene _escena;

        public static void Reproducir(Vector3 pos, string perfil, int cantidad = 1, float segundos = 0f)
        {
            // The configuration switch turns all ability sounds off.
            if (!MTEspadaPlugin.SonidosHabilidades.Value) return;
            // An unknown profile returns silently, with no warning.
            if (ZNetScene.instance == null || !Perfiles.ContainsKey(perfil)) return;
            // A new ZNetScene instance empties the cache, because the stored prefabs came from the
            // previous scene.
            if (_escena != ZNetScene.instance) { _escena = ZNetScene.instance; Cache.Clear(); }

            if (!Cache.TryGetValue(perfil, out var prefab))
            {
                // The first candidate the scene knows wins.
                foreach (var nombre in Perfiles[perfil])
                {
                    prefab = _escena.GetPrefab(nombre);
                    if (prefab != null) break;
                }
                if (prefab == null)
                {
                    // Último recurso: cualquier sonido de tajo del juego.
                    foreach (var candidato in _escena.m_prefabs)
                        if (candidato != null && candidato.name.StartsWith("sfx_") && candidato.name.Contains("swing"))
                        { prefab = candidato; break; }
                }
                // Stored even when null, so later calls go straight to the warning branch.
                Cache[perfil] = prefab;
            }
            if (prefab == null)
            {
                if (Avisados.Add(perfil))
                    Debug.LogWarning("[PRIRONOR Espada] Sin sonido disponible para el perfil " + perfil);
                return;
            }

            // Limits the echoes to 1–8 and the spread to 0–2 seconds.
            cantidad = Mathf.Clamp(cantidad, 1, 8);
            segundos = Mathf.Clamp(segundos, 0f, 2f);
            // The first play always happens right away.
            Tocar(prefab, pos);
            if (cantidad == 1) return;

            // Varios ecos repartidos en el tiempo.
            var secuencia = Secuencia.Nueva();
            // Queues the remaining plays at segundos·i/(cantidad−1). With 3 plays over 1 s they
            // sound at 0, 0.5 and 1.0 s.
            for (int i = 1; i < cantidad; i++)
                secuencia.En(segundos * i / (cantidad - 1), () => Tocar(prefab, pos));
        }

        /// <summary>
        /// Instancia el sonido sin inicializar su estado de red y lo destruye a los
        /// cinco segundos.
        /// </summary>
        private static void Tocar(GameObject prefab, Vector3 pos)
        {
            if (prefab == null) return;
            // The previous flag value is kept and restored in finally, so an exception during
            // Instantiate cannot leave network init disabled for other spawns.
            bool previo = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject sonando;
            try { sonando = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = previo; }
            // The spawned sound object is removed after five seconds.
            UnityEngine.Object.Destroy(sonando, 5f);
        }
    }

    /// <summary>Los sonidos del juego para el remolino: una ráfaga de tajos alrededor del jugador.</summary>
    public static class SonidoTajos
    {
        /// <summary>
        /// Built once and then reused, even when empty; it stays null until a ZNetScene exists.
        /// </summary>
        private static List<GameObject> _sonidos;

        private static List<GameObject> Sonidos()
        {
            // An empty list is also returned here, so the warning below appears only once.
            if (_sonidos != null) return _sonidos;
            var zs = ZNetScene.instance;
            if (zs == null) return null;
            var tajos = new List<GameObject>();
            var otros = new List<GameObject>();
            foreach (var p in zs.m_prefabs)
            {
                // Only prefabs whose names start with "sfx_" and contain "swing" are considered;
                // those containing "sword" are preferred.
                if (p == null || !p.name.StartsWith("sfx_") || !p.name.Contains("swing")) continue;
                (p.name.Contains("sword") ? tajos : otros).Add(p);
            }
            // Sin sonidos de espada suenan igual los de hacha o garrote: la ronda sigue
            // oyéndose aunque no haya la arma base.
            _sonidos = tajos.Count > 0 ? tajos : otros;
            // Reached only when no swing sound exists at all.
            if (_sonidos.Count == 0)
                Debug.LogWarning("[PRIRONOR Espada] Remolino: no hay sonidos sfx_*swing* en este juego; sin ráfaga de tajos.");
            return _sonidos;
        }

        public static void Rafaga(Player p, int n, float segundos)
        {
            // Needs a player, at least one hit and the whirlwind sound option turned on.
            if (p == null || n <= 0 || !MTEspadaPlugin.SonidoRemolino.Value) return;
            var lista = Sonidos();
            if (lista == null || lista.Count == 0) return;
            // The coroutine runs on the player's component.
            p.StartCoroutine(Tocar(p, lista, n, segundos));
        }

        private static System.Collections.IEnumerator Tocar(Player p, List<GameObject> lista, int n, float segundos)
        {
            // Gap between plays: 4 plays over 0.9 s are 0.3 s apart. A single play gets no gap.
            float paso = n > 1 ? segundos / (n - 1) : 0f;
            for (int i = 0; i < n; i++)
            {
                // Stops the burst if the player is destroyed or dies partway through.
                if (p == null || p.IsDead()) yield break;
                // Al borde del radio para que se oigan alrededor y no planos contra el jugador.
                float a = i * (360f / Mathf.Max(1, n)) * Mathf.Deg2Rad;
                // Each point is 1.1 above the player and 1.2 out from them along that angle.
                var pos = p.transform.position + Vector3.up * 1.1f + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.2f;
                // Each play picks a random prefab from the list.
                UnityEngine.Object.Instantiate(lista[UnityEngine.Random.Range(0, lista.Count)], pos, Quaternion.identity);
                // With no gap, every play is spawned in the same frame.
                if (paso > 0f) yield return new WaitForSeconds(paso);
            }
        }
    }
}
