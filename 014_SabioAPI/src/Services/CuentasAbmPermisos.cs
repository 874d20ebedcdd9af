using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Resuelve el codigo del caso de uso del ABM de cuenta segun su tipo: el cliente lo da Esdeud,
    /// el proveedor el tipo fijo de la tabla de tipos y cualquier otro tipo ABMCUENTAS.
    /// </summary>
    public static class CuentasAbmPermisos
    {
        public const string UseCaseClientes = "ABMCLIENTE";

        public const string UseCaseProveedores = "ABMPROVEED";

        public const string UseCaseCuentas = "ABMCUENTAS";
        /// <summary>
        /// Identificador del tipo proveedor. Es un id fijo de la tabla de tipos, no por empresa.
        /// </summary>
        const short TipoProveedor = 2;

        /// <summary>
        /// A new array on every read, so callers may pass it to a params argument without sharing
        /// state.
        /// </summary>
        public static string[] Todos => [UseCaseClientes, UseCaseProveedores, UseCaseCuentas];

        /// <summary>
        /// Decide si el tipo pertenece a Clientes, a Proveedores o a Cuentas varias.
        /// </summary>
        public static async Task<string> DeTipoAsync(SabioDbContext.SabioDbContext db, short tipo, CancellationToken ct = default)
        {
            var tipoModel = await db.Tipocuenta.AsNoTracking().FirstOrDefaultAsync(t => t.Numero == tipo, ct);
            if (tipoModel is not null)
            {
                return tipoModel.Esdeud == true
                    ? UseCaseClientes
                    : (tipoModel.Numero == TipoProveedor ? UseCaseProveedores : UseCaseCuentas);
            }

            // Unknown type rows still resolve, so provider id 2 keeps its use case even without a
            // row in the table.
            return tipo == TipoProveedor ? UseCaseProveedores : UseCaseCuentas;
        }

        /// <summary>
        /// Caso de uso de la cuenta leyendo su tipo de la base, para los endpoints que solo reciben
        /// el NUMINT.
        /// </summary>
        public static async Task<string?> DeCuentaAsync(SabioDbContext.SabioDbContext db, int numInt, CancellationToken ct = default)
        {
            var tipo = await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == numInt)
                .Select(c => (short?)c.Tipo)
                .FirstOrDefaultAsync(ct);

            return tipo.HasValue ? await DeTipoAsync(db, tipo.Value, ct) : null;
        }
    }
}
