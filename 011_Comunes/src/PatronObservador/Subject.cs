using System;
using System.Collections.Generic;

namespace Comunes.PatronObservador
{

    /// <summary>
    /// Publish/subscribe notifier, used through a shared instance; the public constructor still
    /// allows separate instances.
    /// </summary>
    public class Subject : ISubject
    {
        public Subject()
        {
            this.Observers = new List<object>();
        }
        private static Subject m_instance;

        /// <summary>
        /// Método para obtener la instancia global de la clase Singleton.
        /// </summary>
        public static Subject Instance
        {
            // Lazy creation with no lock, so two threads reading it at the same moment can each
            // build an instance.
            get
            {
                if (m_instance == null)
                {
                    m_instance = new Subject();
                }

                return m_instance;
            }
        }

        /// <summary>
        /// Held as object, so every entry is cast back to IObserver when notified.
        /// </summary>
        private List<Object> Observers { get; set; }
        public void Notify()
        {
            // The loop walks a copy of the list, so an observer may subscribe or unsubscribe
            // during its own UpdateState.
            foreach (var observer in Observers.ToArray())
            {
                ((IObserver)observer).UpdateState(this);
            }
        }

        public void Subscribe(IObserver observer)
        {
            // Duplicates are not checked, so an observer added twice is notified twice.
            Observers.Add(observer);
        }

        public void Unsubscribe(IObserver observer)
        {
            // Removes only the first match; an absent observer is simply ignored.
            Observers.Remove(observer);
        }
    }
}
