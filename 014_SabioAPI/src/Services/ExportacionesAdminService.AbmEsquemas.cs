/*
 * Creates, changes and deletes export schemas kept in four tables: a header in Exportaciones,
 * inputs in Entradaexportaciones and files in Detexportaciones (both linked to the header through
 * Numexp), and outputs in Salidaexportaciones (linked to a file through Numdet). Each public
 * method opens its own context from _dbFactory with the alias from GetAlias and disposes it on
 * return, so no tracked entities are shared between calls. Row numbers are assigned in code by the
 * ObtenerSiguienteNumero helpers before rows are added. Whole-schema create and replace run in an
 * execution strategy with a transaction, while the single-row methods save once without one. The
 * two private helpers at the end fill the response and column list of a SQL preview.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{

    /// <summary>
    /// Returns the schema number used for the header. Null Entradas, Archivos or Salidas lists are
    /// treated as empty, so a header with no inputs or files is also stored.
    /// </summary>
    public async Task<int> CrearEsquemaAsync(ExportacionDetalleDTO dto)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());

        // Both saves run in one transaction inside the execution strategy, so if any row fails,
        // none of the schema, inputs, files or outputs are stored.
        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync();
            // A positive dto.Numero is used as given, for example 15 stays 15, with no check here
            // that it is free; 0 or a negative value takes the number from ObtenerSiguienteNumero.
            var numero = dto.Numero > 0 ? dto.Numero : await ObtenerSiguienteNumero(db);

            var model = new ExportacionesModel
            {
                Numero = numero,
                Nombre = dto.Nombre ?? string.Empty,
                Descri = dto.Descri ?? string.Empty,
                Sistema = dto.Sistema,
                Tiprep = dto.Tiprep,
                Parnoc = dto.Parnoc,
                Parcon = dto.Parcon,
                Conchk = dto.Conchk,
                Ismodi = dto.Ismodi,
                Edicam = dto.Edicam,
                Combexp = dto.Combexp,
                Codifi = CodificacionesDeTexto.Normalizar(dto.Codificacion)
            };

            db.Exportaciones.Add(model);
            // The header is saved first: the model declares no relationship, so one save would write
            // the inputs and files (FK_ENT_EXP, FK_DET_EXP) before their schema.
            await db.SaveChangesAsync();

            // Tipo falls back to "10" only when it is null, so an empty or blank string is stored
            // as sent, unlike in ActualizarEsquemaAsync.
            foreach (var entradaDto in dto.Entradas ?? new List<EntradaExportacionDTO>())
            {
                db.Entradaexportaciones.Add(new EntradaexportacionesModel
                {
                    Numero = await ObtenerSiguienteNumeroEntrada(db),
                    Numexp = numero,
                    Nombre = entradaDto.Nombre ?? string.Empty,
                    Key = entradaDto.Key ?? string.Empty,
                    Tipo = entradaDto.Tipo ?? "10",
                    Tablafo = entradaDto.Tablafo,
                    Campfo = entradaDto.Campfo,
                    Opcion = entradaDto.Opcion,
                    Valdef = entradaDto.Valdef
                });
            }

            foreach (var archivoDto in dto.Archivos ?? new List<ArchivoExportacionDTO>())
            {
                // The file number is kept in numArchivo so every output of this file can point to
                // it through Numdet before anything is saved.
                var numArchivo = await ObtenerSiguienteNumeroArchivo(db);
                db.Detexportaciones.Add(new DetexportacionesModel
                {
                    Numero = numArchivo,
                    Numexp = numero,
                    Nombre = archivoDto.Nombre ?? string.Empty,
                    Archiv = archivoDto.Archiv ?? string.Empty,
                    Tipo = archivoDto.Tipo,
                    Sql = archivoDto.Sql,
                    Separa = archivoDto.Separa,
                    Sincab = archivoDto.Sincab
                });

                foreach (var salidaDto in archivoDto.Salidas ?? new List<SalidaExportacionDTO>())
                {
                    db.Salidaexportaciones.Add(new SalidaexportacionesModel
                    {
                        Numero = await ObtenerSiguienteNumeroSalida(db),
                        Numdet = numArchivo,
                        Campo = salidaDto.Campo ?? string.Empty,
                        Nombre = salidaDto.Nombre ?? string.Empty,
                        Tipo = salidaDto.Tipo ?? string.Empty,
                        Orden = salidaDto.Orden,
                        Desde = salidaDto.Desde,
                        Hasta = salidaDto.Hasta,
                        Format = salidaDto.Format
                    });
                }
            }

            // This second save writes all inputs, files and outputs at once; the commit comes only
            // after it succeeds, and an exception before it leaves the transaction uncommitted so
            // disposing it rolls back the header as well.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return numero;
        });
    }

    /// <summary>
    /// Changes only header columns and leaves inputs, files and outputs untouched. Nombre and
    /// Descri keep their stored values when the DTO sends null, while every other column is
    /// overwritten, null or default included. Returns false when no header has this numero.
    /// </summary>
    public async Task<bool> ActualizarGeneralAsync(int numero, ExportacionDetalleDTO dto)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var model = await db.Exportaciones.FirstOrDefaultAsync(e => e.Numero == numero);
        if (model is null)
        {
            return false;
        }

        model.Nombre = dto.Nombre ?? model.Nombre;
        model.Descri = dto.Descri ?? model.Descri;
        model.Sistema = dto.Sistema;
        model.Tiprep = dto.Tiprep;
        model.Parnoc = dto.Parnoc;
        model.Parcon = dto.Parcon;
        model.Conchk = dto.Conchk;
        model.Ismodi = dto.Ismodi;
        model.Edicam = dto.Edicam;
        model.Combexp = dto.Combexp;
        model.Codifi = CodificacionesDeTexto.Normalizar(dto.Codificacion);

        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Replaces a whole schema: header columns are set as in ActualizarGeneralAsync, then every
    /// output, file and input of the schema is deleted and rebuilt from the DTO. Rebuilt rows get
    /// fresh numbers, so input, file and output numbers a caller held from before no longer exist
    /// afterwards. The header changes are tracked before the strategy runs and are written by the
    /// first SaveChangesAsync inside the transaction. Returns false only when the header is
    /// missing.
    /// </summary>
    public async Task<bool> ActualizarEsquemaAsync(int numero, ExportacionDetalleDTO dto)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var model = await db.Exportaciones.FirstOrDefaultAsync(e => e.Numero == numero);
        if (model is null)
        {
            return false;
        }

        model.Nombre = dto.Nombre ?? model.Nombre;
        model.Descri = dto.Descri ?? model.Descri;
        model.Sistema = dto.Sistema;
        model.Tiprep = dto.Tiprep;
        model.Parnoc = dto.Parnoc;
        model.Parcon = dto.Parcon;
        model.Conchk = dto.Conchk;
        model.Ismodi = dto.Ismodi;
        model.Edicam = dto.Edicam;
        model.Combexp = dto.Combexp;
        model.Codifi = CodificacionesDeTexto.Normalizar(dto.Codificacion);

        // The deletes and the new rows go in one transaction inside the execution strategy, so a
        // failed save leaves the schema as it was.
        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            using var tx = await db.Database.BeginTransactionAsync();

            // Only the query is built here; it runs further down, after outputs and files have
            // already been removed.
            var entradasActuales = db.Entradaexportaciones.Where(e => e.Numexp == numero);
            var archivosActuales = await db.Detexportaciones.Where(a => a.Numexp == numero).ToListAsync();
            var archivoIdsActuales = archivosActuales.Select(a => a.Numero).ToList();
            // Outputs link to a file and not to the schema, so they are found through the file
            // numbers; with no files the list is empty and no output matches.
            var salidasActuales = await db.Salidaexportaciones.Where(s => archivoIdsActuales.Contains(s.Numdet)).ToListAsync();

            // Deletes are saved one table at a time, outputs first, then files, then inputs, so
            // rows that point at a file leave before that file; each Count check skips a save when
            // there is nothing to remove.
            if (salidasActuales.Count > 0) { db.Salidaexportaciones.RemoveRange(salidasActuales); await db.SaveChangesAsync(); }
            if (archivosActuales.Count > 0) { db.Detexportaciones.RemoveRange(archivosActuales); await db.SaveChangesAsync(); }
            var entradasALiminar = await entradasActuales.ToListAsync();
            if (entradasALiminar.Count > 0) { db.Entradaexportaciones.RemoveRange(entradasALiminar); await db.SaveChangesAsync(); }

            foreach (var entradaDto in dto.Entradas ?? new List<EntradaExportacionDTO>())
            {
                // Unlike CrearEsquemaAsync, Tipo becomes "10" for null, empty or whitespace, so "
                // " is stored as "10", and Configweb is written from entradaDto.Web through
                // ConfigWebJson.Escribir.
                db.Entradaexportaciones.Add(new EntradaexportacionesModel
                {
                    Numero = await ObtenerSiguienteNumeroEntrada(db),
                    Numexp = numero,
                    Nombre = entradaDto.Nombre ?? string.Empty,
                    Key = entradaDto.Key ?? string.Empty,
                    Tipo = string.IsNullOrWhiteSpace(entradaDto.Tipo) ? "10" : entradaDto.Tipo,
                    Tablafo = entradaDto.Tablafo,
                    Campfo = entradaDto.Campfo,
                    Opcion = entradaDto.Opcion,
                    Valdef = entradaDto.Valdef,
                    Configweb = ConfigWebJson.Escribir(entradaDto.Web)
                });
            }

            foreach (var archivoDto in dto.Archivos ?? new List<ArchivoExportacionDTO>())
            {
                // As in creation, the new file number is held so its outputs can set Numdet before
                // the save.
                var nuevoArchivoId = await ObtenerSiguienteNumeroArchivo(db);
                db.Detexportaciones.Add(new DetexportacionesModel
                {
                    Numero = nuevoArchivoId,
                    Numexp = numero,
                    Nombre = archivoDto.Nombre ?? string.Empty,
                    Archiv = archivoDto.Archiv ?? string.Empty,
                    Tipo = archivoDto.Tipo,
                    Sql = archivoDto.Sql,
                    Separa = archivoDto.Separa,
                    Sincab = archivoDto.Sincab
                });

                foreach (var salidaDto in archivoDto.Salidas ?? new List<SalidaExportacionDTO>())
                {
                    db.Salidaexportaciones.Add(new SalidaexportacionesModel
                    {
                        Numero = await ObtenerSiguienteNumeroSalida(db),
                        Numdet = nuevoArchivoId,
                        Campo = salidaDto.Campo ?? string.Empty,
                        Nombre = salidaDto.Nombre ?? string.Empty,
                        Tipo = salidaDto.Tipo ?? string.Empty,
                        Orden = salidaDto.Orden,
                        Desde = salidaDto.Desde,
                        Hasta = salidaDto.Hasta,
                        Format = salidaDto.Format,
                        Configweb = ConfigWebJson.Escribir(salidaDto.Web)
                    });
                }
            }

            // One save writes the header changes, if no delete save has already done so, and all
            // new rows; the commit follows only after it succeeds.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return true;
        });
    }

    /// <summary>
    /// Replaces only the Fastre text of the header, storing a null argument as an empty string.
    /// Returns false when the header does not exist.
    /// </summary>
    public async Task<bool> ActualizarFastreAsync(int numero, string fastreXml)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var model = await db.Exportaciones.FirstOrDefaultAsync(e => e.Numero == numero);
        if (model is null)
        {
            return false;
        }

        model.Fastre = fastreXml ?? string.Empty;
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Adds one input to schema numero and returns the number given to it; numero goes into Numexp
    /// as passed, with no lookup of the header in this method.
    /// </summary>
    public async Task<int> CrearEntradaAsync(int numero, EntradaExportacionDTO dto)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var id = await ObtenerSiguienteNumeroEntrada(db);

        db.Entradaexportaciones.Add(new EntradaexportacionesModel
        {
            Numero = id,
            Numexp = numero,
            Nombre = dto.Nombre ?? string.Empty,
            Key = dto.Key ?? string.Empty,
            Tipo = dto.Tipo ?? "10",
            Tablafo = dto.Tablafo,
            Campfo = dto.Campfo,
            Opcion = dto.Opcion,
            Valdef = dto.Valdef,
            Configweb = ConfigWebJson.Escribir(dto.Web)
        });

        await db.SaveChangesAsync();
        return id;
    }

    /// <summary>
    /// The input is matched by its own number and by the schema number, so a dto.Numero that
    /// belongs to another schema returns false. Nombre, Key and Tipo keep stored values on null;
    /// Tablafo, Campfo, Opcion, Valdef and Configweb are overwritten.
    /// </summary>
    public async Task<bool> ActualizarEntradaAsync(int numero, EntradaExportacionDTO dto)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var model = await db.Entradaexportaciones.FirstOrDefaultAsync(x => x.Numero == dto.Numero && x.Numexp == numero);
        if (model is null)
        {
            return false;
        }

        model.Nombre = dto.Nombre ?? model.Nombre;
        model.Key = dto.Key ?? model.Key;
        model.Tipo = dto.Tipo ?? model.Tipo;
        model.Tablafo = dto.Tablafo;
        model.Campfo = dto.Campfo;
        model.Opcion = dto.Opcion;
        model.Valdef = dto.Valdef;
        model.Configweb = ConfigWebJson.Escribir(dto.Web);

        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Finds the input by its number alone and removes it; returns false when no row has that
    /// number.
    /// </summary>
    public async Task<bool> EliminarEntradaAsync(int idEntrada)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var model = await db.Entradaexportaciones.FirstOrDefaultAsync(x => x.Numero == idEntrada);
        if (model is null) return false;

        db.Entradaexportaciones.Remove(model);
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Adds a file to schema numero together with its outputs in a single save and returns the new
    /// file number; each output gets its own number and points to the file through Numdet.
    /// </summary>
    public async Task<int> CrearArchivoAsync(int numero, ArchivoExportacionDTO dto)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var id = await ObtenerSiguienteNumeroArchivo(db);

        db.Detexportaciones.Add(new DetexportacionesModel
        {
            Numero = id,
            Numexp = numero,
            Nombre = dto.Nombre ?? string.Empty,
            Archiv = dto.Archiv ?? string.Empty,
            Tipo = dto.Tipo,
            Sql = dto.Sql,
            Separa = dto.Separa,
            Sincab = dto.Sincab
        });

        foreach (var s in dto.Salidas ?? new List<SalidaExportacionDTO>())
        {
            db.Salidaexportaciones.Add(new SalidaexportacionesModel
            {
                Numero = await ObtenerSiguienteNumeroSalida(db),
                Numdet = id,
                Campo = s.Campo ?? string.Empty,
                Nombre = s.Nombre ?? string.Empty,
                Tipo = s.Tipo ?? string.Empty,
                Orden = s.Orden,
                Desde = s.Desde,
                Hasta = s.Hasta,
                Format = s.Format
            });
        }

        await db.SaveChangesAsync();
        return id;
    }

    /// <summary>
    /// Changes only the file row matched by file number and schema; its outputs are left as they
    /// are. Nombre and Archiv keep stored values on null, the rest are overwritten.
    /// </summary>
    public async Task<bool> ActualizarArchivoAsync(int numero, ArchivoExportacionDTO dto)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var model = await db.Detexportaciones.FirstOrDefaultAsync(x => x.Numero == dto.Numero && x.Numexp == numero);
        if (model is null)
        {
            return false;
        }

        model.Nombre = dto.Nombre ?? model.Nombre;
        model.Archiv = dto.Archiv ?? model.Archiv;
        model.Tipo = dto.Tipo;
        model.Sql = dto.Sql;
        model.Separa = dto.Separa;
        model.Sincab = dto.Sincab;

        await db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> EliminarArchivoAsync(int idArchivo)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var model = await db.Detexportaciones.FirstOrDefaultAsync(x => x.Numero == idArchivo);
        if (model is null)
        {
            return false;
        }

        // RemoveRange enumerates this query, loading the file's outputs so they are deleted in the
        // same save as the file.
        var salidasDelArchivo = db.Salidaexportaciones.Where(s => s.Numdet == idArchivo);
        db.Salidaexportaciones.RemoveRange(salidasDelArchivo);
        db.Detexportaciones.Remove(model);

        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Returns the new output number, or 0 when no file has idArchivo, so callers read 0 as nothing
    /// created.
    /// </summary>
    public async Task<int> CrearSalidaAsync(int idArchivo, SalidaExportacionDTO dto)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var archivoExiste = await db.Detexportaciones.AnyAsync(x => x.Numero == idArchivo);
        if (!archivoExiste)
        {
            return 0;
        }

        var id = await ObtenerSiguienteNumeroSalida(db);
        // Without a given Orden the output goes after the last one: existing orders 1, 2 and 5
        // give 6. The cast to int? makes MaxAsync return null on a file with no outputs instead of
        // throwing, so that case gives 0 + 1 = 1.
        var orden = dto.Orden ?? ((await db.Salidaexportaciones
                .Where(s => s.Numdet == idArchivo)
                .MaxAsync(s => (int?)s.Orden)) ?? 0) + 1;

        db.Salidaexportaciones.Add(new SalidaexportacionesModel
        {
            Numero = id,
            Numdet = idArchivo,
            Campo = dto.Campo ?? string.Empty,
            Nombre = dto.Nombre ?? string.Empty,
            Tipo = dto.Tipo ?? string.Empty,
            Orden = orden,
            Desde = dto.Desde,
            Hasta = dto.Hasta,
            Format = dto.Format,
            Configweb = ConfigWebJson.Escribir(dto.Web)
        });

        await db.SaveChangesAsync();
        return id;
    }

    /// <summary>
    /// The output is matched by its number and its file, returning false otherwise. Orden is copied
    /// directly, so a null in the DTO clears it here instead of being computed as in
    /// CrearSalidaAsync.
    /// </summary>
    public async Task<bool> ActualizarSalidaAsync(int idArchivo, SalidaExportacionDTO dto)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var model = await db.Salidaexportaciones.FirstOrDefaultAsync(x => x.Numero == dto.Numero && x.Numdet == idArchivo);
        if (model is null)
        {
            return false;
        }

        model.Campo = dto.Campo ?? model.Campo;
        model.Nombre = dto.Nombre ?? model.Nombre;
        model.Tipo = dto.Tipo ?? model.Tipo;
        model.Orden = dto.Orden;
        model.Desde = dto.Desde;
        model.Hasta = dto.Hasta;
        model.Format = dto.Format;
        model.Configweb = ConfigWebJson.Escribir(dto.Web);

        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Removes the output with this number, whatever file it belongs to; returns false when it does
    /// not exist.
    /// </summary>
    public async Task<bool> EliminarSalidaAsync(int idSalida)
    {
        using var db = _dbFactory.CreateDbContext(GetAlias());
        var model = await db.Salidaexportaciones.FirstOrDefaultAsync(x => x.Numero == idSalida);
        if (model is null) return false;

        db.Salidaexportaciones.Remove(model);
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Stops the stopwatch, marks the response as failed with the error and the elapsed
    /// milliseconds cast to int, and returns the same response object so a caller can return it in
    /// one statement.
    /// </summary>
    private static SqlReportePreviewResponseDTO FailSql(
        SqlReportePreviewResponseDTO resp,
        string error,
        System.Diagnostics.Stopwatch sw)
    {
        sw.Stop();
        resp.Ok = false;
        resp.Error = error;
        resp.ElapsedMs = (int)sw.ElapsedMilliseconds;
        return resp;
    }

    /// <summary>
    /// Rellena la lista de columnas a partir del lector abierto.
    /// </summary>
    private static void CargarColumnas(
        System.Data.Common.DbDataReader reader,
        List<VistaPreviaColumnaDTO> columnas,
        bool postgres = false,
        string sql = null)
    {
        // Clearing first makes the list hold only the current reader's columns, one entry per
        // field in reader order. Names and CLR types pass through LecturaComoFirebird with the
        // postgres flag and the SQL text, and TipoClr keeps only the short type name, for example
        // "Int32" for System.Int32.
        columnas.Clear();

        for (var i = 0; i < reader.FieldCount; i++)
        {
            columnas.Add(new VistaPreviaColumnaDTO
            {
                Nombre = LecturaComoFirebird.Columna(reader.GetName(i), postgres, sql),
                TipoClr = LecturaComoFirebird.Tipo(reader.GetFieldType(i), postgres).Name
            });
        }
    }
}
