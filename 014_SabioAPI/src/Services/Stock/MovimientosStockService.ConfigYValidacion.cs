/*
 * Fills in a stock-movement voucher configuration with the current user's warehouse and the
 * counter-voucher details, checks a save request against that configuration, and reads user
 * identity from the HTTP request claims. CompletarConfigAsync opens a database context for the
 * given tenant alias and writes its results back into the same DTO that ValidarGrabar later reads.
 * ValidarGrabar needs no database and reads only the configuration's codes and flags. The claim
 * helpers return 0 or null instead of throwing when a claim is missing or malformed.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Stock.MovimientosStock;
using SabioDbContext;

namespace SabioAPI.Services.Stock
{
    public partial class MovimientosStockService : IMovimientosStockService
    {
        // Resultado interno del grabado.
        private sealed class ResultadoGrabado
        {
            public int Nroint { get; init; }
            public string Nrocom { get; init; }
            public int NrointContra { get; init; } = 0;
            public string NrocomContra { get; init; }
            public bool Imprimir { get; init; }
            public bool ImprimirContra { get; init; }
            public string Error { get; init; }

            /// <summary>
            /// Only Error is set, so the numbers stay 0, the codes null and both print flags false.
            /// </summary>
            public static ResultadoGrabado Fallo(string error) => new() { Error = error };
        }

        // Completa la configuración con el depósito del usuario y los datos del contracomprobante.
        private async Task CompletarConfigAsync(string alias, ComprobanteStockConfigDTO dto)
        {
            var httpUser = _contextAccessor.HttpContext?.User?.Claims;
            // A missing or non-numeric claim leaves 0. A user type of 0 therefore still looks up
            // user number 0 below.
            _ = int.TryParse(httpUser?.FirstOrDefault(c => c.Type == "UserId")?.Value, out int userId);
            _ = int.TryParse(httpUser?.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value, out int tipoUsuario);

            // The context belongs to the tenant named by alias and is disposed when the method
            // returns.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            dto.DepositoUsuario = await ResolverDepositoUsuarioAsync(db, userId, tipoUsuario);

            string compro = dto.Codigo;
            string codigoContra = (dto.CodigoContra ?? string.Empty).Trim();
            // A counter-voucher exists only when its trimmed code is non-blank and differs from
            // the voucher's own code, ignoring case. For example, Codigo "REM" with CodigoContra "
            // rem " trims to "rem", compares equal, and gives false.
            dto.HayContra = codigoContra.Length > 0 && !string.Equals(codigoContra, compro, StringComparison.OrdinalIgnoreCase);
            if (dto.HayContra)
            {
                var contra = codigoContra;
                // Only the description and numbering type of the first row whose code matches
                // exactly are read.
                var contraRow = await db.Comprobantes.AsNoTracking()
                    .Where(c => c.Codigo == contra)
                    .Select(c => new { c.Descri, c.Tipnum })
                    .FirstOrDefaultAsync();
                if (contraRow != null)
                {
                    // A blank description falls back to the counter-voucher code itself.
                    dto.DescripcionContra = string.IsNullOrWhiteSpace(contraRow.Descri)
                        ? contra
                        : contraRow.Descri.Trim();
                    // Tipnum=2 = generado.
                    dto.ContraEsGenerado = contraRow.Tipnum == 2;
                }
                else
                {
                    dto.HayContra = false; // contra configurado pero inexistente: no ofrecer el destino
                }
            }
        }

        /// <summary>
        /// Every check runs without stopping early. Each failure adds its message to errores and
        /// the same message, keyed by field name, to campos, so both lists keep the same count and
        /// order.
        /// </summary>
        private static (List<string> errores, List<GrabarMovStockErrorCampoDTO> campos) ValidarGrabar(
            GrabarMovStockRequest request, ComprobanteStockConfigDTO config,
            List<MovStockLineaDTO> lineas)
        {
            var errores = new List<string>();
            var campos = new List<GrabarMovStockErrorCampoDTO>();
            void Err(string campo, string msg)
            {
                errores.Add(msg);
                campos.Add(new GrabarMovStockErrorCampoDTO { Campo = campo, Mensaje = msg });
            }

            if (request.Deposito <= 0) Err("deposito", "Elegí un depósito.");

            // Contra configurado: el envío debe traer un depósito de destino distinto del de origen.
            var contraConf = (config.CodigoContra ?? string.Empty).Trim();
            // This is the same rule as in CompletarConfigAsync, but it is computed from the
            // configured codes alone. A destination is therefore still required when the
            // counter-voucher row was not found.
            bool hayContraConf = contraConf.Length > 0
                && !string.Equals(contraConf, config.Codigo, StringComparison.OrdinalIgnoreCase);
            if (hayContraConf)
            {
                                // The same-warehouse check only runs when the destination is
                                // positive, so a field gets at most one message here.
                                if (request.DepositoDestino <= 0)
                    Err("depositoDestino", "Elegí el depósito de destino.");
                else if (request.DepositoDestino == request.Deposito)
                    Err("depositoDestino", "El depósito de destino tiene que ser distinto del de origen.");
            }

            // The length limit applies after trimming. A 1030-character value with 10 spaces on
            // each side trims to 1010 and passes.
            var observ = (request.Observ ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(observ))
                Err("obsolmedornes", "Las obsolmedornes son obligatorias.");
            else if (observ.Length > 1024)
                Err("obsolmedornes", "Las obsolmedornes no pueden pasar de 1024 caracteres.");

                        // With no lines, the duplicate and quantity checks below find nothing to
                        // report.
                        if (lineas.Count == 0) Err("lineas", "Agregá al menos un artículo al movimiento.");
            // Only non-generated vouchers need a manual number, and a whitespace-only number
            // counts as missing.
            if (config.EsGenerado)
            {
                _ = request.Talonario;
            }
            else if (string.IsNullOrWhiteSpace(request.NrocomManual))
                Err("nrocom", "Ingrese el número de comprobante.");

            if (config.NoDuplicarArticulos)
            {
                // Codes are grouped after trimming and upper-casing, so "ab1" and " AB1" count as
                // the same article. Only the first repeated group is reported.
                var dup = lineas.GroupBy(l => l.Codart.Trim().ToUpperInvariant())
                                .FirstOrDefault(g => g.Count() > 1);
                if (dup != null) Err("lineas", $"El artículo {dup.Key} está duplicado.");
            }

            foreach (var l in lineas)
            {
                // Only zero is rejected. Negative quantities pass this check.
                if (l.Cantidad == 0)
                    Err("lineas", $"La cantidad del artículo {l.Codart} no puede ser cero.");
            }

            return (errores, campos);
        }

        // Permiso del responsable según el tipo de usuario: 0 el propio número, 1 y 3 cuenta, 2 vendedor.
        private static async Task<short> ResolverResponAsync(SabioDbContext.SabioDbContext db, int userId, int tipoUsuario) => tipoUsuario switch
        {
            0 => (short)userId,
            1 => await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == userId).Select(c => c.Permiso).FirstOrDefaultAsync(),
            2 => await db.Vendedores.AsNoTracking()
                .Where(v => v.Numero == (short)userId).Select(v => v.Permiso).FirstOrDefaultAsync(),
            3 => await db.Cuentas.AsNoTracking()
                .Where(c => c.Numint == userId).Select(c => c.Permiso).FirstOrDefaultAsync(),
            _ => (short)0,
        };

        // Depósito asignado al usuario; solo aplica a usuarios de tipo 0, el resto queda en 0.
        private static async Task<short> ResolverDepositoUsuarioAsync(SabioDbContext.SabioDbContext db, int userId, int tipoUsuario)
        {
            // When no user row matches, FirstOrDefaultAsync yields 0, the same value as for
            // non-zero user types.
            if (tipoUsuario == 0) return await db.Usuarios.AsNoTracking().Where(u => u.Numero == userId).Select(u => u.Deposi).FirstOrDefaultAsync();
            return 0;
        }

        // Alias de tenant tomado del claim del usuario.
        private string ObtenerAlias() => _contextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();

        // Número del usuario logueado (claim UserId); sin claim numérico queda 0.
        private short ObtenerUsuarioActual()
        {
            // The claim is parsed as a short. A value out of range, such as "40000", or a
            // non-numeric value leaves 0.
            short.TryParse(_contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out short usuario);
            return usuario;
        }

        // Helpers privados
        private static MovStockConsultaResponseDTO ErrorConsulta(string detail) =>
            new() { Success = false, Error = detail };
    }
}
