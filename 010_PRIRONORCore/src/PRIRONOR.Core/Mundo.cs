using System.Globalization;

namespace PRIRONOR.Core
{
    /// <summary>Identidad del mundo de juego: id estable del mundo y prefijos de ciclo por día.</summary>
    public static class Mundo
    {
        /// <summary>Id estable del mundo (`ZNet.GetWorldUID()`). Null si la red todavía no está lista:
        ///    el llamador tiene que caer a un comportamiento seguro.</summary>
        public static string Id
        {
            get
            {
                long uid = 0;
                // Any exception from the network reads as "no world yet" instead of propagating.
                try { if (ZNet.instance != null) uid = ZNet.instance.GetWorldUID(); }
                catch { uid = 0; }
                // A UID of 0 is treated the same as no network and gives null.
                return uid != 0 ? uid.ToString(CultureInfo.InvariantCulture) : null;
            }
        }

        /// <summary>Prefijo de ciclo para una clave: «idMundo/día», p. ej. «123456789/42».
        ///    Sin mundo conocido, el id es «0».</summary>
        public static string Dia(int dia) => (Id ?? "0") + "/" + dia.ToString(CultureInfo.InvariantCulture);

        /// <summary>True si la identidad de mundo de este jugador (guardada en <paramref name="key"/>)
        ///    NO coincide con el mundo actual: cambió de partida. La guarda en cuanto detecta otro
        ///    mundo, para no volver a avisar. False si no hay jugador o el mundo aún no se conoce.</summary>
        public static bool Cambio(Player p, string key)
        {
            string t = Id;
            if (p == null || t == null) return false;
            // This also returns true the first time, when the key was never stored for this
            // player.
            if (p.m_customData.TryGetValue(key, out string guardado) && guardado == t) return false; // igual

            // Stored before returning, so the next call in the same world returns false.
            p.m_customData[key] = t;
            return true;
        }
    }
}
