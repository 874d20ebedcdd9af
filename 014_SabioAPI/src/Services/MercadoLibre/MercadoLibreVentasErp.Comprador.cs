/*
 * Resolves the ERP account number for a Mercado Libre sale's buyer, in order: the configured
 * final-consumer account when the tax data lacks an 11-digit CUIT, then an existing enabled
 * account with the same tax number, then a quick sign-up through the accounts service. Each
 * failure returns 0 with a message instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

public sealed partial class MercadoLibreVentasErp
{
    /// <summary>El cliente de la venta —el de Ajustes si no se supo quién compró.</summary>
    /// <returns>
    /// El número interno del comprador y, si no se pudo dar de alta a un comprador puntual, un
    /// mensaje que explica por qué.
    /// </returns>
    public async Task<(int NumInt, string Error)> ObtenerCompradorAsync(
        MercadoLibreVentaDTO venta, MercadoLibreReglasDTO reglas, SabioDbContext.SabioDbContext db,
        CancellationToken ct)
    {
        var fiscal = venta.Fiscal;
        var documento = new string((fiscal?.Documento ?? string.Empty).Where(char.IsDigit).ToArray());
        var esConsumidorFinal = fiscal?.TipoDocumento == "CUIT" && documento.Length == 11;

        // Only taken when the configured account still exists; otherwise the code falls through
        // and tries to match or create the buyer.
        if (!esConsumidorFinal && reglas.CuentaConsumidorFinal is > 0)
        {
            var existe = await db.Cuentas.AnyAsync(
                c => c.Numint == reglas.CuentaConsumidorFinal, ct);
            if (existe) return (reglas.CuentaConsumidorFinal.Value, null);
        }

        if (fiscal is null || documento.Length < 7)
            return (0, "La venta no trae los datos fiscales del comprador y no hay una cuenta de consumidor final en Ajustes.");

        // Eleven digits become dashed 2-8-1, so "20123456789" becomes "20-12345678-9"; both forms
        // are searched because stored CUITs may have either.
        var formateado = documento.Length != 11 ? documento : $"{documento.Substring(0, 2)}-{documento.Substring(2, 8)}-{documento[10..]}";
        // The lowest Numint wins when several accounts share the number, and rows with Habili true
        // are skipped.
        var encontrada = await db.Cuentas.AsNoTracking()
            .Where(c => (c.Cuit == formateado || c.Cuit == documento) && c.Habili != true)
            .OrderBy(c => c.Numint)
            .Select(c => (int?)c.Numint)
            .FirstOrDefaultAsync(ct);
        if (encontrada is > 0) return (encontrada.Value, null);

        var datos = await this.cuentas.ObtenerDatosAltaRapidaAsync(-2);
        if (!datos.Success || datos.TipoSugerido == 0)
            return (0, $"No se pudo dar de alta al comprador: {datos.Error?.Detail ?? "no hay un tipo de cuenta de clientes."}");

        var condicion = fiscal.Condicion ?? string.Empty;
        // The first matching word decides, so a condition containing both "Inscripto" and "Exento"
        // yields 1; without the CUIT flag it is always 5.
        var afip = !esConsumidorFinal ? 5
            : condicion.Contains("Inscripto", StringComparison.OrdinalIgnoreCase) ? 1
            : condicion.Contains("Monotribut", StringComparison.OrdinalIgnoreCase) ? 6
            : condicion.Contains("Exento", StringComparison.OrdinalIgnoreCase) ? 4
            : 1;
        // Falls back to 1 for code 1 and 3 otherwise when the service lists no matching entry.
        var regIva = datos.RegIva.FirstOrDefault(r => r.CodigoAfip == afip)?.Numero
            ?? (short)(afip == 1 ? 1 : 3);

        var alta = await this.cuentas.AltaRapidaAsync(new CuentaAltaRapidaRequestDTO
        {
            Clave = $"mercadolibre-{venta.CompradorId}-{documento}",
            Tipo = datos.TipoSugerido,
            Nombre = MercadoLibreDescriptor.Recortar(
                string.IsNullOrWhiteSpace(fiscal.Nombre) ? venta.Comprador : fiscal.Nombre, 100),
            Cuit = documento,
            RegIva = regIva,
            Domici = string.IsNullOrWhiteSpace(fiscal.Direccion)
                ? null : MercadoLibreDescriptor.Recortar(fiscal.Direccion, 60),
            CodPos = fiscal.CodigoPostal,
            Vended = reglas.Vendedor ?? 0,
            Observ = $"Cliente de Mercado Libre ({venta.Comprador}).",
        });

        // A reported existing account is returned before Success is checked.
        if (alta.NumIntExistente is > 0)
            return (alta.NumIntExistente.Value, null);
        return alta.Success && alta.NumInt > 0
            ? (alta.NumInt, null)
            : (0, $"No se pudo dar de alta al comprador: {alta.Error?.Detail ?? "el ERP no dijo por qué."}");
    }
}
