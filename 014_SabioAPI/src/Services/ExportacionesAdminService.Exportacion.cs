/*
 * Produces export outputs. ExportarCombinadoAsync generates each detail file with one shared
 * encoding and concatenates the text into a single .txt or .csv payload. EjecutarSqlArchivoAsync
 * runs a file's SQL with filter parameters into a DataTable, adjusting the SQL and parameter types
 * for the connection. ExcelPlanoAsync reuses the preview with Top set to 0 and turns its columns
 * and rows into an xlsx. Helpers build a DataTable of output field definitions and convert a
 * zero-based column index into spreadsheet letters. Failures are returned as a response with
 * Success false and a message.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.Services
{
    public partial class ExportacionesAdminService : IExportacionesAdminService
    {
        private async Task<ExportacionCombinadaResponse> ExportarCombinadoAsync(SabioDbContext.SabioDbContext db, DbConnection connection, int numero, List<SabioDbContext.DetexportacionesModel> archivos, Dictionary<string, object> filtros, string? codificacion)
        {
            // The first file's type is the type every other file must match, and it picks the
            // default encoding when none is given. An empty list throws here, since index 0 is
            // read.
            int nroC = archivos[0].Tipo;
            string cod = codificacion ?? CodificacionesDeTexto.PorDefecto(nroC);
            StringBuilder sb = new StringBuilder();
            foreach (SabioDbContext.DetexportacionesModel arch in archivos)
            {
                // Only types 1 and 2 can be combined. Type 2 produces a .csv with text/csv, and
                // type 1 a .txt with text/plain.
                if (arch.Tipo != 1 && arch.Tipo != 2)
                {
                    return FallaExportacion("Los archivos deben ser de tipo texto o CSV para poder ser combinados.");
                }

                if (arch.Tipo != nroC)
                {
                    return FallaExportacion("Todos los archivos deben ser del mismo tipo para ser combinados.");
                }

                // Every file is generated with the same encoding cod, so the combined text is
                // encoded once and consistently. The first error returns at once and drops any
                // text already gathered.
                ArchivoGenerado g = await GenerarArchivoAsync(db, connection, arch, filtros, arch.Tipo, cod);
                if (g.Error != null)
                {
                    return FallaExportacion(g.Error);
                }

                // Outputs are appended directly, with no separator between files.
                sb.Append(g.Texto);
            }

            string? nombre = await db.Exportaciones.AsNoTracking()
                .Where(e => e.Numero == numero).Select(e => e.Nombre).FirstOrDefaultAsync();
            // A null or blank stored name falls back to the number. For example, numero 7 with
            // type 1 gives "Exportacion_7.txt".
            string baseNombre = string.IsNullOrWhiteSpace(nombre) ? $"Exportacion_{numero}" : nombre.Trim();
            string fileName = baseNombre + (nroC == 2 ? ".csv" : ".txt");

            return new ExportacionCombinadaResponse
            {
                Success = true,
                Content = ExportacionCodificacion.Bytes(sb.ToString(), cod),
                FileName = fileName,
                ContentType = nroC == 2 ? "text/csv" : "text/plain",
                Codificacion = cod
            };
        }

        private static async Task<DataTable> EjecutarSqlArchivoAsync(DbConnection connection, string sql, Dictionary<string, object> filtros)
        {
            DataTable dt = new DataTable();
            (sql, filtros) = FiltrosVarios.Aplicar(sql, filtros);
            using DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = LecturaComoFirebird.Sql(sql, connection);
            foreach (System.Collections.Generic.KeyValuePair<string, object> f in filtros)
            {
                 DbParameter p = cmd.CreateParameter();
                 p.ParameterName = f.Key;
                 object? v = f.Value;
                 // An empty string is sent as DBNull, the same as a null value.
                 if (v is string s && string.IsNullOrEmpty(s)) v = null;
                 p.Value = v ?? DBNull.Value;
                 LecturaComoFirebird.TipoComoFirebird(p);
                 cmd.Parameters.Add(p);
            }
            using DbDataReader r = await cmd.ExecuteReaderAsync();
            dt.Load(r);
            // The loaded table is adjusted after reading, using whether the connection is Postgres
            // and the SQL that ran.
            LecturaComoFirebird.Ajustar(dt, LecturaComoFirebird.EsPostgres(connection), sql);
            return dt;
        }

        private static ExportacionCombinadaResponse FallaExportacion(string mensaje) =>
            new ExportacionCombinadaResponse { Success = false, ErrorMessage = mensaje };

        public async Task<ExportacionCombinadaResponse> ExcelPlanoAsync(int numero, VistaPreviaRequestDTO request)
        {
            // Runs the same query path as the preview with Top set to 0, keeping the caller's file
            // number and filters.
            VistaPreviaResponseDTO v = await VistaPreviaAsync(numero, new VistaPreviaRequestDTO
            {
                NroArchivo = request.NroArchivo,
                Filtros = request.Filtros,
                Top = 0
            });

            if (!v.Success)
            {
                return FallaExportacion(v.ErrorMessage ?? "No se pudo ejecutar el reporte.");
            }

            string[] columnas = v.Columnas.Select(c => c.Nombre).ToArray();
            DataTable dt = new DataTable();
            foreach (string c in columnas)
            {
                dt.Columns.Add(c, typeof(object));
            }
            foreach (Dictionary<string, object> r in v.Filas)
            {
                DataRow row = dt.NewRow();
                foreach (string c in columnas)
                {
                    // A column missing from a row, or holding null, becomes DBNull, so every row
                    // has every column.
                    row[c] = r.TryGetValue(c, out object? val) && val != null ? val : DBNull.Value;
                }
                dt.Rows.Add(row);
            }

            return new ExportacionCombinadaResponse
            {
                Success = true,
                Content = GenerarXlsx(dt, columnas, false),
                FileName = $"ExcelPlano_{numero}.xlsx",
                ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
            };
        }

        private static DataTable ConstruirDtSalidas(List<SabioDbContext.SalidaexportacionesModel> salidas)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("CAMPO", typeof(string));
            dt.Columns.Add("NOMBRE", typeof(string));
            dt.Columns.Add("TIPO", typeof(string));
            dt.Columns.Add("DESDE", typeof(int));
            dt.Columns.Add("HASTA", typeof(int));
            dt.Columns.Add("FORMAT", typeof(string));
            foreach (SabioDbContext.SalidaexportacionesModel s in salidas)
            {
                DataRow r = dt.NewRow();
                r["CAMPO"] = s.Campo ?? string.Empty;
                r["NOMBRE"] = s.Nombre ?? string.Empty;
                r["TIPO"] = s.Tipo ?? string.Empty;
                // A null Desde or Hasta becomes 0, and null text fields become empty strings.
                r["DESDE"] = s.Desde ?? 0;
                r["HASTA"] = s.Hasta ?? 0;
                r["FORMAT"] = s.Format ?? string.Empty;
                dt.Rows.Add(r);
            }
            return dt;
        }

        private static string LetraColumna(int indice)
        {
            string letra = string.Empty;
            // Bijective base 26 conversion. Index 0 gives A and 25 gives Z. For 26, 26 % 26 = 0
            // gives A, then i = 26/26 − 1 = 0 adds another A, giving "AA". The loop stops when i
            // reaches −1.
            for (int i = indice; i >= 0; i = i / 26 - 1)
            {
                letra = (char)('A' + (i % 26)) + letra;
            }
            return letra;
        }
    }
}
