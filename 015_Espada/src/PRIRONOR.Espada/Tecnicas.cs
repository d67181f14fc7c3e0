using System.Collections.Generic;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Touki;
using UnityEngine;
using Tr = PRIRONOR.Core.I18n.Tr;

namespace PRIRONOR.Espada;

/// <summary>
/// Una técnica del árbol: familia Habilidad del Núcleo.
/// </summary>
public class DefTecnica : Habilidad
{
    public Tecnica Id;
    public Estilo Estilo;
    public int Rango;
    public bool SoloEspada; // only swords
    public Forma Forma;

    public float Dano;        // multiplicador sobre el arma
    public float Alcance;     // m de vuelo o radio de área
    public float Ancho;       // m del tajo volador
    public float Velocidad;   // m/s del tajo
    public float Tambaleo;
    public float Empuje;
    public float Arco;        // grados laterales del tajo o el anillo
    public bool Cupula;       // anillo aéreo que acota arriba y abajo

    private const float AbajoExtra = 4f; // margen bajo el centro de la cúpula

    public int Postura;
    public float EsperaPasiva;
    public int Marca;
    public float MarcaTick;
    public float MarcaPorDano;

    public override string Familia => "tecnica";
    public override string Nombre => Tr.Get("espada_tech_" + Clave);
    public override Sprite Icono => MTEspadaPlugin.Icon("tecnica_" + Clave);
    public override string Descripcion => Tr.Get("espada_tech_" + Clave + "_d");
    public override string Detalle(Player p)
        => Tr.Get("diario_tech_cost_value", Estamina, Enfriamiento);
    public override bool Conoce(Player p) => Tecnicas.Conoce(p, this);
    public override bool ValeCon(Player p) => Tecnicas.ArmaValida(p, this);

    // Comprobaciones exclusivas de la técnica directa, después del contrato común.
    protected override bool Requisitos(Player p)
    {
        // Rank is checked before the weapon, and only the first failed check is shown to the
        // player.
        string aviso = !Conoce(p) ? Tr.Get("espada_tech_need_rank", Estilos.RankNames[Rango], Estilos.Name(Estilo))
             : !ValeCon(p) ? TextoSinArma()
               : null;
        if (aviso == null) return true;
        Avisar(p, aviso);
        return false;
    }

    protected override string TextoEspera(int segundos) => Tr.Get("espada_tech_cooldown", Nombre, segundos);
    protected override string TextoSinEstamina() => Tr.Get("espada_tech_no_stamina");
    protected override string TextoSinManto() => Tr.Get("espada_tech_need_mantle", Nombre);
    protected override string TextoSinArma() => Tr.Get(SoloEspada ? "espada_tech_need_sword" : "espada_tech_need_weapon");
    protected override string TextoCargada(bool conBotonCentral)
        => Tr.Get(conBotonCentral ? "espada_tech_charged_thrust" : "espada_tech_charged", Nombre);
    protected override string TextoDescargada() => Tr.Get("espada_tech_uncharged", Nombre);

    protected override void AlPagar(Player p, bool conToki)
    {
        // Toki training gives 0.5 for a direct technique, against 0.3 for a posture.
        if (conToki) Manto.TrainDominio(p, 0.5f);
        Maestria.Train(p, Estilo, 2);
    }

