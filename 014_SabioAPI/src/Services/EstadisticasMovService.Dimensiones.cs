/*
 * Helpers for movement statistics that filter rows of the V_Estadismov_1Model view by one
 * dimension's id, pick a row's display label, build error responses and option DTOs, choose an
 * amount from a projection, and define a composite grouping key. The filter and the label helpers
 * both switch on EstadisticasMovDimension, so a dimension's id column and its label are chosen per
 * dimension.
 */
using System.Linq;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas.Mov;
using SabioDbContext;
namespace SabioAPI.Services;

public partial class EstadisticasMovService : ServiceErrorBase, IEstadisticasMovService
{
    /// <summary>
    /// Narrows the query to rows whose column for the chosen dimension equals id. Numeric columns
    /// are compared through ToString, so id must match that exact text, for example "12" matches 12
    /// but "012" does not. Articulos and Comprobante compare their text codes directly, and any
    /// dimension not listed returns the query unfiltered.
    /// </summary>
    private static IQueryable<V_Estadismov_1Model> AplicarFiltroDimensionId(
        IQueryable<V_Estadismov_1Model> query,
        EstadisticasMovDimension dim,
        string id)
    {
        return dim switch
        {
            EstadisticasMovDimension.Clientes        => query.Where(v => v.Numcta.ToString() == id),
            EstadisticasMovDimension.Categoria     => query.Where(v => v.Numcat.ToString() == id),
            EstadisticasMovDimension.Localidad     => query.Where(v => v.Numloc.ToString() == id),
            EstadisticasMovDimension.Proveedor     => query.Where(v => v.Numpro.ToString() == id),
            EstadisticasMovDimension.Zona          => query.Where(v => v.Numzon.ToString() == id),
            EstadisticasMovDimension.Actividad     => query.Where(v => v.Numact.ToString() == id),
            EstadisticasMovDimension.FormaPago         => query.Where(v => v.Numfor.ToString() == id),
            EstadisticasMovDimension.Moneda   => query.Where(v => v.Nummon.ToString() == id),
            EstadisticasMovDimension.Vendedor      => query.Where(v => v.Numven.ToString() == id),
            EstadisticasMovDimension.Montador  => query.Where(v => v.Numvpe.ToString() == id),
            EstadisticasMovDimension.Articulos      => query.Where(v => v.Codart == id),
            EstadisticasMovDimension.Rubro         => query.Where(v => v.Numrub.ToString() == id),
            EstadisticasMovDimension.Subrubro      => query.Where(v => v.Numsub.ToString() == id),
            EstadisticasMovDimension.TipoItem => query.Where(v => v.Numtim.ToString() == id),
            EstadisticasMovDimension.Responsabilidad     => query.Where(v => v.Numres.ToString() == id),
            EstadisticasMovDimension.Comprobante   => query.Where(v => v.Codcom == id),
            EstadisticasMovDimension.Sucursal      => query.Where(v => v.Numsuc.ToString() == id),
            EstadisticasMovDimension.Deposito      => query.Where(v => v.Numdep.ToString() == id),
            EstadisticasMovDimension.Marcas         => query.Where(v => v.Nummar.ToString() == id),
            EstadisticasMovDimension.Modelo        => query.Where(v => v.Nummod.ToString() == id),
            _                                      => query
        };
    }

    /// <summary>
    /// For the listed dimensions the label is the article code and description joined by a space,
    /// so Codart "A10" with Desart "Tornillo" gives "A10 Tornillo". Every other dimension uses
    /// Nomcta.
    /// </summary>
    private static string ObtenerNombreDetalle(V_Estadismov_1Model v, EstadisticasMovDimension dim)
    {
        return dim switch
        {
            EstadisticasMovDimension.Clientes
                or EstadisticasMovDimension.Vendedor
                or EstadisticasMovDimension.Montador
                or EstadisticasMovDimension.Rubro
                or EstadisticasMovDimension.Subrubro
                or EstadisticasMovDimension.TipoItem
                or EstadisticasMovDimension.Marcas
                or EstadisticasMovDimension.Modelo => $"{v.Codart} {v.Desart}",
            _                                      => v.Nomcta
        };
    }

    /// <summary>
    /// Success is false either way. The flag only chooses between the unauthorized and the
    /// parameter error builders.
    /// </summary>
    private static EstadisticasMovConsultaResponseDTO ErrorConsulta(string detail, bool unauthorized = false)
    {
        return new()
        {
            Success = false,
            Error = unauthorized
                ? CreateUnauthorizedError(detail)
                : CreateParameterError(detail)
        };
    }

    /// <summary>
    /// A null from valor.ToString becomes an empty Valor. A null texto becomes empty before
    /// trimming, so "  Norte " gives "Norte".
    /// </summary>
    internal static EstadisticasMovOpcionDTO CrearOpcion(object valor, string texto)
    {
        return new()
        {
            Valor = valor.ToString() ?? string.Empty,
            Texto = (texto ?? string.Empty).Trim()
        };
    }

    /// <summary>
    /// Uses Total when it is nonzero and otherwise falls back to Monto, with null counting as zero.
    /// Total 0 and Monto 150 gives 150, and both null gives 0.
    /// </summary>
    private static decimal ObtenerImporte(MovProjection x)
        => (decimal)((x.Total ?? 0) != 0 ? x.Total ?? 0 : (double)(x.Monto ?? 0));

    /// <summary>
    /// Compares by value, so rows with the same number, name, year and month fall into one group.
    /// Null Anio and Mes compare equal, which lets keys without a period group together.
    /// </summary>
    private sealed class GrupoKey : IEquatable<GrupoKey>
    {
        public string Numero { get; init; } = string.Empty;
        public string Nombre { get; init; } = string.Empty;
        public int? Anio { get; init; }
        public int? Mes { get; init; }

        public bool Equals(GrupoKey? other) =>
            other != null &&
            Numero == other.Numero &&
            Nombre == other.Nombre &&
            Anio == other.Anio &&
            Mes == other.Mes;

        public override bool Equals(object? obj) => Equals(obj as GrupoKey);
        /// <summary>
        /// Hashes the same four fields that Equals compares, so keys that are equal land in the
        /// same hash bucket.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Numero, Nombre, Anio, Mes);
    }
}
