using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    /// <summary>
    /// Capa de servicio para la administración de exportaciones: listado de
    /// definiciones, ejecución de detalles y generación de archivos.
    /// </summary>
    public partial class ExportacionesAdminService : IExportacionesAdminService
    {
        /// <summary>
        /// Construye las exportaciones programadas leyendo los registros de
        /// <c>exportaciones</c> con Cron, Url_Post_Table y Json_Model_Post informados.
        /// </summary>
        /// <param name="alias">Alias de la cadena de conexión de la base.</param>
        /// <returns>Exportaciones programadas y su periodo de Cron.</returns>
        public async Task<List<(int Numero, int Periodo)>> EsquemasConReconsultaAsync(string alias)
        {
            using var db = _dbFactory.CreateDbContext(alias);
            var filas = await db.Exportaciones
                .AsNoTracking()
                .Where(e => e.Cron != null && e.Url_Post_Table != null && e.Json_Model_Post != null)
                .Select(e => new { e.Numero, e.Cron, e.Url_Post_Table, e.Json_Model_Post })
                .ToListAsync();

            // The SQL filter only excludes nulls, so blank or whitespace-only Url_Post_Table and
            // Json_Model_Post values are removed here in memory.
            return filas
                .Where(e => HayTexto(e.Url_Post_Table) && HayTexto(e.Json_Model_Post))
                .Select(e =>
                {
                    var periodo = int.TryParse(e.Cron.Trim(), out var p) ? p : 0;
                    return (e.Numero, Periodo: periodo);
                })
                .Where(e => e.Periodo > 0)
                .ToList();
        }

        /// <summary>
        /// Genera el archivo de un detalle de exportación según su tipo
        /// (1 TXT, 2 CSV, 3 XLSX), ejecutando antes el SQL del archivo.
        /// </summary>
        /// <param name="db">Contexto de base de datos.</param>
        /// <param name="connection">Conexión ADO.NET activa de la base actual.</param>
        /// <param name="archivo">Detalle de archivo con su SQL y separador.</param>
        /// <param name="filtros">Valores de los filtros de la exportación.</param>
        /// <param name="tipo">Tipo de archivo de la exportación.</param>
        /// <param name="codificacion">Codificación de texto/csv.</param>
        /// <param name="aplicados">Filtros aplicados, que van embebidos en el Excel con título.</param>
        private async Task<ArchivoGenerado> GenerarArchivoAsync(
            SabioDbContext.SabioDbContext db,
            DbConnection connection,
            DetexportacionesModel archivo,
            Dictionary<string, object?> filtros,
            int tipo,
            string? codificacion,
            IReadOnlyList<FiltroAplicadoDTO>? aplicados = null)
        {
            // When no name is set, one is built from the export number and detail number, for
            // example Export_12_345.
            var nombreArchivo = string.IsNullOrWhiteSpace(archivo.Archiv)
                ? $"Export_{archivo.Numexp}_{archivo.Numero}"
                : archivo.Archiv.Trim();

            // This returns before any query runs; the error result keeps the name so the caller
            // can report which file failed.
            if (string.IsNullOrWhiteSpace(archivo.Sql))
                return new ArchivoGenerado(nombreArchivo, null, null, $"El archivo {nombreArchivo} no tiene SQL configurado.");

            var salidas = await db.Salidaexportaciones
                .AsNoTracking()
                .Where(s => s.Numdet == archivo.Numero)
                .OrderBy(s => s.Orden)
                .ToListAsync();

            var dtData = await EjecutarSqlArchivoAsync(connection, archivo.Sql, filtros);

            string[] orden;
            string[] titulos;
            if (salidas.Count > 0)
            {
                // When output rows are configured, they set both the column order and the header
                // text; Campo and Nombre are assumed to be filled.
                orden = salidas.Select(s => s.Campo!).ToArray();
                titulos = salidas.Select(s => s.Nombre!).ToArray();
            }
            else
            {
                // With no output design, every column from the query is exported in query order
                // and the column names are used as titles.
                orden = dtData.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
                titulos = orden;
            }

            // Every output column must exist in the query result, otherwise ToTable would fail;
            // the missing ones are listed together and no file is produced.
            var faltantes = orden.Where(campo => !dtData.Columns.Contains(campo)).ToList();
            if (faltantes.Count > 0)
                return new ArchivoGenerado(nombreArchivo, null, null, $"El SQL del archivo {nombreArchivo} no devuelve las columnas de salida: {string.Join(", ", faltantes)}.");

            // ToTable with distinct=false keeps duplicate rows and reorders columns to the output
            // design, so index i of data matches titulos[i] and salidas[i].
            var data = new DataView(dtData).ToTable(false, orden);
            var dtSalidas = ConstruirDtSalidas(salidas);
            var headers = new List<string>();

            var exportacionesService = new ExportacionesService(_ctx, _dbFactory);
            // An empty separator falls back to a comma; a separator made only of spaces is kept as
            // it is.
            var sepArchivo = string.IsNullOrEmpty(archivo.Separa) ? "," : archivo.Separa;
            // Sincab true means no header, so the flag is inverted; null counts as false and
            // therefore writes headers.
            bool sinCabTxt = !(archivo.Sincab ?? false);

            switch (tipo)
            {
                case 2: // CSV
                    if (!exportacionesService.GetCsv(ref headers, string.Empty, nombreArchivo, data, orden, titulos, sepArchivo, sinCabTxt, dtSalidas, ExportacionCodificacion.De(codificacion)))
                        return new ArchivoGenerado(nombreArchivo, null, null, $"Error generando el CSV {nombreArchivo}.");
                    // Text formats return their content as the joined pieces that GetCsv or GetTxt
                    // appended to headers, with no binary payload.
                    return new ArchivoGenerado(nombreArchivo, string.Concat(headers), null, null);
                case 1: // TXT
                    if (!exportacionesService.GetTxt(ref headers, string.Empty, nombreArchivo, data, dtSalidas, orden, ExportacionCodificacion.De(codificacion)))
                        return new ArchivoGenerado(nombreArchivo, null, null, $"Error generando el TXT {nombreArchivo}.");
                    return new ArchivoGenerado(nombreArchivo, string.Concat(headers), null, null);
                case 3: // XLSX
                    // ExcelConTitulo se lee de la configuración web de la exportación.
                    var configConexion = await db.Exportaciones.AsNoTracking()
                        .Where(e => e.Numero == archivo.Numexp)
                        .Select(e => new { e.Nombre, e.Configweb })
                        .FirstOrDefaultAsync();
                    var excelConTitulo = ConfigWebJson.Leer<EsquemaConfigWebDTO>(configConexion?.Configweb)?.ExcelConTitulo ?? false;

                    // Columnas marcadas como Total en el diseño de salidas.
                    var totalIdx = salidas
                        .Select((s, i) => (s, i))
                        .Where(x => SalidaExportacionFormato.EsTotal(x.s.Format))
                        .Select(x => x.i)
                        .ToHashSet();

                    // Título del archivo: el nombre de la exportación.
                    var tituloArchivo = excelConTitulo ? configConexion?.Nombre?.Trim() : null;

                    // Without the title setting, the filters and total columns are left out and an
                    // empty index set is passed, so the output is a plain table.
                    var binario = GenerarXlsx(data, titulos, true, new EncabezadoExcel(tituloArchivo, excelConTitulo ? aplicados : null, excelConTitulo ? totalIdx : new HashSet<int>()));
                    return new ArchivoGenerado(nombreArchivo, null, binario, null);
                // Types other than 1, 2 and 3 return an error result instead of throwing.
                default:
                    return new ArchivoGenerado(nombreArchivo, null, null, $"Tipo de archivo {tipo} no soportado.");
            }
        }
    }
}
