using System.Reflection;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // El arco: la mira con la trayectoria de la flecha y el punto donde cae, el disparo de las
    // artes cazadoras con potencia escalada: Disparo Perforante (línea de golpe), Lluvia de
    // Flechas (zona con pulsos), Ataduras del Cazador (anillos atan),
    // Flecha del Dios Cazador y Vendaval del Campo de Caza.

    public class ArcoController : MonoBehaviour
    {
        public static ArcoController Instance { get; private set; }

        private const int PuntosMira = 48;
        private const float PasoMira = 0.06f;
        private const float AlturaDisparo = 1.5f;

        /// <summary>
        /// These fields are private to the game, so they are read through reflection. If a name no
        /// longer matches, the field is null and every reader below falls back to its default.
        /// </summary>
        private static readonly FieldInfo VelMax = AccessTools.Field(typeof(Attack), "m_projectileVel");
        private static readonly FieldInfo VelMin = AccessTools.Field(typeof(Attack), "m_projectileVelMin");
        private static readonly FieldInfo ProyectilAtaque = AccessTools.Field(typeof(Attack), "m_attackProjectile");
        internal static readonly FieldInfo Gravedad = AccessTools.Field(typeof(Projectile), "m_gravity");
        private static readonly FieldInfo VelProyectil = AccessTools.Field(typeof(Projectile), "m_vel");
        /// <summary>
        /// The game's own ammo lookup, so the aim matches the arrow that will really be fired. A
        /// null method or a throwing call yields null ammo.
        /// </summary>
        private static readonly MethodInfo Municion = AccessTools.Method(typeof(Humanoid), "GetAmmoItem");

        private LineRenderer _mira;
        private LineRenderer _anilloMira;
        private float _revisar;
        /// <summary>
        /// Holds 144 points, more than the roughly 101 (origin plus one per 0.06 s step up to 6 s)
        /// that a full curve can add.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> _puntos = new System.Collections.Generic.List<Vector3>(PuntosMira * 3);

        private void Awake() => Instance = this;

        private void Update()
        {
            Player jugador = Player.m_localPlayer;
            if (jugador == null || jugador.IsDead())
            {
                Mira(false);
                return;
            }
            // Ranks are re-checked once per second, not every frame. The first frame checks at
            // once because _revisar starts at 0.
            _revisar -= Time.deltaTime;
            if (_revisar <= 0f)
            {
                _revisar = 1f;
                ArtesArco.Revisar(jugador);
            }
            // The aim shows only while the next prepared art fired by arrow is a bow art and the
            // bow is being drawn.
            DefArteArco arte = Preparadas.Siguiente(jugador, Disparo.Flecha) as DefArteArco;
            bool apuntando = arte != null && jugador.IsDrawingBow();
            Mira(apuntando);
            if (apuntando)
            {
                DibujarMira(jugador, arte);
            }
        }

        // --- la trayectoria, calculada igual que el juego (velocidad del arma × tensión, caída, obstáculo) ---

        /// <summary>Float dentro de un object opaco, o el valor por defecto si no se puede leer.</summary>
        internal static float Flotante(FieldInfo f, object o, float porDefecto)
        {
            if (f == null || o == null)
            {
                return porDefecto;
            }
            try
            {
                // Anything that is not a boxed float, and any reflection error, gives the default.
                return f.GetValue(o) is float v ? v : porDefecto;
            }
            catch
            {
                return porDefecto;
            }
        }

        /// <summary>La munición que saldrá, consultando al propio Humanoid (siempre al día con el arma).</summary>
        private static ItemDrop.ItemData MunicionDe(Player p)
        {
            try
            {
                return Municion?.Invoke(p, null) as ItemDrop.ItemData;
            }
            catch
            {
                return null;
            }
        }

        internal static float GravedadDe(ItemDrop.ItemData municion)
        {
            Attack a = municion?.m_shared?.m_attack;
            GameObject pf = a == null ? null : ProyectilAtaque?.GetValue(a) as GameObject;
            Projectile proyectil = pf != null ? pf.GetComponent<Projectile>() : null;
            // Without an attack, prefab or Projectile component, the default gravity of 5 is used.
            return Flotante(Gravedad, proyectil, 5f);
        }

        internal static float VelocidadMaxima(Player p)
        {
            return Flotante(VelMax, p.GetCurrentWeapon()?.m_shared?.m_attack, 60f);
        }

        private static Vector3 Origen(Player p) => p.transform.position + Vector3.up * AlturaDisparo;

        private static Vector3 Apuntado(Player p, Vector3 origen)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null)
            {
                return p.transform.forward;
            }
            Transform t = cam.transform;
            // The arrow is aimed from the bow at what the camera sees, not along the camera's
            // forward axis. This keeps the shot on the crosshair despite the camera offset. The
            // ray is capped at 250 m.
            Vector3 destino = Physics.Raycast(t.position, t.forward, out RaycastHit hit, 250f, TajoRecursos.Obstaculos)
                ? hit.point : t.position + t.forward * 250f;
            Vector3 d = destino - origen;
            // A target within 0.1 m of the origin gives no usable direction, so the camera's
            // forward axis is used.
            return d.sqrMagnitude > 0.01f ? d.normalized : t.forward;
        }

        /// <summary>La caída de la flecha con la misma física que el juego. Puntos para dibujarla.</summary>
        internal static Vector3 Caida(Vector3 origen, Vector3 vel, float g, out float tiempo,
            System.Collections.Generic.List<Vector3> puntos = null)
        {
            Vector3 prev = origen;
            puntos?.Add(origen);
            // The path is sampled every 0.06 s for up to 6 s. Each sample is joined to the
            // previous one by a ray, so a wall between two samples still stops the curve.
            for (float t = PasoMira; t <= 6f; t += PasoMira)
            {
                ArcoRules.Punto(origen.x, origen.y, origen.z, vel.x, vel.y, vel.z, g, t,
                    out float x, out float y, out float z);
                Vector3 punto = new Vector3(x, y, z);
                Vector3 d = punto - prev;
                if (Physics.Raycast(prev, d.normalized, out RaycastHit hit, d.magnitude, TajoRecursos.Obstaculos))
                {
                    // tiempo is the flight time at the step that hit. Without a hit it is 6 and
                    // the last sample is returned.
                    tiempo = t;
                    puntos?.Add(hit.point);
                    return hit.point;
                }
                puntos?.Add(punto);
                prev = punto;
            }
            tiempo = 6f;
            return prev;
        }

        /// <summary>Final de una línea recta, parando en el primer obstáculo.</summary>
        internal static Vector3 FinRecta(Vector3 origen, Vector3 dir, float alcance)
        {
            return Physics.Raycast(origen, dir, out RaycastHit hit, alcance, TajoRecursos.Obstaculos)
                ? hit.point : origen + dir * alcance;
        }

        private void Mira(bool ver)
        {
            if (!ver)
            {
                if (_mira != null) _mira.enabled = false;
                if (_anilloMira != null) _anilloMira.enabled = false;
                return;
            }
            if (_mira == null)
            {
                _mira = TajoRecursos.NuevaLinea(transform, true, AnimationCurve.Linear(0f, 0.6f, 1f, 1f));
                _mira.widthMultiplier = 0.05f;
                _anilloMira = TajoRecursos.NuevaLinea(transform, true, AnimationCurve.Constant(0f, 1f, 1f));
                _anilloMira.widthMultiplier = 0.05f;
                _anilloMira.loop = true;
            }
            _mira.enabled = _anilloMira.enabled = true;
        }

        private void DibujarMira(Player p, DefArteArco d)
        {
            Vector3 origen = Origen(p);
            Vector3 dir = Apuntado(p, origen);
            ItemDrop.ItemData arma = p.GetCurrentWeapon();
            float tension = Mathf.Clamp01(p.GetAttackDrawPercentage());
            // Speed scales with draw, as in the game. For example, min 2, max 60 and tension 0.5
            // give 31.
            float vel = Mathf.Lerp(Flotante(VelMin, arma?.m_shared?.m_attack, 2f),
                VelocidadMaxima(p), tension);

            Color color = ColorDe(MunicionDe(p), d.Color);

            _puntos.Clear();
            Vector3 impacto;
            if (d.MiraEnCurva)
            {
                impacto = Caida(origen, dir * vel, GravedadDe(MunicionDe(p)), out float t, _puntos);
            }
            else
            {
                // Arts that do not fly in a curve aim along a straight line as long as their
                // reach, not along the arrow's path.
                impacto = FinRecta(origen, dir, d.Alcance);
                _puntos.Add(origen);
                _puntos.Add(impacto);
            }

            // The ring is drawn where the shot lands, with a radius that depends on the player's
            // rank.
            Anillo(impacto, d.RadioMira(ArtesArco.Rank(p)), color);

            _mira.positionCount = _puntos.Count;
            for (int i = 0; i < _puntos.Count; i++)
            {
                _mira.SetPosition(i, _puntos[i]);
            }
            // The aim is faint at the bow (alpha 0.15) and strongest at the landing point (0.75).
            _mira.startColor = new Color(color.r, color.g, color.b, 0.15f);
            _mira.endColor = new Color(color.r, color.g, color.b, 0.75f);
        }

        private void Anillo(Vector3 centro, float radio, Color c)
        {
            _anilloMira.positionCount = 40;
            for (int i = 0; i < 40; i++)
            {
                float ang = i * Mathf.PI * 2f / 40f;
                // The ring is a flat circle in XZ at any slope. It is lifted 0.08 m so the ground
                // does not hide it.
                _anilloMira.SetPosition(i, centro + new Vector3(Mathf.Cos(ang) * radio, 0.08f, Mathf.Sin(ang) * radio));
            }
            _anilloMira.startColor = _anilloMira.endColor = new Color(c.r, c.g, c.b, 0.8f);
        }

        /// <summary>El elemento de la flecha propia tiñe la mira; sin elemento, el color del arte.</summary>
        internal static Color ColorDe(ItemDrop.ItemData municion, Color normal)
        {
            if (municion?.m_shared == null)
            {
                return normal;
            }
            HitData.DamageTypes d = municion.m_shared.m_damages;
            float mayor = Mathf.Max(d.m_fire, Mathf.Max(d.m_frost,
                Mathf.Max(d.m_poison, Mathf.Max(d.m_spirit, d.m_lightning))));
            if (mayor <= 0f)
            {
                return normal;
            }
            // Ties go to the first match in this order: fire, frost, poison, lightning. Spirit
            // only wins when it alone is the largest.
            if (mayor == d.m_fire) return new Color(1f, 0.45f, 0.12f);
            if (mayor == d.m_frost) return new Color(0.55f, 0.85f, 1f);
            if (mayor == d.m_poison) return new Color(0.5f, 1f, 0.3f);
            if (mayor == d.m_lightning) return new Color(0.7f, 0.6f, 1f);
            return new Color(1f, 0.95f, 0.65f);
        }

        // --- el disparo: el daño del arco con la munición encima ---

        internal static HitData.DamageTypes DanoDisparo(Player p, ItemDrop.ItemData arco, ItemDrop.ItemData municion)
        {
            // The bow's damage and the ammo's damage are added type by type. The sum is then
            // scaled from 0.6 at skill factor 0 to 1.0 at factor 1; for example, factor 0.5 gives
            // ×0.8.
            HitData.DamageTypes d = arco.GetDamage();
            if (municion != null)
            {
                HitData.DamageTypes extra = municion.GetDamage();
                d.m_damage += extra.m_damage;
                d.m_blunt += extra.m_blunt;
                d.m_slash += extra.m_slash;
                d.m_pierce += extra.m_pierce;
                d.m_chop += extra.m_chop;
                d.m_pickaxe += extra.m_pickaxe;
                d.m_fire += extra.m_fire;
                d.m_frost += extra.m_frost;
                d.m_lightning += extra.m_lightning;
                d.m_poison += extra.m_poison;
                d.m_spirit += extra.m_spirit;
            }
            d.Modify(0.6f + 0.4f * p.GetSkillFactor(arco.m_shared.m_skillType));
            return d;
        }

        internal void AlDisparar(Player p, Projectile flecha, DefArteArco d, bool conToki)
        {
            ItemDrop.ItemData arco = p.GetCurrentWeapon();
            if (arco == null)
            {
                return;
            }
            ItemDrop.ItemData municion = MunicionDe(p);
            Vector3 origen = flecha.transform.position;
            // The arrow's real velocity is preferred. If it cannot be read or is near zero, it is
            // rebuilt from the aim at full speed, which then means tension 1.
            Vector3 vel = VelProyectil?.GetValue(flecha) is Vector3 v && v.sqrMagnitude > 0.01f
                ? v : Apuntado(p, origen) * VelocidadMaxima(p);
            float tension = ArcoRules.Tension(vel.magnitude, VelocidadMaxima(p));
            int rango = ArtesArco.Rank(p);
            HitData.DamageTypes dano = DanoDisparo(p, arco, municion);
            // Example: rank 4 on an art needing 2, with Toki, at tension 0.5, gives d.Dano × 1.16
            // × 1.25 × 0.7 ≈ d.Dano × 1.015.
            dano.Modify(d.Dano * ArcoRules.Potencia(rango, d.Rango, conToki, tension));

            d.Disparar(p, new TiroArco
            {
                Flecha = flecha,
                Municion = municion,
                Origen = origen,
                Vel = vel,
                Dir = vel.normalized,
                Rango = rango,
                Dano = dano,
                Color = ColorDe(municion, d.Color),
            });
        }

        /// <summary>Ata a cada enemigo en un radio: los jefes se tambalean, el resto queda
        /// «sobrecogido» unos segundos.</summary>
        internal static void Atar(Player p, Vector3 punto, float radio, float segundos)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c))
                {
                    continue;
                }
                Vector3 d = c.GetCenterPoint() - punto;
                // The target's radius is added, so a body that only touches the edge of the circle
                // is still caught.
                float r = radio + c.GetRadius();
                if (d.sqrMagnitude > r * r)
                {
                    continue;
                }
                // Bosses only stagger, and the duration is ignored for them. Everyone else gets
                // the status effect for the given seconds.
                if (c.IsBoss())
                {
                    // An enemy standing on the centre has no direction away from it, so forward is
                    // used.
                    c.Stagger(d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward);
                }
                else
                {
                    c.GetSEMan()?.AddStatusEffect(SE_Sobrecogido.Hash, true, 0, segundos);
                }
            }
        }

        // --- golpe por línea: Disparo Perforante (la flecha atraviesa a los que estén en su senda) ---

        internal static void Linea(Player p, HitData.DamageTypes dano, Vector3 a, Vector3 b, float ancho, float empuje, float tambaleo)
        {
            var golpe = new Golpe { Atacante = p, Dano = dano, Skill = p.GetCurrentWeapon()?.m_shared?.m_skillType ?? Skills.SkillType.Bows, Empuje = empuje, Tambaleo = tambaleo };
            Vector3 tramo = b - a;
            // The floor on len2 avoids dividing by zero when a equals b. In that case every t is 0
            // and the hit is a circle around a.
            float len2 = Mathf.Max(tramo.sqrMagnitude, 0.0001f);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c))
                {
                    continue;
                }
                Vector3 centro = c.GetCenterPoint();
                // Clamping makes the hit shape a capsule. Enemies past either end are measured to
                // the nearest endpoint.
                float t = Mathf.Clamp01(Vector3.Dot(centro - a, tramo) / len2);
                Vector3 cerca = a + tramo * t;
                float r = ancho + c.GetRadius();
                if ((centro - cerca).sqrMagnitude <= r * r)
                {
                    golpe.Aplicar(c, cerca, tramo.normalized);
                }
            }
        }

        /// <summary>El enemigo más cercano al origen dentro de una senda, o null.</summary>
        internal static Vector3? PrimerEnemigo(Player p, Vector3 a, Vector3 b, float ancho)
        {
            Vector3 tramo = b - a;
            float len2 = Mathf.Max(tramo.sqrMagnitude, 0.0001f);
            float mejor = float.MaxValue;
            Vector3? dentro = null;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c))
                {
                    continue;
                }
                Vector3 centro = c.GetCenterPoint();
                // Unlike Linea, nothing is clamped. Enemies beyond either end are left out rather
                // than measured to the endpoint.
                float t = Vector3.Dot(centro - a, tramo) / len2;
                if (t < 0f || t > 1f)
                {
                    continue;
                }
                float r = ancho + c.GetRadius();
                // "Nearest" means the smallest t, which is the first one met along the path from
                // a, not the nearest in a straight line.
                if ((centro - (a + tramo * t)).sqrMagnitude <= r * r && t < mejor)
                {
                    mejor = t;
                    dentro = centro;
                }
            }
            return dentro;
        }

        // --- Lluvia de Flechas: pulsos repartidos en un intervalo y dentro de una zona ---

        /// <summary>Impacto único a todos los enemigos dentro de un radio.</summary>
        internal static void Radio(Player p, HitData.DamageTypes dano, Vector3 punto, float radio, float empuje, float tambaleo)
        {
            // This hit always counts as Bows, whatever weapon is held.
            var golpe = new Golpe { Atacante = p, Dano = dano, Skill = Skills.SkillType.Bows, Empuje = empuje, Tambaleo = tambaleo };
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c))
                {
                    continue;
                }
                Vector3 d = c.GetCenterPoint() - punto;
                float r = radio + c.GetRadius();
                if (d.sqrMagnitude <= r * r)
                {
                    // An enemy at the exact centre is pushed upward.
                    golpe.Aplicar(c, c.GetCenterPoint(), d.sqrMagnitude > 0.01f ? d.normalized : Vector3.up);
                }
            }
        }

        internal System.Collections.IEnumerator Lluvia(Player p, HitData.DamageTypes dano, Vector3 punto,
            float radio, int flechas, Color c, float espera)
        {
            if (espera > 0f)
            {
                yield return new WaitForSeconds(espera);
            }
            // The player may have died or left during the wait. In that case nothing is shown or
            // dealt.
            if (p == null || p.IsDead())
            {
                yield break;
            }
            ArcoVfx.Lluvia(punto, radio, flechas, ArcoRules.DuracionLluvia, c);

            // The damage is split into six equal pulses, so all of them together equal dano. They
            // come every 1.8 / 6 = 0.3 s, and the last one lands as the visual ends.
            HitData.DamageTypes pulso = dano.Clone();
            pulso.Modify(1f / ArcoRules.PulsosLluvia);
            var golpe = new Golpe { Atacante = p, Dano = pulso,
                Skill = p.GetCurrentWeapon()?.m_shared?.m_skillType ?? Skills.SkillType.Bows, Empuje = 2f, Tambaleo = 0.4f };
            float cada = ArcoRules.DuracionLluvia / ArcoRules.PulsosLluvia;
            for (int i = 0; i < ArcoRules.PulsosLluvia; i++)
            {
                yield return new WaitForSeconds(cada);
                // Once the rain has started, only a missing or destroyed player stops it. A dead
                // player's rain keeps hitting.
                if (p == null)
                {
                    yield break;
                }
                foreach (Character e in Character.GetAllCharacters())
                {
                    if (!Maestria.Hostile(p, e))
                    {
                        continue;
                    }
                    // The check is made from the feet. The horizontal radius includes the body,
                    // and the vertical band is ±4 m.
                    Vector3 d = e.transform.position - punto;
                    float r = radio + e.GetRadius();
                    // Radio horizontal con margen vertical: la flecha cae desde arriba.
                    if (d.x * d.x + d.z * d.z <= r * r && Mathf.Abs(d.y) <= 4f)
                    {
                        golpe.Aplicar(e, e.GetCenterPoint(), Vector3.down);
                    }
                }
            }
        }
    }

    /// <summary>El arco cazador: la flecha propia disparada con el arco equipado suelta el arte preparada.</summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    public static class ArcoDisparoPatch
    {
        private static void Postfix(Projectile __instance)
        {
            Player jugador = Player.m_localPlayer;
            // The cheap checks run before the owner lookup, which runs on every projectile set up
            // in the world.
            if (__instance == null || jugador == null || ArcoController.Instance == null ||
                Preparadas.Lista(jugador).Count == 0)
            {
                return;
            }
            // Solo las flechas propias, y solo si llevo el arco equipado.
            if (ProyectilesVivos.Dueno(__instance) != jugador || !ArtesArco.EsArco(jugador))
            {
                return;
            }
            // Errors are logged and swallowed, so a failing art never escapes into the game's
            // projectile Setup.
            try
            {
                Preparadas.AlAtacar(jugador, Disparo.Flecha, __instance);
            }
            catch (System.Exception e)
            {
                MTCorePlugin.Log.LogWarning("PRIRONOR Espada · arco: " + e.Message);
            }
        }
    }

    /// <summary>La XP del arco: cada golpe de arco hecho por mí a una criatura hostil. A distancia y
    /// al tambalear pesa más: son los tiros difíciles.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class ArcoPracticaPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Player jugador = Player.m_localPlayer;
            // Only positive bow hits count, dealt by the local player to a hostile target, and
            // only while no technique is running.
            if (jugador == null || hit == null || OutgoingStylePatch.EnTecnica ||
                hit.m_skill != Skills.SkillType.Bows || hit.GetAttacker() != jugador ||
                !Maestria.Hostile(jugador, __instance) || hit.GetTotalDamage() <= 0f)
            {
                return;
            }
            float dist = Vector3.Distance(jugador.transform.position, __instance.transform.position);
            // This runs as a prefix, so staggering is read before this hit is applied. Distance is
            // taken at the moment of the hit.
            ArtesArco.Practicar(jugador, ArcoRules.XpPorImpacto(dist, __instance.IsStaggering()));
        }
    }

    /// <summary>Las cuentas del arco, comprobables a mano.</summary>
    public static class ArcoRules
    {
        /// <summary>Pulsos de la Lluvia: lo que dura y en cuántas partes se reparte el daño.</summary>
        public const int PulsosLluvia = 6;
        public const float DuracionLluvia = 1.8f;

        // Cazador rango 0..6: XP mínima de cada rango.
        public static readonly int[] Umbrales = { 0, 60, 300, 950, 2400, 5400, 11000 };

        // --- rango y progreso ---

        public static int Rank(int xp)
        {
            // The highest threshold reached is kept, which relies on Umbrales rising. For example,
            // 1000 XP gives rank 3, and negative XP gives 0.
            int r = 0;
            for (int i = 1; i < Umbrales.Length; i++)
            {
                if (xp >= Umbrales[i])
                {
                    r = i;
                }
            }
            return r;
        }

        /// <summary>XP de cada flecha que acierta. A distancia y al tambalear pesa más: son los tiros
        /// difíciles, los que separan al cazador del aficionado.</summary>
        public static int XpPorImpacto(float distancia, bool tambaleado)
        {
            // Gives 1 to 3 XP: one more at 25 m or beyond, and one more if the target is
            // staggering.
            return 1 + (distancia >= 25f ? 1 : 0) + (tambaleado ? 1 : 0);
        }

        // --- potencia: un punto por cada rango que sobra sobre el pedido ---

        /// <summary>Cuánto rango sobra sobre el que pide el arte (0..5).</summary>
        public static int Sobra(int rango, int pedido)
        {
            // Example: rank 6 on an art needing 0 gives 5. A rank below the one required gives 0,
            // never a negative.
            return System.Math.Max(0, System.Math.Min(5, rango - pedido));
        }

        /// <summary>El daño del disparo: más rango, mejor; el Toki suma; soltar con poca tensión
        /// resta. Siempre con suelo: nunca se pierde el disparo entero.</summary>
        public static float Potencia(int rango, int pedido, bool toki, float tension)
        {
            float t = System.Math.Max(0f, System.Math.Min(1f, tension));
            // The range runs from 0.4 (no surplus, no Toki, no draw) to 1.4 × 1.25 × 1 = 1.75.
            return (1f + 0.08f * Sobra(rango, pedido))
                 * (toki ? 1.25f : 1f)
                 * (0.4f + 0.6f * t);
        }

        /// <summary>El radio de la Lluvia: la zona que cubre crece con el rango.</summary>
        public static float RadioLluvia(int rango, int pedido)
        {
            // Gives 4 m to 6 m.
            return 4f + 0.4f * Sobra(rango, pedido);
        }

        /// <summary>Las flechas que caen: más rango, más flechas. Lo justo para la imagen sin
        /// bombardear.</summary>
        public static int FlechasLluvia(int rango, int pedido)
        {
            // Gives 16 to 36 arrows, below the cap of 48 that the visual applies.
            return 16 + 4 * Sobra(rango, pedido);
        }

        public static float Tension(float velocidad, float velocidadMaxima)
        {
            // A maximum speed that is zero or unreadable counts as a full draw, not a division by
            // zero.
            return velocidadMaxima <= 0.01f ? 1f : System.Math.Max(0f, System.Math.Min(1f, velocidad / velocidadMaxima));
        }

        /// <summary>Un punto de la parábola de una flecha: x = x0 + vx·t, y = y0 + vy·t − ½·g·t², z = z0 + vz·t.
        /// La mira dibuja la trayectoria y comprueba los obstáculos con las mismas fórmulas;
        /// aquí para que la cuenta no dependa de Unity.</summary>
        public static void Punto(float px, float py, float pz, float vx, float vy, float vz,
            float g, float t, out float x, out float y, out float z)
        {
            x = px + vx * t;
            y = py + vy * t - 0.5f * g * t * t;
            z = pz + vz * t;
        }
    }

    /// <summary>Los efectos de las artes cazadoras del arco: trazos, lluvia de flechas, ataduras
    /// y humo.</summary>
    public class ArcoVfx : MonoBehaviour
    {
        private LineRenderer _halo;
        private LineRenderer _nucleo;
        private Color _color;
        private float _ancho0;
        private float _ancho1;
        private float _vida;
        private float _edad;

        // --- el trazo de un golpe por línea: el disparo perforante atraviesa del tirador al fondo ---

        public static void Perforante(Vector3 desde, Vector3 hasta, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            Trazo(desde, hasta, c, 0.05f, 0.22f, 0.45f);
            Vector3 dir = hasta - desde;
            if (dir.sqrMagnitude > 0.01f)
            {
                TrazosViento.Rizos(hasta, dir.normalized, 4, c, 1f);
            }
        }

        // --- la Flecha del Dios Cazador: un trazo grueso del arquero al fondo ---

        public static void FlechaDios(Vector3 desde, Vector3 hasta, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            Vector3 dir = hasta - desde;
            // Endpoints less than 0.1 m apart give no direction, so nothing is drawn. After this,
            // Normalize is well defined.
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }
            dir.Normalize();
            GameObject go = Trazo(desde, hasta, c, 0.2f, 1.2f, 1.2f);
            TajoAnillo.Onda(desde, dir, c, 2.2f);
            ParticleSystem chispas = TajoRecursos.Particulas(go.transform, c, 0.9f, 0.18f, 160, -0.2f);
            float largo = Vector3.Distance(desde, hasta);
            // One burst of sparks every 1.5 m along the shot.
            for (float t = 0f; t < largo; t += 1.5f)
            {
                TajoRecursos.Emitir(chispas, desde + dir * t, Random.insideUnitSphere * 1.2f, 2);
            }
            TrazosViento.Rizos(hasta, dir, 6, c, 2f);
            GameCamera.instance?.AddShake(desde, 25f, 1.1f, false);
        }

        // --- la Lluvia de Flechas: unas cuantas líneas que bajan dentro de la zona ---

        public static void Lluvia(Vector3 centro, float radio, int flechas, float duracion, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value || flechas <= 0)
            {
                return;
            }
            var go = new GameObject("MT_LluviaFlechas") { transform = { position = centro } };
            // No more than 48 falling arrows are drawn, whatever is asked for.
            go.AddComponent<LluviaFlechas>().Iniciar(centro, radio, Mathf.Min(flechas, 48), duracion, c);
        }

        // --- Ataduras del Cazador: anillos en el suelo que se cierran sobre sus objetivos ---

        public static void Ataduras(Vector3 centro, float radio, float segundos, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            var go = new GameObject("MT_Ataduras") { transform = { position = centro } };
            // Radius and duration are clamped, so extreme values still give a visible effect of
            // bounded size and life.
            go.AddComponent<AnillosAtadura>().Iniciar(centro, Mathf.Clamp(radio, 0.5f, 8f), Mathf.Clamp(segundos, 0.3f, 8f), c);
            TrazosViento.Rizos(centro, Vector3.up, 5, c, 1.2f);
        }

        // --- Vendaval del Campo de Caza: una nube de humo en la zona ---

        public static void Humo(Vector3 centro, float radio, float segundos)
        {
            HumoColor(centro, radio, segundos, new Color(0.55f, 0.55f, 0.6f, 0.8f));
        }

        public static void HumoColor(Vector3 centro, float radio, float segundos, Color color)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value)
            {
                return;
            }
            var go = new GameObject("MT_Humo") { transform = { position = centro } };
            go.AddComponent<NubeHumo>().Iniciar(centro, Mathf.Clamp(radio, 0.3f, 8f), Mathf.Clamp(segundos, 0.2f, 10f), color);
        }

        private static GameObject Trazo(Vector3 desde, Vector3 hasta, Color c, float nucleo, float halo, float vida)
        {
            var go = new GameObject("MT_TrazoArco");
            var vfx = go.AddComponent<ArcoVfx>();
            vfx._halo = Linea(go.transform, desde, hasta, halo);
            vfx._nucleo = Linea(go.transform, desde, hasta, nucleo);
            vfx._color = c;
            vfx._ancho0 = nucleo;
            vfx._ancho1 = halo;
            vfx._vida = vida;
            vfx.Pintar(0f);
            // The object outlives the fade by 1 s. Update has already hidden the lines by then.
            Destroy(go, vida + 1f);
            return go;
        }

        private static LineRenderer Linea(Transform padre, Vector3 a, Vector3 b, float ancho)
        {
            LineRenderer l = TajoRecursos.NuevaLinea(padre, true, AnimationCurve.Constant(0f, 1f, 1f));
            l.positionCount = 2;
            l.SetPosition(0, a);
            l.SetPosition(1, b);
            l.widthMultiplier = ancho;
            return l;
        }

        private void Pintar(float k)
        {
            // k goes from 0 to 1. Alpha fades to 0, the halo widens to 1.4× and the core narrows
            // to 0.5×. The core is tinted 60% toward white.
            float a = 1f - k;
            if (_halo != null)
            {
                _halo.widthMultiplier = _ancho1 * (1f + 0.4f * k);
                _halo.startColor = _halo.endColor = new Color(_color.r, _color.g, _color.b, 0.35f * a);
            }
            if (_nucleo != null)
            {
                _nucleo.widthMultiplier = _ancho0 * (1f - 0.5f * k);
                Color fria = Color.Lerp(_color, Color.white, 0.6f);
                _nucleo.startColor = _nucleo.endColor = new Color(fria.r, fria.g, fria.b, a);
            }
        }

        private void Update()
        {
            // A _vida of 0 marks a finished trace, or one never set up by Trazo.
            if (_vida <= 0f)
            {
                return;
            }
            _edad += Time.deltaTime;
            float k = Mathf.Clamp01(_edad / _vida);
            // Squaring k makes the fade slow at first and quick at the end. At half its life the
            // trace is only a quarter faded.
            Pintar(k * k);
            if (k >= 1f)
            {
                if (_halo != null) _halo.enabled = false;
                if (_nucleo != null) _nucleo.enabled = false;
                _vida = 0f;
            }
        }
    }
}
