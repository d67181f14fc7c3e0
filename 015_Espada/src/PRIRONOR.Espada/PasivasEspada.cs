using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Pasivas de técnica: cada una con su propia espera. Se disparan solas al recibir daño,
    // al parar, ante proyectiles enemigos cercanos, al verse rodeado o al atacar.
    public static class PasivasEspada
    {
        /// <summary>
        /// Maps each technique to the Time.time at which it is ready again. A technique with no
        /// entry is ready.
        /// </summary>
        private static readonly Dictionary<Tecnica, float> Listas = new Dictionary<Tecnica, float>();

        public static float Enfriamiento(Tecnica t) => Tecnicas.Def(t)?.EsperaPasiva ?? 0f;

        public static float Restante(Tecnica t)
        {
            if (!Listas.TryGetValue(t, out var lista)) return 0f;
            return Mathf.Max(0f, lista - Time.time);
        }

        public static bool Lista(Tecnica t) => Restante(t) <= 0f;

        /// <summary>
        /// The cooldown is fixed when it is spent. With the mantle active it is 70 %, so 10 s
        /// becomes 7 s.
        /// </summary>
        public static void Gastar(Tecnica t)
            => Listas[t] = Time.time + Enfriamiento(t) * (Core.Touki.Manto.Active ? 0.7f : 1f);

        public static void CargarTodas()
        {
            // Puts every technique on a full cooldown at once.
            foreach (Tecnica t in System.Enum.GetValues(typeof(Tecnica))) Gastar(t);
        }

        private static bool Puesta(Player p, Tecnica t)
        {
            var h = SE_Tecnicas.HashDe(t);
            // A hash of 0 means the technique has no status effect, so it never counts as
            // equipped.
            return h != 0 && p.GetSEMan().HaveStatusEffect(h);
        }

        // Lanza una técnica por el motor y le pone la espera. Sin arma válida no hay tajo.
        private static bool Soltar(Player p, Tecnica t, float escala)
        {
            var def = Tecnicas.Def(t);
            if (def == null || !Tecnicas.ArmaValida(p, def)) return false;
            Gastar(t);
            // Fino is set only while the technique runs. The finally block resets it even if
            // Ejecutar throws.
            TajoRecursos.Fino = true;
            try { def.Ejecutar(p, Core.Touki.Manto.Active, escala, eco: true); }
            finally { TajoRecursos.Fino = false; }
            return true;
        }

        private static float _vistoDano = -999f;
        private static float _vistoParada = -999f;
        private static float _siguienteMirada;

        public static void Tick(Player p)
        {
            if (p == null || !Maestria.Armed(p)) return;

            var dano = CombatState.LastDamagedTime;
            // A timestamp newer than the last one seen is a new event. It is consumed even when
            // the technique is not ready, so one hit or parry triggers at most once.
            if (dano > _vistoDano)
            {
                _vistoDano = dano;
                if (Puesta(p, Tecnica.CorteRio) && Lista(Tecnica.CorteRio))
                    Soltar(p, Tecnica.CorteRio, 0.6f);
            }

            var parada = CombatState.LastParryTime;
            if (parada > _vistoParada)
            {
                _vistoParada = parada;
                if (Puesta(p, Tecnica.DanzaCorriente) && Lista(Tecnica.DanzaCorriente))
                    Soltar(p, Tecnica.DanzaCorriente, 0.6f);
            }

            // The projectile and surround checks run every 0.15 s, while the damage and parry
            // checks above run on every tick.
            if (Time.time < _siguienteMirada) return;
            _siguienteMirada = Time.time + 0.15f;

            // CORTE HECHIZO: el proyectil de un enemigo (o sin dueño) a cinco metros o menos.
            if (Puesta(p, Tecnica.CorteHechizo) && Lista(Tecnica.CorteHechizo))
            {
                Core.ProyectilesVivos.Limpiar();
                var w = p.GetCenterPoint();
                foreach (var pr in Core.ProyectilesVivos.Todos)
                {
                    // 25 is 5 m squared.
                    if (pr == null || (pr.transform.position - w).sqrMagnitude > 25f) continue;
                    var dueno = Core.ProyectilesVivos.Dueno(pr);
                    // The player's own projectiles and those of non-hostile owners are skipped.
                    // Projectiles with no owner count.
                    if (dueno == p || (dueno != null && !Maestria.Hostile(p, dueno))) continue;
                    var donde = pr.transform.position - w;
                    donde = donde.sqrMagnitude > 0.01f ? donde.normalized : p.transform.forward;
                    // Only the first qualifying projectile triggers the cut, which then clears
                    // projectiles within 6 m of the player.
                    Gastar(Tecnica.CorteHechizo);
                    var colorTajo = Tecnicas.Def(Tecnica.CorteHechizo)?.Color ?? Color.magenta;
                    EcoTecnica.CortarProyectiles(p, w, donde, 6f, colorTajo);
                    TajoAnillo.CorteHechizo(w, donde, 5f, colorTajo, true);
                    break;
                }
            }

            // TORMENTA DE ACERO: corte fino cuando lo rodean tres o más.
            if (Puesta(p, Tecnica.TormentaAcero) && Lista(Tecnica.TormentaAcero) && Enemigos(p, 5f) >= 3)
                Soltar(p, Tecnica.TormentaAcero, 0.6f);
        }

        // Gasta el Corte Hechizo si está puesto y listo.
        public static bool CortaHechizo(Player p)
        {
            // This spends the cooldown when it returns true, so call it only when the spell really
            // will be cut.
            if (!Puesta(p, Tecnica.CorteHechizo) || !Lista(Tecnica.CorteHechizo)) return false;
            Gastar(Tecnica.CorteHechizo);
            return true;
        }

        public static bool AlAtacar(Player p)
        {
            if (p == null || !Maestria.Armed(p)) return false;
            // Un tajo recién lanzado cuenta como ataque.
            if (Time.time - Tecnicas.UltimoUso < 0.7f) return true;

            var disparo = false;

            // El Remolino por pasiva: sale en el acto si hay enemigos cerca.
            if (Puesta(p, Tecnica.RemolinoNorte) && Lista(Tecnica.RemolinoNorte) && Enemigos(p, 4f) > 0)
                disparo = Soltar(p, Tecnica.RemolinoNorte, 0.6f);
            return disparo;
        }

        private static int Enemigos(Player p, float radio)
        {
            var n = 0;
            var centro = p.transform.position;
            var lista = Character.GetAllCharacters();
            for (var i = 0; i < lista.Count; i++)
            {
                var c = lista[i];
                if (c != null && !c.IsDead() && Maestria.Hostile(p, c) &&
                    (c.transform.position - centro).sqrMagnitude <= (radio + c.GetRadius()) * (radio + c.GetRadius()))
                {
                    n++;
                }
            }
            return n;
        }

        // Primer enemigo delante del jugador entre `min` y `max` metros; con `vidaMax` < 1 solo
        // cuenta si su vida está por debajo de ese porcentaje.
        private static Character Delante(Player p, float min, float max, float vidaMax)
        {
            var pos = p.transform.position;
            var mira = p.GetLookDir();
            mira.y = 0f;
            mira.Normalize();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !Maestria.Hostile(p, c)) continue;
                var d = c.transform.position - pos;
                d.y = 0f;
                var dist = d.magnitude;
                if (dist < min || dist > max + c.GetRadius()) continue;
                // The direction test is skipped within 0.5 m. A dot product of at least 0.7 allows
                // about 46° either side of the view.
                if (dist > 0.5f && Vector3.Dot(d / dist, mira) < 0.7f) continue;
                if (vidaMax < 1f && c.GetHealthPercentage() > vidaMax) continue;
                return c;
            }
            return null;
        }
    }
}
