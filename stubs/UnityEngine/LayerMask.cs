// Stand-in for Unity's LayerMask, with the fixed table of Valheim's layer names.
namespace UnityEngine
{
    public struct LayerMask
    {
        // Capas del proyecto de Valheim (índice = número de capa; vacío = sin nombre).
        private static readonly string[] Nombres =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", ""
        };

        private int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

        public static string LayerToName(int layer)
        {
            if (layer < 0 || layer >= Nombres.Length) return "";
            return Nombres[layer];
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < Nombres.Length; i++)
                if (Nombres[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            // A null list gives 0 here, while Unity throws ArgumentNullException.
            if (layerNames == null) return 0;
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
