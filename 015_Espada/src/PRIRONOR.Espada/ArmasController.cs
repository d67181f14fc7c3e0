using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Ejecuta las artes de arma.
    /// </summary>
    public class ArmasController : MonoBehaviour
    {
        /// <summary>
        /// Each Awake overwrites this, so the instance that woke most recently is the one the other
        /// code reaches.
        /// </summary>
        public static ArmasController Instance { get; private set; }

        private float _revisar;

        private void Awake() { Instance = this; }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // This is a one-second countdown on frame time, so ArtesArma.Revisar runs about once a
            // second instead of every frame. It does not run while the local player is missing or
            // dead.
            _revisar -= Time.deltaTime;
            if (_revisar > 0f) return;
            _revisar = 1f;
            ArtesArma.Revisar(p);
        }

        /// <summary>Daño + empuje + tambaleo de un arte, según el rango, el Touki y la habilidad del arma.</summary>
        private static Golpe GolpeDe(Player p, DefArteArma d, ItemDrop.ItemData arma, bool conToki)
        {
            HitData.DamageTypes dano = arma.GetDamage();
            // The skill factor scales damage from 0.6 up to 1.0. A skill factor of 0.5 gives 0.6 +
            // 0.4 * 0.5 = 0.8 of the arte's damage.
            dano.Modify(d.Dano * ArcoRules.Potencia(ArtesArma.Rank(p, d.Arma), d.Rango, conToki, 1f) * (0.6f + 0.4f * p.GetSkillFactor(d.Arma)));
            return new Golpe { Atacante = p, Dano = dano, Skill = d.Arma, Empuje = d.Empuje, Tambaleo = d.Tambaleo };
        }

        /// <summary>
        /// Corutina de un arte de arma. Las instantáneas atacan en cuanto se pulsa; el resto espera un instante.
        /// La geometría sale de la posición, del frente plano y del pecho.
        /// </summary>
        internal IEnumerator Ejecutar(Player p, DefArteArma d, bool conToki)
        {
            // Instant arts skip the 0.14 s wait. For the others, the weapon, position and facing
            // are all read after the wait, so they reflect the moment the hit fires.
            if (d.Activacion != Core.Habilidades.Activacion.Instantanea) yield return new WaitForSeconds(0.14f);
            // The player can die or unequip during the wait. With no weapon in hand the arte does
            // nothing.
            ItemDrop.ItemData arma = p == null || p.IsDead() ? null : p.GetCurrentWeapon();
            if (arma == null) yield break;
            int sobra = ArcoRules.Sobra(ArtesArma.Rank(p, d.Arma), d.Rango);
            Vector3 pos = p.transform.position;
            Vector3 fwd = p.transform.forward; fwd.y = 0f;
            // When the player looks almost straight up or down, the flattened forward is near
            // zero. Falling back to world forward avoids normalizing a zero vector.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            // Reach grows 6% per surplus rank and 15% more with Toki. Base 8 with surplus 2 and
            // Toki gives 8 * 1.12 * 1.15 ≈ 10.3.
            SalidaArma s = new SalidaArma
            {
                Golpe = GolpeDe(p, d, arma, conToki),
                Sobra = sobra, ConToki = conToki,
                Alcance = d.Alcance * (1f + 0.06f * sobra) * (conToki ? 1.15f : 1f),
                Pos = pos, Fwd = fwd, Pecho = pos + Vector3.up * 1.1f
            };
            // Yielding on the started coroutine makes Ejecutar end only when the effect finishes.
            yield return StartCoroutine(d.Efecto(p, s));
        }

        /// <summary>
        /// Contracorte: dos tajos en cruz sobre el atacante, una onda hacia él, el golpe y su sangrado.
        /// Sólo con el arma de la familia en mano.
        /// </summary>
        internal void Contracorte(Player p, Character atacante, DefArteArma d)
        {
            ItemDrop.ItemData arma = p?.GetCurrentWeapon();
            // The counter only fires while the weapon in hand belongs to this arte's family.
            if (arma == null || atacante == null || atacante.IsDead() || ArtesArma.ArmaEnMano(p) != d.Arma) return;
            Golpe g = GolpeDe(p, d, arma, Core.Touki.Manto.Active);
            Vector3 f = Plano(atacante.transform.position - p.transform.position, p.transform.forward);
            Vector3 centro = atacante.GetCenterPoint();
            // The two strokes are the vertical rotated +45° and -45° around the flat direction,
            // each 0.9 m either side of the centre, and together they draw an X.
            ArcoVfx.Perforante(centro + Quaternion.AngleAxis(45f, f) * Vector3.up * 0.9f, centro - Quaternion.AngleAxis(45f, f) * Vector3.up * 0.9f, d.Color);
            ArcoVfx.Perforante(centro + Quaternion.AngleAxis(-45f, f) * Vector3.up * 0.9f, centro - Quaternion.AngleAxis(-45f, f) * Vector3.up * 0.9f, d.Color);
            TajoAnillo.Onda(p.GetCenterPoint() + f * 0.6f, f, d.Color, 1.2f);
            g.Aplicar(atacante, centro, f);
            Sangrar(atacante, g);
        }

        internal static Vector3 Plano(Vector3 v, Vector3 siNo) { return Movimiento.Plano(v, siNo); }
        internal static Vector3 Suelo(Vector3 punto) { return Movimiento.Suelo(punto); }

        internal static Character Objetivo(Player p, Vector3 desde, Vector3 mira, float alcance, float grados)
        {
            return Movimiento.Objetivo(p, desde, mira, alcance, grados);
        }

        internal static void Mover(Player p, Vector3 destino, Vector3 mira) { Movimiento.Mover(p, destino, mira); }

        /// <summary>Aplica el desgarro: cada tick hace una fracción del daño físico del golpe, con un mínimo.</summary>
        internal static void Sangrar(Character c, Golpe golpe)
        {
            if (c == null || c.IsDead()) return;
            SE_Desgarrado sd = c.GetSEMan()?.AddStatusEffect(SE_Desgarrado.Hash, true) as SE_Desgarrado;
            // Each tick takes 8% of the hit's physical damage, with a floor of 3. A hit of 100
            // physical gives 8 per tick, and a hit of 20 gives 3.
            if (sd != null) sd.DanoTick = Mathf.Max(3f, golpe.Dano.GetTotalPhysicalDamage() * 0.08f);
        }

        /// <summary>Aplica el golpe y, si toca, su sangrado.</summary>
        internal static void Golpear(Player p, Golpe golpe, Character c, Vector3 punto, Vector3 dir, bool sangrado)
        {
            golpe.Aplicar(c, punto, dir);
            if (sangrado) Sangrar(c, golpe);
        }

        /// <summary>Todo enemigo dentro del radio (al ras del suelo) recibe el golpe.</summary>
        internal static void Radio(Player p, Golpe golpe, Vector3 centro, float radio, bool sangrado)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c)) continue;
                Vector3 d = c.transform.position - centro;
                float tope = radio + c.GetRadius();
                // The reach is horizontal and widened by the target's radius. Height only has to
                // be within 2.5 m either way.
                if (d.x * d.x + d.z * d.z <= tope * tope && Mathf.Abs(d.y) <= 2.5f)
                {
                    Vector3 dir = new Vector3(d.x, 0f, d.z);
                    // A target standing on the centre has no outward direction, so the push uses
                    // the player's forward.
                    Golpear(p, golpe, c, c.GetCenterPoint(), dir.sqrMagnitude > 0.01f ? dir.normalized : p.transform.forward, sangrado);
                }
            }
        }

        /// <summary>Todo enemigo dentro del cono (al ras del suelo) desde el origen.</summary>
        internal static void Cono(Player p, Golpe golpe, Vector3 origen, Vector3 fwd, float radio, float grados, bool sangrado)
        {
            // This is the cosine of the half-angle. A cone of 80° accepts targets whose direction
            // has a dot product of at least cos 40° ≈ 0.766 with fwd.
            float coseno = Mathf.Cos(grados * 0.5f * Mathf.Deg2Rad);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c)) continue;
                Vector3 d = c.GetCenterPoint() - origen;
                Vector3 aplano = new Vector3(d.x, 0f, d.z);
                float tope = radio + c.GetRadius();
                if (aplano.sqrMagnitude <= tope * tope && Mathf.Abs(d.y) <= 2.5f
                    && (aplano.sqrMagnitude <= 0.25f || Vector3.Dot(aplano.normalized, fwd) >= coseno))
                {
                    Golpear(p, golpe, c, c.GetCenterPoint(), aplano.sqrMagnitude > 0.01f ? aplano.normalized : fwd, sangrado);
                }
            }
        }

        /// <summary>Todo enemigo a menos de <paramref name="ancho"/> del segmento de <paramref name="a"/> a <paramref name="b"/>.</summary>
        internal static void Linea(Player p, Golpe golpe, Vector3 a, Vector3 b, float ancho, bool sangrado, bool unaVez = false)
        {
            Vector3 tramo = b - a;
            // The floor keeps the projection from dividing by zero when a and b coincide.
            float l2 = Mathf.Max(tramo.sqrMagnitude, 0.0001f);
            foreach (Character c in Character.GetAllCharacters())
            {
                // && binds tighter than ||. A target is skipped if it is not hostile, or if unaVez
                // is set and it was already touched.
                if (!Maestria.Hostile(p, c) || unaVez && Tocados.Contains(c)) continue;
                Vector3 f = c.GetCenterPoint();
                // t is clamped to 0..1, so distance is measured to the nearest point on the
                // segment and not to the infinite line.
                float t = Mathf.Clamp01(Vector3.Dot(f - a, tramo) / l2);
                Vector3 m = a + tramo * t;
                float tope = ancho + c.GetRadius();
                if ((f - m).sqrMagnitude > tope * tope) continue;
                if (unaVez) Tocados.Add(c);
                Golpear(p, golpe, c, m, tramo.normalized, sangrado);
            }
        }

        /// <summary>
        /// This set is shared by every line arte, and it is only emptied by the callers that clear
        /// it. Passes with unaVez depend on a Clear just before them.
        /// </summary>
        internal static readonly HashSet<Character> Tocados = new HashSet<Character>();
    }
}
