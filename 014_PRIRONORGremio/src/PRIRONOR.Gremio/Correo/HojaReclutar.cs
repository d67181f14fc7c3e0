using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core; using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Npc;
using PRIRONOR.Gremio.Guardias;
using PRIRONOR.Gremio.Quests;

namespace PRIRONOR.Gremio.Correo
{
    /// <summary>El pergamino del reclutamiento. A la izquierda, los pasos: la compañía marca su oficio con las fichas de
    /// <see cref="Guardias.SelectorRol"/> y luego el rango de cada aventurero. A la derecha, los huecos y el aviso de lo que costará, calculado en
    /// vivo. El oro solo marcha al pedir. Quitar un hueco no cuesta nada.</summary>
    internal sealed class HojaReclutar
    {
        /// <summary>Parte del ancho que se lleva la columna de los pasos.</summary>
        private const float Columna = 0.56f;

        private const float Hueco = 12f, AltoHueco = 40f;

        private readonly List<int> _rangos = new List<int>(3), _roles = new List<int>(3);

        private Vector2 _scroll;
        /// <summary>El oficio de los próximos aventureros; -1 sin elegir.</summary>
        private int _rol = -1;
        private float _altoPasos;

        public string Dibujar(Player p, Vector3 buzon, Rect zona, Rect acciones, float s)
        {
            Rect hoja = UiPergamino.Hoja(zona, s), rf = acciones;
            float y = hoja.y;
            UiPergamino.Encabezado(ref y, hoja, Tr.Get("gremio_reclutar_titulo"), s);

            var actual = PedidoAventurero.Actual(p);
            if (actual != null) { EnCamino(actual, hoja, ref y, s); return null; }

            // El cupo del día por delante.
            int cupo = PedidoAventurero.CupoHoy(p);
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(17f, s)),
                cupo > 0 ? Tr.Get("gremio_bolsa_hoy", cupo) : Tr.Get("gremio_bolsa_nadie"), cupo > 0 ? Letra.Hoja : Letra.Aviso, s);
            y += UiPergamino.Px(22f, s);
            if (cupo == 0) { _rangos.Clear(); _roles.Clear(); return null; }   // hoy el gremio no atiende

            // Lo que excede al cupo del día o al rango del jugador sale de la lista.
            int maxRango = PedidoRules.RangoMaximo((int)GuildQuestManager.GetPlayerRank(p));
            int huecos = Mathf.Min(cupo, 3);
            for (int i = _rangos.Count - 1; i >= 0; i--)
                if (_rangos[i] > maxRango || i >= huecos) { _rangos.RemoveAt(i); _roles.RemoveAt(i); }

            float gap = UiPergamino.Px(Hueco, s);
            float width = (hoja.width - gap) * Columna;
            var zl = new Rect(hoja.x, y, width, hoja.yMax - y);
            var zr = new Rect(zl.xMax + gap, y, hoja.xMax - zl.xMax - gap, hoja.yMax - y);
            UiPergamino.Relleno(new Rect(zl.xMax + gap / 2f, y, UiPergamino.Linea(s), zr.height), PaletaPergamino.RayaTabla);

            Pasos(zl, maxRango, _rangos.Count < huecos, s);
            int coste = Aviso(p, zr, huecos, s);
            float xb = rf.xMax;
            bool en = GUI.enabled;
            GUI.enabled = en && _rangos.Count > 0 && Monedas.Tiene(p.GetInventory(), coste);
            bool pedir = UiPergamino.BotonDerecha(ref xb, rf.y, Tr.Get("gremio_pedido_boton"), s);
            GUI.enabled = en;
            if (!pedir) return null;

