/*
 * Builds two PDF reports of unconsigned sales for a settlement case. The first runs
 * ConsultarNoConsigAsync, copies each sale into a DataTable and uses the business names as the
 * subtitle. The second checks the tax preview, compiles the sales query, groups the rows by
 * product and factor in memory, and lists the applied filters. Both fill a DataTable whose column
 * names must match the Nombre of each ColumnaReporteTabular, then pass it to
 * _reportesSistemaService.RenderizarTabularAsync with FormatoPdf. When a step fails they return
 * FalloImpresion and build no table.
 */
using SabioAPI.Services.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Liquidaciones;
using QuataTia.DTOs.Reportes;

namespace SabioAPI.Services.Liquidaciones
{
    public partial class LiquidacionesService : ServiceErrorBase, ILiquidacionesService
    {
        // ═══════════════════════════════════════════════════════════════════
        //  NO CONSIGNADAS
        // ═══════════════════════════════════════════════════════════════════

        /// <summary>Ventas no consignadas del caso → PDF, con los nombres de negocios como subtítulo.</summary>
        public async Task<ReporteArchivoDTO> ReporteNoConsigEnAsync(
            SabioDbContext.SabioDbContext db, LiquiCasoDeUso caso,
            QuataTia.DTOs.Liquidaciones.LiquiNoConsigConsultaRequestDTO request, string nombre)
        {
            // Only the consultation result is used; the second tuple element is discarded.
            var (consulta, _) = await ConsultarNoConsigAsync(db, caso, request);
            // On failure the error goes back through FalloImpresion under the requested file name,
            // and no table is built.
            if (!consulta.Success) return FalloImpresion(consulta.Error, nombre);

            var dt = new DataTable("dt");
            dt.Columns.Add("FECHA", typeof(DateTime));
            dt.Columns.Add("COMPRO", typeof(string));
            dt.Columns.Add("NROCOM", typeof(string));
            dt.Columns.Add("PRODUC", typeof(string));
            dt.Columns.Add("TOTNET", typeof(decimal));
            dt.Columns.Add("FACTOR", typeof(decimal));
            dt.Columns.Add("COMISI", typeof(decimal));
            dt.Columns.Add("NETFAC", typeof(decimal));
            // A null Fecha is stored as DBNull.Value because the FECHA column is typed DateTime.
            // The object cast lets both branches of the conditional share a type. Values follow
            // the column order declared above.
            foreach (var v in consulta.Ventas)
                dt.Rows.Add(v.Fecha.HasValue ? (object)v.Fecha.Value : DBNull.Value, v.Compro, v.Nrocom, v.Producto, v.Neto, v.Factor, v.Comision, v.Liquida);

            // Each Nombre must equal a DataTable column name. The format "c" renders currency and
            // "0" renders the factor with no decimals.
            var columnas = new List<ColumnaReporteTabular>(8)
            {
                new() { Nombre = "FECHA", Etiqueta = "Fecha", Ancho = 10, Formato = "dd/MM/yyyy" },
                new() { Nombre = "COMPRO", Etiqueta = "Com", Ancho = 6 },
                new() { Nombre = "NROCOM", Etiqueta = "Número", Ancho = 16 },
                new() { Nombre = "PRODUC", Etiqueta = "Código", Ancho = 24 },
                new() { Nombre = "TOTNET", Etiqueta = "Neto", Ancho = 12, Formato = "c" },
                new() { Nombre = "FACTOR", Etiqueta = "Factor", Ancho = 8, Formato = "0" },
                new() { Nombre = "COMISI", Etiqueta = "Comis.", Ancho = 12, Formato = "c" },
                new() { Nombre = "NETFAC", Etiqueta = "Liquida", Ancho = 12, Formato = "c" }
            };
            // The business names of the case become the report subtitle.
            var nombresNegocios = await NombresNegociosAsync(db, caso);
            var opciones = new OpcionesReporteTabular { Titulo = "Ventas NO Consignadas", Subtitulo = nombresNegocios };
            return await _reportesSistemaService.RenderizarTabularAsync(dt, columnas, opciones, FormatoPdf, nombre);
        }

