using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Core.Planos
{
    // Lo que cada mod LLEVA de fábrica y lo que cada uno FABRICÓ.
    //
    // Formato de los nombres (el que pinta el menú):
    //   res:<nombre exacto>   un archivo del mod, recurso incrustado
    //   dir:<nombre>          un archivo que hizo alguien, en Planos/<carpeta>
    // Todos van juntos, ordenados por nombre.
    public sealed class CatalogoPlanos
    {
        private readonly Assembly _ensamblado;
        private readonly string _prefijo;
        private readonly string _subcarpeta;
        private List<string> _nombres;
        private readonly Dictionary<string, List<PiezaPlano>> _cache =
            new Dictionary<string, List<PiezaPlano>>();

        public CatalogoPlanos(Assembly ensamblado, string prefijoRecurso, string subcarpeta)
        {
            _ensamblado = ensamblado;
            _prefijo = prefijoRecurso.EndsWith("/") ? prefijoRecurso : prefijoRecurso + "/";
            _subcarpeta = subcarpeta;
        }

        // Son planos los .blueprint y los .vbuild.
        private static bool EsPlano(string ruta)
        {
            return ruta.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase) ||
                ruta.EndsWith(".vbuild", StringComparison.OrdinalIgnoreCase);
        }

        public string CarpetaLocal { get { return Path.Combine(Planos.Carpeta, _subcarpeta); } }
        public int Cuantos { get { return Nombres().Count; } }

        public List<string> Nombres()
        {
            if (_nombres != null) return _nombres;
            SortedSet<string> r = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string n in _ensamblado.GetManifestResourceNames())
                if (n.StartsWith(_prefijo, StringComparison.Ordinal) && EsPlano(n))
                    r.Add("res:" + n);
            try
            {
                if (Directory.Exists(CarpetaLocal))
                    foreach (string f in Directory.GetFiles(CarpetaLocal))
                        if (EsPlano(f)) r.Add("dir:" + Path.GetFileName(f));
            }
            catch (Exception ex) { AvisoUnaVez.Log("CatalogoPlanos.Carpeta", ex); }
            _nombres = new List<string>(r);
            return _nombres;
        }

        public List<PiezaPlano> Cargar(int i)
        {
            List<string> ns = Nombres();
            if (i < 0 || i >= ns.Count) return null;
            string id = ns[i];
            List<PiezaPlano> p;
            if (!_cache.TryGetValue(id, out p))
            {
                try
                {
                    string txt = Leer(id);
                    if (!string.IsNullOrEmpty(txt))
                    {
                        bool vb = id.EndsWith(".vbuild", StringComparison.OrdinalIgnoreCase);
                        p = vb ? PlanoRules.LeerVbuild(txt) : PlanoRules.LeerBlueprint(txt);
                        if (p != null)
                        {
                            // vbuild: centrado en las tres dimensiones; un
                            // .blueprint solo se centra en planta.
                            if (vb) PlanoRules.Centrar(p);
                            else PlanoRules.CentrarHorizontal(p);
                        }
                    }
                }
                catch (Exception ex) { AvisoUnaVez.Log("CatalogoPlanos.Cargar", ex); }
                _cache[id] = p;
            }
            // Cada llamada recibe su propia lista, no la de la caché.
            return p == null ? null : new List<PiezaPlano>(p);
        }

        private string Leer(string id)
        {
            if (id.StartsWith("dir:", StringComparison.Ordinal))
                return File.ReadAllText(Path.Combine(CarpetaLocal, id.Substring(4)));
            using (Stream s = _ensamblado.GetManifestResourceStream(id.Substring(4)))
            {
                if (s == null) return null;
                using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
            }
        }
    }
}
