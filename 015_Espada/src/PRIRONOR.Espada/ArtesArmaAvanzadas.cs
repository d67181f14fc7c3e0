using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // --- Guardia ---
    // Aplica la guardia de púas y barre un cono al frente, pulso a pulso,
    // mientras sigas vivo y con el arma en mano.

    public class ArteGuardia : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            // The guard effect is applied before the first pulse. It remains even when the loop
            // ends early.
            p.GetSEMan()?.AddStatusEffect(SE_GuardiaPuas.Hash, true, 0, 0f, -1);
            TajoAnillo.Onda(s.Pecho + s.Fwd * 0.8f, s.Fwd, Color, 1.4f);
            for (int i = 0; i < Pulsos; i++)
            {
                // The guard stops as soon as the weapon in hand belongs to another family.
                if (p == null || p.IsDead() || ArtesArma.ArmaEnMano(p) != Arma) yield break;
                // Each pulse uses the current flattened facing, and falls back to the facing at
                // cast time.
                var fwd = ArmasController.Plano(p.transform.forward, s.Fwd);
                var p1 = p.transform.position + Vector3.up * 1.1f;
                TrazosViento.Abanico(p1, fwd, s.Alcance, 3, Color, 0.7f);
                ArmasController.Cono(p, s.Golpe, p1, fwd, s.Alcance, Ancho, Sangrado);
                // The pulses are spread over Duracion. A duration of 3 s with 6 pulses gives one
                // every 0.5 s.
                yield return new WaitForSeconds(Duracion / Pulsos);
            }
        }
    }

    // --- Salto y caída ---
    // Salto al frente; durante el vuelo la altura máxima en el aire se va
    // igualando a la actual. Al tocar suelo: onda y golpe en radio con
    // sangrado.

    public class ArteSaltoCaida : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            TrazosViento.Rizos(s.Pos + Vector3.up * 0.3f, Vector3.up, 5, Color, 1.2f);
            Desplazamiento.Empezar("salto_arma");
            p.ForceJump(s.Fwd * 22f + Vector3.up * 13f, false);
            float t0 = Time.time;
            // The flight lasts at most 1.6 s. Ground contact is ignored for the first 0.25 s, so
            // the takeoff frame is not taken as a landing.
            while (p != null && !p.IsDead() && Time.time - t0 < 1.6f
                && (Time.time - t0 < 0.25f || !p.IsOnGround()))
            {
                // Resetting this every frame keeps the recorded peak at the current height
                // throughout the flight.
                Campos.AlturaMaxAire(p) = p.transform.position.y;
                yield return null;
            }
            if (p == null || p.IsDead()) yield break;
            Campos.AlturaMaxAire(p) = p.transform.position.y;
            var c = p.transform.position;
            TajoAnillo.Onda(c + Vector3.up * 0.15f, Vector3.up, Color, s.Alcance);
            TrazosViento.Giro(c + Vector3.up * 0.5f, s.Alcance * 0.9f, 8, 1f, Color, 1.4f);
            ArcoVfx.Perforante(c + Vector3.up * 6f, c, Color);
            GameCamera.instance?.AddShake(c, 18f, 0.8f, false);
            ArmasController.Radio(p, s.Golpe, c, s.Alcance, sangrado: Sangrado);
        }
    }

    // --- Inamovible ---
    // Aplica el estado inamovible y muestra las ataduras alrededor.

    public class ArteInamovible : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            p.GetSEMan()?.AddStatusEffect(SE_Inamovible.Hash, true, 0, 0f, -1);
            TajoAnillo.Onda(s.Pos + Vector3.up * 0.15f, Vector3.up, Color, 2f);
            ArcoVfx.Ataduras(s.Pos + Vector3.up * 1f, s.Alcance, Duracion, Color);
            GameCamera.instance?.AddShake(s.Pos, 8f, 0.4f, false);
            yield break;
        }
    }

    // --- Ondas ---
    // Ondas sucesivas al frente, cada una más lejos; el paso crece con la
    // sobra. Golpe en radio con sangrado en cada una.

    public class ArteOndas : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            for (int i = 0; i < Pulsos; i++)
            {
                if (p == null || p.IsDead()) yield break;
                // The waves land at 2.5, 5 and 7.5 m, each stretched 6% per surplus rank. With a
                // surplus of 5, the first lands at 3.25 m, and each wave is snapped to the ground.
                var o = ArmasController.Suelo(s.Pos + s.Fwd * (2.5f * (i + 1) * (1f + 0.06f * s.Sobra)));
                TajoAnillo.Onda(o + Vector3.up * 0.15f, Vector3.up, Color, s.Alcance);
                TrazosViento.Giro(o + Vector3.up * 0.4f, s.Alcance * 0.8f, 5,
                    i % 2 == 0 ? 1f : -1f, Color, 1.2f);
                GameCamera.instance?.AddShake(o, 10f, 0.4f, false);
                ArmasController.Radio(p, s.Golpe, o, s.Alcance, sangrado: Sangrado);
                yield return new WaitForSeconds(0.18f);
            }
        }
    }

    // --- Sed ---
    // A hasta cinco enemigos al alcance que ya sangran les renueva el
    // desgarro; cura según a cuántos alcanzó.

    public class ArteSed : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                // After five matches the loop keeps going but matches nothing more.
                if (n >= 5 || !Maestria.Hostile(p, c)) continue;
                // Distance is full 3D from where the cast started.
                if ((c.transform.position - s.Pos).sqrMagnitude > s.Alcance * s.Alcance) continue;
                var se = c.GetSEMan();
                if (se == null || !se.HaveStatusEffect(SE_Desgarrado.Hash)) continue;
                n++;
                ArcoVfx.Perforante(c.GetCenterPoint(), s.Pecho, Color);
                se.AddStatusEffect(SE_Desgarrado.Hash, true, 0, 0f, -1);
            }
            // The heal is 10 plus 8 per enemy reached. Three enemies with no surplus give 34, or
            // 40.8 with Toki.
            var sav = (10f + 8f * n) * (1f + 0.1f * s.Sobra) * (s.ConToki ? 1.2f : 1f);
            p.Heal(sav, showText: true);
            TajoAnillo.Onda(s.Pos + Vector3.up * 0.15f, Vector3.up, Color, 1.6f);
            TrazosViento.Rizos(s.Pecho, Vector3.up, 5, Color, 1f);
            yield break;
        }
    }

    // --- Bumerán ---
    // Tajo recto de ida y, tras una pausa, de vuelta hasta ti. Los tocados
    // se vacían antes de cada tramo.

    public class ArteBumeran : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            var fin = ArcoController.FinRecta(s.Pecho, s.Fwd, s.Alcance);
            ArcoVfx.Perforante(s.Pecho, fin, Color);
            TrazosViento.Giro(s.Pecho + s.Fwd, 1.2f, 4, 1f, Color, 1f);
            // Clearing before each leg lets one enemy take the outbound hit and the return hit,
            // but never two hits on the same leg.
            ArmasController.Tocados.Clear();
            ArmasController.Linea(p, s.Golpe, s.Pecho, fin, Ancho, sangrado: Sangrado, unaVez: true);
            yield return new WaitForSeconds(0.4f);
            if (p == null || p.IsDead()) yield break;
            TrazosViento.Giro(fin, 1.2f, 4, -1f, Color, 1f);
            // The return leg ends at the player's current chest, so it follows any movement made
            // during the pause.
            var ret = p.transform.position + Vector3.up * 1.1f;
            ArcoVfx.Perforante(fin, ret, Color);
            ArmasController.Tocados.Clear();
            ArmasController.Linea(p, s.Golpe, fin, ret, Ancho, sangrado: Sangrado, unaVez: true);
        }
    }

    // --- Contra ---
    // Activa el estado de contracorte.

    public class ArteContra : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            p.GetSEMan()?.AddStatusEffect(SE_Contracorte.Hash, true, 0, 0f, -1);
            TrazosViento.Giro(s.Pecho, 0.9f, 4, 1f, Color, 0.7f);
            TajoAnillo.Onda(s.Pecho + s.Fwd * 0.5f, s.Fwd, Color, 1f);
            yield break;
        }
    }

    // --- Sombra ---
    // Busca al objetivo más cercano al frente y aparece al otro lado,
    // mirándole, para golpearle y hacerle sangrar. Si ese lado está tapado,
    // aparece por delante. Sin objetivo: salto al frente y cono corto.

    public class ArteSombra : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            var mira = ArmasController.Plano(p.GetLookDir(), s.Fwd);
            Character obj = ArmasController.Objetivo(p, s.Pos, mira, s.Alcance, 35f);
            if (obj == null)
            {
                // Sin objetivo: salto al frente y cono corto.
                Desplazamiento.Empezar("salto_arma");
                p.ForceJump(mira * 30f + Vector3.up * 3f, false);
                TrazosViento.Abanico(s.Pecho, mira, 3f, 3, Color, 1f);
                yield return new WaitForSeconds(0.25f);
                if (p == null || p.IsDead()) yield break;
                var at = p.transform.position + Vector3.up * 1.1f;
                ArmasController.Cono(p, s.Golpe, at, mira, 2.5f, Ancho,
                    sangrado: Sangrado);
                TajoAnillo.Onda(at + mira * 0.8f, mira, Color, 1.2f);
                yield break;
            }

            // The destination lies on the far side of the target along the approach direction, one
            // metre past its radius.
            var hacia = ArmasController.Plano(obj.transform.position - s.Pos, mira);
            float margen = obj.GetRadius() + 1f;
            var dest = ArmasController.Suelo(obj.transform.position + hacia * margen);
            // When geometry blocks the line from the target to that spot, the near side is used
            // instead.
            if (Physics.Linecast(obj.GetCenterPoint(), dest + Vector3.up,
                TajoRecursos.Obstaculos))
                dest = ArmasController.Suelo(obj.transform.position - hacia * margen);

            ArcoVfx.Humo(dest, 0.8f, 0.6f);
            TajoAnillo.Onda(dest + Vector3.up * 1.1f, Vector3.up, Color, 1f);
            yield return new WaitForSeconds(0.3f);
            // The blink and the hit are cancelled if the target died or was removed, or if
            // movement is blocked.
            if (p == null || p.IsDead() || obj == null || obj.IsDead() || Movilidad.Bloqueada(p)) yield break;
            ArcoVfx.Perforante(p.transform.position + Vector3.up * 1.1f,
                dest + Vector3.up * 1.1f, Color);
            TajoAnillo.Onda(p.transform.position + Vector3.up * 1.1f, hacia, Color, 1f);
            ArmasController.Mover(p, dest, -hacia);
            var de = dest + Vector3.up * 1.1f;
            TajoAnillo.Onda(de - hacia * 0.8f, -hacia, Color, 1.3f);
            TrazosViento.Abanico(de, -hacia, 2.5f, 4, Color, 1.2f);
            // The hit only lands if the target is still within its radius plus 2.5 m of the
            // destination after the move.
            if ((obj.transform.position - dest).sqrMagnitude
                <= Mathf.Pow(obj.GetRadius() + 2.5f, 2f))
            {
                s.Golpe.Aplicar(obj, obj.GetCenterPoint(), -hacia);
                ArmasController.Sangrar(obj, s.Golpe);
            }
        }
    }

    // --- Molino ---
    // Giro en radio, pulso a pulso, rompiendo lo que haya alrededor,
    // mientras sigas vivo y con el arma en mano.

    public class ArteMolino : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            for (int i = 0; i < Pulsos; i++)
            {
                if (p == null || p.IsDead() || ArtesArma.ArmaEnMano(p) != Arma) yield break;
                var c = p.transform.position;
                TrazosViento.Giro(c + Vector3.up * 1.1f, s.Alcance, 5, 1f, Color, 1f);
                // Breaking reaches 1 m beyond the hit radius.
                EcoTecnica.RomperEnRadio(p, c + Vector3.up * 1.1f, s.Alcance + 1f, Color);
                ArmasController.Radio(p, s.Golpe, c, s.Alcance, Sangrado);
                yield return new WaitForSeconds(0.4f);
            }
        }
    }

    // --- Giro en avance ---
    // Avanza a saltos cortos y en cada pulso golpea en radio con sangrado.

    public class ArteGiroAvance : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            for (int i = 0; i < Pulsos; i++)
            {
                if (p == null || p.IsDead()) yield break;
                Desplazamiento.Empezar("salto_arma");
                // The radius is centred on where the player stands as the jump starts, because the
                // position is read right after ForceJump.
                p.ForceJump(s.Fwd * 12f + Vector3.up * 2f, false);
                var c = p.transform.position;
                TrazosViento.Giro(c + Vector3.up * 0.9f, s.Alcance, 6, 1f, Color, 1.3f);
                ArmasController.Radio(p, s.Golpe, c, s.Alcance,
                    sangrado: Sangrado);
                yield return new WaitForSeconds(0.3f);
            }
        }
    }
}
