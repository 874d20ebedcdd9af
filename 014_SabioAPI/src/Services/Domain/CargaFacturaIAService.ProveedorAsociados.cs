using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using QuataTia.DTOs.RalbeTia;
using System.Text.Json;
using UglyToad.PdfPig;

namespace SabioAPI.Services.Domain;

public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    #region ContrastarLectura

    /// <summary>
    /// Confirma lo que dijo el modelo sobre quién EMITIÓ la factura y a
    /// QUIÉN está dirigida, contra el CUIT y la razón social de la empresa,
    /// y busca la cuenta del proveedor por el CUIT del emisor.
    /// </summary>
    private static async Task ContrastarLectura(CargaFacturaLecturaDTO lectura, SabioDbContext.SabioDbContext db, byte[] contenido, string nombreArchivo, CancellationToken ct)
    {
        // The company with the lowest Numero is taken. If there is none, every company value below
        // is null and CuitEmpresa comes from Digitos(null).
        var empresa = await db.Empresas.AsNoTracking().OrderBy(e => e.Numero)
            .Select(e => new { e.Cuit, e.Nombre, e.Denomi })
            .FirstOrDefaultAsync(ct);

        lectura.CuitEmpresa = Digitos(empresa?.Cuit);
        // CuitEmpresa must already be set here, and the CUITs must be in order before
        // ConfirmarDestinatario reads them.
        OrdenarCuitsDelPapel(lectura, contenido, nombreArchivo);
        ConfirmarDestinatario(lectura, empresa?.Nombre, empresa?.Denomi);

        // Only an invoice addressed to the company counts as a possible expense. The checks below
        // only choose the message shown.
        lectura.GastoPlausible = lectura.EmitidoALaEmpresa;
        if (!lectura.EmitidoALaEmpresa)
        {
            string recibido = lectura.CuitReceptor;
            lectura.MotivoDestinatario = recibido.Length == 11
                ? $"Emitido al CUIT {FormatearCuit(recibido)}, no al de la empresa ({FormatearCuit(lectura.CuitEmpresa)})."
                : "No pude confirmar que esté emitido al CUIT de la empresa.";
            // This runs after the 11-digit case, so a 7- or 8-digit receiver replaces the generic
            // message with the DNI one.
            if (recibido.Length is 7 or 8)
                lectura.MotivoDestinatario = "Parece emitido a un DNI / consumidor final, no a la empresa.";
            // Venta, no gasto: la emitió la propia empresa.
            if (lectura.CuitEmisor.Length == 11 && lectura.CuitEmisor == lectura.CuitEmpresa)
                lectura.MotivoDestinatario = "Lo emitió la propia empresa: es una venta, no una compra.";
        }

        // El CUIT que dijo el modelo cruza contra los de los proveedores.
        if (string.IsNullOrWhiteSpace(lectura.CuitEmisor))
        {
            lectura.ProveedorNuevo = true;       // sin CUIT del emisor
            return;
        }

        // Proyectar solo las tres columnas que se usan.
        var cuentas = await db.Cuentas.AsNoTracking()
            .Where(c => c.Tipo == 2 && c.Cuit != null)
            .Select(c => new { c.Numint, c.Nombre, c.Cuit })
            .ToListAsync(ct);

        // El CUIT leído no pasa el dígito verificador: se intenta recuperar
        // por la razón social; si no, se avisa.
        if (lectura.CuitEmisor.Length == 11 && !CuitConDigitoValido(lectura.CuitEmisor))
        {
            // Keep the value as read, because CuitEmisor may be overwritten below and both
            // warnings quote the original reading.
            string leido = lectura.CuitEmisor;
            string razon = RazonClave(lectura.RazonEmisor);
            // The recovery needs a key of at least three characters and an account whose CUIT has
            // a valid check digit and resembles the one read. Otherwise the list stays empty.
            var porRazon = razon.Length >= 3
                ? cuentas.Where(c => RazonClave(c.Nombre) == razon && CuitConDigitoValido(Digitos(c.Cuit)) && CuitParecido(Digitos(c.Cuit), leido)).ToList()
                : [];
            // Only a single match is accepted. With zero or several, the CUIT read stays as it is
            // and the user is told to check the paper.
            if (porRazon.Count == 1)
            {
                lectura.CuitEmisor = Digitos(porRazon[0].Cuit);
                lectura.Advertencias.Add($"El CUIT leído {FormatearCuit(leido)} no es válido; por la razón social es {FormatearCuit(lectura.CuitEmisor)}.");
            }
            else
                lectura.Advertencias.Add($"El CUIT leído {FormatearCuit(leido)} no es válido: revisalo en el papel.");
        }

        // The match only works if CuitEmisor holds bare digits, the same form Digitos gives for
        // the stored CUIT; a formatted CUIT finds no account and the supplier is taken as new.
        var existentes = cuentas.Where(c => Digitos(c.Cuit) == lectura.CuitEmisor).ToList();
        if (existentes.Count == 0)
        {
            lectura.ProveedorNuevo = true;
            // Si la razón leída repite a la empresa (el destinatario), no se ofrece.
            if (TextoContieneRazon(lectura.RazonEmisor, empresa?.Nombre, empresa?.Denomi))
                lectura.RazonEmisor = string.Empty;
            lectura.Advertencias.Add($"El CUIT {FormatearCuit(lectura.CuitEmisor)} no está como proveedor.");
            return;
        }

        // With duplicate CUITs the first account returned is used, and no order is imposed on the
        // query.
        var principal = existentes[0];
        lectura.CuentaProveedor = principal.Numint;
        lectura.NombreProveedor = (principal.Nombre ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(lectura.RazonEmisor) || TextoContieneRazon(lectura.RazonEmisor, empresa?.Nombre, empresa?.Denomi))
            lectura.RazonEmisor = lectura.NombreProveedor;          // razón social ausente o la de la empresa → la del maestro
        if (existentes.Count > 1)
            lectura.Advertencias.Add($"Hay {existentes.Count} cuentas con el mismo CUIT; usé {principal.Numint}.");
    }

    /// <summary>
    /// Si la factura es una nota de crédito / débito de proveedor, busca la
    /// factura a la que aplica entre los movimientos de la cuenta del
    /// proveedor. Si no la encuentra, ofrece las facturas candidatas para
    /// que el humano elija.
    /// </summary>
    private static async Task EnriquecerAplicacionNcAsync(SabioDbContext.SabioDbContext db, CargaFacturaLecturaDTO lectura, CancellationToken ct)
    {
        if (lectura.CodigoComprobante is not ("NCP" or "NDP")) return;

        foreach (var asociado in lectura.ComprobantesAsociados)
        {
            // A missing TipoAfip (0 or less) falls back to type 1 to get the letter.
            string letra = LetraDeTipoAfip(asociado.TipoAfip > 0 ? asociado.TipoAfip : (short)1);
            // The key is a 4-digit point of sale, an 8-digit number and the letter, e.g. 3, 125,
            // "A" gives "000300000125A".
            string nro = $"{asociado.PuntoVenta:0000}{asociado.Numero:00000000}{letra}";

            var original = await db.Movcontables.AsNoTracking()
                .Where(m => m.Ctacte == lectura.CuentaProveedor && m.Nrocom == nro
                    && m.Fecanu == null)
                .Select(m => new { m.Asient, m.Total, m.Compro })
                .FirstOrDefaultAsync(ct);
            if (original is null) continue;

            lectura.AsientoAsociado = original.Asient;
            lectura.TotalAsociado = original.Total;
            lectura.Advertencias.Add($"Factura original: {original.Compro} asiento {original.Asient}, total {original.Total.ToString("C2", Cultura)}.");
            // Only the first resolved reference is used; the rest are not checked.
            return; // el primer comprobante referenciado resuelto cierra la búsqueda
        }

        // Without a supplier account, such as a new supplier, there are no candidate invoices to
        // offer.
        if (lectura.CuentaProveedor <= 0) return;

        // El papel trae el comprobante referenciado pero no está cargado en
        // la cuenta del proveedor.
        if (lectura.ComprobantesAsociados.Count > 0)
            lectura.Advertencias.Add("La factura que cita el papel no está grabada en la cuenta del proveedor.");

        // Las facturas de la cuenta para elegir la aplicada.
        try
        {
            // If this fails, CandidatasAsociado is left as it was and the load goes on.
            // Cancellation still propagates.
            lectura.CandidatasAsociado = await CandidatasAsociadoAsync(db, lectura, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Soft-fail: la elección es opcional. El detalle queda en el log.
            MyLogger.logger.Warning(ex, "CargaFacturaIAService: no se pudieron buscar las facturas para aplicar la nota {Archivo}", lectura.NombreArchivo);
        }
    }

    /// <summary>
    /// Las facturas de compra no anuladas de la cuenta del proveedor (las últimas primero), con el
    /// saldo que les queda según V_MOVCONTABLES_SALDOS, para elegir a cuál se aplica la nota.
    /// </summary>
    private static async Task<List<CargaFacturaCandidataAsociadoDTO>> CandidatasAsociadoAsync(SabioDbContext.SabioDbContext db, CargaFacturaLecturaDTO lectura, CancellationToken ct)
    {
        var facturas = await (from m in db.Movcontables.AsNoTracking()
                              join c in db.Comprobantes.AsNoTracking() on m.Compro equals c.Codigo
                              where m.Ctacte == lectura.CuentaProveedor && m.Fecanu == null && c.Tipo == 2
                                  && m.Compro != "NCP" && m.Compro != "NDP"
                              orderby m.Fecha descending, m.Asient descending
                              select new { m.Asient, m.Nrocom, m.Fecha, m.Total })
            .Take(10)
            .ToListAsync(ct);
        var asientos = facturas.Select(f => f.Asient).ToList();
        var saldos = await db.V_Movcontables_Saldos.AsNoTracking()
            .Where(s => asientos.Contains(s.Asient))
            .Select(s => new { s.Asient, s.Saldo })
            .ToListAsync(ct);
        return facturas.Select(f => new CargaFacturaCandidataAsociadoDTO
        {
            Asiento = f.Asient,
            Numero = NumeroLegible(f.Nrocom),
            Fecha = f.Fecha,
            Total = f.Total,
            Saldo = saldos.Where(s => s.Asient == f.Asient).Select(s => s.Saldo ?? 0m).FirstOrDefault()
        }).ToList();
    }

    #endregion
}
