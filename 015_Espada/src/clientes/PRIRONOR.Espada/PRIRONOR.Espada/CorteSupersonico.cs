/*
 * Fires a sword slash that travels along a 72-point path and damages each hostile character it
 * crosses once. It can be triggered from a normal attack (DesdeAtaque) or from a secondary attack
 * through the Harmony postfix (DesdeSecundario). These entry points set the static _forma only
 * around the technique's Ejecutar call and reset it to 0 afterwards. Lanzar and LanzarDesde build
 * a straight, side-arc or master-arc path and spawn a GameObject carrying this component. Each
 * frame, Update moves the head forward at constant speed. It then applies damage along the newly
 * covered segments and redraws up to three fading LineRenderers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.Touki;
using UnityEngine;
using static PRIRONOR.Core.Touki.ToukiState;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Corte Supersónico: tajo dibujado con LineRenderer a lo largo de un camino de
    /// 72 puntos que avanza a velocidad constante.
    /// Daño progresivo simultáneo al dibujo, una sola vez por enemigo tocado.
    /// </summary>
    public class CorteSupersonico : MonoBehaviour
    {
        /// <summary>
        /// Fixed point count for every path; CaminoRecto splits it into 48 tail points and 24 loop
        /// points.
        /// </summary>
        private const int Puntos = 72;
        /// <summary>
        /// Head speed in units per second along the path; a 17-unit path is fully drawn in 0.2 s.
        /// </summary>
        private const float Velocidad = 85f;
        /// <summary>
        /// Seconds of fade after the head reaches the end; the same value also scales the Bézier
        /// bulge in CaminoCurvo and the start alpha of the lines.
        /// </summary>
        private const float Desvanecer = 0.35f;
        /// <summary>
        /// Base hit distance, added to each character's own radius.
        /// </summary>
        private const float RadioGolpe = 1.4f;
        // Forma del próximo tajo y momento del último corte
        private static int _forma = 0;
        /// <summary>
        /// Starting far in the past makes the first SiguienteLateral call see a gap above 1.6 s.
        /// </summary>
        private static float _ultimoCorte = -10f;

        /// <summary>
        /// Widths along the normalized length of the line: thin at the tail, widest near 75%.
        /// </summary>
        private static readonly AnimationCurve AnchoGrueso = new AnimationCurve(
            new Keyframe(0f, 0.02f), new Keyframe(0.75f, 0.32f), new Keyframe(1f, 0.12f));
        private static readonly AnimationCurve AnchoFino = new AnimationCurve(
            new Keyframe(0f, 0.01f), new Keyframe(0.7f, 0.08f), new Keyframe(1f, 0.03f));

        /// <summary>
        /// Time before which DesdeAtaque refuses to fire.
        /// </summary>
        private static float _listo;

        private Vector3[] _camino;
        /// <summary>
        /// Cumulative arc length at each point, with _acum[0] = 0; used to map a travelled distance
        /// to a point index.
        /// </summary>
        private float[] _acum;
        private float _largo;
        private float _t;
        /// <summary>
        /// Time at which the head reaches the end of the path (_largo / Velocidad).
        /// </summary>
        private float _fin;
        private LineRenderer[] _lineas;
        /// <summary>
        /// One offset per line, shifting the two thin lines above and below the main one.
        /// </summary>
        private Vector3[][] _offsets;
        private Color _color;
        private Golpe _golpe;
        /// <summary>
        /// Characters already hit by this slash, so each one is damaged once.
        /// </summary>
        private readonly HashSet<Character> _tocados = new HashSet<Character>();
        private readonly List<Vector3> _tmp = new List<Vector3>(Puntos);
        /// <summary>
        /// Point index from which the next damage pass resumes.
        /// </summary>
        private int _hecho;

        // Posición en la secuencia de tajos laterales
        private static int _combo;

        // Mientras dura, el ataque normal no lanza tajo tras el secundario.
        private static float _secundarioHasta;

        /// <summary>Alcance según la técnica, el rango del estilo y la habilidad con espadas.</summary>
        public static float Alcance(Player p, DefTecnica d, bool conToki)
        {
            // Worked example: Alcance 10, style rank 3, Rango 1, skill factor 0.5 gives 10 + 4 + 4
            // = 18. With conToki this becomes 23.4, before the config multiplier.
            float toki = p.GetSkillFactor(Skills.SkillType.Swords);
            return (d.Alcance + 2f * Mathf.Max(0, Estilos.Rank(p, d.Estilo) - d.Rango) + 8f * toki)
                * (conToki ? 1.3f : 1f) * MTEspadaPlugin.SupersonicaAlcance.Value;
        }

        /// <summary>
        /// Lanza la Supersónica desde un ataque normal. Devuelve false si no procede,
        /// para que salga el ataque normal del juego.
        /// </summary>
        public static bool DesdeAtaque(Player p, Attack atk)
        {
            // Returning false lets the game's normal attack run during the cooldown or the
            // secondary window.
            if (p == null || Time.time < _listo || Time.time < _secundarioHasta)
            {
                return false;
            }
            // Within 0.7 s of the last technique use, the attack is swallowed without a new slash.
            if (Time.time - Tecnicas.UltimoUso < 0.7f)
            {
                return true;   // técnica recién usada: se consume el ataque sin nuevo tajo
            }
            var d = Tecnicas.Def(Tecnica.Supersonica);
            if (d == null || !Tecnicas.ArmaValida(p, d))
            {
                return false;
            }
            // Short cooldown so one attack cannot fire two slashes.
            _listo = Time.time + 0.25f;   // evita dos tajos del mismo ataque
            _forma = SiguienteLateral();
            // The finally block restores shape 0 even if Ejecutar throws, so a later launch from
            // elsewhere does not inherit a side shape.
            try
            {
                d.Ejecutar(p, Manto.Active, 0.45f, true, false);
            }
            finally
            {
                _forma = 0;
            }
            return true;
        }

        /// <summary>Secuencia de formas: izquierda → derecha → recta; se reinicia tras 1,6 s sin cortar.</summary>
        private static int SiguienteLateral()
        {
            // Example: cuts at 0, 1 and 2 s give shapes 0, 1, 2. A cut at 4 s (gap 2 s > 1.6)
            // restarts at 0.
            if (Time.time - _ultimoCorte > 1.6f)
            {
                _combo = 0;
            }
            int forma = _combo % 3;
            _combo++;
            _ultimoCorte = Time.time;
            return forma;
        }

        /// <summary>
        /// Golpe secundario: lanza el tajo maestro con un breve retraso.
        /// </summary>
        public static void DesdeSecundario(Player p)
        {
            if (p == null)
            {
                return;
            }
            var d = Tecnicas.Def(Tecnica.Supersonica);
            if (d == null || !Tecnicas.ArmaValida(p, d))
            {
                return;
            }
            // Blocks DesdeAtaque for 0.9 s, and resets the combo so the next normal attack starts
            // with the left slash.
            _secundarioHasta = Time.time + 0.9f;
            _combo = 0;
            p.StartCoroutine(Secundario(p, d));
        }

        private static System.Collections.IEnumerator Secundario(Player p, DefTecnica d)
        {
            // The player may have died or been destroyed during the 0.2 s delay, hence the check
            // after it.
            yield return new WaitForSeconds(0.2f);
            if (p == null || p.IsDead())
            {
                yield break;
            }
            _forma = 3;
            try
            {
                d.Ejecutar(p, Manto.Active, 0.45f, true, false);
            }
            finally
            {
                _forma = 0;
            }
        }

        /// <summary>Lanza el tajo en la dirección de mirada del jugador.</summary>
        public static void Lanzar(Player p, Golpe golpe, float alcance, Color color)
        {
            Vector3 look = p.GetLookDir();
            // The vertical component is clamped before normalizing, which limits how steeply the
            // slash can aim up or down.
            Vector3 dir = new Vector3(look.x, Mathf.Clamp(look.y, -0.6f, 0.9f), look.z).normalized;
            int forma = _forma;   // 0 lateral izq · 1 lateral der · 2 recto · 3 maestro
            // Técnica recién usada sin forma asignada: se toma la siguiente de la secuencia
            if (Time.time - Tecnicas.UltimoUso < 0.05f && forma == 0 && _combo == 0)
            {
                forma = SiguienteLateral();
            }
            // Starts 1 unit above the player's position and 0.5 units along the aim.
            LanzarDesde(p.transform.position + Vector3.up * 1f + dir * 0.5f, dir, alcance, color, golpe, forma);
        }

        public static void LanzarDesde(Vector3 origen, Vector3 dir, float alcance,
                                       Color color, Golpe golpe, int forma)
        {
            // Shape 2 is straight; shapes 0, 1 and 3 use CaminoCurvo.
            Vector3[] camino = forma == 2
                ? CaminoRecto(origen, dir, alcance) : CaminoCurvo(origen, dir, alcance, forma);
            var debajo = new GameObject("MT_CorteSupersonico");
            var corte = debajo.AddComponent<CorteSupersonico>();
            corte._camino = camino;
            corte._color = color;
            corte._golpe = golpe;
            corte._acum = new float[Puntos];
            for (int i = 1; i < Puntos; i++)
            {
                corte._acum[i] = corte._acum[i - 1] + Vector3.Distance(camino[i - 1], camino[i]);
            }
            corte._largo = corte._acum[Puntos - 1];
            corte._fin = corte._largo / Velocidad;
            // Perpendicular to dir in the vertical plane that contains dir. It degenerates when
            // dir is vertical, hence the fallback.
            Vector3 up = Vector3.Cross(dir, Vector3.Cross(Vector3.up, dir)).normalized;
            if (up.sqrMagnitude < 0.01f)
            {
                up = Vector3.up;
            }
            corte.Preparar(dir, up);
            // Lifetime covers drawing, fade and a 0.2 s margin.
            UnityEngine.Object.Destroy(debajo, corte._fin + Desvanecer + 0.2f);
        }

        /// <summary>
        /// Tajo recto: avanza hasta el alcance o el primer obstáculo y cierra con un
        /// bucle perpendicular a la marcha.
        /// </summary>
        private static Vector3[] CaminoRecto(Vector3 origen, Vector3 dir, float alcance)
        {
            float recorrido = alcance * 0.8f;
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            if (Physics.Raycast(origen, dir, out RaycastHit hit, recorrido, mask,
                QueryTriggerInteraction.Ignore))
            {
                // Stops 0.3 units short of the obstacle, but never shorter than 1.5 units.
                recorrido = Mathf.Max(1.5f, hit.distance - 0.3f);
            }
            // Loop radius, for example alcance 20 gives 2.2; clamped to 1.2–4.5.
            float a = Mathf.Clamp(alcance * 0.11f, 1.2f, 4.5f);
            // Same construction as the up vector in LanzarDesde, so the tail and loop lie in the
            // vertical plane of dir.
            Vector3 lat = Vector3.Cross(dir, Vector3.Cross(Vector3.up, dir)).normalized;
            if (lat.sqrMagnitude < 0.01f)
            {
                lat = Vector3.up;
            }
            const int rectos = 48;
            const int ciclo = Puntos - rectos;
            var camino = new Vector3[Puntos];
            for (int i = 0; i < rectos; i++)           // la cola, siempre recta
            {
                // The tail drifts 0.45 units along -lat, easing in and out with SmoothStep.
                float t = (float)i / rectos;
                camino[i] = origen + dir * (recorrido * t)
                    - lat * (0.45f * Mathf.SmoothStep(0f, 1f, t));
            }
            // Bucle final alrededor de un centro desplazado hacia un lado.
            Vector3 corte = origen + dir * recorrido - lat * 0.45f + lat * a;
            Vector3 sep = lat * a;
            for (int i = 0; i < ciclo; i++)
            {
                // Angle runs up to 1.12π. At angle 0 the formula gives corte - sep, the end of the
                // tail, so the loop joins the tail without a gap.
                float angulo = Mathf.Lerp(0f, 1.12f * Mathf.PI, (float)(i + 1) / ciclo);
                Vector3 punta = corte + dir * (a * Mathf.Sin(angulo));
                camino[rectos + i] = punta - sep * Mathf.Cos(angulo);
            }
            return camino;
        }

        private static Vector3[] CaminoCurvo(Vector3 origen, Vector3 dir, float alcance, int forma)
        {
            // Horizontal forward; falls back to world forward when looking almost straight up or
            // down.
            Vector3 horizontal = Vector3.ProjectOnPlane(dir, Vector3.up);
            if (horizontal.sqrMagnitude < 0.01f)
            {
                horizontal = Vector3.forward;
            }
            Vector3 fwd = horizontal.normalized;
            Vector3 lat = Vector3.Cross(Vector3.up, fwd);   // siempre horizontal: tajo plano
            // Caída según la inclinación de la mirada.
            float caida = dir.y / Mathf.Max(0.35f, Mathf.Sqrt(1f - dir.y * dir.y)) * alcance * 0.75f;
            var camino = new Vector3[Puntos];

            // 3 = tajo maestro: arco de 250º alrededor de un punto delante del origen.
            if (forma == 3)
            {
                // At angle 0 the point equals origen, so the arc starts at the player and sweeps
                // 250° around punta.
                float dist = alcance * 0.42f;
                Vector3 punta = origen + fwd * dist;
                for (int i = 0; i < Puntos; i++)
                {
                    float a = Mathf.Lerp(0f, 250f * Mathf.Deg2Rad, i / (float)(Puntos - 1));
                    camino[i] = punta - fwd * (dist * Mathf.Cos(a))
                        - lat * (dist * Mathf.Sin(a)) + Vector3.up * (caida * i / (float)(Puntos - 1));
                }
                return camino;
            }

            float sentido = forma == 0 ? 1f : -1f;      // 0 lateral izquierda · 1 derecha

            // Curva de Bézier cuadrática.
            Vector3 p0 = origen;
            // Example: alcance 20 with shape 0 puts p1 12 forward and 7 to the side, and p2 15
            // forward and 9 to the other side.
            Vector3 p1 = origen + fwd * (alcance * 0.6f) + lat * (sentido * alcance * Desvanecer);
            Vector3 p2 = origen + fwd * (alcance * 0.75f) - lat * (sentido * alcance * 0.45f);
            for (int i = 0; i < Puntos; i++)
            {
                float t = i / (float)(Puntos - 1);
                float u = 1f - t;
                camino[i] = u * u * p0 + 2f * u * t * p1 + t * t * p2
                    + Vector3.up * (caida * t);
            }
            return camino;
        }

        private void Preparar(Vector3 dir, Vector3 up)
        {
            // With effects disabled or no line resource, no lines are created, but damage still
            // runs because Dibujar returns early.
            if (!MTEspadaPlugin.EfectosTajo.Value || TajoRecursos.Linea == null)
            {
                _lineas = new LineRenderer[0];
                return;
            }
            Vector3 lat = Vector3.Cross(up, dir).normalized;
            _lineas = new[]
            {
                TajoRecursos.NuevaLinea(transform, true, AnchoGrueso),
                TajoRecursos.NuevaLinea(transform, true, AnchoFino),
                TajoRecursos.NuevaLinea(transform, true, AnchoFino)
            };
            _offsets = new[]
            {
                new[] { Vector3.zero },
                new[] { up * 0.35f + lat * 0.15f },
                new[] { -up * 0.3f - lat * 0.2f }
            };
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // Capped at _largo, so during the fade the head stays at the last point.
            float recorrido = Mathf.Min(_largo, _t * Velocidad);
            int cabeza = Indice(recorrido);
            Danar(cabeza);
            Dibujar(cabeza, recorrido);
        }

        /// <summary>
        /// Linear scan returning the last point whose cumulative distance is at most d.
        /// </summary>
        private int Indice(float d)
        {
            int i = 0;
            while (i < Puntos - 1 && _acum[i + 1] <= d)
            {
                i++;
            }
            return i;
        }

        private void Danar(int cabeza)
        {
            // Skips frames where the head has not reached a new point, because _hecho is always
            // the last head plus 1.
            if (_golpe == null || _golpe.Atacante == null || cabeza < _hecho)
            {
                return;
            }
            Player atacante = _golpe.Atacante;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || _tocados.Contains(c) || !Maestria.Hostile(atacante, c))
                {
                    continue;
                }
                Vector3 centro = c.GetCenterPoint();
                // Radio extra contra enemigos voladores.
                float radio = RadioGolpe + c.GetRadius() + (c.IsFlying() ? 1f : 0f);
                // Checks only the segments between the previous head and the new one. On the first
                // pass with head 0 the loop is empty.
                for (int i = Mathf.Max(0, _hecho - 1); i < cabeza; i++)
                {
                    if (DistSeg(centro, _camino[i], _camino[i + 1]) <= radio)
                    {
                        _tocados.Add(c);
                        // Knockback direction is the direction of the segment that touched the
                        // character.
                        _golpe.Aplicar(c, centro, (_camino[i + 1] - _camino[i]).normalized);
                        break;
                    }
                }
            }
            _hecho = cabeza + 1;
        }

        private static float DistSeg(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // Projects onto the segment with clamping; a near-zero segment uses its start point.
            float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        private void Dibujar(int cabeza, float recorrido)
        {
            if (_lineas.Length == 0)
            {
                return;
            }
            // Full intensity while drawing, then a linear fall to 0 over Desvanecer seconds.
            float intensidad = _t <= _fin ? 1f : Mathf.Clamp01(1f - (_t - _fin) / Desvanecer);
            for (int l = 0; l < _lineas.Length; l++)
            {
                var linea = _lineas[l];
                if (linea == null)
                {
                    continue;
                }
                // The thin lines trail 3 and 6 points behind the head.
                int tramo = Mathf.Max(0, cabeza - l * 3);
                _tmp.Clear();
                for (int i = 0; i <= tramo; i++)
                {
                    _tmp.Add(_camino[i] + _offsets[l][0]);
                }
                // El borde de ataque llega justo a la posición real del hitbox
                if (tramo < Puntos - 1 && l == 0 && recorrido < _largo)
                {
                    float b = Mathf.InverseLerp(_acum[tramo], _acum[tramo + 1], recorrido);
                    _tmp.Add(Vector3.Lerp(_camino[tramo], _camino[tramo + 1], b));
                }
                linea.positionCount = _tmp.Count;
                for (int i = 0; i < _tmp.Count; i++)
                {
                    linea.SetPosition(i, _tmp[i]);
                }
                Color color = Color.Lerp(_color, Color.white, l == 0 ? 0.55f : 0.75f);
                float alfa = intensidad * (l == 0 ? 0.85f : 0.6f);
                // Start alpha is scaled by 0.35, so the tail is fainter than the leading end.
                linea.startColor = new Color(color.r, color.g, color.b, alfa * Desvanecer);
                linea.endColor = new Color(color.r, color.g, color.b, alfa);
            }
        }
    }

    /// <summary>Ataque secundario con la postura Supersónica activa: lanza el tajo secundario.</summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class SupersonicaSecundarioPatch
    {
        private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Acts only when StartAttack succeeded, was a secondary attack, and came from the
            // local player.
            if (!__result || !secondaryAttack || !(__instance is Player p) || p != Player.m_localPlayer)
            {
                return;
            }
            var se = p.GetSEMan();
            if (se != null && se.HaveStatusEffect(SE_PosturaSupersonica.Hash))
            {
                CorteSupersonico.DesdeSecundario(p);
            }
        }
    }
}
