/*
 * Checks whether one sales or purchase voucher can be produced from another, and builds a response
 * that tells the caller how the destination form should import the origin. The path runs through
 * the shared alias and row lookups, the configuration service's voucher and parameter
 * dictionaries, a permission check, and `ErrorRegenerar` for every early exit. When a rule links
 * the two codes, it stops and asks for confirmation until `ConfirmarContinuarConRegla` comes back
 * set. The origin is voided or deleted only when `ConfirmarAnularOrigen` is set. No destination
 * voucher is created here; only flags and a message are returned.
 */
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.Services.Liquidaciones;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
{

    public async Task<ConsultaComprobanteRegenerarResponseDTO> RegenerarAsync(ConsultaComprobanteRegenerarRequestDTO request)
    {
        var alias = ObtenerAlias();
        if (alias == null)
            return ErrorRegenerar("No se pudo identificar la empresa.");

        var filaOrigen = await ObtenerContextoFilaAsync(alias, request.Asient, request.Tabla);
        if (filaOrigen == null)
            return ErrorRegenerar("No encontramos el comprobante origen.");

        if (filaOrigen.Error != null)
            return ErrorRegenerar(filaOrigen.Error);

        var comprobantes = await _sistemaConfigService.GetComprobantesAsync(alias);
        if (!comprobantes.TryGetValue(filaOrigen.Compro, out var definicionOrigen))
            return ErrorRegenerar("No encontramos la definición del comprobante origen.");

        // The code is trimmed and uppercased before lookup, so " fa " becomes "FA". An explicit
        // code always wins, and `Contra` is used only when the request leaves it blank and
        // `UsarContracomprobante` is set.
        var comproDestino = (request.ComproDestino ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(comproDestino) && request.UsarContracomprobante)
            comproDestino = (definicionOrigen.Contra ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(comproDestino))
            return ErrorRegenerar("Indicá el comprobante destino.");

        if (!comprobantes.TryGetValue(comproDestino, out var definicionDestino))
            return ErrorRegenerar($"No encontramos el comprobante destino {comproDestino}.");

        if (!await TienePermisoOEspecificoAsync(alias, "REGENERCOM", "REGENE-", comproDestino))
            return ErrorRegenerar($"No tenés permiso para generar un {comproDestino}.");

        // Only `Tipo` values 1 and 2 count as sales or purchase, and both ends must qualify.
        var origenEsVentasO_Compras = definicionOrigen.Tipo is 1 or 2;
        var destinoEsVentasO_Compras = definicionDestino.Tipo is 1 or 2;
        if (!origenEsVentasO_Compras || !destinoEsVentasO_Compras)
            return ErrorRegenerar("Hacer Otro solo aplica a comprobantes de ventas o compras.");

        var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
        parametros.TryGetValue("REGLACOMPR", out var parametroRegla);
        var reglaComprobantes = (parametroRegla?.Texto1 ?? string.Empty).Trim();
        var hayRegla = ComprobantesReglasConsultaHelper.HayReglaCon(reglaComprobantes, filaOrigen.Compro, comproDestino);

        // The origin's table comes from its definition, falling back to the row's own table when
        // the definition has none.
        var origenContable = EsTablaContable(definicionOrigen.Tabla ?? filaOrigen.Tabla);
        var destinoContable = EsTablaContable(definicionDestino.Tabla);
        // This is true when exactly one side is a budget, with a null `Presup` counted as 0. For
        // example, an origin with `Presup` 1 and a destination with null gives true != false,
        // which is true.
        var invertirPresupuesto = (definicionOrigen.Presup ?? 0) == 1 != ((definicionDestino.Presup ?? 0) == 1);

        var response = new ConsultaComprobanteRegenerarResponseDTO
        {
            Success = true,
            AsientOrigen = request.Asient,
            TablaOrigen = filaOrigen.Tabla,
            ComproOrigen = filaOrigen.Compro,
            ComproDestino = comproDestino,
            DestinoEsContable = destinoContable,
            OrigenEsContable = origenContable,
            FormularioDestino = destinoContable ? "frmVenCom" : "frmNoCon",
            ImportarCruzaTipo = origenContable != destinoContable,
            InvertirPresupuesto = invertirPresupuesto,
            HayRegla = hayRegla
        };

        // Returning here comes before any void or delete, so an unconfirmed call against a rule
        // never changes data.
        if (hayRegla && !request.ConfirmarContinuarConRegla)
        {
            response.RequiereConfirmacionRegla = true;
            response.Mensaje = $"Hay una regla de trabajo definida entre estos comprobantes. Debería ir a cargar directamente {comproDestino} y aplicar por regla {filaOrigen.Compro}. ¿Está seguro de continuar?";
            return response;
        }

        parametros.TryGetValue("ANULAPRESU", out var parametroAnular);
        // Offered only for accounting-to-accounting pairs. `Texto1` must list the origin code and
        // `Texto2` the destination code.
        var anularOrigenEnabled = origenContable
            && destinoContable
            && parametroAnular != null
            && parametroAnular.Boole1 == true
            && ContieneCodigo(parametroAnular.Texto1, filaOrigen.Compro)
            && ContieneCodigo(parametroAnular.Texto2, comproDestino);

        // `Boole2` chooses deletion over voiding, and a missing parameter means voiding.
        response.AnularOrigenEsEliminar = parametroAnular?.Boole2 ?? false;
        // When voiding, the origin must not already carry a void date. This is read from the first
        // movement row of the entry, and an entry with no rows also gives null, which keeps the
        // option enabled.
        if (anularOrigenEnabled && !response.AnularOrigenEsEliminar)
        {
            await using var dbEliminar = _sabioDbContextFactory.CreateDbContext(alias);
            var fechaAnu = await dbEliminar.Movcontables
                .AsNoTracking()
                .Where(m => m.Asient == request.Asient)
                .Select(m => m.Fecanu)
                .FirstOrDefaultAsync();
            anularOrigenEnabled = fechaAnu == null;
        }

        response.AnularOrigenDisponible = anularOrigenEnabled;
        if (anularOrigenEnabled && request.ConfirmarAnularOrigen)
        {
            var anularOrigenRequest = new ConsultaComprobanteAccionRequestDTO
            {
                Asient = request.Asient,
                Tabla = filaOrigen.Tabla,
                Anular = true
            };

            var anularOrigenResult = response.AnularOrigenEsEliminar
                ? await EliminarAsync(anularOrigenRequest)
                : await AnularRecuperarAsync(anularOrigenRequest);
            // The origin's own message is passed through when present, so the caller sees why the
            // void or delete failed.
            if (!anularOrigenResult.Success)
                return ErrorRegenerar(anularOrigenResult.Mensaje ?? "No se pudo anular o eliminar el comprobante origen.");

            // The log entry is written only after the void or delete has succeeded.
            await RegistrarLogAsync(alias, "REGENERCOM", request.Asient, filaOrigen, $"Anulo el origen: {filaOrigen.Compro} y genero {comproDestino}");
            response.AnularOrigenAplicado = true;
        }

        // When the origin has no voucher number, the entry number is shown in its place.
        response.Mensaje = $"Listo para generar {comproDestino} a partir de {filaOrigen.Compro} Nº {filaOrigen.Nrocom ?? request.Asient.ToString()}.";
        return response;
    }
}
