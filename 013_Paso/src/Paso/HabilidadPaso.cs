using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Interfaz;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Paso;

/// <summary>
/// DataPack Paso como dueño de su activación.
/// Sin prefab propio: el icono de slot sigue siendo el del core hasta el paso de los assets.
/// </summary>
public sealed class HabilidadPaso : Habilidad
{
    public static readonly HabilidadPaso Instancia = new();

    private PasoRules.Pago _pago = PasoRules.Pago.Toki;
    private int _nivel = 4;
    private HabilidadPaso()
    {
        Clave = "paso_toki";
        Activacion = Activacion.Disparar;
        Color = new Color(0.35f, 0.75f, 1f);
    }

    // Cansancio: Dashes en racha por ventana móvil. Cada uno encarece y alarga el siguiente;
    // al tercero el cuerpo se agota (no se cobra ni se activa).
    // Serie = seguidos de ESTE dash (1..3). Se fija en Cobrar.
    private int _serie;
    private int _seguidosAlUsar;
    /// <summary>
    /// Starts far in the past so the first dash after loading falls outside any fatigue window
    /// shorter than 999 s.
    /// </summary>
    private float _ultimoUso = -999f;
    private static int Seguidos() => PasoRules.Seguidos(UnityEngine.Time.time, Instancia._ultimoUso,
        Instancia._serie, MTPasoPlugin.CansancioVentana.Value);
    /// <summary>
    /// Level cost times the streak multiplier. With the 0.5 per-dash setting, a Lv 7 cost of 13.5
    /// becomes 20.25 on the second dash in a row.
    /// </summary>
    private static float CosteAhora(int nivel) => PasoController.Coste(nivel) *
        PasoRules.MultCoste(Seguidos(), MTPasoPlugin.CansancioCoste.Value);

    public override string Familia => "paso";
    public override string Nombre => Tr.Get("paso_name");
    public override string Descripcion => Tr.Get("paso_desc");
    public override Sprite Icono => null;

    public override bool Conoce(Player p) => p != null &&
        (Topes.Mk1(p) || ToukiRules.Level(p) >= 4);

    /// <summary>
    /// With no player, the base Lv 4 cost of 12 is reported, with no streak applied.
    /// </summary>
    public override float CosteToki(Player p) =>
        p != null ? CosteAhora(ToukiRules.Level(p)) : PasoController.Coste(4);

    protected override string TextoEspera(int segundos) => Tr.Get("paso_cooldown", segundos);
    // Sin aviso en el chat: la barra del HUD y el mensaje de alcance ya lo cuentan.
    protected override string AvisoEspera(int segundos) => null;

    protected override bool Requisitos(Player p)
    {
        if (!Conoce(p)) { Avisar(p, Tr.Get("paso_need_toki_level_4")); return false; }
        // Agotado por la racha: no se cobra ni se activa hasta que pase la ventana.
        if (PasoRules.Agotado(Seguidos(), MTPasoPlugin.CansancioMax.Value))
        {
            // Seconds left until the window since the last dash runs out; the Max keeps the
            // message at 1 s or more.
            float libre = MTPasoPlugin.CansancioVentana.Value - (UnityEngine.Time.time - _ultimoUso);
            Avisar(p, Tr.Get("paso_exhausted", Mathf.CeilToInt(Mathf.Max(1f, libre))));
            return false;
        }
        // p is non-null here because Conoce already returned true for it.
        return PasoController.Instance != null && !PasoController.Activo &&
               !p.IsAttached() && !p.IsTeleporting() &&
               Campos.Cuerpo(p) != null && !Movilidad.AvisarSiBloqueada(p);
    }

    // Un dash por salto: en el aire solo si aún no se usó.
    protected override bool PuedeAhora(Player p) => PasoController.Instance.PuedeEnAire(p);