    // Suelta la técnica tras un breve retraso.
    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        // This is stamped when the cast is requested, before the delay, and also when no
        // controller exists to run the release.
        Tecnicas.UltimoUso = Time.time;
        // Without a controller instance the technique is never released.
        if (TecnicasController.Instance != null)
            TecnicasController.Instance.StartCoroutine(Soltar(p, conToki));
    }

    // Tiempo entre el aviso y la técnica.
    protected virtual float Retraso => 0.14f;

    private IEnumerator<YieldInstruction> Soltar(Player p, bool conToki)
    {
        yield return new WaitForSeconds(Retraso);
        // The release comes after a delay, so the player may have died, disconnected or stopped
        // being the local player in the meantime. Only the local player executes it.
        if (p == null || p.IsDead() || p != Player.m_localPlayer) yield break;
        Ejecutar(p, conToki, 1f, false);
    }

    // El eco ejecuta la misma técnica a menor alcance.
    public virtual void Ejecutar(Player p, bool conToki, float escala, bool eco, bool embestir = false)
    {
        var weapon = p.GetCurrentWeapon();
        if (weapon == null) return;

        int rango = Estilos.Rank(p, Estilo);
        // Worked example for Tajo de Aire (Dano 0.55, Rango 1) at rank 3 with Toki: 0.55 × (1 +
        // 0.06 × 2) × 1.25 = 0.77. Ranks at or below Rango add nothing, and the echo scales it
        // through escala.
        float danoArma = Dano * escala * (1f + 0.06f * Mathf.Max(0, rango - Rango)) * (conToki ? 1.25f : 1f);
        var damage = weapon.GetDamage();
        // Skill can lower damage but never raise it. The factor runs from 0.6 at skill factor 0 to
        // 1.0 at skill factor 1, so at 0.5 it is 0.8.
        damage.Modify(danoArma * (0.6f + 0.4f * p.GetSkillFactor(weapon.m_shared.m_skillType)));

        var golpe = new Golpe
        {
            Atacante = p, Dano = damage, Skill = weapon.m_shared.m_skillType,
            Empuje = Empuje, Tambaleo = Tambaleo, Herramienta = weapon.m_shared.m_toolTier,
            TecnicaId = Id
        };

        // Solo el lanzamiento directo abre su ventana de postura.
        if (!eco) SE_Tecnicas.AplicarPostura(p, Id);

        if (Forma == Forma.Vuelo)
        {
            // Range grows 0.5 m per rank above Rango, before the Toki and echo factors. Example:
            // Tajo de Aire (7 m) at rank 3 with Toki gives (7 + 1) × 1.3 = 10.4 m, and 8.32 m as
            // an echo.
            float alcance = (Alcance + 0.5f * Mathf.Max(0, rango - Rango)) * (conToki ? 1.3f : 1f) * (eco ? 0.8f : 1f);
            Vector3 look = p.GetLookDir();
            // The vertical part is clamped before normalizing, so the slash cannot fly straight up
            // or down. After normalizing, the real angle limit depends on how much horizontal look
            // there is.
            Vector3 dir = new Vector3(look.x, Mathf.Clamp(look.y, -0.35f, 0.9f), look.z).normalized;
            // Sale a la altura del pecho, un poco por delante del cuerpo.
            Vector3 origen = p.transform.position + Vector3.up * 1.1f + p.transform.forward * 0.6f;
            Volar(p, golpe, origen, dir, alcance, conToki, eco, embestir);
        }
        else
        {
            // Example: Remolino del Norte (3.2 m) at its own rank, with skill factor 0.5 and no
            // Toki, gives 3.2 × 1.15 = 3.68 m. With Toki it is 4.416 m.
            float radio = Alcance * (1f + 0.1f * Mathf.Max(0, rango - Rango) + 0.3f * p.GetSkillFactor(weapon.m_shared.m_skillType)) * (conToki ? 1.2f : 1f) * (eco ? 0.85f : 1f);
            // Echoes always hit with a single ring, even for techniques with several pulses.
            if (Pulsos > 1 && !eco) p.StartCoroutine(Oleadas(p, golpe, radio, conToki));
            else Anillo(p, golpe, radio, conToki);
        }
    }

    // Marca causada por esta técnica: una sola aplicación reinicia su tiempo.
    public virtual void Marcar(Character c, float danoArma)
    {
        // A Marca of 0 means the technique leaves no mark.
        if (Marca == 0 || c == null) return;
        var seMan = c.GetSEMan();
        var se = seMan?.AddStatusEffect(Marca, true);
        // El daño periódico sigue al arma empleada y se fija en la última aplicación.
        if (MarcaTick > 0f && se is IDanoPorTick t)
            t.DanoTick = Mathf.Max(MarcaTick, danoArma * MarcaPorDano);
    }

    // Cada familia crea su proyectil aquí; el resto hereda el contrato común.
    protected virtual void Volar(Player p, Golpe golpe, Vector3 origen, Vector3 dir, float alcance, bool conToki, bool eco, bool embestir)
    {
        TajoVolador.Lanzar(golpe, this, origen, dir, alcance, conToki);
    }

    // Cada familia decide el cuerpo visual de su área.
    protected virtual void DibujarAnillo(Player p, Vector3 centro, float radio, bool conToki)
    {
        TajoAnillo.Lanzar(p, this, radio, conToki);
    }

    // Daña a los hostiles dentro del radio (anillo plano o esfera con cúpula).
    private void Anillo(Player p, Golpe golpe, float radio, bool conToki)
    {
        // The ring centre sits 1 m above the feet. The visual and the dome break both use this
        // same point.
        Vector3 centro = p.transform.position + Vector3.up * 1f;
        DibujarAnillo(p, centro, radio, conToki);
        // Breaking reaches 1 m beyond the damage radius.
        if (Cupula) EcoTecnica.RomperEnRadio(p, centro, radio + 1f, Color);
        // A flat ring accepts targets up to 2.5 m above or below the feet. A dome uses its own
        // radius as the height limit.
        float altura = Cupula ? radio : 2.5f;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!Maestria.Hostile(p, c)) continue;
            if (Cupula)
            {
                // Cúpula 3D: mide el punto medio del cuerpo (no sus pies, que
                // marcan el suelo), con su radio físico y el de la técnica.
                Vector3 v = c.GetCenterPoint() - centro;
                float mr = radio + c.GetRadius();
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                // Horizontal test first. The body radius is added so large creatures are hit at
                // the edge.
                if (flat.sqrMagnitude > mr * mr) continue;
                // Vertical window of the dome. With radius 5 and body radius 0.5, it reaches 5.5 m
                // up and 9.5 m down, because of AbajoExtra.
                if (v.y > mr || v.y < -(mr + AbajoExtra)) continue;
                // Below 0.1 m of horizontal offset the direction is unreliable, so the push uses
                // the player's facing instead.
                golpe.Aplicar(c, c.GetCenterPoint(), flat.sqrMagnitude > 0.01f ? flat.normalized : p.transform.forward);
            }
            else
            {
                // The flat ring measures from feet to feet, not from the raised centre used by the
                // dome.
                Vector3 v = c.transform.position - p.transform.position;
                Vector3 flat = new Vector3(v.x, 0f, v.z);
                if (flat.sqrMagnitude > (radio + c.GetRadius()) * (radio + c.GetRadius())) continue;
                if (Mathf.Abs(v.y) > altura) continue;
                golpe.Aplicar(c, c.GetCenterPoint(), flat.sqrMagnitude > 0.01f ? flat.normalized : p.transform.forward);
            }
        }
    }

    // Oleadas: el anillo se expande pulso a pulso.
    private IEnumerator<YieldInstruction> Oleadas(Player p, Golpe golpe, float radio, bool conToki)
    {
        for (int i = 0; i < Pulsos; i++)
        {
            // Pulses stop as soon as the player is gone or dead.
            if (p == null || p.IsDead()) yield break;
            // Each pulse grows by 20% of the base radius: 1.0, 1.2, 1.4… Pulses run 0.3 s apart.
            // The same Golpe is reused, so a target inside several pulses is hit once per pulse.
            Anillo(p, golpe, radio * (1f + 0.2f * i), conToki);
            yield return new WaitForSeconds(0.3f);
        }
    }

    /// <summary>
    /// With the default of 1 the technique always resolves as a single ring.
    /// </summary>
    public int Pulsos = 1;

}

