using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Normaliza lo leído por la IA antes de proponer: cruza el renglón con el catálogo
/// de artículos con reglas determinísticas.
///
/// La IA lee, este servicio decide. Si un renglón no tiene coincidencia clara, va al
/// artículo GENÉRICO.
///
/// Los catálogos se traen en vivo de la base.
/// </summary>
public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    // =============================================================
    // 1) MONEDA + COTIZACIÓN
    // =============================================================
    public static async Task ResolverCotizacionAsync(CargaFacturaLecturaDTO lectura, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // Clear the flag first so a value from an earlier pass never survives; only the final
        // fallback sets it back to true.
        lectura.SinCotizacion = false;

        if (!lectura.EsExtranjera)
        {
            lectura.MonedaErp = 1;
            lectura.Cotizacion = 1m;
            lectura.OrigenCotizacion = string.Empty;
            return;
        }

        var monedas = await db.Monedas.AsNoTracking()
            .Select(m => new { m.Numero, m.Codiva, m.Nombre })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Dollars are checked first; any other foreign invoice is looked up as euros, by currency
        // code or by name.
        var moneda = lectura.EsDolares
            ? monedas.FirstOrDefault(m => CoincideMoneda(m.Codiva, m.Nombre, "DOL", "USD", "002", "DOLAR"))
            : monedas.FirstOrDefault(m => CoincideMoneda(m.Codiva, m.Nombre, "060", "EUR", "EURO"));

        // Number 1 is the local currency used for non-foreign invoices, so a match at 1 or below
        // counts as not found; the rate fields are left as they were.
        if (moneda is null || moneda.Numero <= 1)
        {
            lectura.FueraDeAlcance = true;
            lectura.MotivoAlcance =
                $"El comprobante está en {(lectura.EsEuros ? "euros" : "dólares")} y esa moneda no está en MONEDAS de esta base.";
            return;
        }

        lectura.MonedaErp = moneda.Numero;

        // Prioridad: 1) la cotización que trae la PROPIA factura (QR ARCA si vino, si no la
        // impresa); 2) el tipo de cambio impreso; 3) la última cotización cargada en el
        // sistema; y recién al final: SIN cotización, se carga 1 y se avisa, para que nunca
        // bloquee la carga.
        if (lectura.Cotizacion > 1m)
        {
            lectura.OrigenCotizacion = lectura.QrPresente ? "QR de ARCA" : "impresa en la factura";
            return;
        }

        if (lectura.TipoCambioPapel > 1m)
        {
            lectura.Cotizacion = lectura.TipoCambioPapel;
            lectura.OrigenCotizacion = "tipo de cambio impreso en la factura";
            return;
        }

        // Without an issue date, the newest rate up to today is used.
        var fecha = lectura.FechaEmision ?? DateTime.Today;

        // Última cotización cargada en el sistema a la fecha del comprobante.
        // Convención: COT.MONEDA = la moneda extranjera y COT.RESPEC = 1.
        var cot = await db.Cotizaciones.AsNoTracking()
            .Where(c => c.Respec == 1 && c.Moneda == moneda.Numero && c.Fecha <= fecha)
            .OrderByDescending(c => c.Fecha)
            .Select(c => new { c.Fecha, c.Tasa })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // A stored rate of 1 or less is ignored, because 1 is the marker for "no rate" and cannot
        // be told apart from it.
        if (cot is not null && cot.Tasa > 1m)
        {
            lectura.Cotizacion = cot.Tasa;
            lectura.OrigenCotizacion = $"cotización del sistema al {cot.Fecha:dd/MM/yyyy}";
            // Only the direct convention warns about age: a stored rate more than 7 days older
            // than the invoice date adds a warning but is still used.
            if ((fecha - cot.Fecha).TotalDays > 7)
            {
                lectura.Advertencias.Add($"La última cotización cargada es del {cot.Fecha:dd/MM/yyyy}: revisá la tasa.");
            }
            return;
        }

        // Convención alternativa: la cotización cargada al revés (COT.MONEDA = 1 y
        // COT.RESPEC = la moneda extranjera). Se prueba la inversa antes de rendirse.
        var cotInversa = await db.Cotizaciones.AsNoTracking()
            .Where(c => c.Moneda == 1 && c.Respec == moneda.Numero && c.Fecha <= fecha)
            .OrderByDescending(c => c.Fecha)
            .Select(c => new { c.Fecha, c.Tasa })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (cotInversa is not null && cotInversa.Tasa > 0m)
        {
            // The stored rate is local per foreign unit here, so it is inverted: a rate of 0.001
            // gives 1000. A result of 1 or less is dropped and falls through to "no rate".
            var invertida = 1m / cotInversa.Tasa;
            if (invertida > 1m)
            {
                lectura.Cotizacion = Math.Round(invertida, 6);
                lectura.OrigenCotizacion = $"cotización del sistema al {cotInversa.Fecha:dd/MM/yyyy}";
                return;
            }
        }

        // Sin ninguna cotización cargada se CARGA la factura igual con 1 (moneda extranjera)
        // y se avisa para que se convierta después. No bloqueamos.
        lectura.Cotizacion = 1m;
        lectura.SinCotizacion = true;
        lectura.OrigenCotizacion = "sin cotización";
    }

    // =============================================================
    // 2) IMPUTACIÓN POR RENGLÓN (catálogo o genérico)
    // =============================================================
    public async Task<List<CargaFacturaImputacionDTO>> ImputarUsoCostoAsync(
        CargaFacturaLecturaDTO lectura, SabioDbContext.SabioDbContext db, (string Codigo, string Descripcion) generico, CancellationToken ct)
    {
        // The whole catalogue is loaded once per call, before the loop, and every line is matched
        // against this in-memory list.
        var articulos = await db.Articulos.AsNoTracking()
            .Select(a => new ArtCat(
                a.Codigo.Trim(),
                (a.Descri ?? string.Empty).Trim(),
                a.Codpro,
                a.Codbar,
                (a.Muestk == true)))
            .ToListAsync(ct);

        var resultado = new List<CargaFacturaImputacionDTO>();

        foreach (var r in lectura.Renglones)
        {
            // Net falls back to unit price times quantity, treating a quantity of zero or less as
            // 1: a price of 50 with quantity 0 gives 50, and with quantity 3 gives 150.
            var neto = r.ImporteNeto > 0 ? r.ImporteNeto : r.PrecioUnitario * (r.Cantidad <= 0 ? 1 : r.Cantidad);
            var match = MatchArticulo(r, articulos);

            if (match is null)
            {
                // With no match the line goes to the generic item but keeps its own description
                // when it has one. A tax rate of zero or less defaults to 21, and a quantity of
                // zero or less becomes 1.
                resultado.Add(new CargaFacturaImputacionDTO
                {
                    Codart = generico.Codigo,
                    Descripcion = string.IsNullOrWhiteSpace(r.Descripcion) ? generico.Descripcion : r.Descripcion,
                    Neto = neto,
                    Alicuota = r.AlicuotaIva > 0 ? r.AlicuotaIva : 21m,
                    Origen = "generico",
                    Motivo = "Sin match claro en el catálogo; va al genérico.",
                    Cantidad = r.Cantidad > 0 ? r.Cantidad : 1m
                });
                continue;
            }

            // Catalogue matches take the same defaults and also carry the article's stock-movement
            // flag.
            resultado.Add(new CargaFacturaImputacionDTO
            {
                Codart = match.Value.Codart,
                Descripcion = string.IsNullOrWhiteSpace(r.Descripcion) ? match.Value.Descripcion : r.Descripcion,
                Neto = neto,
                Alicuota = r.AlicuotaIva > 0 ? r.AlicuotaIva : 21m,
                Origen = "catalogo",
                Motivo = match.Value.Motivo,
                Cantidad = r.Cantidad > 0 ? r.Cantidad : 1m,
                MueveStock = match.Value.MueveStock
            });
        }

        return resultado;
    }

    // El artículo del catálogo para un renglón: primero por el código del papel (código, del proveedor o de barras),
    // después por la descripción, que tiene que coincidir o contener a la otra (puntaje 80 o más) para ser un match claro.
    private static (string Codart, string Descripcion, string Motivo, bool MueveStock)? MatchArticulo(CargaFacturaRenglonDTO r, List<ArtCat> articulos)
    {
        var codigo = NormalizarCodigo(r.CodigoProveedor);
        if (codigo.Length >= 3)
        {
            var porCodigo = articulos.FirstOrDefault(a => codigo == NormalizarCodigo(a.Codigo) || codigo == NormalizarCodigo(a.Codpro) || codigo == NormalizarCodigo(a.Codbar));
            if (porCodigo is not null)
                return (porCodigo.Codigo, porCodigo.Descri, $"Código {r.CodigoProveedor} del catálogo.", porCodigo.MueveStock);
        }

        var descripcion = NormalizarTexto(r.Descripcion);
        var mejor = articulos.Select(a => (Art: a, Puntos: ScoreDescripcion(descripcion, NormalizarTexto(a.Descri))))
            .OrderByDescending(x => x.Puntos).FirstOrDefault();
        if (mejor.Art is null || mejor.Puntos < 80)
            return null;
        return (mejor.Art.Codigo, mejor.Art.Descri, $"Descripción parecida a {mejor.Art.Descri} ({mejor.Puntos}%).", mejor.Art.MueveStock);
    }

    // =============================================================
    // 3) BORRADOR DE LA FACTURA
    // =============================================================

    /// <summary>
    /// Arma el borrador de VenCom de una factura leída: sus renglones se aplican a los orígenes
    /// pendientes del proveedor y lo que queda sin origen va al catálogo o al genérico. La nota sin
    /// asociada en el papel se aplica al asiento que eligió el usuario.
    /// </summary>
    private async Task<CargaFacturaPreviewDTO> ImputarUnoAsync(SabioDbContext.SabioDbContext db, string alias, CargaFacturaLecturaDTO lectura,
        int? origenNumero, int? asientoAsociado, Dictionary<int, decimal> consumido, CancellationToken ct)
    {
        if (asientoAsociado is > 0)
            lectura.AsientoAsociado = asientoAsociado.Value;

        var reglas = await ConsultarPendientesAsync(db, alias, lectura.CodigoComprobante, lectura.CuentaProveedor, ct);
        var conciliacion = ConciliarConOrigenes(lectura, reglas, origenNumero, consumido);

        var generico = await GenericoDelProveedorAsync(db, lectura.CuentaProveedor, ct);
        if (generico.Codigo.Length == 0)
            lectura.Advertencias.Add("El proveedor no tiene compras anteriores: los renglones sin artículo claro van sin código, elegilo en VenCom.");

        var imputaciones = conciliacion.Aplicadas;
        // Sin renglones en el papel, cada neto por alícuota va al genérico.
        if (lectura.Renglones.Count == 0)
        {
            imputaciones.AddRange(lectura.NetoPorAlicuota.Where(a => a.Neto > 0).Select(a => new CargaFacturaImputacionDTO
            {
                Codart = generico.Codigo,
                Descripcion = generico.Descripcion,
                Neto = a.Neto,
                Alicuota = a.Alicuota,
                Origen = "generico",
                Motivo = "La factura no trae renglones: el neto de la alícuota va al genérico.",
                Cantidad = 1m
            }));
        }
        else if (conciliacion.SinAplicar.Count > 0)
        {
            // Lo que no se aplicó a un origen se imputa renglón por renglón.
            var renglones = lectura.Renglones;
            lectura.Renglones = conciliacion.SinAplicar;
            try
            {
                imputaciones.AddRange(await ImputarUsoCostoAsync(lectura, db, generico, ct));
            }
            finally
            {
                lectura.Renglones = renglones;
            }
        }

        var draft = await ArmarDraftAsync(db, lectura, imputaciones, ct);
        // Lo que el borrador no cubre del total impreso (percepciones, no gravado, redondeos).
        var totalBorrador = imputaciones.Sum(i => i.Neto + decimal.Round(i.Neto * i.Alicuota / 100m, 2));
        return new CargaFacturaPreviewDTO
        {
            Success = true,
            Lectura = lectura,
            Draft = draft,
            Imputaciones = imputaciones,
            Conciliacion = conciliacion.Conciliacion,
            PendientesSinFacturar = conciliacion.Pendientes,
            DiferenciaConElPapel = lectura.Total > 0 ? (int)decimal.Round(lectura.Total - totalBorrador) : 0,
            Advertencias = lectura.Advertencias.Distinct().ToList()
        };
    }

    /// <summary>
    /// El genérico del proveedor: el artículo que más veces trajeron sus comprobantes anteriores
    /// no anulados; sin historia, código vacío.
    /// </summary>
    private static async Task<(string Codigo, string Descripcion)> GenericoDelProveedorAsync(SabioDbContext.SabioDbContext db, int cuenta, CancellationToken ct)
    {
        var previo = await (from d in db.Detmovcontables.AsNoTracking()
                            join m in db.Movcontables.AsNoTracking() on d.Asient equals m.Asient
                            where m.Ctacte == cuenta && m.Fecanu == null && d.Codart != null && d.Codart != ""
                            group d by d.Codart into g
                            orderby g.Count() descending
                            select new PriorArt(g.Key, g.Max(x => x.Descri), g.Count()))
            .FirstOrDefaultAsync(ct);
        return previo is null ? (string.Empty, "Sin artículo") : (previo.Codart.Trim(), (previo.Descri ?? string.Empty).Trim());
    }
}
