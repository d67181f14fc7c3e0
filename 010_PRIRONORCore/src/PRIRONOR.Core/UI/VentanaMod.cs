/*
 * Window contract with an id, an open state and a forced close; focus tokens are disposable, so
 * they fit using blocks.
 */
namespace PRIRONOR.Core.UI
{
    public interface IVentanaMod
    {
        string IdVentana { get; }
        bool EstaAbierta { get; }
        void ForzarCierre();
    }

    public interface IFocoToken : System.IDisposable
    {
        string Id { get; }
    }
}
