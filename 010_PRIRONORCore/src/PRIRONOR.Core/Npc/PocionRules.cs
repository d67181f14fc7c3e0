namespace PRIRONOR.Core.Npc
{
    /// <summary>Decisión de la pocion local. Sin Unity. La vida se mide como fracción 0..1.</summary>
    public static class PocionRules
    {
        public const float Umbral = 0.4f;
        public const float Espera = 60f;
        /// <summary>Sin líder se bebe como mucho esta cantidad de tragos hasta que pasa ReponerSinLider; con líder no hay límite.</summary>
        public const int TragosSinLider = 2;
        public const float ReponerSinLider = 300f;

        public static string Hidromiel(int tierMundo)
            => tierMundo < 3 ? "MeadHealthMinor" : (tierMundo < 5 ? "MeadHealthMedium" : "MeadHealthMajor");

        public static bool Beber(float vida, float umbral, float ahora, float listo)
            => vida > 0f && vida < umbral && ahora >= listo;

        /// <summary>Con líder se bebe sin límite; sin líder, hasta TragosSinLider y se acabó hasta reponer.</summary>
        public static bool QuedanTragos(bool conLider, int bebidos) => conLider || bebidos < TragosSinLider;
    }
}
