namespace PRIRONOR.Core.Touki
{
    /// <summary>
    /// Reflejo is value zero, the default when none is set.
    /// </summary>
    public enum Hito { Reflejo, Natural, Maestria }
}
