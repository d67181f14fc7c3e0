using UnityEngine;

namespace PRIRONOR.Espada {
    // El tajo de la técnica pasiva de la espada: cada golpe de la ráfaga Toki deja el suyo al
    // impactar.
    public static class TajoPasivo {
        // El arco de cada golpe de la ráfaga: se alterna el lado, y a partir del tercero viene
        // en Luz.
        public static void VisualMultiGolpe(Player p, Character target, int count) {
            if (p == null || target == null || !MTEspadaPlugin.EfectosTajo.Value) return;
            Vector3 pos = target.GetCenterPoint();
            Vector3 dir = (target.transform.position - p.transform.position).normalized;
            // When target and player stand at the same spot, the normalized direction is zero, so
            // the player's facing is used instead.
            if (dir == Vector3.zero) dir = p.transform.forward;
            // Even counts swing at -42 degrees and odd counts at 42, so consecutive hits alternate
            // sides.
            float side = (count % 2 == 0) ? -42f : 42f;
            // Counts 0 and 1 use Supersonica; count 2 and above use Luz.
            Color c = (count >= 2) ? Tajo.Luz : Tajo.Supersonica;
            Tajo.SpawnAt(pos, dir, c, 3.5f, 0.24f, side);
            // El estallido del estilo en el punto de impacto.
            EstiloVfx.Burst(p, Estilo.Espada, pos);
            // Y un segundo arco, más claro, del lado opuesto.
            Tajo.SpawnAt(pos, dir, Color.Lerp(c, Color.white, 0.4f), 3.0f, 0.22f, -side);
        }

        // El tajo de una hazaña: el color del arco dice qué técnica la firmó.
        public static void VisualHazaña(Player p, Character target, Estilo estilo) {
            if (p == null || target == null || !MTEspadaPlugin.EfectosTajo.Value) return;
            Vector3 pos = target.GetCenterPoint();
            // A feat's arc follows the player's facing, not the direction to the target.
            Vector3 dir = p.transform.forward;
            Color c = estilo == Estilo.Norte ? Tecnicas.Norte
                : estilo == Estilo.Agua ? Tecnicas.Agua : Tajo.Supersonica;
            TrazoArma.Realzar(p, c, Estilos.Rank(p, estilo));
            Tajo.SpawnAt(pos, dir, c, 2.2f, 0.22f, UnityEngine.Random.Range(-25f, 25f));
            EstiloVfx.Burst(p, estilo, pos);
        }
    }
}
