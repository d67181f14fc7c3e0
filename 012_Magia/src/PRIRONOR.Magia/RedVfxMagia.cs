using PRIRONOR.Core;

namespace PRIRONOR.Magia;

/// <summary>
/// Registra en la red los efectos visuales de los conjuros y lo que los acompaña
/// (carga y escala), para que los vean también los demás jugadores.
/// </summary>
public static class RedVfxMagia
{
    public static void Registrar()
    {
        RedVfx.RegistrarPlano(typeof(Particulas.Config));

        // This writes charge, then scale. LeerContexto must read them in the same order and count.
        RedVfx.EscribirContexto += z => { z.Write(Fx.ChargeMult); z.Write(Fx.ScaleOverride); };
        RedVfx.LeerContexto += z =>
        {
            // The local values are kept so RestaurarContexto can put them back after the received
            // effect is replayed.
            _carga = Fx.ChargeMult; _escala = Fx.ScaleOverride;
            Fx.ChargeMult = z.ReadSingle();
            Fx.ScaleOverride = z.ReadSingle();
        };
        RedVfx.RestaurarContexto += () => { Fx.ChargeMult = _carga; Fx.ScaleOverride = _escala; };

        // Un Visual solo se manda si su prefab existe y no es de red: los de red ya los
        // ve todo el mundo.
        RedVfx.Visual(typeof(Fx), nameof(Fx.Visual),
            (object[] a) => { var g = Fx.Prefab(a[0] as string); return g != null && g.GetComponent<ZNetView>() == null; });

        // Las partículas sueltas: cada una la crea su propio Activar.
        RedVfx.Visual(typeof(Particulas), nameof(Particulas.Spawn), null);
        RedVfx.Visual(typeof(Particulas), nameof(Particulas.Tierra), null);
        RedVfx.Visual(typeof(Particulas), nameof(Particulas.IceCage), null);
        // El FUEGO de todos los conjuros.
        foreach (var m in new[] { "Llamas", "Brasas", "Humo", "Estallido", "Columna", "Onda", "Destello", "SolNegroCarga" })
            RedVfx.Visual(typeof(FuegoVfx), m, null);
        // Y el resto: las MANOS de los conjuros, la LUZ de curar, el viento, las hojas,
        // la hoja cortante y la gravedad.
        foreach (var m in new[] { "HealHand", "Heal", "Electric", "Wind", "Leaves",
            "Blade", "Gravity", "GravityPoint", "GravedadBrillo", "GravityPull", "WindFeet" })
            RedVfx.Visual(typeof(Vfx), m, null);
        // Las LINEAS del viento y lo que levanta un santuario.
        RedVfx.Visual(typeof(VientoLineas), nameof(VientoLineas.Spawn), null);
        RedVfx.Visual(typeof(CupulaSantuario), nameof(CupulaSantuario.Crear), null);
        RedVfx.Visual(typeof(TotemSantuario), nameof(TotemSantuario.Crear), null);
        RedVfx.Visual(typeof(VientoLineas), nameof(VientoLineas.Anillo), null);
        // La PIEL DE PIEDRA, el MURO que emerge, las letras del recitado y el rayo.
        RedVfx.Visual(typeof(PielPiedraCapa), nameof(PielPiedraCapa.Mostrar), null);
        RedVfx.Visual(typeof(PielPiedraCapa), nameof(PielPiedraCapa.Romper), null);
        RedVfx.Visual(typeof(MuroEmerge), nameof(MuroEmerge.Subir), null);
        RedVfx.Visual(typeof(LetrasRecitado), nameof(LetrasRecitado.Mostrar), null);
        RedVfx.Visual(typeof(LetrasRecitado), nameof(LetrasRecitado.MostrarEn), null);
        RedVfx.Visual(typeof(RayoViajero), nameof(RayoViajero.Lanzar), null);
    }

    /// <summary>
    /// 1 is the neutral value for both charge and scale.
    /// </summary>
    private static float _carga = 1f, _escala = 1f;
}
