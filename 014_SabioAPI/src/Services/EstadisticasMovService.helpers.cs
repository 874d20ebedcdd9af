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

    private static List<(string? Key, string Nombre, List<MovProjection> Movs)> AgruparPorClave(
        List<MovProjection> movs,
        EstadisticasMovDimension dimension,
        EstadisticasMovValorMetrica valorMetrica)
    {
        // Groups on both key and name, so one key with differently spelled names gives separate
        // rows. For percentage-representation metrics, groups that add up to zero are dropped.
        return [.. movs
            .GroupBy(m => (Key: ClaveDimension(m, dimension), Nombre: NombreDimension(m, dimension)))
            .Where(g => !valorMetrica.EsPorcentajeRepresentacion()
                || MontoAgregado(g.ToList(), valorMetrica) != 0)
            .Select(g => (
                Key: g.Key.Key,
                Nombre: string.IsNullOrWhiteSpace(g.Key.Nombre) ? "Sin datos" : g.Key.Nombre.Trim(),
                Movs: g.ToList()))];
    }

    private static List<EstadisticasMovMovimientoDimensionDTO> AgruparMovimientos(
        List<MovProjection> movs,
        EstadisticasMovDimension dimension,
        EstadisticasMovValorMetrica valorMetrica)
    {
        // Grouping by Cuenta lists one entry per voucher header. Grouping by Comprobante lists one
        // entry per account name. Any other dimension gives an empty list.
        var resultado = movs
            .Where(m => dimension == EstadisticasMovDimension.Cuenta || dimension == EstadisticasMovDimension.Comprobante)
            .GroupBy(m => dimension == EstadisticasMovDimension.Cuenta
                ? CabeceraComprobante(m)
                : m.Nomcta?.Trim() ?? string.Empty)
            .Select(g =>
            {
                return new EstadisticasMovMovimientoDimensionDTO
                {
                    Detalle = dimension == EstadisticasMovDimension.Cuenta
                        ? CabeceraComprobante(g.First())
                        : g.First().Nomcta?.Trim() ?? "Sin datos",
                    Monto = g.Sum(m => MontoMovimiento(m, valorMetrica)),
                    Fecha = g.First().Fecha.ToString("dd/MM/yyyy")
                };
            })
            .Where(m => m.Monto != 0)
            .OrderByDescending(m => m.Monto);

        return [.. resultado];
    }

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

    private static IQueryable<V_Estadismov_1Model> AplicarFiltros(
        DbContext ctx,
        IQueryable<V_Estadismov_1Model> query,
        EstadisticasMovFiltrosDTO filtros)
    {
        if (filtros.FechaDesde.HasValue)
        {
            // The start date is inclusive and compared as given, time of day included.
            query = query.Where(v => v.Fecha >= filtros.FechaDesde.Value);
        }

        if (filtros.FechaHasta.HasValue)
        {
            // The end date includes that whole day: a Hasta of 31/03 becomes a bound below 01/04
            // 00:00.
            var hasta = filtros.FechaHasta.Value.Date.AddDays(1);
            query = query.Where(v => v.Fecha < hasta);
        }

        if (!string.IsNullOrWhiteSpace(filtros.Codcom))
        {
            var codcom = filtros.Codcom.Trim();
            query = query.Where(v => v.Codcom == codcom);
        }

        if (!string.IsNullOrWhiteSpace(filtros.Descom))
        {
            var descom = filtros.Descom.Trim();
            query = query.Where(v => v.Descom == descom);
        }

        if (filtros.Numsuc.HasValue)
        {
            query = query.Where(v => v.Numsuc == filtros.Numsuc.Value);
        }

        if (filtros.Numdep.HasValue)
        {
            query = query.Where(v => v.Numdep == filtros.Numdep.Value);
        }

        if (filtros.Catcue.HasValue)
        {
            query = query.Where(v => v.Numcat == filtros.Catcue.Value);
        }

        if (!string.IsNullOrWhiteSpace(filtros.Codcue))
        {
            var codcue = filtros.Codcue.Trim();
            // Numcta is compared as text, so the filter must match the number's plain digits
            // exactly; leading zeros or a sign will not match.
            query = query.Where(v => v.Numcta.ToString() == codcue);
        }

        if (filtros.Numloc.HasValue)
        {
            query = query.Where(v => v.Numloc == filtros.Numloc.Value);
        }

        if (filtros.Numpro.HasValue)
        {
            query = query.Where(v => v.Numpro == filtros.Numpro.Value);
        }

        if (filtros.Numzon.HasValue)
        {
            query = query.Where(v => v.Numzon == filtros.Numzon.Value);
        }

        if (filtros.Numact.HasValue)
        {
            query = query.Where(v => v.Numact == filtros.Numact.Value);
        }

        if (filtros.Numfor.HasValue)
        {
            query = query.Where(v => v.Numfor == filtros.Numfor.Value);
        }

        if (filtros.Nummon.HasValue)
        {
            query = query.Where(v => v.Nummon == filtros.Nummon.Value);
        }

        if (filtros.Numven.HasValue)
        {
            query = query.Where(v => v.Numven == filtros.Numven.Value);
        }

        if (filtros.Numvpe.HasValue)
        {
            query = query.Where(v => v.Numvpe == filtros.Numvpe.Value);
        }

        if (!string.IsNullOrWhiteSpace(filtros.Codart))
        {
            var codart = filtros.Codart.Trim();
            // The article code is trimmed on both sides so padded stored codes still match.
            query = query.Where(v => v.Codart.Trim() == codart);
        }

        if (filtros.Numrub.HasValue)
        {
            query = query.Where(v => v.Numrub == filtros.Numrub.Value);
        }

        if (filtros.Numsub.HasValue)
        {
            query = query.Where(v => v.Numsub == filtros.Numsub.Value);
        }

        if (filtros.Numtim.HasValue)
        {
            query = query.Where(v => v.Numtim == filtros.Numtim.Value);
        }

        return query;
    }

    private static IQueryable<V_Estadismov_1Model> AplicarFiltroNombreNoNulo(
        IQueryable<V_Estadismov_1Model> query,
        EstadisticasMovDimension dimension)
    {
        // Drops rows with a null name for the chosen dimension, which keeps nameless rows out of
        // the groups. ResponsablDoIva relies on this, because its name mapping has no "Sin datos"
        // fallback.
        return dimension switch
        {
            EstadisticasMovDimension.Cuenta => query.Where(v => v.Nomcta != null),
            EstadisticasMovDimension.Comprobante => query.Where(v => v.Nomcta != null),
            EstadisticasMovDimension.Cliente => query.Where(v => v.Nompro != null),
            EstadisticasMovDimension.Proveedor => query.Where(v => v.Nompro != null),
            EstadisticasMovDimension.Articulo => query.Where(v => v.Desart != null),
            EstadisticasMovDimension.Rubros => query.Where(v => v.Nomrub != null),
            EstadisticasMovDimension.Subrubro => query.Where(v => v.Nomsub != null),
            EstadisticasMovDimension.TipoDeArticulo => query.Where(v => v.Nomtim != null),
            EstadisticasMovDimension.Zona => query.Where(v => v.Nomzon != null),
            EstadisticasMovDimension.Localidad => query.Where(v => v.Nomloc != null),
            EstadisticasMovDimension.Actividad => query.Where(v => v.Nomact != null),
            EstadisticasMovDimension.Forma => query.Where(v => v.Nomfor != null),
            EstadisticasMovDimension.Vendedor => query.Where(v => v.Nomven != null),
            EstadisticasMovDimension.ResponsablDoIva => query.Where(v => v.Nomres != null),
            EstadisticasMovDimension.Sucursal => query.Where(v => v.Nomsuc != null),
            EstadisticasMovDimension.Departamento => query.Where(v => v.Nomdep != null),
            EstadisticasMovDimension.Marca => query.Where(v => v.Nommar != null),
            EstadisticasMovDimension.Modelo => query.Where(v => v.Nommod != null),
            EstadisticasMovDimension.Moneda => query.Where(v => v.Nommon != null),
            _ => query
        };
    }

    #endregion

    #region Helpers textuales y métricas

    private static string ArmarSubtitulo(EstadisticasMovFiltrosDTO filtros)
    {
        // Both ends must be set for a date range; with only one end set, the subtitle still says
        // all history even though the query is filtered.
        if (!filtros.FechaDesde.HasValue || !filtros.FechaHasta.HasValue)
        {
            return "Desde el inicio de la historia hasta la fecha.";
        }

        return $"Desde {filtros.FechaDesde.Value:dd/MM/yyyy} hasta {filtros.FechaHasta.Value:dd/MM/yyyy}";
    }

    /// <summary>
    /// A null key means the dimension value is null. All such rows fall into one group, split only
    /// by name.
    /// </summary>
    private static string? ClaveDimension(MovProjection mov, EstadisticasMovDimension dimension) =>
        dimension switch
        {
            EstadisticasMovDimension.Cuenta => mov.Numcta.ToString(),
            EstadisticasMovDimension.Comprobante => mov.Nomcta,
            EstadisticasMovDimension.Cliente => mov.Numpro.ToString(),
            EstadisticasMovDimension.Proveedor => mov.Numpro.ToString(),
            EstadisticasMovDimension.Articulo => mov.Codart.Trim(),
            EstadisticasMovDimension.Rubros => mov.Numrub.ToString(),
            EstadisticasMovDimension.Subrubro => mov.Numsub?.ToString(),
            EstadisticasMovDimension.TipoDeArticulo => mov.Numtim?.ToString(),
            EstadisticasMovDimension.Zona => mov.Numzon?.ToString(),
            EstadisticasMovDimension.Localidad => mov.Numloc?.ToString(),
            EstadisticasMovDimension.Actividad => mov.Numact?.ToString(),
            EstadisticasMovDimension.Forma => mov.Numfor?.ToString(),
            EstadisticasMovDimension.Vendedor => mov.Numven?.ToString(),
            EstadisticasMovDimension.ResponsablDoIva => mov.Numres?.ToString(),
            EstadisticasMovDimension.Sucursal => mov.Numsuc.ToString(),
            EstadisticasMovDimension.Departamento => mov.Numdep?.ToString(),
            EstadisticasMovDimension.Marca => mov.Nummar?.ToString(),
            EstadisticasMovDimension.Modelo => mov.Nummod?.ToString(),
            EstadisticasMovDimension.Moneda => mov.Nummon.ToString(),
            _ => null
        };

    private static string NombreDimension(MovProjection mov, EstadisticasMovDimension dimension) =>
        dimension switch
        {
            EstadisticasMovDimension.Cuenta => mov.Nomcta?.Trim() ?? "Sin datos",
            EstadisticasMovDimension.Comprobante => mov.Nomcta?.Trim() ?? "Sin datos",
            EstadisticasMovDimension.Cliente => mov.Nompro?.Trim()
                           ?? "Sin datos",
            EstadisticasMovDimension.Proveedor => mov.Nompro?.Trim()
                             ?? "Sin datos",
            EstadisticasMovDimension.Articulo => mov.Desart?.Trim()
                             ?? "Sin datos",
            EstadisticasMovDimension.Rubros => mov.Nomrub?.Trim()
                          ?? "Sin datos",
            EstadisticasMovDimension.Subrubro => mov.Nomsub?.Trim() ?? "Sin datos",
            EstadisticasMovDimension.TipoDeArticulo => mov.Nomtim?.Trim()
                           ?? "Sin datos",
            EstadisticasMovDimension.Zona => mov.Nomzon?.Trim()
                       ?? "Sin datos",
            EstadisticasMovDimension.Localidad => mov.Nomloc?.Trim()
                            ?? "Sin datos",
            EstadisticasMovDimension.Actividad => mov.Nomact?.Trim()
                            ?? "Sin datos",
            EstadisticasMovDimension.Forma => mov.Nomfor?.Trim()
                         ?? "Sin datos",
            EstadisticasMovDimension.Vendedor => mov.Nomven?.Trim()
                           ?? "Sin datos",
            EstadisticasMovDimension.ResponsablDoIva => mov.Nomres?.Trim(),
            EstadisticasMovDimension.Sucursal => mov.Nomsuc?.Trim()
                            ?? "Sin datos",
            EstadisticasMovDimension.Departamento => mov.Nomdep?.Trim()
                               ?? "Sin datos",
            EstadisticasMovDimension.Marca => mov.Nommar?.Trim()
                          ?? "Sin datos",
            EstadisticasMovDimension.Modelo => mov.Nommod?.Trim()
                          ?? "Sin datos",
            EstadisticasMovDimension.Moneda => mov.Nommon?.Trim()
                          ?? "Sin datos",
            _ => "Sin datos"
        };

    /// <summary>
    /// Example: Codcom "FA", Numsuc 3 and Asient 125 on 05/02 give "FA 0003-00000125 05/02/…".
    /// Changing this format changes the movement grouping for Cuenta.
    /// </summary>
    private static string CabeceraComprobante(MovProjection mov) =>
        $"{mov.Codcom.Trim()} {mov.Numsuc:D4}-{mov.Asient:D8} {mov.Fecha:dd/MM/yyyy}";

    private static decimal ValorCantidad(MovProjection mov) =>
        (decimal)(mov.Cantid ?? 0);

    private static decimal MontoMovimiento(MovProjection mov, EstadisticasMovValorMetrica valorMetrica)
    {
        if (valorMetrica == EstadisticasMovValorMetrica.Movimientos)
        {
            return mov.Monto ?? 0m;
        }

        // Any other metric reuses the group aggregate on a single-row list, so each movement
        // amount follows the same metric rules.
        return MontoAgregado([mov], valorMetrica);
    }

    /// <summary>
    /// Under Cantid each line counts as 1, so CanArt is a line count. Otherwise it is the sum of
    /// Neto or Total, with null counting as 0.
    /// </summary>
    private static decimal ValorGestor(MovProjection mov, EstadisticasMovValorMetrica valorMetrica) =>
        valorMetrica == EstadisticasMovValorMetrica.Cantid
            ? 1m
            : valorMetrica == EstadisticasMovValorMetrica.CanNeto
                ? (decimal)(mov.Neto ?? 0)
                : (decimal)(mov.Total ?? 0);

    /// <summary>
    /// Cantid sums quantities, CanNeto sums Neto, and every other metric sums Total. Null values
    /// count as 0, and the double values are converted to decimal.
    /// </summary>
    private static decimal MontoAgregado(List<MovProjection> movs, EstadisticasMovValorMetrica valorMetrica) =>
        valorMetrica switch
        {
            EstadisticasMovValorMetrica.Cantid => movs.Sum(m => ValorCantidad(m)),
            EstadisticasMovValorMetrica.CanNeto => movs.Sum(m => (decimal)(m.Neto ?? 0)),
            _ => movs.Sum(m => (decimal)(m.Total ?? 0))
        };

    #endregion
}
