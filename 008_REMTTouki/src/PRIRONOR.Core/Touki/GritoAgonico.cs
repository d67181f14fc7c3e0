/*
 * A single shared ability instance is cast instantly: it plays a gesture and burst, emits a radial
 * wave visual, then starts a coroutine on the player that grows a wave front for 0.65 s,
 * staggering each enemy it reaches once and giving it the SE_Sobrecogido effect. Its level comes
 * from the Touki level and the Control skill through GritoRules, which also decides whether it is
 * known, its cooldown, radius and effect duration. GritoRevisor polls every 2 s and calls Revisar,
 * which announces the shout once per player by storing a flag in m_customData.
 */
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Core.Habilidades;
using UnityEngine;

namespace PRIRONOR.Core.Touki;

// Grito agónico: una onda que sale del jugador, aturde a los enemigos que alcanza y los deja sobrecogidos.
public sealed class GritoAgonico : Habilidad
{
    public const string Id = "grito_agonico";
    /// <summary>
    /// Key in the player's m_customData; while it exists, Revisar returns at once, so the
    /// announcement is never repeated.
    /// </summary>
    private const string KeyAprendido = "MT.Core.GritoAprendido";

    /// <summary>
    /// The constructor is private, so this is the object that Registrar hands to the bar and that
    /// Revisar queries.
    /// </summary>
    public static readonly GritoAgonico Instancia = new GritoAgonico();

    private static Sprite _icono;
    /// <summary>
    /// Separates "not tried yet" from "tried and got null", so a missing icon is loaded at most
    /// once.
    /// </summary>
    private static bool _iconoProbado;

    private GritoAgonico()
    {
        Clave = Id;
        Activacion = Activacion.Instantanea;
        Toki = 15f;
        this.Mana = 25f;
        ModoToki = ModoToki.Obligatorio;
        Color = MTGui.Naranja;
    }

    public static float Nivel(Player p)
        => p == null ? 0f : GritoRules.Nivel(ToukiRules.Level(p), p.GetSkillLevel(MTSkills.Control));

    public override string Familia => "core";
    public override string Nombre => I18n.Tr.Get("core_shout");
    public override string Descripcion => I18n.Tr.Get("core_shout_d");
    public override Sprite Icono => IconoGrito();

    /// <summary>
    /// The 15 and 25 here are literals that repeat Toki and Mana from the constructor, so changing
    /// a cost means changing both places.
    /// </summary>
    public override string Detalle(Player p)
        => I18n.Tr.Get("core_shout_cost", 15f, 25f, GritoRules.Espera(Nivel(p)));

    public override bool Conoce(Player p) => GritoRules.Conoce(Nivel(p));

    public override float EnfriamientoPara(Player p) => GritoRules.Espera(Nivel(p));

    protected override string TextoSinMana() => I18n.Tr.Get("core_shout_no_strength");

    // Sin aviso de espera
    protected override string AvisoEspera(int segundos) => null;

    private static Sprite IconoGrito()
    {
        if (_iconoProbado) return _icono;
        _iconoProbado = true;
        if (!string.IsNullOrEmpty(Diario.Arte.Dir))
            _icono = MTSkills.LoadIcon(Diario.Arte.Dir, Id);
        return _icono;
    }

    public static void Registrar() => Barra.ArtesUniversales.Registrar(Id, Instancia);

    // Avisa una sola vez, la primera vez que el jugador puede usarlo
    public static void Revisar(Player p)
    {
        if (p == null || p.m_customData.ContainsKey(KeyAprendido) || !Instancia.Conoce(p)) return;

        // The flag is written before the message, so the next 2-second poll already returns early.
        p.m_customData[KeyAprendido] = "1";
        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("core_shout_learned", MTKeys.Rueda.Value));
        Diario.Cronica.Anotar(p, "cronica_shout_learned");
    }

    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        float nivel = Nivel(p);
        RugidoToki.Gesto(p);
        RugidoToki.EstallarColor(p.transform.position, 1.8f, new Color(0.3f, 0.95f, 0.78f));

        float radio = GritoRules.Radio(nivel);
        float duracion = GritoRules.Duracion(nivel);
        Vector3 centro = p.GetCenterPoint();
        Vfx.OndaRadial.Emitir(centro, new Color(0.3f, 0.95f, 0.78f), radio, 0.65f);
        // The centre is taken once, so the wave stays where it was cast even if the player moves,
        // and the coroutine runs on the player's object.
        p.StartCoroutine(Alcanzar(p, centro, radio, duracion));
    }

    // La onda crece durante 0,65 s; cada enemigo se toca una sola vez al pasarle el frente.
    private static IEnumerator Alcanzar(Player p, Vector3 pos, float radio, float duracion)
    {
        // Persists across frames, so an enemy already staggered is skipped while the front keeps
        // growing.
        var tocados = new HashSet<Character>();
        float edad = 0f;
        while (edad < 0.65f)
        {
            if (p == null || p.IsDead()) yield break;

            // Clamping makes the last pass evaluate the front at exactly 0.65, after which the
            // loop ends.
            edad = Mathf.Min(0.65f, edad + Time.deltaTime);
            float frente = GritoRules.FrenteOnda(radio, edad);

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || c.IsTamed() || tocados.Contains(c) || !BaseAI.IsEnemy(p, c))
                    continue;

                Vector3 d = c.GetCenterPoint() - pos;
                // Squared distances avoid a square root: with a front of 4, an enemy 5 away (25 >
                // 16) is skipped this frame and checked again next frame.
                if (d.sqrMagnitude > frente * frente) continue;

                tocados.Add(c);
                // Within 0.1 units of the centre (sqrMagnitude ≤ 0.01) the direction is
                // unreliable, so the player's forward is used instead.
                c.Stagger(d.sqrMagnitude > 0.01f ? d.normalized : p.transform.forward);
                c.GetSEMan()?.AddStatusEffect(SE_Sobrecogido.Hash, true, 0, duracion, -1);
            }

            yield return null;
        }
    }
}

// Cada 2 s mira si el jugador ya aprendió el grito o el tercer ojo.
public class GritoRevisor : MonoBehaviour
{
    /// <summary>
    /// Starts at 0, so the first Update checks immediately.
    /// </summary>
    private float _t;

    private void Update()
    {
        _t -= Time.deltaTime;
        if (_t > 0f) return;
        _t = 2f;

        GritoAgonico.Revisar(Player.m_localPlayer);
        ArteTercerOjo.Revisar(Player.m_localPlayer);
    }
}
