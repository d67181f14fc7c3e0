using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// Una sección del tablón. Cada una se guisa igual sobre el mismo pergamino: lista
    /// con filtros, hoja de detalle y pie con acciones. El tablón de misiones es una y
    /// el de anuncios, otra.
    ///
    /// La ventana da la zona bajo las pestañas y el pie de novedades; la pestaña solo se
    /// ocupa del contenido.
    /// </summary>
    internal interface IPestanaTablon
    {
        /// <summary>
        /// One section of the board; the window draws the tabs and the footer around it.
        /// </summary>
        string Etiqueta { get; }
        string Titulo { get; }
        string Icono { get; }
        string Subtitulo(Player p);
        void Abrir(Player p);
        /// <summary>
        /// zona is the content area and acciones the footer row for its buttons.
        /// </summary>
        void Dibujar(Player p, Vector3 tablon, Rect zona, Rect acciones, float s);
    }
}
