using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tableros;
using SabioAPI.Interfaces;
using SabioAPI.Services.Cubos;
using SabioDbContext;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// Tableros y reportes editables: lo que el servicio sabe de la definición sin ir a la base.
/// </summary>
public sealed partial class TablerosService(ISabioDbContextFactory dbFactory, TableroAlmacen almacen,
    TableroCarga carga, TableroInstantaneas instantaneas, TablerosEnVivo vivo) : ITablerosService
{
    /// <summary>Las filas que lee una prueba o el borrador, como el trabajador para lo publicado.</summary>
    private const int MaxFilas = 500000;

    /// <summary>
    /// Los filtros que la página trae puestos al abrirla: el valor por defecto de cada segmentador de
    /// la página y de los que filtran el tablero entero, con el segmentador como origen (no se filtra a sí mismo).
    /// </summary>
    public static List<TableroFiltroDTO> FiltrosPorDefecto(TableroDefinicionDTO tablero, TableroPaginaDTO pagina) =>
        pagina.Visuales
            .Concat(tablero.Paginas.Where(p => p.Id != pagina.Id).SelectMany(p => p.Visuales.Where(v => v.Alcance == "tablero")))
            .Where(v => v.Tipo == "segmentador" && v.Defecto != null)
            .Select(v => new TableroFiltroDTO
            {
                Campo = string.IsNullOrWhiteSpace(v.Defecto.Campo) ? v.Campo : v.Defecto.Campo,
                Operador = v.Defecto.Operador,
                Valores = v.Defecto.Valores.ToList(),
                Periodo = v.Defecto.Periodo,
                Desde = v.Defecto.Desde,
                Hasta = v.Defecto.Hasta,
                Origen = v.Id
            }).ToList();
}