/// <summary>Postura: se activa y abre una ventana de potenciación.</summary>
public class DefPostura : DefTecnica
{
    public DefPostura()
    {
        // EsPostura identifies postures by this activation set in the constructor, not by type.
        Activacion = Activacion.Postura;
    }

    public override string Detalle(Player p)
        => Tr.Get("espada_posture_cost", Estamina, Duracion, Enfriamiento);

    protected override void AlPagar(Player p, bool conToki)
    {
        if (conToki) Manto.TrainDominio(p, 0.3f);
        Maestria.Train(p, Estilo, 2);
    }

    /// <summary>
    /// A posture applies at once, with no delay or coroutine, and does not update
    /// Tecnicas.UltimoUso.
    /// </summary>
    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        SE_Tecnicas.AplicarPostura(p, Id);
        PosturasVfx.Activar(p.GetCenterPoint(), p.transform.forward, (int)Id, Color);
        p.Message(MessageHud.MessageType.TopLeft, Tr.Get("espada_posture_on", Nombre, Mathf.RoundToInt(Duracion)));
    }
}

public static class Tecnicas
{
    public static readonly Color Celeste = new Color(0.45f, 0.85f, 1f);
    public static readonly Color Agua = new Color(0.03f, 0.38f, 1f); // azul marino de corriente
    public static readonly Color Norte = new Color(0.7f, 1f, 0.85f);
    public static readonly Color Oro = new Color(1f, 0.86f, 0.45f);
    public static readonly Color LunaAzul = new Color(0.6f, 0.75f, 1f);
    public static readonly Color TormentaAzul = new Color(0.35f, 0.6f, 1f);

