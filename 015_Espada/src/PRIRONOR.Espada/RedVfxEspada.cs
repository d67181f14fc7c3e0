/*
 * Registers the sword's visual methods with RedVfx so their calls are also played on the other
 * clients. It includes the DefTecnica type through RegistrarPlano and many static effect methods.
 * Methods are named with nameof, so renaming one breaks the build instead of silently dropping its
 * registration. The list also covers helpers from other classes used here, such as ArcoVfx,
 * EstiloVfx and EfectoJefe.
 */
using PRIRONOR.Core;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Registra en la red los métodos visuales de Espada, para que se reproduzcan
    /// también en los demás clientes.
    /// </summary>
    public static class RedVfxEspada
    {
        public static void Registrar()
        {
            RedVfx.RegistrarPlano(typeof(DefTecnica));
            RedVfx.Visual(typeof(SonidoHabilidad), nameof(SonidoHabilidad.Reproducir));
            RedVfx.Visual(typeof(PosturasVfx), nameof(PosturasVfx.Activar));
            RedVfx.Visual(typeof(RecuperacionVfx), nameof(RecuperacionVfx.Brotar));
            RedVfx.Visual(typeof(OlaCircular), nameof(OlaCircular.Barrido));
            // Only these four EfectosElementales methods are registered; any other method of that
            // class is not.
            foreach (string e in new[] { nameof(EfectosElementales.Cienaga), nameof(EfectosElementales.Trueno),
                nameof(EfectosElementales.Hielo), nameof(EfectosElementales.Ira) })
                RedVfx.Visual(typeof(EfectosElementales), e);

            // These two launch methods are registered with Golpe listed under ignorar, unlike the
            // other registrations.
            RedVfx.Visual(typeof(TajoVolador), nameof(TajoVolador.Lanzar), ignorar: new[] { typeof(Golpe) });
            RedVfx.Visual(typeof(CorteSupersonico), nameof(CorteSupersonico.LanzarDesde), ignorar: new[] { typeof(Golpe) });
            // Eight TajoAnillo methods, including Onda and Cupula, which AplicarPostura and
            // PosturasVfx call.
            foreach (string a in new[] { nameof(TajoAnillo.Lanzar), nameof(TajoAnillo.Cupula), nameof(TajoAnillo.Estocada),
                nameof(TajoAnillo.Danza), nameof(TajoAnillo.Tormenta), nameof(TajoAnillo.HechizoCortado),
                nameof(TajoAnillo.CorteHechizo), nameof(TajoAnillo.Onda) })
                RedVfx.Visual(typeof(TajoAnillo), a);
            foreach (string t in new[] { nameof(TrazosViento.Abanico), nameof(TrazosViento.Rizos), nameof(TrazosViento.Giro) })
                RedVfx.Visual(typeof(TrazosViento), t);
            // Both Tajo spawn variants are registered separately.
            RedVfx.Visual(typeof(Tajo), nameof(Tajo.Spawn));
            RedVfx.Visual(typeof(Tajo), nameof(Tajo.SpawnAt));

            RedVfx.Visual(typeof(EstiloVfx), nameof(EstiloVfx.Burst));
            RedVfx.Visual(typeof(EfectoJefe), nameof(EfectoJefe.Copia));
            foreach (string n in new[] { nameof(ArcoVfx.Perforante), nameof(ArcoVfx.FlechaDios), nameof(ArcoVfx.Lluvia),
                nameof(ArcoVfx.Ataduras), nameof(ArcoVfx.HumoColor) })
                RedVfx.Visual(typeof(ArcoVfx), n);
            // These are the PasivasNuevasVfx routines PosturasVfx uses, plus Gotas.
            foreach (string p in new[] { nameof(PasivasNuevasVfx.PasoViento), nameof(PasivasNuevasVfx.Corte),
                nameof(PasivasNuevasVfx.Gotas), nameof(PasivasNuevasVfx.Chispas), nameof(PasivasNuevasVfx.Corriente),
                nameof(PasivasNuevasVfx.RupturaMana), nameof(PasivasNuevasVfx.Llamas) })
                RedVfx.Visual(typeof(PasivasNuevasVfx), p);
        }
    }
}
