/*
 * Static helpers behind the movement statistics query. AplicarFiltros and
 * AplicarFiltroNombreNoNulo append Where clauses to the view query, so the database does the
 * narrowing before rows are loaded. The remaining methods work on the loaded MovProjection list.
 * They group rows into movement detail lines, count distinct documents, and derive each
 * dimension's key and display name. They also turn a row into its metric value according to the
 * chosen metric. MontoMovimiento reuses MontoAgregado, so single-row and aggregate values follow
 * the same metric rules.
 */
using System.Linq.Expressions;
using DocumentFormat.OpenXml;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Estadisticas.Mov;
using SabioDbContext;

namespace SabioAPI.Services;

public partial class EstadisticasMovService
{
    #region Agrupación en memoria

    /// <summary>
    /// Builds detail lines only for the Clientes and Comprobante dimensions; for any other
    /// dimension the first Where drops every row and the result is empty. For Clientes the group
    /// key is the document header from CabeceraComprobante, so each document becomes one line. For
    /// Comprobante the group key is the trimmed account name.
    /// </summary>
    private static List<EstadisticasMovMovimientoDimensionDTO> AgruparMovimientos(
        List<MovProjection> movs,
        EstadisticasMovDimension dimension,
        EstadisticasMovValorMetrica valorMetrica)
    {
        var resultado = movs
            .Where(m => dimension == EstadisticasMovDimension.Clientes || dimension == EstadisticasMovDimension.Comprobante)
            .GroupBy(m => dimension == EstadisticasMovDimension.Clientes
                ? CabeceraComprobante(m)
                : m.Nomcta?.Trim() ?? string.Empty)
            .Select(g =>
            {
                // Detalle and Fecha come from the group's first row. Fecha uses a custom format
                // whose '/' is replaced by the current culture's date separator.
                return new EstadisticasMovMovimientoDimensionDTO
                {
                    Detalle = dimension == EstadisticasMovDimension.Clientes
                        ? CabeceraComprobante(g.First())
                        : g.First().Nomcta?.Trim() ?? "Sin datos",
                    Monto = g.Sum(m => MontoMovimiento(m, valorMetrica)),
                    Fecha = g.First().Fecha.ToString("dd/MM/yyyy")
                };
            })
            .Where(m => m.Monto != 0)
            .OrderByDescending(m => m.Monto);

        // Groups whose amounts net to zero are removed, and the rest are ordered from largest to
        // smallest amount.
        return [.. resultado];
    }

    /// <summary>
    /// The anonymous type compares by value, so rows sharing Codcom, Numsuc and Asient count once.
    /// Example: three item rows of one document plus one row of another give 2.
    /// </summary>
    private static int ContarComprobantesUnicos(List<MovProjection> movs)
    {
        return movs.Select(m => new
        {
            m.Codcom,
            m.Numsuc,
            m.Asient
        }).Distinct().Count();
    }

    #endregion

    #region Querys

