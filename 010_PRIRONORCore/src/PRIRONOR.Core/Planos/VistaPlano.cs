/*
 * Shows the save area around the local player as a ring, a facing arrow and a height box,
 * highlights the pieces that fall inside, and reports their count on screen. A single instance
 * lives in the static Activa field; Mostrar creates it on demand, and Ocultar or OnDestroy clear
 * it. Update runs every frame to read keys but redraws only every 0.15 s, unless a key press
 * resets the timer. With Colocar set, it switches to a gold ring around the destination from
 * Planos.Destino and shows the plan's pieces as a ghost via PlanoInteligente.Calcular instead of
 * counting. PlanoVerCommand toggles the view from the console.
 */
using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    /// <summary>
    /// La zona de seguridad también en la práctica: al activarla se pinta en el mundo —un
    /// anillo a ras de suelo, la flecha del frente y la caja de altura— con las piezas que
    /// entrarían marcadas, y la cuenta se muestra en pantalla mientras se mueve.
    /// Solo se ve en tu pantalla, según tu personaje; con mt_plano_ver off se quita.
    /// </summary>
    public class VistaPlano : MonoBehaviour
    {
        public static VistaPlano Activa;
        /// <summary>
        /// Kept between 2 and 60 by the clamp in Mostrar and by the numpad limits in Update.
        /// </summary>
        public float Radio = 12f;

        /// <summary>Modo colocación (pieza suelta): el amarillo, el Num+/- gira el anillo y la flecha.</summary>
        public bool Colocar;
        /// <summary>
        /// Used instead of Radio while in placement mode.
        /// </summary>
        public float RadioColocar = 8f;
        public List<PiezaPlano> Plano;
        public float GiroExtra;
        /// <summary>Altura extra de la colocación; se cambia con RePág/AvPág.</summary>
        public float Subir;
        public const float PasoSubir = 0.25f;
        public const float SubirMin = -3f;
        public const float SubirMax = 10f;
        /// <summary>
        /// Created on the first placement refresh and destroyed in OnDestroy.
        /// </summary>
        private FantasmaPlano _fantasma;
        /// <summary>
        /// Silences only the on-screen message; counting and highlighting keep running.
        /// </summary>
        public static bool SinAvisos;

        public bool Inteligente = true;
        /// <summary>
        /// Metres below and above the centre height that still count; Caja draws this same band
        /// around the player.
        /// </summary>
        public float Abajo = 4f, Arriba = 12f;
        public int Cuenta => _cuenta;
        private readonly List<Colocacion> _colocaciones = new List<Colocacion>();
        private LineRenderer _anillo, _flecha, _techo, _fondo;
        private readonly LineRenderer[] _postes = new LineRenderer[4];
        private static readonly Color Cian = new Color(0.3f, 0.9f, 1f, 0.9f);
        private static readonly Color Oro = new Color(1f, 0.78f, 0.3f, 0.95f);
        private const int Puntos = 72;
        private const float Refresco = 0.15f;
        private float _siguiente, _siguienteMsg;
        /// <summary>
        /// Starting at -1 makes the first real count always differ, so its message shows right
        /// away.
        /// </summary>
        private int _cuenta = -1;
        private readonly List<Piece> _piezas = new List<Piece>();
        /// <summary>
        /// One shared buffer is reused for the ring, the top and the bottom outlines, so each must
        /// be sent with SetPositions before the next fills it.
        /// </summary>
        private readonly Vector3[] _pos = new Vector3[Puntos];

        public static void Mostrar(float radio)
        {
            if (Activa == null) Activa = new GameObject("MT_VistaPlano").AddComponent<VistaPlano>();
            // For example, a radius of 100 becomes 60 and 0.5 becomes 2.
            Activa.Radio = Mathf.Clamp(radio, 2f, 60f);
            Activa._siguienteMsg = 0f; // que se muestre la cuenta al tiro
        }

        public static void Ocultar()
        {
            if (Activa != null) Destroy(Activa.gameObject);
            Activa = null;
        }

        private void Awake()
        {
            // The renderers are built once here; Update only moves and recolours them.
            _anillo = Linea("anillo", Puntos, true);
            _flecha = Linea("flecha", 3, false);
            _techo = Linea("techo", Puntos, true);
            _fondo = Linea("fondo", Puntos, true);
            for (int i = 0; i < _postes.Length; i++) _postes[i] = Linea("poste" + i, 2, false);
        }

        private LineRenderer Linea(string n, int puntos, bool bucle)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<LineRenderer>();
            // Un material que siempre pinta el propio color de la línea
            var sh = Shader.Find("Sprites/Default");
            if (sh != null) l.material = new Material(sh);
            // All lines start cyan; Update recolours only the ring and the arrow, so the box stays
            // cyan.
            l.startColor = l.endColor = new Color(0.30f, 0.90f, 1f, 0.9f);
            l.startWidth = l.endWidth = 0.12f;
            l.positionCount = puntos;
            l.loop = bucle;
            l.useWorldSpace = true;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            return l;
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            // Without a local player the view removes itself.
            if (p == null) { Ocultar(); return; }

            if (Colocar)
            {
                // Zeroing _siguiente forces a redraw on this same frame, so rotation and height
                // changes show at once.
                if (Input.GetKeyDown(KeyCode.KeypadPlus)) { GiroExtra = PlanoRules.Girar(GiroExtra, 1); _siguiente = 0f; }
                if (Input.GetKeyDown(KeyCode.KeypadMinus)) { GiroExtra = PlanoRules.Girar(GiroExtra, -1); _siguiente = 0f; }
                if (Input.GetKeyDown(KeyCode.PageUp)) { CambiarSubir(1); _siguiente = 0f; }
                if (Input.GetKeyDown(KeyCode.PageDown)) { CambiarSubir(-1); _siguiente = 0f; }
            }
            else
            {
                // Zeroing the message timer makes the new radius appear at the next refresh, which
                // can be up to 0.15 s later.
                if (Input.GetKeyDown(KeyCode.KeypadPlus)) { Radio = Mathf.Min(60f, Radio + 1f); _siguienteMsg = 0f; }
                if (Input.GetKeyDown(KeyCode.KeypadMinus)) { Radio = Mathf.Max(2f, Radio - 1f); _siguienteMsg = 0f; }
            }
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Refresco;

            var c = Colocar ? Oro : Cian;
            _anillo.startColor = _anillo.endColor = c;
            _flecha.startColor = _flecha.endColor = c;

            var c0 = p.transform.position;
            float radio = Radio, giro = 0f;
            // In placement mode the centre moves to the destination, and giro receives the
            // rotation used by the arrow and the ghost.
            if (Colocar) { radio = RadioColocar; c0 = Planos.Destino(p, radio, out giro, GiroExtra); }
            for (int i = 0; i < Puntos; i++)
            {
                // 72 points spaced 5 degrees apart, each dropped onto the terrain by Suelo.
                float a = i * Mathf.PI * 2f / Puntos;
                _pos[i] = Suelo(c0 + new Vector3(Mathf.Cos(a) * radio, 0, Mathf.Sin(a) * radio));
            }
            _anillo.SetPositions(_pos);
            // The direction is flattened and normalised so that pitch never tilts the arrow.
            Vector3 frente = Colocar ? Quaternion.Euler(0f, giro, 0f) * Vector3.forward : p.transform.forward;
            frente.y = 0f; frente.Normalize();
            var punta = Suelo(c0 + frente * radio);
            _flecha.SetPosition(0, Suelo(c0));
            _flecha.SetPosition(1, punta);
            // Three points: centre, tip on the ground and a spot 2 m above the tip, which draws a
            // short upright mark at the front.
            _flecha.SetPosition(2, punta + Vector3.up * 2f);

            // The box follows the player's own position and is hidden in placement mode.
            Caja(p.transform.position, radio, !Colocar);

            if (Colocar)
            {
                // El fantasma enseña las piezas del plano en el destino.
                if (_fantasma == null) _fantasma = new FantasmaPlano(transform);
                int usados;
                // Without a plan, nothing is placed and the ghost is told to show zero pieces; the
                // out count of used pieces is not read here.
                int en = Plano != null ? PlanoInteligente.Calcular(Plano, c0, giro, Inteligente, Subir, _colocaciones, out usados) : 0;
                _fantasma.Mostrar(_colocaciones, en);
                return;
            }
            if (_fantasma != null) _fantasma.Ocultar();
            _piezas.Clear();
            // In normal mode c0 is the player's position, so this search matches the drawn ring.
            Piece.GetAllPiecesInRadius(c0, Radio, _piezas);
            // Se iluminan las piezas dentro del radio y dentro de la caja; los escudos
            // de los gremios se saltan.
            int guardar = 0;
            for (int i = 0; i < _piezas.Count; i++)
            {
                var pz = _piezas[i];
                if (pz == null || pz.GetComponent<EscudoGremio>() != null) continue;
                // Height is measured from the player's feet, just like the box.
                if (!PlanoRules.DentroAltura(pz.transform.position.y - c0.y, Abajo, Arriba)) continue;
                guardar++;
                var wn = pz.GetComponent<WearNTear>();
                if (wn != null) wn.Highlight();
            }
            bool cambio = guardar != _cuenta;
            _cuenta = guardar;
            if (SinAvisos) return;
            // The message appears when the count changes and otherwise repeats every 2 s.
            if (cambio || Time.time >= _siguienteMsg)
            {
                _siguienteMsg = Time.time + 2f;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Tr.Get("core_plano_vista", guardar, Radio));
            }
        }
        public void CambiarSubir(int pasos)
        {
            // Rounding keeps the height on a 0.25 grid: 0.3 plus one step is 0.55, which becomes
            // 2.2 steps, rounds to 2, giving 0.5; the result is then clamped between -3 and 10.
            Subir = Mathf.Clamp(Mathf.Round((Subir + pasos * PasoSubir) / PasoSubir) * PasoSubir,
                SubirMin, SubirMax);
        }

        /// <summary>La caja vertical —anillo de arriba, de abajo y cuatro postes— que marca la altura que cuenta; oculta en modo colocación.</summary>
        private void Caja(Vector3 pies, float radio, bool ver)
        {
            _techo.enabled = _fondo.enabled = ver;
            for (int i = 0; i < _postes.Length; i++) _postes[i].enabled = ver;
            if (!ver) return;
            float arriba = pies.y + Arriba, abajo = pies.y - Abajo;
            for (int i = 0; i < Puntos; i++)
            {
                float a = i * Mathf.PI * 2f / Puntos;
                _pos[i] = new Vector3(pies.x + Mathf.Cos(a) * radio, arriba, pies.z + Mathf.Sin(a) * radio);
            }
            _techo.SetPositions(_pos);
            for (int i = 0; i < Puntos; i++) _pos[i].y = abajo;
            _fondo.SetPositions(_pos);
            for (int i = 0; i < _postes.Length; i++)
            {
                // The four posts sit at 45, 135, 225 and 315 degrees around the circle.
                float a = i * Mathf.PI / 2f + Mathf.PI / 4f;
                var pie = new Vector3(pies.x + Mathf.Cos(a) * radio, 0f, pies.z + Mathf.Sin(a) * radio);
                _postes[i].SetPosition(0, new Vector3(pie.x, abajo, pie.z));
                _postes[i].SetPosition(1, new Vector3(pie.x, arriba, pie.z));
            }
        }

        private static Vector3 Suelo(Vector3 p)
        {
            // Casts from 30 m above down to 80 m on the terrain layer, so ground between 30 m
            // above and 50 m below is found; the 0.1 m lift keeps the line just above the surface,
            // and a miss keeps the point as given.
            if (Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out var hit, 80f, LayerMask.GetMask("terrain")))
                return hit.point + Vector3.up * 0.1f;
            return p;
        }

        private void OnDestroy()
        {
            if (_fantasma != null) _fantasma.Destruir();
            // Activa is cleared only when it still points to this instance.
            if (Activa == this) Activa = null;
        }
    }

    /// <summary>Muestra y apaga la vista de la zona; el argumento fija el radio.</summary>
    public class PlanoVerCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "mt_plano_ver";
        public override string Help => "mt_plano_ver [radius=12|off] — show the save area and highlight the pieces that will be saved (numpad +/- changes radius)";

        public override void Run(string[] args)
        {
            // "off" always hides; no argument toggles; any other argument is read as the radius.
            if (args.Length > 0 && args[0] == "off") { VistaPlano.Ocultar(); return; }
            if (args.Length == 0 && VistaPlano.Activa != null) { VistaPlano.Ocultar(); return; }
            // Keeps the current radius when a view is already open, otherwise 12.
            float radio = VistaPlano.Activa != null ? VistaPlano.Activa.Radio : 12f;
            // Parsing uses the invariant culture, so the decimal separator is always a point.
            if (args.Length > 0) float.TryParse(args[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out radio);
            VistaPlano.Mostrar(radio);
        }
    }
}
