/*
 * Builds the journal page that lists each known module: whether it is installed and with which
 * version, and what it requires, followed by a line naming the networked modules. Preparar builds
 * all the strings once and rebuilds them only when the language changes. Dibujar then only lays
 * out the cached text.
 */
using System.Collections.Generic;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Core.Diario
{
    // Módulos instalados: cuáles hay, su versión y lo que necesitan.
    public static class PaginaModulos
    {
        public const string Id = "modulos";

        static string _idioma, _titulo, _intro, _core, _red;
        static string[] _estado, _texto;
        static bool[] _hay;

        public static void Registrar()
        {
            Paginas.Registrar(new DiarioPagina
            {
                Id = Id, TituloKey = "diario_tab_modules", Orden = 98, Dibujar = Dibujar
            });
        }

        static void Preparar()
        {
            if (_idioma == Tr.Current && _estado != null) return;
            _idioma = Tr.Current;
            int n = Modulos.Todos.Length;
            _estado = new string[n];
            _texto = new string[n];
            _hay = new bool[n];
            _titulo = Tr.Get("diario_tab_modules");
            _intro = Tr.Get("diario_modules_intro");
            _core = Tr.Get("diario_modules_on", "2.99.102");
            // The network list always starts with the core, then adds each module flagged Red,
            // installed or not.
            var red = new List<string> { "PRIRONOR Core" };
            for (int i = 0; i < n; i++)
            {
                var m = Modulos.Todos[i];
                _hay[i] = Modulos.Instalado(m.Id);
                _estado[i] = _hay[i] ? Tr.Get("diario_modules_on", Modulos.Version(m.Id)) : Tr.Get("diario_modules_off");
                var txt = Tr.Get("diario_module_" + m.Id.ToString().ToLowerInvariant());
                // Requirements are shown by name, looked up with Modulos.De; a module needing two
                // others gets both names joined with commas.
                if (m.Requiere.Length > 0)
                {
                    var req = new List<string>();
                    foreach (var q in m.Requiere) req.Add(Modulos.De(q).Nombre);
                    txt += " " + Tr.Get("diario_modules_needs", string.Join(", ", req.ToArray()));
                }
                _texto[i] = txt;
                if (m.Red) red.Add(m.Nombre);
            }
            _red = Tr.Get("diario_modules_net", string.Join(", ", red.ToArray()));
        }

        static void Dibujar(Player p, DiarioEscritor e)
        {
            Preparar();
            e.Titulo(_titulo);
            e.Parrafo(_intro, DiarioEscritor.TintaSuave);
            e.Espacio(6f);
            e.Dato("PRIRONOR Core", _core, DiarioEscritor.TintaAzul);
            for (int i = 0; i < Modulos.Todos.Length; i++)
            {
                e.Dato(Modulos.Todos[i].Nombre, _estado[i],
                    _hay[i] ? DiarioEscritor.TintaAzul : DiarioEscritor.TintaSuave);
                e.Parrafo(_texto[i], DiarioEscritor.TintaSuave, 14, 12f);
            }
            e.Espacio(8f);
            e.Parrafo(_red, DiarioEscritor.TintaOro, 14);
        }
    }
}
