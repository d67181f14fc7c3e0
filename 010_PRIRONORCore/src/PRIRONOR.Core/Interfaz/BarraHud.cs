namespace PRIRONOR.Core.Interfaz
{
    /// <summary>Una barra de recurso: "vida", "estamina", "mana" o "toki".</summary>
    public sealed class BarraHud
    {
        public string Id;
        public bool Visible;
        public float Valor;
        public float Maximo;
        /// <summary>Destaca (oleada del Manto, recarga…).</summary>
        public bool Brilla;
        public string Texto;
    }
}