        /// <summary>Ventas no consignadas agrupadas por producto y factor → PDF, con los filtros aplicados.</summary>
        public async Task<ReporteArchivoDTO> ReporteVentasNoConsigAsync(
            SabioDbContext.SabioDbContext db, LiquiCasoDeUso caso,
            QuataTia.DTOs.Liquidaciones.LiquiNoConsigConsultaRequestDTO request, string nombre)
        {
            // Only the error part of the tax preview is checked, so it acts as a precondition for
            // the report.
            var (_, errorImpuestos) = await ConstruirImpuestosPreviewAsync(caso, db);
            if (errorImpuestos != null) return FalloImpresion(CreateParameterError(errorImpuestos), nombre);
            // The plaza name returned here is used later when the filters are built.
            var (query, _, nombrePlaza) = await CompilarAsync(request, db, caso);
            // Only the needed columns are fetched, and the grouping below runs in memory on the
            // materialized list.
            var proyectado = await query.Select(v => new
            {
                v.Codart, v.Descri, v.Cantid, v.Totnet, v.L_Factor, v.L_Moniva, v.L_Totiva
            }).ToListAsync();

            // The key includes Descri and L_Factor, so the same code sold at two factors yields
            // two rows. Rows are sorted by factor first, so rows sharing a factor sit together,
            // then by code with ordinal comparison.
            var grupos = proyectado.GroupBy(v => new { v.Codart, v.Descri, v.L_Factor })
                .Select(g =>
                {
                    // Null quantities and amounts count as zero, and the quantity total is rounded
                    // to 4 decimals before it is used as a divisor.
                    double cantidadTotal = System.Math.Round(g.Sum(v => v.Cantid ?? 0), 4);
                    double netoTotal = g.Sum(v => v.Totnet ?? 0);
                    double factor = g.Key.L_Factor ?? 0;
                    // Neto is the average unit price. For example, 3 units totaling 150 give 50,
                    // and a zero quantity gives 0 instead of dividing by zero. Imponi removes the
                    // factor's share: a net of 200 with factor 0.25 gives 200 - 50 = 150.
                    return new
                    {
                        Factor = factor, g.Key.Codart, g.Key.Descri, Cantid = cantidadTotal,
                        Neto = cantidadTotal != 0 ? netoTotal / cantidadTotal : 0, Totnet = netoTotal,
                        Imponi = netoTotal - (factor * netoTotal),
                        Moniva = g.Sum(v => v.L_Moniva ?? 0),
                        Totiva = g.Sum(v => v.L_Totiva ?? 0)
                    };
                }).OrderBy(g => g.Factor).ThenBy(g => g.Codart, StringComparer.Ordinal).ToList();

            var dt = new DataTable("dt");
            dt.Columns.Add("FACTOR", typeof(double));
            dt.Columns.Add("CODART", typeof(string));
            dt.Columns.Add("DESCRI", typeof(string));
            dt.Columns.Add("CANTID", typeof(double));
            dt.Columns.Add("NETO", typeof(double));
            dt.Columns.Add("TOTNET", typeof(double));
            dt.Columns.Add("IMPONI", typeof(double));
            dt.Columns.Add("MONIVA", typeof(double));
            dt.Columns.Add("TOTIVA", typeof(double));
            // A null Codart or Descri is written as an empty string.
            foreach (var g in grupos)
                dt.Rows.Add(g.Factor, g.Codart ?? string.Empty, g.Descri ?? string.Empty, g.Cantid, g.Neto, g.Totnet, g.Imponi, g.Moniva, g.Totiva);

            // Grupo = true marks FACTOR as the grouping column of the rendered table.
            var columnas = new List<ColumnaReporteTabular>(9)
            {
                new() { Nombre = "FACTOR", Etiqueta = "Factor", Ancho = 8, Grupo = true },
                new() { Nombre = "CODART", Etiqueta = "Código", Ancho = 10 },
                new() { Nombre = "DESCRI", Etiqueta = "Producto", Ancho = 24 },
                new() { Nombre = "CANTID", Etiqueta = "Cantidad", Ancho = 11 },
                new() { Nombre = "NETO", Etiqueta = "Precio", Ancho = 11, Formato = "c" },
                new() { Nombre = "TOTNET", Etiqueta = "Importe", Ancho = 11, Formato = "c" },
                new() { Nombre = "IMPONI", Etiqueta = "Imponible", Ancho = 11, Formato = "c" },
                new() { Nombre = "MONIVA", Etiqueta = "Impuesto", Ancho = 11, Formato = "c" },
                new() { Nombre = "TOTIVA", Etiqueta = "Subtotal", Ancho = 11, Formato = "c" }
            };
            // The filter text is built from the request, the case and the plaza name returned by
            // CompilarAsync.
            var filtros = await FiltrosNoConsigAsync(db, caso, request, nombrePlaza);
            return await _reportesSistemaService.RenderizarTabularAsync(dt, columnas,
                new OpcionesReporteTabular { Titulo = "Ventas NO Consignadas", Filtros = filtros }, FormatoPdf, nombre);
        }
    }
}