    /// <summary>
    /// Each filter is added only when its value is set, and every added condition must hold. Blank
    /// or whitespace text filters are ignored.
    /// </summary>
    private static IQueryable<V_Estadismov_1Model> AplicarFiltros(
        DbContext ctx,
        IQueryable<V_Estadismov_1Model> query,
        EstadisticasMovFiltrosDTO filtros)
    {
        if (filtros.FilFechaDesde.HasValue)
        {
            // The start bound is inclusive and compares against the full stored date and time.
            query = query.Where(v => v.Fecha >= filtros.FilFechaDesde.Value);
        }

        if (filtros.FilFechaHasta.HasValue)
        {
            // The end bound becomes midnight of the following day and is exclusive, so the whole
            // final day is included. Example: an end value at 14:00 on some day yields a bound of
            // 00:00 on the next day.
            var hasta = filtros.FilFechaHasta.Value.Date.AddDays(1);
            query = query.Where(v => v.Fecha < hasta);
        }

        if (!string.IsNullOrWhiteSpace(filtros.FilCompro))
        {
            // Text filters are trimmed into locals so the query compares against a fixed value.
            // Here the Codcom column itself is compared untrimmed.
            var codcom = filtros.FilCompro.Trim();
            query = query.Where(v => v.Codcom == codcom);
        }

        if (!string.IsNullOrWhiteSpace(filtros.Descom))
        {
            var descom = filtros.Descom.Trim();
            query = query.Where(v => v.Descom == descom);
        }

        if (filtros.OfiSucurs.HasValue)
        {
            query = query.Where(v => v.Numsuc == filtros.OfiSucurs.Value);
        }

        if (filtros.FilDeposi.HasValue)
        {
            query = query.Where(v => v.Numdep == filtros.FilDeposi.Value);
        }

        if (filtros.FilCatego.HasValue)
        {
            query = query.Where(v => v.Numcat == filtros.FilCatego.Value);
        }

        // The account filter compares text forms, with the filter converted by ToString and the
        // column converted to string inside the query.
        if (!string.IsNullOrWhiteSpace(filtros.FilCtaCte?.ToString()))
        {
            var codcue = filtros.FilCtaCte?.ToString();
            query = query.Where(v => v.Numcta.ToString() == codcue);
        }

        if (filtros.FilLocali.HasValue)
        {
            query = query.Where(v => v.Numloc == filtros.FilLocali.Value);
        }

        if (filtros.OfiProvin.HasValue)
        {
            query = query.Where(v => v.Numpro == filtros.OfiProvin.Value);
        }

        if (filtros.OfiZona.HasValue)
        {
            query = query.Where(v => v.Numzon == filtros.OfiZona.Value);
        }

        if (filtros.FilActivi.HasValue)
        {
            query = query.Where(v => v.Numact == filtros.FilActivi.Value);
        }

        if (filtros.Numfor.HasValue)
        {
            query = query.Where(v => v.Numfor == filtros.Numfor.Value);
        }

        if (filtros.Nummon.HasValue)
        {
            query = query.Where(v => v.Nummon == filtros.Nummon.Value);
        }

        if (filtros.FilVenAte.HasValue)
        {
            query = query.Where(v => v.Numven == filtros.FilVenAte.Value);
        }

        if (filtros.FilVenPer.HasValue)
        {
            query = query.Where(v => v.Numvpe == filtros.FilVenPer.Value);
        }

        if (!string.IsNullOrWhiteSpace(filtros.FilArticuloCodigo))
        {
            var codart = filtros.FilArticuloCodigo.Trim();
            // Unlike the document-code filter, the article code column is trimmed before the
            // comparison.
            query = query.Where(v => v.Codart.Trim() == codart);
        }

        if (filtros.FilRubro.HasValue)
        {
            query = query.Where(v => v.Numrub == filtros.FilRubro.Value);
        }

        if (filtros.FilSubRub.HasValue)
        {
            query = query.Where(v => v.Numsub == filtros.FilSubRub.Value);
        }

        if (filtros.FilTipMov.HasValue)
        {
            query = query.Where(v => v.Numtim == filtros.FilTipMov.Value);
        }

        return query;
    }

    /// <summary>
    /// Drops rows that lack the display name used by the requested dimension. Clientes and
    /// Comprobante both require Nomcta, and any dimension not listed passes through unfiltered.
    /// </summary>
    private static IQueryable<V_Estadismov_1Model> AplicarFiltroNombreNoNulo(
        IQueryable<V_Estadismov_1Model> query,
        EstadisticasMovDimension dimension)
    {
        return dimension switch
        {
            EstadisticasMovDimension.Clientes => query.Where(v => v.Nomcta != null),
            EstadisticasMovDimension.Comprobante => query.Where(v => v.Nomcta != null),
            EstadisticasMovDimension.Proveedor => query.Where(v => v.Nompro != null),
            EstadisticasMovDimension.Articulos => query.Where(v => v.Desart != null),
            EstadisticasMovDimension.Rubro => query.Where(v => v.Nomrub != null),
            EstadisticasMovDimension.Subrubro => query.Where(v => v.Nomsub != null),
            EstadisticasMovDimension.TipoItem => query.Where(v => v.Nomtim != null),
            EstadisticasMovDimension.Zona => query.Where(v => v.Nomzon != null),
            EstadisticasMovDimension.Localidad => query.Where(v => v.Nomloc != null),
            EstadisticasMovDimension.Actividad => query.Where(v => v.Nomact != null),
            EstadisticasMovDimension.FormaPago => query.Where(v => v.Nomfor != null),
            EstadisticasMovDimension.Vendedor => query.Where(v => v.Nomven != null),
            EstadisticasMovDimension.Responsabilidad => query.Where(v => v.Nomres != null),
            EstadisticasMovDimension.Sucursal => query.Where(v => v.Nomsuc != null),
            EstadisticasMovDimension.Deposito => query.Where(v => v.Nomdep != null),
            EstadisticasMovDimension.Marcas => query.Where(v => v.Nommar != null),
            EstadisticasMovDimension.Modelo => query.Where(v => v.Nommod != null),
            EstadisticasMovDimension.Moneda => query.Where(v => v.Nommon != null),
            _ => query
        };
    }

