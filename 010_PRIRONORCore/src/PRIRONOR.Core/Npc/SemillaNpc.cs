namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Identidad PROPIA del NPC: un entero que se elige UNA vez y se guarda en su ZDO, y del que cuelgan su pinta, su oficio y sus preferencias. Basta con tener el ZDO, que se replica, para ver el mismo NPC en todos los clientes.
    /// </summary>
    public static class SemillaNpc
    {
        public const string Zdo = "mt_semilla";

        /// <summary>La semilla, eligiéndola y guardándola (si se es dueño del ZDO) si aún no había. Sin ZDO devuelve 0.</summary>
        public static int De(ZDO z)
        {
            if (z == null) return 0;
            int guardada = z.GetInt(Zdo, 0);
            if (guardada != 0) return guardada;

            // Hash del uid del ZDO: estable para el mismo NPC en todos los clientes.
            int nueva = z.m_uid.GetHashCode();
            if (nueva == 0) nueva = 1;                               // 0 quiere decir "todavía no hay semilla"
            if (z.IsOwner()) z.Set(Zdo, nueva);
            return nueva;
        }
    }
}
