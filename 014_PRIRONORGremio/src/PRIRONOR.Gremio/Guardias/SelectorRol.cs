using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>
    /// Selector de rol de las misiones de cooperativa: una rejilla de fichas
    /// (Cualquiera + un rol por ficha) con su icono y su nombre sobre el
    /// pergamino del gremio.
    /// </summary>
    internal static class SelectorRol
    {
        // Tamaño del icono del rol en la ficha
        private const float LadoIcono = 34f;

        // Iconos por rol: cualquiera/guerrero/tanque/mago/sanador/arquero.
        private static readonly string[] Iconos = { "companero_cualquiera", "companero_guerrero", "companero_tanque", "companero_mago", "companero_sanador", "companero_arquero" };
        private const float AltoFicha = 66f;
        private const float AnchoFicha = 78f;
        private const float Hueco = 6f;

        /// <summary>
        /// Any negative role, not only -1, uses the "any" key.
        /// </summary>
        public static string Buscado(int rol) =>
            rol >= 0 ? PRIRONOR.Core.I18n.Tr.Get("gremio_rol_buscado_" + rol) : PRIRONOR.Core.I18n.Tr.Get("gremio_rol_buscado_any");

        public static string Nombre(int rol) =>
            rol >= 0 ? PRIRONOR.Core.I18n.Tr.Get("gremio_adv_role_" + rol) : PRIRONOR.Core.I18n.Tr.Get("gremio_rol_cualquiera");

        // El icono del rol (-1 = Cualquiera) o null si no lo hay.
        public static Sprite Icono(int rol)
        {
            // Shifts by one so -1 (Cualquiera) takes slot 0. Roles below -1 or above 4 get null
            // and show only their name.
            int indice = rol + 1;
            return indice >= 0 && indice < Iconos.Length ? PRIRONOR.Gremio.Iconos.Get(Iconos[indice]) : null;
        }

        /// <summary>
        /// "Rol buscado" con sus fichas; devuelve el rol elegido.
        /// </summary>
        public static int Dibujar(ref float y, Rect hoja, int rol, float s)
        {
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(17, s)), PRIRONOR.Core.I18n.Tr.Get("gremio_rol_titulo"), Letra.Hoja, s, TextAnchor.MiddleLeft, false);
            y += UiPergamino.Px(20, s);
            return Fichas(ref y, hoja, rol, s);
        }

        /// <summary>
        /// Solo las fichas, sin la etiqueta; devuelve el rol elegido.
        /// </summary>
        public static int Fichas(ref float y, Rect hoja, int rol, float s)
        {
            float fa = UiPergamino.Px(AnchoFicha, s);
            float fe = UiPergamino.Px(AltoFicha, s);
            float hx = UiPergamino.Px(Hueco, s);
            float fx = hoja.x + UiPergamino.Px(2, s);
            y += UiPergamino.Px(2, s);
            // Runs -1..4, which is Cualquiera plus five roles, one per entry of Iconos.
            for (int i = -1; i < 5; i++)
            {
                // Starts a new row when the next chip would pass the sheet's right edge.
                if (fx + fa > hoja.xMax) { fx = hoja.x + UiPergamino.Px(2, s); y += fe + hx; }
                // A click always selects that chip. Clicking the chosen one keeps it, and with no
                // click the incoming rol comes back unchanged.
                if (Ficha(new Rect(fx, y, fa, fe), i, rol == i, s)) rol = i;
                fx += fa + hx;
            }
            y += fe + UiPergamino.Px(10, s);
            return rol;
        }

        // Una ficha: icono y nombre del rol, o solo el nombre si no hay icono.
        private static bool Ficha(Rect r, int rol, bool elegida, float s)
        {
            Rect papel = UiPergamino.Papel(r, s, elegida);
            Sprite icono = Icono(rol);
            float span = UiPergamino.Px(LadoIcono, s);
            float nfh = UiPergamino.Px(15, s);
            if (icono != null)
            {
                MTGui.Icon(new Rect(r.center.x - span / 2f, r.y + UiPergamino.Px(5, s), span, span), icono, 1f);
                UiPergamino.Escribir(new Rect(r.x + UiPergamino.Px(3, s), r.yMax - nfh - UiPergamino.Px(4, s), r.width - UiPergamino.Px(6, s), nfh), Nombre(rol), elegida ? Letra.HojaPeque : Letra.Suave, s, TextAnchor.MiddleCenter, false);
            }
            else UiPergamino.EscribirCorto(papel, Nombre(rol), elegida ? Letra.HojaPeque : Letra.Suave, s, TextAnchor.MiddleCenter);
            // An invisible button over the whole chip, so the icon and the name are one click
            // target.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }
    }
}