            PedidoAventurero.Pedir(p, new List<int>(_rangos), new List<int>(_roles), buzon, out var msg);
            _rangos.Clear(); _roles.Clear();
            return msg;
        }

        /// <summary>Los pasos del reclutamiento junto al marco de los huecos: el oficio de la compañía y el rango de cada aventurero. Solo salen los
        /// rangos hasta el máximo del jugador.</summary>
        private void Pasos(Rect zona, int maxRango, bool caben, float s)
        {
            // Con barra de scroll el ancho le deja sitio.
            float ancho = _altoPasos > zona.height ? zona.width - UiPergamino.Px(14f, s) : zona.width;
            _scroll = GUI.BeginScrollView(zona, _scroll, new Rect(0, 0, ancho, Mathf.Max(zona.height, _altoPasos)));
            try
            {
                var caja = new Rect(0, 0, ancho, zona.height);
                float y = 0f;

                Paso(ref y, caja, Tr.Get("gremio_reclutar_paso1"), s);
                _rol = SelectorRol.Fichas(ref y, caja, _rol, s);

                Paso(ref y, caja, Tr.Get("gremio_reclutar_paso2"), s);
                float alto = UiPergamino.Px(32f, s);
                for (int r = 0; r <= maxRango; r++)
                {
                    int precio = PedidoRules.ConRol(PedidoAventurero.Contrato(r), _rol);
                    if (FilaRango(new Rect(0f, y, ancho, alto), r, precio, caben, s))
                    { _rangos.Add(r); _roles.Add(_rol); }
                    y += alto;
                }

                y += UiPergamino.Px(6f, s);
                UiPergamino.Parrafo(ref y, caja, Tr.Get("gremio_compania_descanso"), Letra.Suave, s);
                _altoPasos = y;
            }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>El título de un paso, con su renglón.</summary>
        private static void Paso(ref float y, Rect r, string texto, float s)
        {
            UiPergamino.Escribir(new Rect(r.x, y, r.width, UiPergamino.Px(18f, s)), texto, Letra.HojaTitulo, s);
            y += UiPergamino.Px(22f, s);
        }

        /// <summary>Una fila de precio —rango y cuanto pagará el jugador por él— con el botón de meter otro aventurero de ese rango en la Pedida. Sin
        /// sitio en la lista se queda apagado: lo que no cabe no se pide.</summary>
        private static bool FilaRango(Rect f, int rango, int precio, bool activo, float s)
        {
            UiPergamino.Escribir(new Rect(f.x, f.y, f.width * 0.34f, f.height),
                Tr.Get("gremio_adv_rank", FuerzaRules.RangosAventurero[rango]), Letra.Hoja, s);
            UiPergamino.Oro(new Rect(f.x + f.width * 0.34f, f.y, f.width * 0.30f, f.height), PedidoRules.Total(precio), Letra.Hoja, s);

            float xb = f.xMax;
            bool en = GUI.enabled;
            GUI.enabled = en && activo;
            bool add = UiPergamino.BotonDerecha(ref xb, f.y + UiPergamino.Px(3f, s), "+ " + Tr.Get("gremio_reclutar_anadir"), s);
            GUI.enabled = en;
            UiPergamino.Relleno(new Rect(f.x, f.yMax - UiPergamino.Linea(s), f.width, UiPergamino.Linea(s)), PaletaPergamino.RayaTabla);

            return add;
        }

        /// <summary>Los huecos de la Pedida, los huecos libres de la compañía y el coste de lo que hay. Devuelve el coste calculado.</summary>
        private int Aviso(Player p, Rect zona, int limite, float s)
        {
            float y = zona.y;
            UiPergamino.Escribir(new Rect(zona.x, y, zona.width, UiPergamino.Px(18f, s)),
                Tr.Get("gremio_reclutar_lista", _rangos.Count, limite), Letra.HojaTitulo, s);
            y += UiPergamino.Px(22f, s);

            // Los huecos reparten el alto que queda, entre 30 y 40 a escala.
            float hueco = UiPergamino.Px(AltoHueco, s), sep = UiPergamino.Px(5f, s);
            float resto = UiPergamino.Px(78f, s);          // el bloque de abajo: los huecos de la compañía y el total
            hueco = Mathf.Clamp((zona.yMax - y - resto + sep) / Mathf.Max(1, limite) - sep, UiPergamino.Px(30f, s), hueco);

            for (int i = 0; i < limite; i++, y += hueco + sep)
            {
                var r = new Rect(zona.x, y, zona.width, hueco);
                if (i < _rangos.Count)
                {
                    if (!HuecoLleno(r, i, s)) continue;
                    _rangos.RemoveAt(i);
                    _roles.RemoveAt(i);
                    break;  // los demás se dibujan en el repintado
                }
                else HuecoVacio(r, Tr.Get("gremio_reclutar_hueco"), s);
            }
            // Con menos de tres huecos hoy, se avisa de que el resto está cerrado.
            if (limite < 3)
            {
                UiPergamino.Escribir(new Rect(zona.x, y, zona.width, UiPergamino.Px(16f, s)),
                    Tr.Get("gremio_reclutar_cerrado"), Letra.Suave, s);
                y += UiPergamino.Px(18f, s);
            }

            // Los huecos libres de la compañía contra lo que se va a pedir: si no caben todos, se avisa antes.
            int libres = Mathf.Max(0, 4 - Companeros.Contar(p));
            bool sobra = _rangos.Count > libres;
            UiPergamino.Escribir(new Rect(zona.x, y, zona.width, UiPergamino.Px(16f, s)),
                sobra ? Tr.Get("gremio_compania_sin_sitio", libres, 4) : Tr.Get("gremio_compania_huecos", libres, 4),
                sobra ? Letra.Aviso : Letra.Suave, s);
            y += UiPergamino.Px(20f, s);

            UiPergamino.Raya(new Rect(zona.x, y, zona.width, UiPergamino.Linea(s)));
            y += UiPergamino.Px(5f, s);
            int sueldo = 0, envio = 0;
            for (int i = 0; i < _rangos.Count; i++)
            {
                int c = PedidoRules.ConRol(PedidoAventurero.Contrato(_rangos[i]), _roles[i]);
                sueldo += c; envio += PedidoRules.Envio(c);
            }
            var coste = _rangos.Count > 0 ? PedidoAventurero.Coste(_rangos, _roles) : 0;    // sin nadie pedido: 0 a secas
            UiPergamino.DatoOro(ref y, zona, Tr.Get("gremio_reclutar_total"), coste, s, Letra.HojaTitulo, 4f);
            if (_rangos.Count > 0)
                UiPergamino.Escribir(new Rect(zona.x, y, zona.width, UiPergamino.Px(15f, s)),
                    Tr.Get("gremio_reclutar_desglose", Numeros.Miles(sueldo), Numeros.Miles(envio)), Letra.Suave, s);
            return coste;
        }

        /// <summary>Un hueco de la Pedida con su aventurero metido. Devuelve true si lo han sacado.</summary>
        private bool HuecoLleno(Rect r, int i, float s)
        {
            var papel = UiPergamino.Papel(r, s, false);
            int rango = PedidoRules.ConRol(PedidoAventurero.Contrato(_rangos[i]), _roles[i]);
            float xb = UiPergamino.AnchoBoton(Tr.Get("gremio_reclutar_quitar"), s);

            float fichaLado = r.height - UiPergamino.Px(10f, s);
            float tx = 0f;
            var ficha = SelectorRol.Icono(_roles[i]);
            if (ficha != null)
            {
                MTGui.Icon(new Rect(papel.x, r.center.y - fichaLado / 2f, fichaLado, fichaLado), ficha);
                tx = fichaLado + UiPergamino.Px(6f, s);
            }
            var t = new Rect(papel.x + tx, r.y + UiPergamino.Px(2f, s), papel.width - tx - xb - UiPergamino.Px(6f, s), r.height - UiPergamino.Px(4f, s));
            UiPergamino.Escribir(new Rect(t.x, t.y, t.width, t.height / 2f), SelectorRol.Nombre(_roles[i]), Letra.HojaPeque, s);
            var bl = new Rect(t.x, t.y + t.height / 2f, t.width, t.height / 2f);
            string datos = Tr.Get("gremio_adv_rank", FuerzaRules.RangosAventurero[_rangos[i]]) + " · ";
            UiPergamino.Escribir(bl, datos, Letra.Suave, s);
            float ox = UiPergamino.Ancho(datos, Letra.Suave, s);
            UiPergamino.Oro(new Rect(bl.x + ox, bl.y, Mathf.Max(1f, bl.width - ox), bl.height), PedidoRules.Total(rango), Letra.Suave, s);

            float xr = r.xMax - UiPergamino.Px(4f, s);
            return UiPergamino.BotonDerecha(ref xr, r.center.y - UiPergamino.Px(26f, s) / 2f, Tr.Get("gremio_reclutar_quitar"), s);
        }

        /// <summary>Un hueco libre: marco de papel vacío en su sitio.</summary>
        private static void HuecoVacio(Rect r, string texto, float s)
        {
            UiPergamino.Caja(r, PaletaPergamino.BarraFondo, PaletaPergamino.BordeHoja, UiPergamino.Linea(s), UiPergamino.Px(4f, s));
            UiPergamino.Escribir(r, texto, Letra.Suave, s, TextAnchor.MiddleCenter);
        }

        /// <summary>El pedido en camino: la compañía pedida, cada hueco con su rango y oficio, y si ya llega.</summary>
        private static void EnCamino(PedidoRules.Pedido actual, Rect hoja, ref float y, float s)
        {
            var rangos = actual.Rangos ?? new List<int>();
            if (rangos.Count == 0) for (int i = 0; i < actual.Cantidad; i++) rangos.Add(actual.Rango);  // pedidos de versiones viejas: un rango repetido
            UiPergamino.Parrafo(ref y, hoja, Tr.Get("gremio_compania_enviada", actual.Cantidad, PedidoAventurero.Lista(rangos)), Letra.Hoja, s);
            for (int i = 0; i < rangos.Count; i++)
            {
                int rol = actual.Roles != null && i < actual.Roles.Count ? actual.Roles[i] : -1;   // sin oficio
                UiPergamino.Parrafo(ref y, hoja, "· " + Tr.Get("gremio_adv_rank", FuerzaRules.RangosAventurero[rangos[i]]) + " · " + SelectorRol.Nombre(rol), Letra.Suave, s);
            }
            bool algunoLlega = PedidoRules.Toca(actual, ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
            UiPergamino.Parrafo(ref y, hoja, Tr.Get(algunoLlega
                ? "gremio_pedido_ya_llega" : "gremio_compania_descanso"), Letra.Suave, s);
        }
    }
}
