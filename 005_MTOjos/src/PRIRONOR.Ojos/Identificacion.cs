/*
 * Picks the object under the camera's aim with a sphere cast ten times a second, promotes it to
 * the shown target only after it stays aimed for Retardo, and draws a fading text panel about it
 * in OnGUI. Update owns target selection and spends wear while a valid target exists. OnGUI reads
 * _objetivo, caches the name when the target changes and rebuilds the data lines every 0.25 s. The
 * panel depends on the target's type: health and damage modifiers for characters, stack, weight,
 * quality and durability for drops, yield and weight for pickables, and tool tier and modifiers
 * for mine rocks.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Vfx;
using UnityEngine;
using Fuentes = PRIRONOR.Core.Fuentes;

namespace PRIRONOR.Ojos
{
    /// <summary>
    /// Identificacao de alvo. O objetivo da mira ganha um marcador de runas em
    /// circulo e, mantendo a mira parada por um instante, um painel com o que e,
    /// a vida e as fraquezas/resistencias contra cada tipo de dano.
    /// </summary>
    public class Identificacion : MonoBehaviour
    {
        /// <summary>
        /// Layer mask built on the first Apuntada call; zero means it is not built yet.
        /// </summary>
        static int _mask;
        /// <summary>
        /// Lazy pattern that strips every rich-text tag, such as the color tags, leaving the plain
        /// text.
        /// </summary>
        static readonly Regex Etiquetas = new Regex("<.*?>");
        /// <summary>
        /// Static hit buffer shared by every cast; hits beyond 64 in one cast are not seen.
        /// </summary>
        static readonly RaycastHit[] _golpes = new RaycastHit[64];
        static readonly Color Violeta = new Color(0.72f, 0.45f, 1f);

        /// <summary>
        /// Target actually shown; only Update sets it, after the aim delay.
        /// </summary>
        Component _objetivo;
        float _siguienteBusqueda;
        GUIStyle _estilo, _halo, _sombra;
        /// <summary>
        /// Cached type-specific lines from Lecturas, refreshed at most every 0.25 s.
        /// </summary>
        string[] _lecturas = new string[0];
        /// <summary>
        /// Reused list holding every panel line, rebuilt together with _lecturas.
        /// </summary>
        readonly List<string> _lineas = new List<string>();

        // o objetivo precisa se manter na mira por este tempo antes de aparecer.
        const float Retardo = 0.3f;
        /// <summary>
        /// Seconds for the global fade-in, also reused as the fade time of each staggered line.
        /// </summary>
        const float Fundido = 0.2f;
        /// <summary>
        /// Last search result and the time it first appeared, used to measure how long the aim has
        /// held.
        /// </summary>
        Component _candidato;
        float _desde;
        /// <summary>
        /// Global panel opacity from 0 to 1, raised in Update only while the target is valid.
        /// </summary>
        float _alfa;
        /// <summary>
        /// Time of the next data refresh; zero forces a refresh on the next repaint.
        /// </summary>
        float _siguienteDatos;
        /// <summary>
        /// OnGUI's own copy of the target, so it can detect a change and restart the line stagger.
        /// </summary>
        Component _ultimo;
        float _desdeObjetivo;
        string _nombre;

        void Update()
        {
            var player = Player.m_localPlayer;
            // Any failed condition clears both target and candidate, so after recovering the full
            // Retardo must pass again.
            if (player == null || player.IsDead() || !MTOjosPlugin.PuedeUsarTeclas()
                || !Desgaste.Funciona("MT_OjoIdentificacion"))
            {
                _objetivo = _candidato = null;
                _alfa = 0f;
                return;
            }

            if (Valido(_objetivo))
            {
                Desgaste.Gastar("MT_OjoIdentificacion", MTOjosPlugin.DesgasteIdentificacion.Value * Time.deltaTime);
                // With Fundido at 0.2, opacity climbs from 0 to 1 in 0.2 s of valid target.
                _alfa = Mathf.MoveTowards(_alfa, 1f, Time.deltaTime / Fundido);
            }

            // The search runs at most ten times a second; between searches only the fade and wear
            // above run.
            if (Time.time < _siguienteBusqueda) return;
            _siguienteBusqueda = Time.time + 0.1f;

            var encontrado = Apuntada(player);

            // o objetivo so troca/aparece depois de se manter por Retardo:
            // "mirar para o objetivo" e manter a mira nele, nao apenas cruzar por cima.
            if (encontrado != _candidato)
            {
                _candidato = encontrado;
                _desde = Time.time;
            }
            // Example: an object first found at t=1.0 becomes the target at the search near t=1.3,
            // when the elapsed time reaches Retardo; a new target restarts its fade and data
            // refresh.
            if (encontrado != null && Time.time - _desde >= Retardo)
            {
                if (_objetivo != encontrado)
                {
                    _objetivo = encontrado;
                    _alfa = 0f;
                    _siguienteDatos = 0f;
                }
            }
            else if (encontrado != _objetivo) _objetivo = null;
        }

        // alvo ainda presente na mira: nao atravessado nem destruido/coletado,
        // para o circulo ou o painel sumir na hora, sem o ciclo de fundir.
        static bool Valido(Component c)
        {
            if (c == null) return false;
            var ch = c as Character;
            if (ch != null && ch.IsDead()) return false;
            var pk = c as Pickable;
            // A harvested pickable counts as gone, so its panel disappears at once.
            if (pk != null && !pk.CanBePicked()) return false;
            return true;
        }

        static Component Apuntada(Player p)
        {
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
            if (cam == null) return null;
            if (_mask == 0)
                _mask = LayerMask.GetMask("character", "character_net", "character_ghost",
                    "character_noenv", "hitbox", "Default", "static_solid", "terrain",
                    "piece", "item", "Default_small");
            // Range is tripled while VistaLejana.Mirando is set.
            float distMax = MTOjosPlugin.IdentDistancia.Value * (VistaLejana.Mirando ? 3f : 1f);

            // The 0.25 radius makes aiming forgiving; hits are compared by distance below, so
            // their order in the buffer does not matter.
            int candidatos = Physics.SphereCastNonAlloc(cam.position, 0.25f, cam.forward, _golpes, distMax, _mask);
            Component mejor = null;
            float melhorDist = float.MaxValue;
            float bloqueo = float.MaxValue;
            for (int i = 0; i < candidatos; i++)
            {
                var hit = _golpes[i];
                // The cast starts at the camera, so the local player can be hit and is skipped.
                Component c = hit.collider.GetComponentInParent<Character>();
                if (c == p) continue;
                // The order of these lookups decides which component wins when a collider's
                // parents hold several.
                if (c == null) c = hit.collider.GetComponentInParent<ItemDrop>();
                if (c == null) c = hit.collider.GetComponentInParent<Pickable>();
                // Minerios nao sao Pickable ou Character, sao MineRock e MineRock5.
                if (c == null) c = hit.collider.GetComponentInParent<MineRock>();
                if (c == null) c = hit.collider.GetComponentInParent<MineRock5>();
                // Solid colliders without any known component become blockers; only the nearest
                // one is kept.
                if (c == null)
                {
                    // parede, terreno ou construcao na frente tapa a mira
                    if (!hit.collider.isTrigger)
                        bloqueo = Mathf.Min(bloqueo, hit.distance);
                    continue;
                }
                if (!Valido(c)) continue;
                // Keeps the nearest valid hit.
                if (hit.distance >= melhorDist) continue;
                melhorDist = hit.distance;
                mejor = c;
            }
            // The target must be strictly nearer than the nearest blocker: a target at 8 m behind
            // a wall at 5 m gives null, and when nothing is found both values stay at MaxValue and
            // null comes back too.
            if (!(melhorDist < bloqueo)) return null;
            return mejor;
        }

        static Font Norse()
        {
            return Fuentes.Norse();
        }

        void LateUpdate()
        {
            Circulo.Actualizar(null, 0f);
        }

        void OnGUI()
        {
            // Only Repaint events draw, and the panel vanishes immediately when the target stops
            // being valid.
            useGUILayout = false;
            if (Event.current.type != EventType.Repaint || !Valido(_objetivo)
                || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()
                || Hud.IsUserHidden() || !MTOjosPlugin.PuedeUsarTeclas()
                || !Desgaste.Funciona("MT_OjoIdentificacion"))
                return;

            // Styles are built once, inside OnGUI, where GUI.skin is available; the halo and
            // shadow copies differ only in text color.
            if (_estilo == null)
            {
                _estilo = new GUIStyle(GUI.skin.label)
                {
                    richText = true,
                    alignment = TextAnchor.MiddleLeft,
                    wordWrap = false,
                    fontStyle = FontStyle.Bold
                };
                _sombra = new GUIStyle(_estilo);
                _sombra.normal.textColor = new Color(0.05f, 0f, 0.1f);
                _halo = new GUIStyle(_estilo);
                _halo.normal.textColor = Violeta;
                _estilo.normal.textColor = new Color(0.93f, 0.87f, 1f);
            }
            _estilo.font = _sombra.font = _halo.font = Norse();

            // The name is computed once per target change, and the data refresh is forced.
            if (_objetivo != _ultimo)
            {
                _ultimo = _objetivo;
                _desdeObjetivo = Time.time;
                _nombre = Nombre(_objetivo);
                _siguienteDatos = 0f;
            }

            bool refrescar = Time.time >= _siguienteDatos;
            if (refrescar)
            {
                _siguienteDatos = Time.time + 0.25f;
                _lecturas = Lecturas(_objetivo).ToArray();
            }

            // Example: a 1080 px screen gives 1.2; 600 px gives 0.67, clamped to 0.8; 2160 px
            // gives 2.4, clamped to 1.6.
            float ui = Mathf.Clamp(Screen.height / 900f, 0.8f, 1.6f);
            // The font size is rounded to an even number: 19 × 1.2 / 2 = 11.4, which rounds to 11,
            // giving 22. The base is 16 when Norse() returns null.
            _estilo.fontSize = _sombra.fontSize = _halo.fontSize =
                Mathf.RoundToInt((Norse() != null ? 19f : 16f) * ui / 2f) * 2;

            var lineas = _lineas;
            // The distance line is also rebuilt only on refresh, so it updates every 0.25 s.
            if (refrescar || lineas.Count == 0)
            {
                float dist = Vector3.Distance(Player.m_localPlayer.transform.position, _objetivo.transform.position);
                lineas.Clear();
                if (!string.IsNullOrEmpty(_nombre))
                    lineas.Add("<color=#FFC857>" + _nombre + "</color>");
                lineas.Add("<color=#FFE49B>" + Principal(_objetivo) + "</color>");
                // Distance is shown in whole metres.
                lineas.Add(string.Format("<color=#9CE8F1>{0:0} m</color>", dist));
                lineas.AddRange(_lecturas);
            }

            float alto = 22f * ui;
            float x = 40f * ui;
            float y = Screen.height * 0.2f;
            float tiempo = Time.time - _desdeObjetivo;
            // cada linha entra um pouco depois da anterior, deslizando da esquerda
            for (int i = 0; i < lineas.Count; i++)
            {
                float a = Mathf.Clamp01((tiempo - i * 0.06f) / Fundido) * _alfa;
                if (a <= 0f) continue;
                // Each line slides right from −12 px × ui to its place as its opacity reaches 1.
                float desliza = (1f - a) * -12f * ui;
                Linea(lineas[i], x + desliza, y + i * alto, alto, a, i, ui);
            }
        }

        void Linea(string texto, float x, float y, float alto, float a, int i, float ui)
        {
            var previo = GUI.color;
            // The dot's opacity pulses between 0.5 and 1 times the line's own, with the phase
            // offset by the line index.
            GUI.color = new Color(0.8f, 0.6f, 1f, a * (0.75f + 0.25f * Mathf.Sin(Time.time * 4f + i)));
            float punto = 12f * ui;
            GUI.DrawTexture(new Rect(x + 5f * ui, y + (alto - punto) / 2f, punto, punto), Texturas.Punto());
            GUI.color = previo;

            // The text width is a fixed 420 px and is not scaled by ui.
            var rect = new Rect(x + 26f * ui, y, 420f, alto);
            // The halo and shadow use the untagged text, because color tags would override their
            // style colors.
            string plano = Etiquetas.Replace(texto, "");
            var original = GUI.color;

            // halo pulsante em volta do texto
            float brillo = 0.25f + 0.1f * Mathf.Sin(Time.time * 3f + i);
            GUI.color = new Color(1f, 1f, 1f, a * brillo);
            // Four copies offset 1.5 px left, right, up and down form the halo, at 0.15 to 0.35 of
            // the line's opacity.
            for (int k = 0; k < 4; k++)
            {
                float dx = k < 2 ? (k == 0 ? -1.5f : 1.5f) : 0f;
                float dy = k >= 2 ? (k == 2 ? -1.5f : 1.5f) : 0f;
                GUI.Label(new Rect(rect.x + dx, rect.y + dy, rect.width, rect.height), plano, _halo);
            }

            GUI.color = new Color(1f, 1f, 1f, a * 0.9f);
            // The shadow sits 1 px down and right, then the tagged text is drawn on top at full
            // line opacity.
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), plano, _sombra);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.Label(rect, texto, _estilo);
            GUI.color = original;
        }

        static string Nombre(Component objetivo)
        {
            string nombre;
            try
            {
                // The hover name comes from Hoverable; any exception is treated as having no name.
                nombre = (objetivo as Hoverable)?.GetHoverName();
            }
            catch
            {
                nombre = null;
            }
            if (string.IsNullOrEmpty(nombre))
            {
                var drop = objetivo as ItemDrop;
                // Item drops without a hover name fall back to their shared name token.
                if (drop != null) nombre = drop.m_itemData.m_shared.m_name;
            }
            if (string.IsNullOrEmpty(nombre)) return null;

            // The name is localized, stripped of tags and trimmed.
            nombre = Etiquetas.Replace(Tr.Localize(nombre), "").Trim();
            var ch = objetivo as Character;
            // Each level above 1 adds a star: level 3 becomes "★★".
            if (ch != null && ch.GetLevel() > 1)
                nombre = nombre + " " + new string('★', ch.GetLevel() - 1);
            return nombre;
        }

        static string Principal(Component objetivo)
        {
            var ch = objetivo as Character;
            if (ch != null)
                return Tr.Get("ojos_health") + string.Format(" {0} / {1}",
                    Mathf.CeilToInt(ch.GetHealth()), Mathf.CeilToInt(ch.GetMaxHealth()));

            var drop = objetivo as ItemDrop;
            if (drop != null)
                return Tr.Get("ojos_quantity") + string.Format(" ×{0}", drop.m_itemData.m_stack);

            var pk = objetivo as Pickable;
            if (pk != null)
                return Tr.Get("ojos_base_yield") + string.Format(" ×{0}", pk.m_amount);

            var roca = objetivo as MineRock;
            // Any target that is not a character, drop or pickable is read as MineRock or
            // MineRock5, the remaining types Apuntada can return.
            int tier = roca != null ? roca.m_minToolTier : ((MineRock5)objetivo).m_minToolTier;
            return Tr.Get("ojos_tool_tier") + string.Format(" {0}", tier);
        }

        static List<string> Lecturas(Component objetivo)
        {
            var partes = new List<string>();

            var drop = objetivo as ItemDrop;
            // Drops list weight, quality and, if they use durability, current and maximum
            // durability, then return without damage modifiers.
            if (drop != null)
            {
                var item = drop.m_itemData;
                partes.Add("<color=#9CE8F1>" + Tr.Get("ojos_weight") + string.Format(" {0:0.0}</color>", item.GetWeight()));
                partes.Add("<color=#DFC5FF>" + Tr.Get("ojos_quality") + string.Format(" {0}</color>", item.m_quality));
                if (item.m_shared.m_useDurability)
                    partes.Add("<color=#FFE49B>" + Tr.Get("ojos_durability") + string.Format(" {0} / {1}</color>",
                        Mathf.CeilToInt(item.m_durability), Mathf.CeilToInt(item.GetMaxDurability())));
                return partes;
            }

            var pk = objetivo as Pickable;
            if (pk != null)
            {
                // The pickable's weight comes from its item prefab's data, for the amount it
                // yields.
                var dato = pk.m_itemPrefab != null ? pk.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData : null;
                if (dato != null)
                    partes.Add("<color=#9CE8F1>" + Tr.Get("ojos_weight") + string.Format(" {0:0.0}</color>", dato.GetWeight(pk.m_amount)));
                return partes;
            }

            // Characters and rocks both go through the same damage-modifier listing.
            HitData.DamageModifiers mods;
            var ch = objetivo as Character;
            if (ch != null)
            {
                mods = ch.GetDamageModifiers();
            }
            else
            {
                var roca = objetivo as MineRock;
                mods = roca != null ? roca.m_damageModifiers : ((MineRock5)objetivo).m_damageModifiers;
            }

            // Lines are added in this fixed order, one only for each non-neutral modifier.
            Add(partes, Tr.Get("ojos_slash"), mods.m_slash);
            Add(partes, Tr.Get("ojos_blunt"), mods.m_blunt);
            Add(partes, Tr.Get("ojos_pierce"), mods.m_pierce);
            Add(partes, Tr.Get("ojos_fire"), mods.m_fire);
            Add(partes, Tr.Get("ojos_frost"), mods.m_frost);
            Add(partes, Tr.Get("ojos_lightning"), mods.m_lightning);
            Add(partes, Tr.Get("ojos_poison"), mods.m_poison);
            Add(partes, Tr.Get("ojos_spirit"), mods.m_spirit);
            Add(partes, Tr.Get("ojos_chop"), mods.m_chop);
            Add(partes, Tr.Get("ojos_pickaxe"), mods.m_pickaxe);
            // An all-neutral target still gets one line saying it has no weaknesses or
            // resistances.
            if (partes.Count == 0)
                partes.Add("<color=#DDCCEE>" + Tr.Get("ojos_no_weaknesses_or_resistances") + "</color>");
            return partes;
        }

        static void Add(List<string> partes, string tipo, HitData.DamageModifier mod)
        {
            // Maps each modifier to its damage multiplier text with a comma decimal. Immune and
            // Ignore both show as immune, and any other value adds nothing.
            switch (mod)
            {
                case HitData.DamageModifier.VeryWeak:
                    partes.Add("<color=#FF3030>" + tipo + " ×2</color>");
                    break;
                case HitData.DamageModifier.Weak:
                    partes.Add("<color=#FF9933>" + tipo + " ×1,5</color>");
                    break;
                case HitData.DamageModifier.SlightlyWeak:
                    partes.Add("<color=#FFCC66>" + tipo + " ×1,25</color>");
                    break;
                case HitData.DamageModifier.SlightlyResistant:
                    partes.Add("<color=#A8E6A1>" + tipo + " ×0,75</color>");
                    break;
                case HitData.DamageModifier.Resistant:
                    partes.Add("<color=#66CC66>" + tipo + " ×0,5</color>");
                    break;
                case HitData.DamageModifier.VeryResistant:
                    partes.Add("<color=#2E8B57>" + tipo + " ×0,25</color>");
                    break;
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore:
                    partes.Add("<color=#999999>" + tipo + ": " + Tr.Get("ojos_immune") + "</color>");
                    break;
            }
        }

        /// <summary>
        /// Scales viewport coordinates to pixels; y counts from the bottom of the screen, and z is
        /// the depth in front of the camera.
        /// </summary>
        static Vector3 APantalla(Camera cam, Vector3 mundo)
        {
            var v = cam.WorldToViewportPoint(mundo);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
    }
}