    #endregion

    #region Helpers textuales y métricas

    /// <summary>
    /// A date range is shown only when both bounds are present. If either one is missing, the
    /// generic text is returned even if the other bound still filtered the query.
    /// </summary>
    private static string ArmarSubtitulo(EstadisticasMovFiltrosDTO filtros)
    {
        if (!filtros.FilFechaDesde.HasValue || !filtros.FilFechaHasta.HasValue)
        {
            return "Desde el inicio de la historia hasta la fecha.";
        }

        return $"Desde {filtros.FilFechaDesde.Value:dd/MM/yyyy} hasta {filtros.FilFechaHasta.Value:dd/MM/yyyy}";
    }

    /// <summary>
    /// Returns the grouping key as text, mostly the dimension's numeric id. Comprobante uses the
    /// account name and Articulos uses the trimmed article code instead. A nullable id with no
    /// value, or an unlisted dimension, yields null.
    /// </summary>
    private static string? ClaveDimension(MovProjection mov, EstadisticasMovDimension dimension) =>
        dimension switch
        {
            EstadisticasMovDimension.Clientes => mov.Numcta.ToString(),
            EstadisticasMovDimension.Comprobante => mov.Nomcta,
            EstadisticasMovDimension.Proveedor => mov.Numpro.ToString(),
            EstadisticasMovDimension.Articulos => mov.Codart.Trim(),
            EstadisticasMovDimension.Rubro => mov.Numrub.ToString(),
            EstadisticasMovDimension.Subrubro => mov.Numsub?.ToString(),
            EstadisticasMovDimension.TipoItem => mov.Numtim?.ToString(),
            EstadisticasMovDimension.Zona => mov.Numzon?.ToString(),
            EstadisticasMovDimension.Localidad => mov.Numloc?.ToString(),
            EstadisticasMovDimension.Actividad => mov.Numact?.ToString(),
            EstadisticasMovDimension.FormaPago => mov.Numfor?.ToString(),
            EstadisticasMovDimension.Vendedor => mov.Numven?.ToString(),
            EstadisticasMovDimension.Responsabilidad => mov.Numres?.ToString(),
            EstadisticasMovDimension.Sucursal => mov.Numsuc.ToString(),
            EstadisticasMovDimension.Deposito => mov.Numdep?.ToString(),
            EstadisticasMovDimension.Marcas => mov.Nummar?.ToString(),
            EstadisticasMovDimension.Modelo => mov.Nummod?.ToString(),
            EstadisticasMovDimension.Moneda => mov.Nummon.ToString(),
            _ => null
        };