    /// <summary>Técnicas ofensivas del árbol.</summary>
    public static readonly DefTecnica[] Todas =
    {
        // === Espadas, rango 1: un tajo volador, atado a la postura del viento. ===
        new DefTecnica {
            Id = Tecnica.TajoAire, Estilo = Estilo.Espada, Rango = 1, SoloEspada = true,
            Forma = Forma.Vuelo, Estamina = 16f, Toki = 8f, Enfriamiento = 5f,
            Dano = 0.55f, Alcance = 7f, Ancho = 1.6f, Velocidad = 24f,
            Tambaleo = 1f, Empuje = 10f, Arco = 130f, Color = Celeste, Clave = "air_slash",
            Postura = SE_PosturaViento.Hash, EsperaPasiva = 4f,
            Marca = SE_Desgarrado.Hash, MarcaTick = 3f, MarcaPorDano = 0.08f,
        },

        // === Espadas, rango 2. ===
        new TecnicaEstocada {
            Id = Tecnica.EstocadaViento, Estilo = Estilo.Espada, Rango = 2, SoloEspada = true,
            Forma = Forma.Vuelo, Estamina = 18f, Toki = 10f, Enfriamiento = 7f,
            Dano = 0.9f, Alcance = 10f, Ancho = 0.7f, Velocidad = 45f,
            Tambaleo = 1.2f, Empuje = 12f, Arco = 25f, Color = Celeste, Clave = "wind_thrust",
            Postura = SE_PosturaEstocada.Hash, EsperaPasiva = 3f,
            Marca = SE_Desgarrado.Hash, MarcaTick = 3f, MarcaPorDano = 0.08f,
        },

        // === Norte, rango 2. Cúpula 3D: corta también hacia arriba y abajo. ===
        new TecnicaRemolino {
            Id = Tecnica.RemolinoNorte, Estilo = Estilo.Norte, Rango = 2, Forma = Forma.Anillo, Cupula = true,
            Estamina = 22f, Toki = 10f, Enfriamiento = 15f,
            Dano = 0.8f, Alcance = 3.2f, Tambaleo = 2.5f, Empuje = 25f, Arco = 300f,
            Color = Norte, Clave = "north_whirl", Postura = SE_PosturaNorte.Hash,
            EsperaPasiva = 8f, Marca = SE_Desorientado.Hash,
        },

        // === Espadas, rango 2. ===
        new TecnicaIai {
            Id = Tecnica.Iai, Estilo = Estilo.Espada, Rango = 2, SoloEspada = true,
            Forma = Forma.Vuelo, Estamina = 18f, Toki = 10f, Enfriamiento = 9f,
            Dano = 0.9f, Alcance = 6f, Ancho = 1f, Velocidad = 80f,
            Tambaleo = 2f, Empuje = 10f, Arco = 20f, Color = new Color(1f, 0.95f, 0.8f), Clave = "iai",
        },

        // === Espadas, rango 3. ===
        new TecnicaSupersonica {
            Id = Tecnica.Supersonica, Estilo = Estilo.Espada, Rango = 3, SoloEspada = true,
            Forma = Forma.Vuelo, Estamina = 24f, Toki = 15f, Enfriamiento = 11f,
            Dano = 1.1f, Alcance = 22f, Ancho = 1.2f, Velocidad = 55f,
            Tambaleo = 1.5f, Empuje = 15f, Arco = 110f, Color = Celeste, Clave = "supersonic",
            Postura = SE_PosturaSupersonica.Hash, Marca = SE_Concusion.Hash,
        },

        // === Espadas, rango 3: atada a su postura. ===
        new TecnicaCorteHechizo {
            Id = Tecnica.CorteHechizo, Estilo = Estilo.Espada, Rango = 3, SoloEspada = true,
            Forma = Forma.Vuelo, Estamina = 20f, Toki = 12f, Enfriamiento = 24f,
            Dano = 0.7f, Alcance = 12f, Ancho = 1.4f, Velocidad = 60f,
            Tambaleo = 4f, Empuje = 15f, Arco = 120f, Color = new Color(0.8f, 0.7f, 1f), Clave = "spell_cut",
            Postura = SE_PosturaCorteHechizo.Hash, EsperaPasiva = 6f,
            Marca = SE_Concusion.Hash,
        },
        // === Agua, rango 3: atada a la postura del agua. ===
        new TecnicaCorteRio {
            Id = Tecnica.CorteRio, Estilo = Estilo.Agua, Rango = 3, Forma = Forma.Anillo,
            Estamina = 24f, Toki = 12f, Enfriamiento = 14f,
            Dano = 0.7f, Alcance = 4f, Tambaleo = 2f, Empuje = 40f, Arco = 300f,
            Color = Agua, Clave = "river_cut", Postura = SE_PosturaAgua.Hash,
            EsperaPasiva = 5f, Marca = SE_Torrente.Hash,
        },

        // === Espadas, rango 4 ===
        new TecnicaLuna {
            Id = Tecnica.LunaCreciente, Estilo = Estilo.Espada, Rango = 4, SoloEspada = true,
            Forma = Forma.Vuelo, Estamina = 30f, Toki = 20f, Enfriamiento = 18f,
            Dano = 0.85f, Alcance = 10f, Ancho = 4.2f, Velocidad = 18f,
            Tambaleo = 3f, Empuje = 30f, Arco = 170f, Color = LunaAzul, Clave = "crescent_moon",
            Postura = SE_PosturaLuna.Hash,
            Marca = SE_HendiduraLunar.Hash, MarcaTick = 6f, MarcaPorDano = 0.14f,
        },
        new TecnicaDanza {
            Id = Tecnica.DanzaCorriente, Estilo = Estilo.Agua, Rango = 4, Forma = Forma.Anillo,
            Estamina = 28f, Toki = 15f, Enfriamiento = 16f,
            Dano = 0.9f, Alcance = 4.5f, Tambaleo = 1.5f, Empuje = 20f, Arco = 300f,
            Color = Agua, Clave = "current_dance", Postura = SE_PosturaCorriente.Hash,
            EsperaPasiva = 5f, Marca = SE_Torrente.Hash,
        },

        // === Norte, rango 5 ===
        new TecnicaTormenta {
            Id = Tecnica.TormentaAcero, Estilo = Estilo.Norte, Rango = 5, Forma = Forma.Anillo, Cupula = true,
            Estamina = 34f, Toki = 22f, Enfriamiento = 22f,
            Dano = 1f, Alcance = 5f, Tambaleo = 2.5f, Empuje = 30f, Arco = 300f,
            Color = TormentaAzul, Clave = "steel_storm", Postura = SE_PosturaTormenta.Hash,
            EsperaPasiva = 12f, Marca = SE_Desorientado.Hash,
        },

        // === Espadas, rango 6. ===
        new TecnicaLuzLarga {
            Id = Tecnica.LuzLarga, Estilo = Estilo.Espada, Rango = 6, SoloEspada = true,
            ModoToki = ModoToki.Obligatorio, Forma = Forma.Vuelo, Estamina = 38f, Toki = 40f, Enfriamiento = 45f,
            Dano = 2.4f, Alcance = 22f, Ancho = 1f, Velocidad = 160f,
            Tambaleo = 4f, Empuje = 20f, Arco = 90f, Color = Oro, Clave = "long_sword_light",
            Postura = SE_PosturaLuz.Hash, EsperaPasiva = 10f,
            Marca = SE_CegueraRadiante.Hash, MarcaTick = 10f, MarcaPorDano = 0.2f,
        },

        // === Norte, rango 3. ===
        new TecnicaPunoCienaga {
            Id = Tecnica.PunoCienaga, Estilo = Estilo.Norte, Rango = 3, Forma = Forma.Anillo,
            Estamina = 24f, Toki = 12f, Enfriamiento = 14f,
            Dano = 0.7f, Alcance = 3f, Tambaleo = 2f, Empuje = 20f, Arco = 300f,
            Color = new Color(0.55f, 0.75f, 0.2f), Clave = "puno_cienaga",
        },

        // === Espadas, rango 6. ===
        new TecnicaJuicioTrueno {
            Id = Tecnica.JuicioTrueno, Estilo = Estilo.Espada, Rango = 6, SoloEspada = true,
            Forma = Forma.Vuelo, Estamina = 36f, Toki = 30f, Enfriamiento = 30f,
            Dano = 1.4f, Alcance = 16f, Ancho = 1.6f, Velocidad = 50f,
            Tambaleo = 3f, Empuje = 15f, Arco = 120f, Color = new Color(0.4f, 0.7f, 1f), Clave = "juicio_trueno",
        },
        // === Agua, rango 6. ===
        new TecnicaMareaHelada {
            Id = Tecnica.MareaHelada, Estilo = Estilo.Agua, Rango = 6, Forma = Forma.Anillo,
            Estamina = 34f, Toki = 25f, Enfriamiento = 28f,
            Dano = 1f, Alcance = 5f, Tambaleo = 2.5f, Empuje = 25f, Arco = 300f,
            Color = new Color(0.7f, 0.9f, 1f), Clave = "marea_helada",
        },
        // === Norte, rango 6. ===
        new TecnicaIraNorte {
            Id = Tecnica.IraNorte, Estilo = Estilo.Norte, Rango = 6, Forma = Forma.Anillo,
            Estamina = 38f, Toki = 30f, Enfriamiento = 30f,
            Dano = 1.3f, Alcance = 5.5f, Tambaleo = 4f, Empuje = 35f, Arco = 300f,
            Color = new Color(0.3f, 0.9f, 0.4f), Clave = "ira_norte",
        },
    };

