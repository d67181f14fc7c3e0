using PRIRONOR.Core;
using I18n = PRIRONOR.Core.I18n;
using PRIRONOR.Gremio.Correo;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// CORREO: la hoja de cartas, con la libreta a la izquierda, la hoja a la
    /// derecha y las acciones en la regleta de abajo.
    /// </summary>
    internal sealed class PestanaCorreo : IPestanaTablon
    {
        readonly HojaCartas _hoja = new HojaCartas();

        public string Etiqueta { get { return I18n.Tr.Get("gremio_correo_cartas"); } }
        public string Titulo { get { return I18n.Tr.Get("gremio_correo_titulo"); } }
        public string Icono { get { return "UI/ventana_correo.png"; } }
        public string Subtitulo(Player p) { return null; }

        public void Abrir(Player p) { _hoja.Abrir(p); }

        public void Dibujar(Player p, Vector3 tablon, Rect zona, Rect acciones, float s)
        {
            _hoja.Dibujar(p, zona, acciones, s);
        }
    }
}