    /// <summary>
    /// Returns the trimmed display name for the dimension, falling back to "Sin datos" when the
    /// name is null or the dimension is not listed.
    /// </summary>
    private static string NombreDimension(MovProjection mov, EstadisticasMovDimension dimension) =>
        dimension switch
        {
            EstadisticasMovDimension.Clientes => mov.Nomcta?.Trim() ?? "Sin datos",
            EstadisticasMovDimension.Comprobante => mov.Nomcta?.Trim() ?? "Sin datos",
            EstadisticasMovDimension.Proveedor => mov.Nompro?.Trim()
                             ?? "Sin datos",
            EstadisticasMovDimension.Articulos => mov.Desart?.Trim()
                             ?? "Sin datos",
            EstadisticasMovDimension.Rubro => mov.Nomrub?.Trim()
                          ?? "Sin datos",
            EstadisticasMovDimension.Subrubro => mov.Nomsub?.Trim() ?? "Sin datos",
            EstadisticasMovDimension.TipoItem => mov.Nomtim?.Trim()
                           ?? "Sin datos",
            EstadisticasMovDimension.Zona => mov.Nomzon?.Trim()
                       ?? "Sin datos",
            EstadisticasMovDimension.Localidad => mov.Nomloc?.Trim()
                            ?? "Sin datos",
            EstadisticasMovDimension.Actividad => mov.Nomact?.Trim()
                            ?? "Sin datos",
            EstadisticasMovDimension.FormaPago => mov.Nomfor?.Trim()
                         ?? "Sin datos",
            EstadisticasMovDimension.Vendedor => mov.Nomven?.Trim()
                           ?? "Sin datos",
            EstadisticasMovDimension.Responsabilidad => mov.Nomres?.Trim(),
            EstadisticasMovDimension.Sucursal => mov.Nomsuc?.Trim()
                            ?? "Sin datos",
            EstadisticasMovDimension.Deposito => mov.Nomdep?.Trim()
                               ?? "Sin datos",
            EstadisticasMovDimension.Marcas => mov.Nommar?.Trim()
                          ?? "Sin datos",
            EstadisticasMovDimension.Modelo => mov.Nommod?.Trim()
                          ?? "Sin datos",
            EstadisticasMovDimension.Moneda => mov.Nommon?.Trim()
                          ?? "Sin datos",
            _ => "Sin datos"
        };

    /// <summary>
    /// Example: Codcom "FA " with Numsuc 3 and Asient 125 produces "FA 0003-00000125" followed by
    /// the row's date.
    /// </summary>
    private static string CabeceraComprobante(MovProjection mov) =>
        $"{mov.Codcom.Trim()} {mov.Numsuc:D4}-{mov.Asient:D8} {mov.Fecha:dd/MM/yyyy}";

    /// <summary>
    /// A missing quantity counts as zero; the double is converted to decimal for summing.
    /// </summary>
    private static decimal ValorCantidad(MovProjection mov) =>
        (decimal)(mov.Cantid ?? 0);

    /// <summary>
    /// The Movimientos metric reads the decimal Monto directly. Every other metric is priced by
    /// MontoAgregado over a one-row list, so a single row is valued exactly like an aggregate.
    /// </summary>
    private static decimal MontoMovimiento(MovProjection mov, EstadisticasMovValorMetrica valorMetrica)
    {
        if (valorMetrica == EstadisticasMovValorMetrica.Movimientos)
        {
            return mov.Monto ?? 0m;
        }

        return MontoAgregado([mov], valorMetrica);
    }

    /// <summary>
    /// Cantidad yields 1 per row, so summing counts rows; VentaNetaConIva yields Neto, and any
    /// other metric yields Total. Missing values count as zero.
    /// </summary>
    private static decimal ValorGestor(MovProjection mov, EstadisticasMovValorMetrica valorMetrica) =>
        valorMetrica == EstadisticasMovValorMetrica.Cantidad
            ? 1m
            : valorMetrica == EstadisticasMovValorMetrica.VentaNetaConIva
                ? (decimal)(mov.Neto ?? 0)
                : (decimal)(mov.Total ?? 0);

    /// <summary>
    /// Cantidad sums quantities and VentaNetaConIva sums Neto. Any other metric, Movimientos
    /// included, sums Total. Example: Totals of 10.5 and null give 10.5.
    /// </summary>
    private static decimal MontoAgregado(List<MovProjection> movs, EstadisticasMovValorMetrica valorMetrica) =>
        valorMetrica switch
        {
            EstadisticasMovValorMetrica.Cantidad => movs.Sum(m => ValorCantidad(m)),
            EstadisticasMovValorMetrica.VentaNetaConIva => movs.Sum(m => (decimal)(m.Neto ?? 0)),
            _ => movs.Sum(m => (decimal)(m.Total ?? 0))
        };

    #endregion
}