    /// <summary>Posturas que se activan y se mantienen por su tiempo.</summary>
    public static readonly DefTecnica[] SoloPasivas =
    {
        new DefPostura { Id = Tecnica.PasoViento,        Estilo = Estilo.Espada, Rango = 2, Color = new Color(0.56f, 0.89f, 1f),  Clave = "wind_step",   Estamina = 10f, Toki = 5f,  Enfriamiento = 40f, Duracion = 20f, Postura = SE_PasoViento.Hash,        EsperaPasiva = 6f },
        new DefPostura { Id = Tecnica.FiloSangrante,     Estilo = Estilo.Norte,  Rango = 3, Color = new Color(0.85f, 0.08f, 0.15f), Clave = "bleeding_edge", Estamina = 12f, Toki = 8f,  Enfriamiento = 40f, Duracion = 20f, Postura = SE_FiloSangrante.Hash,     EsperaPasiva = 8f },
        new DefPostura { Id = Tecnica.GuardiaHierro,     Estilo = Estilo.Agua,   Rango = 2, Color = new Color(0.95f, 0.78f, 0.4f), Clave = "iron_guard",   Estamina = 10f, Toki = 5f,  Enfriamiento = 40f, Duracion = 20f, Postura = SE_GuardiaHierro.Hash,     EsperaPasiva = 6f },
        new DefPostura { Id = Tecnica.Nagare,            Estilo = Estilo.Agua,   Rango = 3, Color = new Color(0.25f, 0.55f, 1f),  Clave = "flow",        Estamina = 12f, Toki = 8f,  Enfriamiento = 40f, Duracion = 20f, Postura = SE_Nagare.Hash,            EsperaPasiva = 5f },
        new DefPostura { Id = Tecnica.RupturaMana,       Estilo = Estilo.Espada, Rango = 3, Color = new Color(0.61f, 0.42f, 1f), Clave = "mana_break",  Estamina = 12f, Toki = 8f,  Enfriamiento = 45f, Duracion = 20f, Postura = SE_RupturaMana.Hash,       EsperaPasiva = 6f },
        new DefPostura { Id = Tecnica.LuchaDesesperada,  Estilo = Estilo.Norte,  Rango = 2, Color = new Color(1f, 0.48f, 0.1f),  Clave = "last_stand",  Estamina = 10f, Toki = 5f,  Enfriamiento = 60f, Duracion = 20f, Postura = SE_LuchaDesesperada.Hash },
        new DefPostura { Id = Tecnica.GolpeCerteo,       Estilo = Estilo.Espada, Rango = 2, Color = new Color(0.9f, 0.95f, 1f),   Clave = "true_strike", Estamina = 10f, Toki = 5f,  Enfriamiento = 35f, Duracion = 15f, Postura = SE_GolpeCerteo.Hash },
        new DefPostura { Id = Tecnica.FiloAcero,         Estilo = Estilo.Norte,  Rango = 3, Color = new Color(0.7f, 0.75f, 0.85f), Clave = "steel_edge",  Estamina = 12f, Toki = 8f,  Enfriamiento = 40f, Duracion = 20f, Postura = SE_FiloAcero.Hash },
    };

