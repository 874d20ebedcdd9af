namespace Comunes.PatronObservador
{
    /// <summary>
    /// Suscriptor del patrón observador: recibe el aviso del emisor.
    /// </summary>
    public interface IObserver
    {
        void UpdateState(ISubject sender);
    }
}
