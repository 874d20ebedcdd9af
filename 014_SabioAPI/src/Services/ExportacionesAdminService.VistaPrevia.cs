/*
 * Builds a preview of one file in an export scheme. It loads the scheme's file details in order of
 * their number, picks the requested file (or the first one), and attaches that file's output
 * columns with their web configuration read from JSON. It then runs the file's stored SQL with
 * parameters built from the request filters and returns the column types and up to Top rows. Every
 * expected problem and every exception comes back as Success = false with a message instead of
 * being thrown.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{

    // ===========================================================================
    // VISTA PREVIA (ejecutar el SQL configurado y devolver filas)
    // ===========================================================================

    /// <summary>
    /// Ejecuta un archivo del esquema con sus filtros actuales y devuelve las filas resultantes.
    /// Trunca a <c>request.Top</c>.
    /// </summary>
    public async Task<VistaPreviaResponseDTO> VistaPreviaAsync(int numero, VistaPreviaRequestDTO request)
    {
        var respuesta = new VistaPreviaResponseDTO { NroArchivo = request.NroArchivo };

        try
        {
            using var dbContext = _dbFactory.CreateDbContext(GetAlias());

            var detalles = await dbContext.Detexportaciones.AsNoTracking()
                .Where(d => d.Numexp == numero)
                .OrderBy(d => d.Numero)
                .ToListAsync();

            if (detalles.Count == 0)
            {
                respuesta.Success = false;
                respuesta.ErrorMessage = $"La exportación {numero} no tiene archivos configurados.";
                return respuesta;
            }

            // A NroArchivo of 0 means "use the first file", which is the lowest Numero because of
            // the OrderBy; files 5 and 7 give 5.
            var archivo = request.NroArchivo != 0
                ? detalles.FirstOrDefault(d => d.Numero == request.NroArchivo)
                : detalles.First();

            if (archivo == null)
            {
                respuesta.Success = false;
                respuesta.ErrorMessage = $"El archivo {request.NroArchivo} no pertenece al esquema {numero}.";
                return respuesta;
            }

            respuesta.NroArchivo = archivo.Numero;

            // Salidas del archivo, con su configuración web deserializada.
            var salidas = await dbContext.Salidaexportaciones.AsNoTracking()
                .Where(s => s.Numdet == archivo.Numero)
                .OrderBy(s => s.Orden)
                .Select(s => new { s.Numero, s.Numdet, s.Campo, s.Orden, s.Nombre, s.Tipo, s.Desde, s.Hasta, s.Format, s.Configweb })
                .ToListAsync();
            // Salidas is filled before the SQL check, so a file without SQL still returns its
            // output configuration alongside the error.
            respuesta.Salidas = salidas
                .Select(s =>
                {
                    var dto = new SalidaExportacionDTO
                    {
                        Numero = s.Numero,
                        Numdet = s.Numdet,
                        Campo = s.Campo,
                        Orden = s.Orden,
                        Nombre = s.Nombre,
                        Tipo = s.Tipo,
                        Desde = s.Desde,
                        Hasta = s.Hasta,
                        Format = s.Format,
                        Web = ConfigWebJson.Leer<SalidaConfigWebDTO>(s.Configweb)
                    };
                    return dto;
                })
                .ToList();

            if (string.IsNullOrWhiteSpace(archivo.Sql))
            {
                respuesta.Success = false;
                respuesta.ErrorMessage = "El archivo no tiene SQL configurado.";
                return respuesta;
            }

            // Build the effective params dictionary from the request filters.
            var parametros = await ObtenerParametrosEntradaAsync(numero, request.Filtros, dbContext);
            // The raw SQL runs on the context's own connection, which is opened only if it is not
            // already open.
            var connection = dbContext.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open) await connection.OpenAsync();

            var tabla = await EjecutarSqlArchivoAsync(connection, archivo.Sql, parametros);
            respuesta.TotalFilas = tabla.Rows.Count;

            // A Top of zero or less means no limit; with Top 50 and 120 rows, TotalFilas is 120,
            // Truncado is true and 50 rows are returned.
            var top = request.Top > 0 ? request.Top : int.MaxValue;
            respuesta.Truncado = tabla.Rows.Count > top;

            foreach (DataColumn c in tabla.Columns)
                respuesta.Columnas.Add(new VistaPreviaColumnaDTO { Nombre = c.ColumnName, TipoClr = c.DataType.Name });

            var filas = new List<Dictionary<string, object>>();
            var filtro = Math.Min(tabla.Rows.Count, top);
            for (int i = 0; i < filtro; i++)
            {
                // Keys ignore case, so a row value can be read by column name in any casing.
                var fila = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (DataColumn c in tabla.Columns)
                    fila[c.ColumnName] = tabla.Rows[i][c] == DBNull.Value ? null : tabla.Rows[i][c];
                filas.Add(fila);
            }
            respuesta.Filas = filas;
            respuesta.Success = true;
        }
        catch (Exception ex)
        {
            // SQL and database errors end up here, and their message goes straight into
            // ErrorMessage.
            MyLogger.logger.Error(ex, $"Error en VistaPreviaAsync(num={numero})");
            respuesta.Success = false;
            respuesta.ErrorMessage = ex.Message;
        }

        return respuesta;
    }
}