    // Contrato y bucle común en PRIRONOR.Core.Habilidades; este archivo guarda
    // el repertorio de espadas y su motor.

    public static bool EsPostura(DefTecnica d) => d != null && d.Activacion == Activacion.Postura;

    /// <summary>Técnicas del árbol (ofensivas + pasivas), para las búsquedas por clave o hash.</summary>
    public static IEnumerable<DefTecnica> Usables()
    {
        // Offensive techniques come first, then passives. ConPostura keeps this order.
        foreach (var d in Todas) yield return d;
        foreach (var d in SoloPasivas) yield return d;
    }

    /// <summary>Definición por clave de técnica (de las ofensivas o las pasivas).</summary>
    public static DefTecnica Def(Tecnica t)
        => System.Array.Find(Todas, d => d.Id == t) ?? System.Array.Find(SoloPasivas, d => d.Id == t);

    /// <summary>
    /// Built on first use and never rebuilt. Later changes to Postura in the definitions are not
    /// reflected.
    /// </summary>
    private static DefTecnica[] _conPostura;
    /// <summary>Técnicas que abren una postura, para consultar sus bonos.</summary>
    public static DefTecnica[] ConPostura
        => _conPostura ?? (_conPostura = new System.Collections.Generic.List<DefTecnica>(Usables())
            .FindAll(d => d.Postura != 0).ToArray());

