/*
 * Describes one tradeable item: a name key, the prefab it spawns, the quantity, a gold cost, a
 * category and an optional boss requirement. Disponible checks that the prefab exists in ObjectDB.
 * Desbloqueado checks that the required global key is set.
 */
using PRIRONOR.Core.I18n;
using Object = UnityEngine.Object;

namespace PRIRONOR.Gremio.Comercio
{
    public class ArticuloComercio
    {
        public string Id { get; set; }
        public string NombreKey { get; set; }
        public string PrefabName { get; set; }
        public int Cantidad { get; set; }

        public int CosteOro { get; set; }
        public string Categoria { get; set; }
        public string JefeRequerido { get; set; }
        public string JefeToken { get; set; }

        public ArticuloComercio(string id, string nombreKey, string prefabName, int cantidad, int costeOro, string categoria, string jefeRequerido = "", string jefeToken = "")
        {
            Id = id;
            NombreKey = nombreKey;
            PrefabName = prefabName;
            Cantidad = cantidad;
            CosteOro = costeOro;
            Categoria = categoria;
            // Null boss arguments become empty strings, so Desbloqueado treats the item as
            // unlocked instead of looking up a null key.
            JefeRequerido = jefeRequerido ?? "";
            JefeToken = jefeToken ?? "";
        }

        public bool Disponible()
        {
            return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(PrefabName) != null;
        }

        public bool Desbloqueado()
        {
            return string.IsNullOrEmpty(JefeRequerido) || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(JefeRequerido);
        }

        public string NombreJefe()
        {
            return Tr.Localize(JefeToken);
        }
    }
}
