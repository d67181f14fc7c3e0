using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Iai: tajo en línea recta hasta el final del alcance que golpea a cada enemigo del trayecto;
    // los que siguen intactos reciben un golpe reforzado.
    public static class Iai
    {
        public static void Lanzar(Player p, DefTecnica d, Golpe golpe, float alcance, bool eco)
        {
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // The facing direction is flattened. If it is nearly vertical, world forward is used
            // instead.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 origen = p.transform.position + Vector3.up * 1.1f;

            // Final de la recta según el terreno.
            Vector3 fin = ArcoController.FinRecta(origen, fwd, alcance);
            ArcoVfx.Perforante(origen - fwd * 0.3f, fin, d.Color);
            TajoAnillo.Onda(origen + fwd * 0.6f, fwd, d.Color, eco ? 0.8f : 1.1f);

            // Golpe reforzado: doble daño y doble tambaleo.
            var gArco = new Golpe
            {
                Atacante = golpe.Atacante, Dano = golpe.Dano.Clone(), Skill = golpe.Skill,
                Empuje = golpe.Empuje, Tambaleo = golpe.Tambaleo * 2f,
                Herramienta = golpe.Herramienta, TecnicaId = golpe.TecnicaId
            };
            // Dano was cloned, so doubling it leaves the original golpe unchanged.
            gArco.Dano.Modify(2f);

            Vector3 rumbo = fin - origen;
            // The floor avoids dividing by zero when the line ends at its origin.
            float lon2 = Mathf.Max(rumbo.sqrMagnitude, 0.0001f);

            foreach (var c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c)) continue;
                Vector3 dentro = c.GetCenterPoint();
                // t projects the enemy onto the segment and is clamped so the closest point stays
                // between origen and fin. A hit needs that point within Ancho plus the enemy's
                // radius.
                float t = Mathf.Clamp01(Vector3.Dot(dentro - origen, rumbo) / lon2);
                Vector3 punto = origen + rumbo * t;
                float r = d.Ancho + c.GetRadius();
                if ((dentro - punto).sqrMagnitude > r * r) continue;
                // Los enemigos intactos reciben el golpe reforzado.
                bool intacto = c.GetHealth() >= c.GetMaxHealth() * 0.999f;
                if (intacto) TrazosViento.Rizos(c.GetCenterPoint(), fwd, 4, d.Color);
                (intacto ? gArco : golpe).Aplicar(c, punto, fwd);
            }

            // Fuera del eco, abre la ventana del primer golpe.
            if (!eco) Iai.PrimerGolpeHasta = Time.time + 1.5f;
        }

        /// <summary>
        /// Starts in the past so the window is closed until the first Iai.
        /// </summary>
        public static float PrimerGolpeHasta = -9f;
    }
}