    /// <summary>Si el jugador ya tiene rango para la técnica.</summary>
    public static bool Conoce(Player p, DefTecnica d)
        => p != null && Estilos.Rank(p, d.Estilo) >= d.Rango;

    // ======== Atajos personalizables (9 casillas) ========
    public const int Atajos = 9;
    private const string KeyAtajos = "PRIRONOR.Espada.Atajos";

    /// <summary>Lo que hay en cada casilla (Tecnica.Ninguna si no hay nada).</summary>
    public static Tecnica[] Atajo(Player p)
    {
        // Slots that are missing, unparsable or not a defined Tecnica keep the enum's default
        // value. Entries beyond the ninth are ignored.
        var a = new Tecnica[Atajos];
        if (p != null && p.m_customData.TryGetValue(KeyAtajos, out string v))
        {
            var partes = v.Split(',');
            for (int i = 0; i < Atajos && i < partes.Length; i++)
                if (int.TryParse(partes[i], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int n)
                    && System.Enum.IsDefined(typeof(Tecnica), n))
                    a[i] = (Tecnica)n;
        }
        return a;
    }

    /// <summary>
    /// slots must hold at least Atajos entries.
    /// </summary>
    private static void Guardar(Player p, Tecnica[] slots)
    {
        var partes = new string[Atajos];
        // The invariant culture keeps the stored text parseable by Atajo on any system locale.
        for (int i = 0; i < Atajos; i++) partes[i] = ((int)slots[i]).ToString(System.Globalization.CultureInfo.InvariantCulture);
        p.m_customData[KeyAtajos] = string.Join(",", partes);
    }

    /// <summary>Casilla de una técnica en los atajos (-1 si no está).</summary>
    public static int CasillaDe(Player p, Tecnica t) => System.Array.IndexOf(Atajo(p), t);

    /// <summary>
    /// Pone la técnica en la casilla (o la quita si ya estaba). Una técnica
    /// solo vive en un sitio a la vez.
    /// </summary>
    public static void Asignar(Player p, int casilla, Tecnica t)
    {
        var a = Atajo(p);
        // Assigning a technique to the slot it already occupies works as a toggle and clears it.
        // casilla must be between 0 and Atajos − 1.
        bool estaba = a[casilla] == t;
        // The technique is removed from every other slot first, so it never appears twice.
        for (int i = 0; i < Atajos; i++)
            if (a[i] == t) a[i] = Tecnica.Ninguna;
        if (!estaba) a[casilla] = t;
        Guardar(p, a);
    }

