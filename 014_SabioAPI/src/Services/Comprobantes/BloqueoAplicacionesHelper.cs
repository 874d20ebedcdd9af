namespace SabioAPI.Services.Comprobantes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Lock de saldo por "aplicaciones" del comprobante. Dos grabaciones concurrentes sobre
    /// el mismo pedido/factura/remito pueden leer el mismo saldo pendiente y sobrefacturar.
    /// Cada posición de "aplica" toma un bucket por su clave (alias+clave) antes de leer
    /// el pendiente y grabar. No afecta a grabaciones que no comparten ninguna
    /// aplicación con otra. El orden canonico de buckets evita deadlock entre grabaciones
    /// concurrentes.
    /// </summary>
    public static class BloqueoAplicacionesHelper
    {
        private const int Cantidad = 256;
        private static readonly TimeSpan Espera = TimeSpan.FromSeconds(90);
        private static readonly SemaphoreSlim[] Semaforos = Enumerable.Range(0, Cantidad).Select(_ => new SemaphoreSlim(1, 1)).ToArray();

        public const string MensajeOcupado = "Otro usuario está grabando un comprobante que aplica lo mismo (el mismo pedido, remito o factura). Esperá unos segundos y volvé a grabar: se va a controlar con el saldo actualizado.";

        private sealed class Liberador : IDisposable
        {
            private readonly List<int> tomados;

            public Liberador(List<int> tomados)
            {
                this.tomados = tomados;
            }

            public void Dispose()
            {
                BloqueoAplicacionesHelper.Liberar(this.tomados);
            }
        }

        /// <summary>
        /// Toma los locks de todas las "claves" dadas (alias+clave). Devuelve null si no se
        /// pudo tomar alguno dentro del tiempo (el caller responde "ocupado"); si no, un
        /// IDisposable que hay que liberar (using).
        /// </summary>
        public static async Task<IDisposable> TomarAsync(string alias, IEnumerable<string> claves)
        {
            // Buckets are sorted and deduplicated so every caller takes them in the same ascending
            // order, which avoids deadlock; two keys that hash to one bucket take it only once,
            // since the semaphore is not reentrant.
            var buckets = claves
                .Select(c => (int)((uint)StringComparer.OrdinalIgnoreCase.GetHashCode(alias + "|" + c) % Cantidad))
                .Distinct()
                .OrderBy(i => i)
                .ToList();

            var tomados = new List<int>(buckets.Count);
            foreach (var i in buckets)
            {
                // Each bucket gets a fresh 90-second wait, so with many buckets the total wait can
                // add up to more than 90 seconds.
                var tomado = await Semaforos[i].WaitAsync(Espera);
                if (!tomado)
                {
                    // On timeout, buckets already taken are released before returning null, so a
                    // failed attempt keeps nothing locked.
                    Liberar(tomados);
                    return null;
                }
                tomados.Add(i);
            }

            return new Liberador(tomados);
        }

        private static void Liberar(List<int> tomados)
        {
            // Release runs in reverse order of acquisition; the list is then cleared, so a second
            // Dispose releases nothing.
            for (var i = tomados.Count - 1; i >= 0; i--)
            {
                Semaforos[tomados[i]].Release();
            }

            tomados.Clear();
        }
    }
}
