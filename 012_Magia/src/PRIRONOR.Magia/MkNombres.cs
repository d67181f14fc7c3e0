/*
 * Public compile-time constants holding the prefab names of the Mk suit pieces, a second armor
 * prefab for Mk2, and the ArchivoEscudo string, so other code can refer to them by name.
 */
namespace PRIRONOR.Magia
{
    /// <summary>Nombres de los prefabs de los trajes Mk.</summary>
    public static class MkNombres
    {
        public const string PrefabMk2 = "MT_ArmaduraMk2";
        public const string Prefab = "MT_ArmaduraMk1";
        public const string Escudo = "MT_EscudoMk1";
        public const string Canon = "MT_CanonMk1";
        public const string Casco = "MT_CascoMk1";
        public const string Grebas = "MT_GrebasMk1";
        public const string Coraza = "MT_CorazaMk1";
        public const string ArchivoEscudo = "escudo2";
    }
}
