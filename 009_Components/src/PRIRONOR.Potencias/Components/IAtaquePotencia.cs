/*
 * Contract for an attack power: name, two timing values, a score for a combat situation, and
 * execution through a PotenciaBrain.
 */
namespace PRIRONOR.Potencias.Components
{
    public interface IAtaquePotencia
    {
        string Nombre { get; }
        float Espera { get; }
        float Recitado { get; }
        float Puntuar(SituacionCombate s);
        void Ejecutar(PotenciaBrain cerebro, SituacionCombate s);
    }
}
