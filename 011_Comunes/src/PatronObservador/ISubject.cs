namespace Comunes.PatronObservador
{
    /// <summary>
    /// Emisor del patrón observador: avisa a sus suscriptos.
    /// </summary>
    public interface ISubject
    {
        void Notify();
        void Subscribe(IObserver observer);
        void Unsubscribe(IObserver observer);
    }
}
