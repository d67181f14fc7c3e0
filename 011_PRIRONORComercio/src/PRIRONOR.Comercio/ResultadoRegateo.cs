namespace PRIRONOR.Comercio
{
    /// <summary>Resultado de una oferta en el regateo con el comerciante.</summary>
    public enum ResultadoRegateo { Aceptado, Contraoferta, Rechazado }
}