    protected override bool QueCobrar(Player p, out CosteRules.Pago pago, out string porque)
    {
        pago = default; porque = null;
        bool mk1 = Topes.Mk1(p);
        float costeNivel = CosteAhora(ToukiRules.Level(p));
        // Con toki se consume un segundo/punto (el coste del nivel, ya crece con él); sin
        // manto y sin MK-I se paga la variante de fuerza: estamina x2 (MTPasoPlugin.SinManto).
        bool toki = !mk1 && Manto.Active &&
                    Manto.Charge >= costeNivel * Manto.CostMultiplier(p);
        // Stamina is only considered when the mantle cannot pay, and it costs twice the level
        // cost.
        bool estam = !mk1 && !toki && MTPasoPlugin.SinManto.Value &&
                     p.HaveStamina(costeNivel * 2f);
        // Mk-I va aparte: hay que decidir aquí cuál de los tres pagos se usa.
        PasoRules.Pago elegido = PasoRules.Elegir(mk1, Manto.Active, toki, p.GetEitr() >= 15f, estam);
        if (elegido == PasoRules.Pago.Ninguno)
        {
            // Sin manto y sin la variante de estamina se pide encenderlo; si no, falta fuerza.
            porque = Tr.Get(!mk1 && !Manto.Active && !MTPasoPlugin.SinManto.Value
                ? "paso_activate_toki_mantle_f1" : "paso_no_strength");
            return false;
        }
        // Stamina is encoded as neither flag set; Cobrar decodes it the same way, so both must
        // stay in step.
        pago = new CosteRules.Pago { Toki = elegido == PasoRules.Pago.Toki, Mana = elegido == PasoRules.Pago.Mk1 };
        return true;
    }

    protected override void Cobrar(Player p, CosteRules.Pago pago)
    {
        _nivel = ToukiRules.Level(p);
        _pago = pago.Mana ? PasoRules.Pago.Mk1 : pago.Toki ? PasoRules.Pago.Toki : PasoRules.Pago.Estamina;
        // Cost and streak are read before _ultimoUso moves, so they match what QueCobrar checked.
        // Moving the timestamp first would make every dash look like a repeat.
        float costeNivel = CosteAhora(_nivel);
        // La serie se fija al pagar: este dash es el N-ésimo (1..3); la racha vuelve a cero con la ventana.
        _seguidosAlUsar = Seguidos();
        _serie = _seguidosAlUsar + 1;
        _ultimoUso = UnityEngine.Time.time;
        // MK-I always pays a flat 15 eitr, whatever the level or streak.
        if (_pago == PasoRules.Pago.Mk1) { p.UseEitr(15f); return; }
        if (_pago == PasoRules.Pago.Toki) Manto.Spend(p, costeNivel, true);
        else p.UseStamina(costeNivel * 2f); // variante de fuerza
    }

    public override float EnfriamientoPara(Player p)
    {
        // El enfriamiento arranca al terminar el dash y dura lo que marca el
        // nivel de toki en ese momento (15 s en Lv 4, 10 s en Lv 10, lineal entre medias).
        if (p == null) return 0f;
        // Uses the level fixed in Cobrar, not the player's current level.
        int l = _nivel;
        float duracion = PasoController.DuracionDe(l, _pago);
        if (_pago == PasoRules.Pago.Mk1) return duracion + PasoController.EnfriamientoMk1;
        float espera = PasoController.EsperaDe(l);
        // Tōki 7: pasar corriendo hacia un enemigo a menos de 15 m (~1 s andando) acota la espera.
        if (l >= 7 && PasoController.EnemigoDelante(p, p.transform.position, PasoController.Direccion(p)))
            espera *= MTPasoPlugin.RompeDistancia.Value;
        // Cada Dash seguido alarga la espera (+5 s por defecto). Se lee tras pagar: el actual ya contó.
        float extra = PasoRules.EsperaExtra(_seguidosAlUsar, MTPasoPlugin.CansancioEspera.Value);
        // Counted from the dash start, so the dash itself is included. A Lv 4 mantle first dash
        // gives 0.8 + 15 + 0 = 15.8 s. Lv 7 with an enemy ahead gives 2.15 + 12.5 × 0.7 = 10.9 s.
        return duracion + espera + extra;
    }

    protected override void AlPagar(Player p, bool conToki)
    {
        // Entrenamiento del dominio (S2.1): efectivo, caro de subir (nunca por automatismo).
        if (conToki) Manto.TrainDominio(p, 1f);
    }

    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        // El pago y el nivel se fijaron en Cobrar.
        PasoController.Instance?.Dash(p, _nivel, _pago);
    }
}
