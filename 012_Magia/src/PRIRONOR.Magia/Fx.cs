using System;
using System.Collections.Generic;
using PRIRONOR.Core.Companions;
using PRIRONOR.Core;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magia
{
    public static class Fx
    {
        private static readonly HashSet<string> Missing = new HashSet<string>();
        private static float _ultimoSonidoProyectil = -9f;
        public static int FrameProyectil = -1;

        private static readonly System.Collections.Generic.Dictionary<string, EffectList> _sonidosBaston =
            new System.Collections.Generic.Dictionary<string, EffectList>();

        /// <summary>
        /// Starts far in the past, so the first projectile always sounds.
        /// </summary>
        public static float SonidoAdelantado = -9f;

        /// <summary>El color que pinta <c>Tint</c> (morado concentrado).</summary>
        public static readonly Color Morado = new Color(0.62f, 0.25f, 1f);
        /// <summary>Factor de escala de área del cast (carga y escuela) — los AoE multiplican su radio por él.</summary>
        public static float ScaleOverride = 1f;
        /// <summary>Multiplicador de carga del cast en curso — los efectos visuales se escalan por él.</summary>
        public static float ChargeMult = 1f;
        /// <summary>Calor fijado para la bala de piedra (si no, sale de la carga).</summary>
        public static float? HeatOverride;
        public static bool LanzaHieloSiguiente;
        public static bool BolaAguaSiguiente;

        public static GameObject Prefab(string name)
        {
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        /// <summary>
        /// Copia de un efecto/proyectil SIN inicializarla como ZDO (sin red, sin sincronía) y sin sus
        /// componentes de lógica (ZSFX, proyectiles...): queda solo lo visual (partículas, destellos).
        /// </summary>
        public static GameObject LocalCopy(GameObject prefab, Vector3 pos, Quaternion rot, Transform parent = null)
        {
            if (prefab == null) return null;
            // The flag is saved and restored in finally, so a throwing Instantiate cannot leave
            // network init disabled for later spawns, and a nested call gets back its caller's
            // value.
            bool prev = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try
            {
                go = parent != null
                    ? UnityEngine.Object.Instantiate(prefab, parent)
                    : UnityEngine.Object.Instantiate(prefab, pos, rot);
            }
            finally
            {
                ZNetView.m_forceDisableInit = prev;
            }
            // Includes inactive children. Destroy takes effect at the end of the frame, so the
            // copy's components have already run Awake on Instantiate.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.Destroy(mb);
            return go;
        }

        public static void Visual(string name, Vector3 pos, float scale = 1f)
        {
            // The area grows with the square root of the charge, so charge 4 gives ×2.
            scale *= AreaMult;
            GameObject prefab = Prefab(name);
            if (prefab == null)
            {
                if (Missing.Add(name)) MTMagiaPlugin.Log.LogWarning("Efecto no encontrado: " + name);
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            if (scale != 1f) go.transform.localScale *= scale;
            // Prefabs lacking their own TimedDestruction, or carrying a ZNetView, get VfxTemporal
            // with 15 seconds.
            if (go.GetComponent<TimedDestruction>() == null || go.GetComponent<ZNetView>() != null)
                go.AddComponent<VfxTemporal>().Segundos = 15f;
        }

        /// <summary>
        /// Toca el sonido del disparo (sin disparar el proyectil). Para las pociones: su proyectil es un
        /// hechizo que no suena, y el sonido del bastón salía tarde.
        /// </summary>
        public static void SonidoDisparo(int tipo, Vector3 pos, float volumen = 1f)
        {
            // Types 2 and 5–12 go to ZumbidoCarga and skip the weapon sounds.
            if (tipo == 2 || (tipo >= 5 && tipo <= 12))
            {
                ZumbidoCarga.Disparo(pos, tipo, volumen);
                return;
            }
            // Type 13 uses the spear's secondary attack. Unknown types play nothing.
            string prefabName = tipo == 1 ? "StaffFireball" : tipo == 3 ? "StaffIceShards"
                : tipo == 4 ? "StaffLightning" : tipo == 13 ? "SpearFlint"
                : tipo == 14 ? "troll_throw" : null;
            if (prefabName == null) return;
            // Los sonidos salen de los efectos de ataque de esa arma del juego, cacheados por prefab.
            if (!_sonidosBaston.TryGetValue(prefabName, out EffectList efectos))
            {
                efectos = SonidosDeArma(prefabName, secundario: tipo == 13);
                if (efectos == null)
                    MTMagiaPlugin.Log.LogWarning("Sin sonido de disparo en " + prefabName
                        + " (solo suena el bastón).");
                // A null result is cached too, so a prefab without sounds is looked up and warned
                // about only once.
                _sonidosBaston[prefabName] = efectos;
            }
            efectos?.Create(pos, Quaternion.identity, null, 1f, -1, default);
        }

        private static EffectList SonidosDeArma(string prefabName, bool secundario)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefabName) : null;
            // Falls back to Jotunn's PrefabManager when ZNetScene lacks the prefab or does not
            // exist yet.
            prefab = prefab != null ? prefab : PrefabManager.Instance?.GetPrefab(prefabName);
            ItemDrop.ItemData.SharedData shared = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            Attack ataque = shared == null ? null
                : secundario ? shared.m_secondaryAttack : shared.m_attack;
            if (ataque == null) return null;
            var unidades = new System.Collections.Generic.List<EffectList.EffectData>();
            var origenes = new System.Collections.Generic.List<string>();
            // Only sound units are kept: a ZSFX in children, or a name starting with "sfx" in any
            // case. The weapon's visuals never play.
            foreach (EffectList lista in new[] { shared.m_startEffect, shared.m_triggerEffect,
                ataque.m_startEffect, ataque.m_triggerEffect })
            {
                if (lista?.m_effectPrefabs == null) continue;
                foreach (EffectList.EffectData unidad in lista.m_effectPrefabs)
                {
                    if (unidad?.m_prefab == null) continue;
                    // Every name is collected only for the info log when no sound is found.
                    origenes.Add(unidad.m_prefab.name);
                    if (unidad.m_prefab.GetComponentInChildren<ZSFX>(true) != null
                        || unidad.m_prefab.name.StartsWith("sfx", StringComparison.OrdinalIgnoreCase))
                        unidades.Add(unidad);
                }
            }
            if (unidades.Count == 0)
            {
                MTMagiaPlugin.Log.LogInfo(prefabName + ": efectos = " + string.Join(", ", origenes));
                return null;
            }
            return new EffectList { m_effectPrefabs = unidades.ToArray() };
        }

        /// <summary>
        /// Suena el disparo AL LLEGAR el animation event (no cuando se suelta, que va por detrás de la
        /// animación).
        /// </summary>
        public static void SonarDisparoYa(Player p, string prefabName, float velocidad)
        {
            if (p == null) return;
            int tipo = TipoSonido(prefabName);
            Vector3 pos = HandOrigin(p);
            if (tipo == 15)
                ZumbidoCarga.FuegoQueSeAlejaYa(pos, AimPoint(p, 60f) - pos, velocidad * Mathf.Sqrt(Mathf.Max(1f, ChargeMult)));
            else
                SonidoDisparo(tipo, pos, Volumen(prefabName));
            // Marca el momento: el proyectil que sale justo después no vuelve a sonar.
            SonidoAdelantado = Time.time;
        }

        private static float Volumen(string prefabName)
        {
            // La piedra tiene su propio volumen configurable.
            if (prefabName == "MT_BalaPiedra") return MTMagiaPlugin.VolumenDisparoPiedra.Value;
            return 1f;
        }

        /// <summary>Qué familia de sonidos de disparo usa cada proyectil (configurable por familia).</summary>
        private static int TipoSonido(string prefabName)
        {
            // La piedra tiene su propia configuración, aparte de la del resto.
            if (prefabName == "MT_BalaPiedra") return MTMagiaPlugin.SonidoPiedra.Value;
            // The match is case-sensitive, and the order decides: stone, then "fire", then "ice",
            // otherwise SonidoOtros.
            if (prefabName.Contains("fire")) return MTMagiaPlugin.SonidoFuego.Value;
            if (prefabName.Contains("ice")) return MTMagiaPlugin.SonidoHielo.Value;
            return MTMagiaPlugin.SonidoOtros.Value;
        }

        /// <summary>
        /// Lanza un proyectil del juego con el daño dado, desde el origen indicado o, si no, desde el del
        /// lanzador (mano, OriginOverride o su vista).
        /// </summary>
        public static void Projectile(Character caster, string prefabName, Vector3 dir, float speed,
                                      HitData.DamageTypes damage, Skills.SkillType skill,
                                      float push = 0f, Vector3? origin = null, string statusEffect = null,
                                      float scale = 1f, float aoe = 0f, float stagger = 1f,
                                      bool comoDelJuego = false, bool lanzaHielo = false)
        {
            Player caster_ = caster as Player;
            float carga = caster_ != null ? ChargeMult : 1f;
            GameObject prefab = Prefab(prefabName);
            if (prefab == null) { MTMagiaPlugin.Log.LogWarning("Proyectil no encontrado: " + prefabName); return; }
            // Origin priority: explicit origin, player CastOrigin, humanoid view origin, then 1 m
            // along dir from the center.
            Vector3 pos = origin
                ?? (caster_ != null ? CastOrigin(caster_)
                    : caster is Humanoid ? CargaCompartida.OrigenVista(caster)
                    : (Vector3)(caster.GetCenterPoint() + dir.normalized));
            // El fuego sale algo más alto cuando no se le dio origen.
            if (damage.m_fire > 0f && origin == null && OriginOverride == null) pos += Vector3.up * MTMagiaPlugin.AlturaFuego.Value;
            // Nada se crea detrás del lanzador.
            if (caster_ != null)
            {
                // tras is how far pos lies ahead of the caster's center along dir. A value of 0.3
                // pushes pos 0.6 m forward, to 0.9.
                float tras = Vector3.Dot(pos - caster_.GetCenterPoint(), dir.normalized);
                if (tras < 0.9f) pos += dir.normalized * (0.9f - tras);
                // Pared justo delante con el punto de mira lejos: se sube para no salir dentro.
                if (Physics.Raycast(pos, dir.normalized, out RaycastHit recorte, 2f,
                        LayerMask.GetMask("terrain", "static_solid", "piece", "Default"),
                        QueryTriggerInteraction.Ignore)
                    && Vector3.Distance(AimPoint(caster_, 60f), pos) > 4f)
                    pos += Vector3.up * Mathf.Clamp(2f - recorte.distance, 0.3f, 1.2f);
            }
            // Records the frame of the last player projectile.
            if (caster_ != null) FrameProyectil = Time.frameCount;
            // Dos bolas casi a la vez, o una que ya sonó en SonarDisparoYa, no suenan dos veces.
            // Sin personaje (meteoros, flechas sintéticas) suena siempre.
            int estilo = -1;
            // Player projectiles stay quiet within 0.08 s of the last one, and within 0.6 s of
            // SonarDisparoYa. Non-player projectiles always sound and never move the timestamp.
            if (caster_ == null || (Time.time - _ultimoSonidoProyectil > 0.08f
                                    && Time.time - SonidoAdelantado > 0.6f))
            {
                if (caster_ != null) _ultimoSonidoProyectil = Time.time;
                estilo = TipoSonido(prefabName);
                // Style 15 needs the spawned object, so its sound starts after Instantiate.
                if (estilo != 15) SonidoDisparo(estilo, pos, Volumen(prefabName)); // el fuego suena al crearse
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(dir));
            if (MTMagiaPlugin.DepurarProyectiles.Value && caster_ != null)
                MTMagiaPlugin.Log.LogInfo($"[Proyectil] {prefabName} sale a {Vector3.Distance(pos, caster_.transform.position):0.0} m de ti, dir {dir.normalized}, carga x{carga:0.0}, aoe {aoe:0.0}\n{Environment.StackTrace}");
            if (estilo == 15) ZumbidoCarga.FuegoQueSeAleja(go);
            // One-shot flags: only the next player projectile consumes them.
            if (lanzaHielo || (caster_ != null && LanzaHieloSiguiente))
            { if (caster_ != null) LanzaHieloSiguiente = false; LanzaHielo.EnProyectil(go); }
            if (caster_ != null && BolaAguaSiguiente)
            { BolaAguaSiguiente = false; BolaAgua.EnProyectil(go); }
            // The stone bullet and non-player casters ignore ScaleOverride and use only scale.
            go.transform.localScale *= scale * (prefabName == "MT_BalaPiedra" || caster_ == null ? 1f : ScaleOverride);
            Projectile projectile = go.GetComponent<Projectile>();
            // Without a Projectile component the object stays as a visual and no damage is set up.
            if (projectile == null) return;
            if (prefabName == "MT_BalaPiedra")
            {
                var spell = SpellBook.All.Find(s => s.Id == "bala_piedra");
                // HeatOverride wins. Otherwise heat is 0 at charge 1 and 1 at the spell's max
                // charge, clamped. With max 3, charge 2 gives 0.5.
                float heat = HeatOverride ?? (caster_ != null
                    ? Mathf.InverseLerp(1f, Caster.MaxCharge(caster_, spell), carga) : 0f);
                ZNetView znv = go.GetComponent<ZNetView>();
                // Heat is written only when the network view is valid.
                if (znv != null && znv.IsValid())
                    znv.GetZDO().Set(StoneBullet.HeatKey, heat);
            }
            // aoe can only raise the prefab's radius, never shrink it.
            if (aoe > 0f) projectile.m_aoe = Mathf.Max(projectile.m_aoe, aoe);
            // Bolas de fuego, piedra y todo lo cargado vuelan rectas y duran más cuanto más carga.
            if (prefabName.Contains("fireball") || prefabName == "MT_BalaPiedra" || carga > 1.05f)
            { projectile.m_gravity = 0f; projectile.m_ttl = Mathf.Max(projectile.m_ttl, 4f + 2f * Mathf.Max(0f, carga - 1f)); }
            if (damage.m_fire > 0f) Tint(go, FireChargeColor(carga));
            // Concentration multiplies only fire and lightning, and its purple tint replaces the
            // charge color.
            float concentracion = caster_ != null ? Concentration(caster_, damage) : 1f;
            if (concentracion > 1f)
            {
                damage.m_fire *= concentracion;
                damage.m_lightning *= concentracion;
                Tint(go, Morado);
            }
            if (!comoDelJuego)
            {
                // Estela según el daño: rayo, fuego, o aire para piedra y hielo.
                if (damage.m_lightning > 0f) Rayo.Trail(go, concentracion > 1f ? Morado : Rayo.Azul, 4f, 0.9f);
                else if (damage.m_fire > 0f) EstelaProyectil.Poner(go, EstelaProyectil.Tipo.Fuego, carga);
                else if (prefabName == "MT_BalaPiedra" || prefabName.Contains("ice")) EstelaProyectil.Poner(go, EstelaProyectil.Tipo.Aire, carga);
            }
            // Solo los disparos del juego conservan un proyectil secundario al impactar.
            if (!comoDelJuego || projectile.m_spawnOnHit == null
                || projectile.m_spawnOnHit.GetComponent<Projectile>() == null)
                projectile.m_spawnOnHit = null;
            // El fuego cargado gana radio con la carga (hasta 6 m).
            if (damage.m_fire > 0f && carga > 1.2f) projectile.m_aoe = Mathf.Max(projectile.m_aoe, Mathf.Min(6f, (carga - 1f) * 2.5f));
            // Sin fuego, sin radio.
            if (damage.m_fire <= 0f) projectile.m_aoe = 0f;
            if (statusEffect != null) projectile.m_statusEffect = statusEffect;
            // Marca el proyectil como de magia; el fuego con radio le pasa su tamaño y color.
            var marca = go.AddComponent<ProyectilMagia>();
            if (damage.m_fire > 0f && projectile.m_aoe > 0f) { marca.Radio = projectile.m_aoe; marca.Color = FireChargeColor(carga); }
            // Con radio, el impacto del fuego solo conserva los sonidos del prefab.
            if (damage.m_fire > 0f && projectile.m_aoe > 0f && projectile.m_hitEffects?.m_effectPrefabs != null)
            {
                var fx = new List<EffectList.EffectData>();
                foreach (var d in projectile.m_hitEffects.m_effectPrefabs)
                    if (d?.m_prefab != null && (d.m_prefab.GetComponentInChildren<ZSFX>(true) != null
                        || d.m_prefab.name.StartsWith("sfx", StringComparison.OrdinalIgnoreCase)))
                        fx.Add(d);
                projectile.m_hitEffects = new EffectList { m_effectPrefabs = fx.ToArray() };
            }
            // Con la destrucción permitida, el fuego también tala.
            if (damage.m_fire > 0 && MTMagiaPlugin.AllowDestruction.Value) damage.m_chop = damage.m_fire * 1.5f;
            // Vida = ttl del prefab, con el tope configurado.
            projectile.m_ttl = Mathf.Min(projectile.m_ttl > 0f ? projectile.m_ttl : 999f,
                MTMagiaPlugin.TiempoProyectiles.Value);
            // La carga da velocidad, más suave que lineal (raíz); la piedra no.
            if (carga > 1.01f && prefabName != "MT_BalaPiedra") speed *= Mathf.Sqrt(carga);
            var hit = new HitData { m_damage = damage, m_skill = skill, m_pushForce = push, m_toolTier = 10, m_staggerMultiplier = stagger };
            hit.SetAttacker(caster);
            projectile.Setup(caster, dir * speed, 10f, hit, null, null);
        }

        // Naranja en carga baja, azul a media y morado puro a carga máxima.
        private static Color FireChargeColor(float charge)
        {
            // k runs from 0 at charge 1 to 1 at charge 4, clamped. Charge 2.5 gives pure blue.
            float k = Mathf.InverseLerp(1f, 4f, charge);
            if (k < 0.5f) return Color.Lerp(new Color(1f, 0.45f, 0.1f), new Color(0.25f, 0.45f, 1f), k * 2f);
            return Color.Lerp(new Color(0.25f, 0.45f, 1f), Morado, (k - 0.5f) * 2f);
        }

        /// <summary>
        /// Concentración del disparo según su escuela (fuego o viento); si la hay, lo avisa.
        /// </summary>
        public static float Concentration(Player p, HitData.DamageTypes damage)
        {
            // Fire wins over lightning. With neither, there is no school and the multiplier is 1.
            Escuela? fuego = damage.m_fire > 0f ? Escuela.Fuego : (damage.m_lightning > 0f ? Escuela.Viento : (Escuela?)null);
            float mult = ConcentrationMultiplier(p, fuego, ChargeMult);
            if (mult <= 1f) return 1f;
            // The message shows on every concentrated shot.
            p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get(fuego == Escuela.Fuego ? "magia_concentrated_fire" : "magia_concentrated_lightning"));
            return mult;
        }

        /// <summary>
        /// La concentración: solo con carga de al menos 1,5 y la escuela a nivel 3 o más
        /// (nivel 3 = ×1,25, +0,10 por cada nivel de más).
        /// </summary>
        public static float ConcentrationMultiplier(Player p, Escuela? school, float charge)
        {
            if (p == null || charge < 1.5f || school == null) return 1f;
            int rango = Escuelas.Rank(p, school.Value);
            // Rank 5 gives 1.25 + 0.20 = 1.45.
            return rango >= 3 ? 1.25f + 0.10f * (rango - 3) : 1f;
        }

        /// <summary>Las luces del proyectil cogen el tinte y las partículas también, respetando su alfa.</summary>
        public static void Tint(GameObject go, Color color)
        {
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
                light.color = color;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = new Color(color.r, color.g, color.b, main.startColor.color.a);
            }
            // Y el color de los materiales.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in renderer.materials)
                {
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(color.r, color.g, color.b, m.GetColor("_Color").a));
                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(color.r, color.g, color.b, m.GetColor("_TintColor").a));
                    // Keeps the existing emission intensity, at least ×1. A max component of 3
                    // triples the new color.
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", color * Mathf.Max(1f, m.GetColor("_EmissionColor").maxColorComponent));
                }
        }

        public static float AreaMult => Mathf.Sqrt(ChargeMult); // el área sube con la carga (raíz: menos brutal)

        /// <summary>El cast en curso, para que otro cast dentro del suyo herede su carga y escala y así
        /// todos los efectos de uno solo se hagan igual de grandes.</summary>
        public sealed class Contexto
        {
            public float Carga = 1f;
            public float Escala = 1f;
            public float? Calor;
        }

        public static Contexto Capturar() => new Contexto
        {
            Carga = ChargeMult,
            Escala = ScaleOverride,
            Calor = HeatOverride,
        };

        /// <summary>
        /// Returns the values it replaced; passing them back to Aplicar restores the outer cast.
        /// OriginOverride and DirOverride are not part of Contexto.
        /// </summary>
        public static Contexto Aplicar(Contexto c)
        {
            Contexto anterior = Capturar();
            ChargeMult = c.Carga;
            ScaleOverride = c.Escala;
            HeatOverride = c.Calor;
            return anterior;
        }

        /// <summary>Si el cast viene de los proyectiles del juego, lanzan del punto y la dirección
        /// que dieron sus Start/Trigger.</summary>
        public static Vector3? OriginOverride;
        public static Vector3? DirOverride;

        /// <summary>
        /// El vértice más alejado del centro de cada mesh, en sus propias coordenadas, cacheado:
        /// la punta del bastón.
        /// </summary>
        private static readonly Dictionary<Mesh, Vector3> TipCache = new Dictionary<Mesh, Vector3>();

        /// <summary>Junto a la mano: algo por encima del jugador y por delante, hacia donde mira la cámara.</summary>
        public static Vector3 HandOrigin(Player p)
        {
            Vector3 mira = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
            Vector3 plano = new Vector3(mira.x, 0f, mira.z);
            // Looking almost straight up or down leaves no horizontal direction, so the player's
            // forward is used.
            plano = plano.sqrMagnitude > 0.001f ? plano.normalized : p.transform.forward;
            return p.transform.position + Vector3.up * MTMagiaPlugin.OrigenAltura.Value
                   + plano * MTMagiaPlugin.OrigenAdelante.Value;
        }

        public static Vector3 StaffTip(Player p)
        {
            Transform held = Agarre.HeldModel(p, out _);
            MeshFilter mf = held != null ? held.GetComponent<MeshFilter>() : null;
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            // Without a mesh, or with the model hidden, the hand origin is used.
            if (mesh == null || !held.gameObject.activeInHierarchy) return HandOrigin(p);
            if (!TipCache.TryGetValue(mesh, out Vector3 tip))
            {
                var v = mesh.vertices;
                float far = -1f;
                // The farthest vertex from the mesh's local origin wins; ties keep the first. The
                // cache is never cleared.
                foreach (Vector3 x in v) { if (x.sqrMagnitude <= far) continue; far = x.sqrMagnitude; tip = x; }
                TipCache[mesh] = tip;
            }
            return held.TransformPoint(tip);
        }

        /// <summary>
        /// Dónde lanza: OriginOverride si el cast viene de un disparo del juego, y si no, junto a la mano.
        /// </summary>
        public static Vector3 CastOrigin(Player p)
            => OriginOverride ?? HandOrigin(p);

        /// <summary>La dirección del disparo: DirOverride si el cast viene de un disparo del juego, y sin
        /// ella desde el origen hacia el punto al que miras.</summary>
        public static Vector3 AimDir(Player p)
        {
            if (DirOverride.HasValue) return DirOverride.Value;
            Vector3 from = CastOrigin(p);
            Vector3 aim = AimPoint(p, 60f) - from;
            // An aim shorter than 0.1 m falls back to the player's forward.
            return aim.sqrMagnitude > 0.01f ? aim.normalized : p.transform.forward;
        }

        /// <summary>El punto del mundo al que apunta la cámara: donde caería lo que lances. Si el rayo no
        /// da en nada, se proyecta a lo lejos desde la cámara.</summary>
        public static Vector3 AimPoint(Player p, float maxDistance = 40f)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            // Capas sólidas, personajes y terreno; el propio jugador queda fuera.
            if (_aimMask == 0) _aimMask = LayerMask.GetMask("Default", "static_solid",
                "Default_small", "piece", "terrain", "character", "character_net", "vehicle");
            RaycastHit hit = default;            // raycast sin asignar memoria
            float best = float.MaxValue;
            // At most 64 hits are stored, in no set order, so the loop keeps the nearest one not
            // belonging to p.
            int count = Physics.RaycastNonAlloc(new Ray(cam.position, cam.forward), _aimHits,
                maxDistance + 10f, _aimMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = _aimHits[i];
                if (h.distance >= best) continue;
                if (h.collider.GetComponentInParent<Player>() == p) continue;
                hit = h; best = h.distance;
            }
            // El rayo sale de la cámara: se le suma su distancia al jugador.
            float offset = Vector3.Distance(cam.position, p.transform.position);
            // The ray reaches maxDistance + 10, but a hit counts only within maxDistance plus the
            // camera's distance to the player.
            Vector3 point = best < float.MaxValue && best <= maxDistance + offset
                ? hit.point
                : cam.position + cam.forward * (maxDistance + offset);
            // Si el punto queda a menos de 3 m por delante (mirando casi recto abajo), se lleva hacia
            // delante; cuanto más abajo mira, más baja el punto.
            Vector3 flat = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            // Looking 45° down, the point ends 3 m ahead and about 0.9 m below the feet, since 1.2
            // − 2.12 ≈ −0.9.
            if (flat.sqrMagnitude > 0.0001f
                && Vector3.Dot(point - p.transform.position, flat.normalized) < 3f)
                point = p.transform.position + Vector3.up * 1.2f + flat.normalized * 3f
                        + Vector3.down * Mathf.Max(0f, -cam.forward.y) * 3f;
            return point;
        }

        public static bool IsValidTarget(Player caster, Character c)
        {
            // Order: companion protection, player-faction non-enemies, then PvP for players on
            // both sides, and for tamed creatures on the caster's side.
            if (caster == null || c == null || c == caster || c.IsDead()) return false;
            if (CompanionRelationships.PreventDamage(caster, c)) return false;
            // Personajes del bando de los jugadores que no son enemigos del lanzador: no se atacan.
            if (!(c is Player) && c.m_faction == Character.Faction.Players && !BaseAI.IsEnemy(caster, c))
                return false;
            // Otros jugadores, solo con PvP en ambos.
            if (c.IsPlayer()) return caster.IsPVPEnabled() && ((Player)c).IsPVPEnabled();
            // Los domados, solo con PvP.
            return !c.IsTamed() || caster.IsPVPEnabled();
        }

        public static List<Character> EnemiesInRadius(Player p, Vector3 center, float radius)
        {
            var list = new List<Character>();
            // Squared distances avoid the square root; they are measured from transform positions,
            // not centers.
            float r2 = radius * radius;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsValidTarget(p, c)) continue;
                if ((c.transform.position - center).sqrMagnitude <= r2) list.Add(c);
            }
            return list;
        }

        public static List<Character> AlliesInRadius(Player p, Vector3 center, float radius)
        {
            // Aliados: jugadores, domados y compañeros con líder.
            var allies = new List<Character>();
            var allChars = Character.GetAllCharacters();
            float r2 = radius * radius;
            for (int i = 0; i < allChars.Count; i++)
            {
                Character c = allChars[i];
                if (c == null || c.IsDead()) continue;
                if ((c.transform.position - center).sqrMagnitude > r2) continue;
                // Includes the caster, other players regardless of PvP, and tamed creatures of any
                // owner; dead characters are skipped.
                if (c.IsPlayer() || c.IsTamed() || EsCompanero(c)) allies.Add(c);
            }
            return allies;
        }

        /// <summary>Compañero con líder.</summary>
        private static bool EsCompanero(Character c)
        {
            PRIRONOR.Core.Npc.CompaneroNpc comp = PRIRONOR.Core.Npc.Companeros.De(c);
            return comp != null && comp.LiderId != 0;
        }

        /// <summary>
        /// Daño directo de magia a un personaje, con el jugador como atacante.
        /// </summary>
        public static void Damage(Player p, Character target, HitData.DamageTypes damage, Skills.SkillType skill,
                                  float push = 0f, float stagger = 1f)
        {
            // Push runs from the caster's feet to the target's.
            var hit = new HitData
            {
                m_damage = damage,
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - p.transform.position).normalized,
                m_skill = skill,
                m_pushForce = push,
                m_staggerMultiplier = stagger,
            };
            hit.SetAttacker(p);
            target.Damage(hit);
        }

        /// <summary>Daño en área: objetos, quemadura propia si hay fuego y enemigos en el radio
        /// (escalado por la carga). Devuelve cuántos enemigos recibieron daño.</summary>
        public static int DamageArea(Player p, Vector3 center, float radius, HitData.DamageTypes damage,
                                     Skills.SkillType skill, float push = 0f, float stagger = 1f)
        {
            // DamageObjects scales the radius itself and SelfBurn takes it unscaled; only the
            // enemy search uses radius × AreaMult.
            DamageObjects(p, center, radius, damage);
            if (damage.m_fire > 0f) SelfBurn(p, center, radius, damage.m_fire);
            radius *= AreaMult;
            var list = EnemiesInRadius(p, center, radius);
            foreach (Character c in list) Damage(p, c, damage, skill, push, stagger);
            return list.Count;
        }

        /// <summary>El jugador se quema con su propio fuego si está dentro del radio.</summary>
        public static void SelfBurn(Player p, Vector3 center, float radius, float fire)
        {
            if (fire <= 0f || Vector3.Distance(p.transform.position, center) > radius) return;
            // The self-burn share is 25% at rank 0, 15% at rank 3 and 5% from rank 6 on.
            float fIn = Mathf.Lerp(0.25f, 0.05f, Escuelas.Rank(p, Escuela.Fuego) / 6f); // menos quemadura con más nivel de fuego
            p.Damage(new HitData { m_point = p.GetCenterPoint(),
                m_dir = (p.transform.position - center).normalized,
                m_damage = { m_fire = fire * fIn }, m_hitType = HitData.HitType.Burning });
            p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("magia_own_fire_burns"));
        }

        public static void AddSE(Character c, string name, float skillLevel = 0f)
        {
            if (c == null) return;
            c.GetSEMan().AddStatusEffect(name.GetStableHashCode(), true, 0, skillLevel);
        }

        /// <summary>Respeta las protecciones: una guarda encima o alguna pieza puesta por un jugador cerca → no se destruye ni se levanta terreno.</summary>
        public static bool IsProtected(Vector3 pos, float radius)
        {
            if (Campos.Guardas != null)
                foreach (PrivateArea pa in Campos.Guardas)
                    if (pa != null && Campos.DentroDeGuarda(pa, pos, radius)) return true;
            _bufPieces.Clear();
            // Player pieces count within radius plus BaseProtectionRadius. _bufPieces is a shared
            // buffer.
            Piece.GetAllPiecesInRadius(pos, radius + MTMagiaPlugin.BaseProtectionRadius.Value, _bufPieces);
            for (int i = 0; i < _bufPieces.Count; i++)
            {
                Piece pc = _bufPieces[i];
                if (pc != null && pc.IsPlacedByPlayer()) return true;
            }
            return false;
        }

        /// <summary>El boquete lo hace la dinamita de cavar del juego.</summary>
        public static void Crater(Vector3 pos, float radius)
        {
            // The radius is scaled before the protection check, so the check covers the whole
            // crater.
            radius *= AreaMult;
            if (!MTMagiaPlugin.AllowDestruction.Value || IsProtected(pos, radius)) return;
            GameObject crater = Prefab("digg_bombdynamite");
            if (crater != null) UnityEngine.Object.Instantiate(crater, pos, Quaternion.identity);
        }

        // Colliders por área, reutilizados por todos los Damage*: OverlapSphere asigna un
        // array nuevo en CADA llamada, y el AoE salta varias veces por segundo.
        // Single-thread (todo corre en el main).
        private static Collider[] _bufArboles = new Collider[128];
        private static Collider[] _bufObras = new Collider[128];
        private static Collider[] _bufRompibles = new Collider[128];
        private static Collider[] _bufObjetos = new Collider[128];

        private static int _aimMask;
        private static readonly RaycastHit[] _aimHits = new RaycastHit[64];
        private static readonly List<Piece> _bufPieces = new List<Piece>();
        private static Collider[] Cerca(Vector3 center, float radius, ref Collider[] buf, out int n)
        {
            n = Physics.OverlapSphereNonAlloc(center, radius, buf);
            // A full buffer may mean colliders were left out, so the buffer doubles and the query
            // repeats, up to 8192. The grown array is kept through ref.
            while (n == buf.Length && buf.Length < 8192)
            {
                buf = new Collider[buf.Length * 2];
                n = Physics.OverlapSphereNonAlloc(center, radius, buf);
            }
            return buf;
        }

        /// <summary>Los árboles más cercanos primero, cada uno una sola vez, hasta <c>max</c>.</summary>
        public static void DamageNearestTrees(Player p, Vector3 center, float radius, float chop, int max)
        {
            // Unlike DamageTrees, neither radius nor chop is scaled by the charge, and only
            // TreeBase counts.
            if (!MTMagiaPlugin.AllowDestruction.Value || IsProtected(center, radius)) return;
            Collider[] cols = Cerca(center, radius, ref _bufArboles, out int n);
            var ordenados = new List<TreeBase>();
            for (int i = 0; i < n; i++)
            {
                TreeBase tb = cols[i] != null ? cols[i].GetComponentInParent<TreeBase>() : null;
                if (tb != null && !ordenados.Contains(tb)) ordenados.Add(tb);
            }
            ordenados.Sort((a, b) => (a.transform.position - center).sqrMagnitude.CompareTo((b.transform.position - center).sqrMagnitude));
            for (int i = 0; i < ordenados.Count && i < max; i++)
            {
                Vector3 at = ordenados[i].transform.position;
                var hit = new HitData { m_point = at, m_toolTier = 10, m_dir = (at - center).normalized };
                hit.m_damage.m_chop = chop;
                hit.SetAttacker(p);
                SinBotinLejano.Marcar(p, at);
                ((IDestructible)ordenados[i]).Damage(hit);
            }
        }

        /// <summary>
        /// Tala por área árboles, troncos y arbustos, cada uno una sola vez.
        /// </summary>
        public static void DamageTrees(Player p, Vector3 center, float radius, float chop)
        {
            // The radius grows with the square root of the charge and chop grows linearly: charge
            // 4 gives radius ×2 and chop ×4.
            radius *= AreaMult; chop *= ChargeMult;
            if (!MTMagiaPlugin.AllowDestruction.Value || IsProtected(center, radius)) return;
            // These sets are shared statics, cleared on entry, so the method must not be
            // re-entered from inside its own loop.
            var done = _hechosArboles;
            done.Clear();
            Collider[] cols = Cerca(center, radius, ref _bufArboles, out int n);
            for (int i = 0; i < n; i++)
            {
                Collider col = cols[i];
                if (col == null) continue;
                IDestructible d = col.GetComponentInParent<IDestructible>();
                if (d == null || done.Contains(d)) continue;
                bool esVegetacion = d is TreeBase || d is TreeLog ||
                                    (d as Destructible)?.GetDestructibleType() == DestructibleType.Tree;
                if (!esVegetacion) continue; // nunca: rocas, civil ni animales
                done.Add(d);
                var hit = new HitData { m_point = col.transform.position, m_toolTier = 10, m_dir = (col.transform.position - center).normalized };
                hit.m_damage.m_chop = chop;
                hit.SetAttacker(p);
                SinBotinLejano.Marcar(p, col.transform.position);
                d.Damage(hit);
            }
        }

        /// <summary>Lo ya golpeado en cada llamada, reutilizado entre llamadas.</summary>
        private static readonly HashSet<IDestructible> _hechosArboles = new HashSet<IDestructible>();

        private static readonly HashSet<IDestructible> _hechosRompibles = new HashSet<IDestructible>();

        private static readonly HashSet<IDestructible> _hechosObjetos = new HashSet<IDestructible>();

        private static readonly HashSet<WearNTear> _hechosObras = new HashSet<WearNTear>();

        private static readonly HashSet<MuroTierra> _hechosMuros = new HashSet<MuroTierra>();

        /// <summary>Magia contra obras (bala de piedra, aplastado): respeta PrivateArea — no rompe lo
        /// que no te deja tocar una guarda.</summary>
        public static void DamageStructures(Player p, Vector3 center, float radius, float damage)
        {
            // Gated by DanaConstrucciones, not by AllowDestruction or IsProtected. Each piece is
            // checked with PrivateArea.CheckAccess instead.
            if (!MTMagiaPlugin.DanaConstrucciones.Value || damage <= 0f) return;
            radius *= AreaMult;
            var done = _hechosObras;
            done.Clear();
            var hechosMuros = _hechosMuros;
            hechosMuros.Clear();
            Collider[] cols = Cerca(center, radius, ref _bufObras, out int n);
            for (int i = 0; i < n; i++)
            {
                Collider col = cols[i];
                if (col == null) continue;
                // Los muros de tierra llevan su propio Damage(HitData).
                MuroTierra muro = col.GetComponentInParent<MuroTierra>();
                // Each earth wall takes one hit per call, with no access check, before the
                // WearNTear test below.
                if (muro != null && hechosMuros.Add(muro))
                {
                    var mh = new HitData { m_point = col.ClosestPoint(center) };
                    mh.m_damage.m_blunt = damage;
                    mh.SetAttacker(p);
                    muro.Damage(mh);
                }
                WearNTear w = col.GetComponentInParent<WearNTear>();
                if (w == null || done.Contains(w)) continue;
                done.Add(w);
                // The piece is marked done before the access check, so a denied piece is tested
                // only once.
                if (!PrivateArea.CheckAccess(w.transform.position, 0f, false, false)) continue;
                var hit = new HitData { m_point = w.transform.position,
                    m_dir = (w.transform.position - center).normalized, m_toolTier = 100 };
                hit.m_damage.m_blunt = damage; hit.m_damage.m_chop = damage; hit.m_damage.m_pickaxe = damage;
                hit.SetAttacker(p);
                SinBotinLejano.Marcar(p, w.transform.position);
                w.Damage(hit);
            }
        }

        /// <summary>Árboles, rocas y demás destructibles del área (nunca personajes ni obras): la
        /// vegetación solo se tala; el resto recibe el daño más pico.</summary>
        public static void DamageObjects(Player p, Vector3 center, float radius, HitData.DamageTypes damage)
        {
            radius *= AreaMult;
            if (!MTMagiaPlugin.AllowDestruction.Value || IsProtected(center, radius)) return;
            // La tala pesa el fuego entero y el resto a la mitad; el pico, la mitad del daño total.
            float mecanico = damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_lightning +
                             damage.m_frost + damage.m_spirit;
            // Poison is left out. For example, fire 10 and blunt 20 give chop 15 + 10 = 25.
            float blandura = damage.m_fire * 1.5f + mecanico * 0.5f;
            float rompible = damage.GetTotalDamage() * 0.5f;
            var done = _hechosObjetos;
            done.Clear();
            Collider[] cols = Cerca(center, radius, ref _bufObjetos, out int n);
            for (int i = 0; i < n; i++)
            {
                Collider col = cols[i];
                if (col == null) continue;
                IDestructible d = col.GetComponentInParent<IDestructible>();
                if (d == null || done.Contains(d)) continue;
                if (d is Character || d is WearNTear) continue; // personajes no se tocan, nunca obras
                bool esVegetacion = d is TreeBase || d is TreeLog ||
                                    (d as Destructible)?.GetDestructibleType() == DestructibleType.Tree;
                // Marked done even when blandura is 0, so no later collider of the same object
                // hits it.
                done.Add(d);
                if (esVegetacion) // vegetación: solo tala
                {
                    if (blandura <= 0f) continue;
                    var hitv = new HitData { m_point = col.transform.position, m_toolTier = 10,
                        m_dir = (col.transform.position - center).normalized };
                    hitv.m_damage.m_chop = blandura;
                    hitv.SetAttacker(p);
                    SinBotinLejano.Marcar(p, col.transform.position);
                    d.Damage(hitv);
                }
                else
                {
                    // rompibles y minables (mineral): su daño más pico, con toolTier 10.
                    var hit = new HitData { m_point = col.transform.position, m_toolTier = 10,
                        m_dir = (col.transform.position - center).normalized, m_damage = damage };
                    // Added on top of any pickaxe damage already passed in.
                    hit.m_damage.m_pickaxe += rompible;
                    hit.SetAttacker(p);
                    SinBotinLejano.Marcar(p, col.transform.position);
                    d.Damage(hit);
                }
            }
        }

        /// <summary>
        /// Solo rompe rocas y destructibles que no sean árboles, personajes ni obras.
        /// </summary>
        public static void DamageDestructibles(Player p, Vector3 center, float radius, HitData.DamageTypes damage)
        {
            radius *= AreaMult;
            if (!MTMagiaPlugin.AllowDestruction.Value || IsProtected(center, radius)) return;
            var done = _hechosRompibles;
            done.Clear();
            Collider[] cols = Cerca(center, radius, ref _bufRompibles, out int n);
            for (int i = 0; i < n; i++)
            {
                Collider col = cols[i];
                if (col == null) continue;
                IDestructible d = col.GetComponentInParent<IDestructible>();
                if (d == null || done.Contains(d)) continue;
                if (d is Character || d is WearNTear) continue; // personajes y obras, NO
                bool esVegetacion = d is TreeBase || d is TreeLog ||
                                    (d as Destructible)?.GetDestructibleType() == DestructibleType.Tree;
                // Vegetation is skipped before it is marked, so each of its colliders runs the
                // checks again.
                if (esVegetacion) continue; // árboles, NO
                done.Add(d);
                var hit = new HitData { m_point = col.transform.position, m_toolTier = 10, m_dir = (col.transform.position - center).normalized, m_damage = damage };
                hit.m_damage.m_pickaxe += damage.GetTotalDamage() * 0.5f;
                hit.SetAttacker(p);
                SinBotinLejano.Marcar(p, col.transform.position);
                d.Damage(hit);
            }
        }
    }
}