    private const string KeyVistas = "PRIRONOR.Espada.TecnicasVistas";
    /// <summary>Te avisa la primera vez que tienes rango para una técnica nueva.</summary>
    public static void RevisarAprendidas(Player p)
    {
        string vistas = p.m_customData.TryGetValue(KeyVistas, out string v) ? v : "";
        foreach (var d in Todas)
        {
            // Both the id and the stored list are wrapped in commas, so id 1 does not match inside
            // 12 or 21.
            string id = "," + ((int)d.Id) + ",";
            if (Conoce(p, d) && !("," + vistas + ",").Contains(id))
            {
                vistas = vistas.Length == 0 ? ((int)d.Id).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : vistas + "," + ((int)d.Id);
                // The list is saved before the message, one technique at a time, so each notice
                // shows only once per character.
                p.m_customData[KeyVistas] = vistas;
                p.Message(MessageHud.MessageType.Center, Tr.Get("espada_tech_learned_group", d.Nombre, PRIRONOR.Core.MTKeys.Packs.Value));
                PRIRONOR.Core.Diario.Cronica.AnotarVariado(p, "cronica_technique", 4, "@espada_tech_" + d.Clave);
            }
        }
        // Both loops share one seen-list keyed by the Tecnica value.
        foreach (var d in SoloPasivas)
        {
            string id = "," + ((int)d.Id) + ",";
            if (Conoce(p, d) && !("," + vistas + ",").Contains(id))
            {
                vistas = vistas.Length == 0 ? ((int)d.Id).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : vistas + "," + ((int)d.Id);
                p.m_customData[KeyVistas] = vistas;
                p.Message(MessageHud.MessageType.Center, Tr.Get("espada_passive_learned", d.Nombre));
                PRIRONOR.Core.Diario.Cronica.AnotarVariado(p, "cronica_technique", 4, "@espada_tech_" + d.Clave);
            }
        }
    }

    /// <summary>Si el arma empuñada vale para esa técnica.</summary>
    public static bool ArmaValida(Player p, DefTecnica d)
    {
        // The armed check comes before reading the weapon. SoloEspada only accepts the Swords
        // skill.
        if (!Maestria.Armed(p)) return false;
        var skill = p.GetCurrentWeapon().m_shared.m_skillType;
        return !d.SoloEspada || skill == Skills.SkillType.Swords;
    }

    /// <summary>Tiempo de la última técnica lanzada.</summary>
    public static float UltimoUso = -999f;
}

/// <summary>Un tajo de técnica ya evaluado: concentra el daño y los efectos sobre cada objetivo.</summary>
public sealed class Golpe
{
    public Player Atacante;
    // Si lo lanza un NPC, el golpe cuenta como suyo.
    public Character AtacanteNpc;
    /// <summary>
    /// When an NPC is set it takes precedence, even if Atacante is also set.
    /// </summary>
    public Character Autor => AtacanteNpc != null ? (Character)AtacanteNpc : Atacante;

    /// <summary>A quién se le puede abrir: un jugador a sus hostiles, un NPC a sus enemigos.</summary>
    public bool EsObjetivo(Character c) => AtacanteNpc != null
        ? c != null && c != Autor && !c.IsDead() && BaseAI.IsEnemy(Autor, c)
        : Maestria.Hostile(Atacante, c);

    public HitData.DamageTypes Dano;
    public Skills.SkillType Skill;
    public float Empuje, Tambaleo;
    public int Herramienta;
    public Tecnica TecnicaId;

    public void Aplicar(Character c, Vector3 punto, Vector3 dir)
    {
        if (c == null || c.IsDead() || Autor == null) return;
        // El golpe de un NPC solo lo resuelve el dueño de su ZNetView.
        if (AtacanteNpc != null)
        {
            var zdv = AtacanteNpc.GetComponent<ZNetView>();
            // Only the owner of the NPC's ZNetView applies the hit, so each client does not deal
            // the damage again.
            if (AtacanteNpc.IsDead() || zdv == null || !zdv.IsValid() || !zdv.IsOwner() || !EsObjetivo(c)) return;
        }
        var hit = new HitData
        {
            m_damage = Dano.Clone(),
            m_point = punto,
            m_dir = dir,
            m_skill = Skill,
            m_pushForce = Empuje,
            m_staggerMultiplier = Tambaleo,
            m_toolTier = (short)Herramienta
        };
        hit.SetAttacker(Autor);

        // Triángulo de estilos entre jugadores: solo lo aplica el atacante local.
        if (TecnicaId != Tecnica.Ninguna && c is Player && Atacante != null && Atacante == Player.m_localPlayer)
        {
            float factor = TrianguloJcJ.Factor(Atacante, (Player)c, TecnicaId);
            if (factor != 1f) hit.m_damage.Modify(factor);
        }
        // Marca el daño como de técnica mientras se aplica.
        OutgoingStylePatch.EnTecnica = true;
        try { c.Damage(hit); }
        finally { OutgoingStylePatch.EnTecnica = false; }
        // The debuff gets the base physical total, before the duel factor.
        SE_Tecnicas.AplicarDebuff(c, TecnicaId, Dano.GetTotalPhysicalDamage());
    }
}
