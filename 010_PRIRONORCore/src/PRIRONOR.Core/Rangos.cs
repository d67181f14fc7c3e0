namespace PRIRONOR.Core
{
    /// <summary>Nombres localizados de los siete rangos (claves «core_rank_0» a «core_rank_6»,
    ///    vía <see cref="I18n.Tr"/>).</summary>
    public static class Rangos
    {
        public const int Count = 7;
        /// <summary>
        /// There is no range check: any int builds a key, so 7 gives «core_rank_7».
        /// </summary>
        public static string Name(int rank) => I18n.Tr.Get("core_rank_" + rank);
        /// <summary>
        /// Builds a fresh array on every read.
        /// </summary>
        public static string[] Names { get { var r = new string[Count]; for (int i = 0; i < Count; i++) r[i] = Name(i); return r; } }
    }
}
