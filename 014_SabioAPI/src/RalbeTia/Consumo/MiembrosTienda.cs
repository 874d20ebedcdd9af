using System.Collections.Concurrent;


using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia.Consumo
{
    /// <summary>
    /// Los miembros de una tienda: clientes, proveedores y vendedores, leídos de
    /// Sabio.<br/><br/>
    ///
    /// Cada persona se reconoce por su mail, tanto clientes como vendedores: solo
    /// cuentan los que tienen mail y clave cargados.
    /// </summary>
    public sealed class MiembrosTienda
    {
        private ISabioDbContextFactory _bases;
        /// <summary>Plantilla genérica de clientes.</summary>
        public const short PlantillaClientes = -101;

        /// <summary>Plantilla genérica de vendedores.</summary>
        public const short PlantillaVendedores = -100;

        /// <summary>Tipo de miembro cliente.</summary>
        public const string Cliente = "1";

        /// <summary>Tipo de miembro vendedor.</summary>
        public const string Vendedor = "2";

        /// <summary>Tipo de miembro proveedor.</summary>
        public const string Proveedor = "3";


        /// <summary>
        /// Cuánto vale lo leído de cada tienda antes de volver a leerla.
        /// </summary>
        private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The value pairs the store with the UTC time it was read, and that time is compared
        /// against Vigencia.
        /// </summary>
        private readonly ConcurrentDictionary<string, (Tienda Dado, DateTime Asignado)> _cache;


        public MiembrosTienda(ISabioDbContextFactory bases)
        {
            _bases = bases;
            // Keys ignore case, so aliases that differ only in case share one cached entry.
            _cache = new ConcurrentDictionary<string, (Tienda, DateTime)>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Los miembros de la tienda a la que pertenece la clave del cliente.
        /// </summary>
        /// <remarks>
        /// Solo tira si se cancela: una tienda que no responde devuelve una lista
        /// vacía, que no se guarda.
        /// </remarks>
        public async Task<Tienda> LeerAsync(string alias, CancellationToken ct = default)
        {
            // An entry older than Vigencia is not removed here. It stays until line 106 overwrites
            // it. Two calls that miss at the same time both read the database, and the last one to
            // finish wins. For example, a read stored at 10:00:00 UTC serves calls until just
            // before 10:01:00, and a call at 10:01:00 reads again.
            if (_cache.TryGetValue(alias, out var dado) && DateTime.UtcNow - dado.Asignado < Vigencia)
                return dado.Dado;

            try
            {
                // Each call opens its own context for the alias and disposes it on exit, including
                // when an exception is thrown.
                await using var bd = _bases.CreateDbContext(alias);

                // Cuentas con mail y clave, habilitadas. Las de tipo deudor son
                // clientes; las demás, proveedores.
                var clientes = await bd.Cuentas.AsNoTracking()
                    .Join(bd.Tipocuenta.AsNoTracking(), cu => cu.Tipo, tc => tc.Numero,
                        (cu, tc) => new { cu, tc })
                    .Where(x => x.cu.Mail != null && x.cu.Mail != "" && x.cu.Passwd != null && x.cu.Passwd != "" && (x.cu.Habili == null || x.cu.Habili == false))
                    .Select(x => new
                    {
                        x.cu.Numint,
                        x.cu.Numero,
                        x.cu.Nombre,
                        Mail = x.cu.Mail!,
                        x.cu.Permiso,
                        Cliente = x.tc.Esdeud == true,
                    })
                    .ToListAsync(ct);

                // Vendedores con mail y clave. No tienen Numint: su número va en
                // los dos lugares, y el tipo los separa de las cuentas.
                var vendedores = await bd.Vendedores.AsNoTracking()
                    .Where(v => v.Mail != null && v.Mail != "" && v.Passwd != null && v.Passwd != "")
                    .Select(v => new
                    {
                        v.Numero,
                        v.Nombre,
                        Mail = v.Mail!,
                        v.Permiso,
                    })
                    .ToListAsync(ct);

                // For accounts, Numint goes into Numero and the account Numero goes into Cuenta.
                // For sellers, the same number fills both. Permiso always becomes Plantilla.
                var miembros = clientes
                    .Select(x => new Miembro(x.Cliente ? Cliente : Proveedor, x.Numint, x.Numero ?? 0, Limpio(x.Nombre), x.Mail.Trim(), x.Permiso))
                    .Concat(vendedores.Select(v => new Miembro(Vendedor, v.Numero, v.Numero, Limpio(v.Nombre), v.Mail.Trim(), v.Permiso)))
                    .ToList();

                var dada = new Tienda(miembros);
                // A store with no qualifying members is cached like any other result.
                _cache[alias] = (dada, DateTime.UtcNow);
                return dada;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MyLogger.logger.Warning(ex, "Cupo de IA: no se pudo leer la tienda de {Alias}", alias);
                // The empty result is not written to the cache, so the next call tries the
                // database again. It still carries the two generic plantillas.
                return new Tienda(Array.Empty<Miembro>());
            }
        }

        /// <summary>
        /// El nombre sin espacios a los lados; null queda vacío.
        /// </summary>
        private static string Limpio(string nombre) => (nombre ?? string.Empty).Trim();

        #region tienda

        /// <summary>Los miembros de la tienda, con las vistas que se usan.</summary>
        public sealed class Tienda
        {
            public Tienda(IReadOnlyList<Miembro> miembros)
            {
                Miembros = miembros;

                // Varios miembros pueden tener el mismo mail; gana el primero.
                PorMail = miembros
                    .GroupBy(m => m.Mail, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Las plantillas de los miembros más las dos genéricas.
                Plantillas = miembros.Select(m => m.Plantilla)
                    .Append(PlantillaClientes).Append(PlantillaVendedores)
                    .ToHashSet();
            }

            public IReadOnlyList<Miembro> Miembros { get; }

            /// <summary>
            /// Lookups ignore case in the mail. Mails are already trimmed when the members are
            /// built.
            /// </summary>
            public IReadOnlyDictionary<string, Miembro> PorMail { get; }

            /// <summary>
            /// This set always holds PlantillaClientes and PlantillaVendedores, even when there are
            /// no members.
            /// </summary>
            public IReadOnlySet<short> Plantillas { get; }

            /// <summary>El miembro con ese tipo y ese número, o null si no existe.</summary>
            public MiembrosTienda.Miembro  De(string tipo, int numero)
            {
                // A null tipo becomes empty and is treated as a non-seller.
                var t = (tipo ?? string.Empty).Trim();
                // Only the seller flag is compared. Any tipo other than Vendedor, including "1",
                // "3", an unknown value or null, matches customers and suppliers alike. Among
                // several matches, the first in list order wins, and accounts come before sellers.
                return Miembros.FirstOrDefault(m =>
                    m.Numero == numero &&
                    (m.Tipo == Vendedor) == (t == Vendedor));
            }
        }

        #endregion

        /// <summary>
        /// Un actor de la tienda: cliente, vendedor o proveedor.
        /// </summary>
        /// <remarks>
        /// Tipo porque cuentas y vendedores pueden compartir número, Numero y Cuenta
        /// para ubicarlo en Sabio, Nombre y Mail para mostrar y escribir, y Plantilla
        /// la que le toca.
        /// </remarks>
        public sealed record Miembro(
                string Tipo,
                int Numero,
                int Cuenta,
                string Nombre,
                string Mail,
                short Plantilla);


    }

}
