/*
 * Keeps import definitions in the database chosen by the caller's "Alias" claim. Each definition
 * is a header row with detail rows and field mappings, and a separate catalogue describes the
 * source files. Each method opens its own context from the factory for that alias and disposes it
 * before returning. Header, detail and field writes all go through GrabarAsync, which screens the
 * final SQL with ValidarComoElEscritorio and commits in one transaction. ImportarXmlAsync and
 * GrabarImportacionMasivaAsync build a request for GrabarAsync, and ExportarXmlAsync reads through
 * ObtenerConfigAsync. ListarAsync and the write methods log exceptions and return them in the
 * response DTO, while ObtenerConfigAsync, ObtenerLookupsAsync, ObtenerColumnasArchivoAsync and
 * ExportarXmlAsync let them propagate.
 */
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Importaciones;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public class ImportacionesAsistService : ServiceErrorBase, IImportacionesAsistService
    {
        /// <summary>
        /// Builds a separate context for each tenant alias, so the same service reaches a different
        /// database depending on the caller's claims.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IUseCaseEventLogService _useCaseEventLogService;

        /// <summary>
        /// Tables whose rows the final SQL script may not update or delete; PalabrasProhibidas is
        /// built from this list.
        /// </summary>
        private static readonly string[] TablasProtegidas =
        [
            "MOVCONTABLES", "DETMOVCONTABLES", "ASIENTOS", "DETASIENTOS",
            "MOVNOCONTABLES", "DETMOVNOCONART", "MOV_ARTICULOS", "DET_MOV_ARTICULOS",
            "DETAPLICACIONES"
        ];

        /// <summary>
        /// Combines the two bare verbs with "UPDATE t" and "DELETE FROM t" for each protected
        /// table, giving 2 + 2 × 9 = 20 phrases such as "UPDATE ASIENTOS". Static initializers run
        /// in textual order, so TablasProtegidas must stay declared above this field; otherwise it
        /// is still null here and the type fails to initialize.
        /// </summary>
        private static readonly string[] PalabrasProhibidas =
            new List<string> { "DROP", "ALTER" }
                .Concat(new[] { "UPDATE", "DELETE FROM" }
                    .SelectMany(verbo => TablasProtegidas.Select(t => $"{verbo} {t}")))
                .ToArray();

        public ImportacionesAsistService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor contextAccessor,
            IUseCaseEventLogService useCaseEventLogService)
        {
            _dbFactory = sabioDbContextFactory;
            _contextAccessor = contextAccessor;
            _useCaseEventLogService = useCaseEventLogService;
        }

        public async Task<ImportacionesListadoResponseDTO> ListarAsync(string filtro)
        {
            ImportacionesListadoResponseDTO response = new();
            // A missing HttpContext, a missing claim or an empty claim all give a null or empty
            // alias, which is answered as unauthorized before any database is touched.
            string? alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError();
                return response;
            }

            try
            {
                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                await using (db)
                {
                    // AsNoTracking is used because the rows are only projected into DTOs and never
                    // saved back.
                    IQueryable<SabioDbContext.ImportacionesModel> query = db.Importaciones.AsNoTracking();
                    if (!string.IsNullOrWhiteSpace(filtro))
                    {
                        // Upper-casing both the filter and the columns makes the match
                        // case-insensitive. For example, " abc " becomes "ABC" and matches a
                        // Nombre of "Imp Abc" or a Descri containing "abc".
                        string f = filtro.Trim().ToUpper();
                        query = query.Where(i => i.Nombre.ToUpper().Contains(f) || i.Descri.ToUpper().Contains(f));
                    }

                    List<ImportacionItemDTO> items = await query
                        .OrderBy(i => i.Nombre)
                        .Select(i => new ImportacionItemDTO
                        {
                            Numero = i.Numero,
                            Nombre = i.Nombre,
                            Descri = i.Descri,
                            Sistema = i.Sistema,
                            Tiprep = i.Tiprep,
                            Ultimp = i.Ultimp
                        })
                        .ToListAsync();

                    response.Items = items;
                    // Total is the number of rows returned, not a separate count, because no
                    // paging is applied.
                    response.Total = items.Count;
                    return response;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImportacionesAsistService.ListarAsync");
                response.Success = false;
                response.Error = CreateGenericError("Error al listar importaciones.", ex);
                return response;
            }
        }

        /// <summary>
        /// Returns null when there is no alias or no header with that number; a caller cannot tell
        /// these two cases apart. No try block is used, so database exceptions reach the caller.
        /// </summary>
        public async Task<ImportacionConfigDTO?> ObtenerConfigAsync(int numero)
        {
            string? alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
                return null;

            SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            await using (db)
            {
                SabioDbContext.ImportacionesModel? cab = await db.Importaciones
                    .AsNoTracking()
                    .FirstOrDefaultAsync(i => i.Numero == numero);

                if (cab == null)
                    return null;

                // Details are ordered by Orden, and their keys are then used to fetch the field
                // mappings in a second query.
                List<ImportacionDetalleDTO> detalles = await db.Detimportaciones
                    .AsNoTracking()
                    .Where(d => d.Numimp == numero)
                    .OrderBy(d => d.Orden)
                    .Select(d => new ImportacionDetalleDTO
                    {
                        Numero = d.Numero,
                        Numarc = d.Numarc,
                        Tabla = d.Tabla,
                        Accion = d.Accion,
                        Orden = d.Orden
                    })
                    .ToListAsync();

                List<ImportacionCampoDTO> campos = new();
                // The field query is skipped when there are no details, because an empty key list
                // could not match any field row.
                if (detalles.Count > 0)
                {
                    List<int> detNums = detalles.Select(d => d.Numero).ToList();
                    // detNums.Contains is translated to an IN list over the detail keys, so fields
                    // of every detail arrive in one round trip, ordered by their own number rather
                    // than grouped by detail.
                    campos = await db.Camposimp
                        .AsNoTracking()
                        .Where(c => detNums.Contains(c.Detimp))
                        .OrderBy(c => c.Numero)
                        .Select(c => new ImportacionCampoDTO
                        {
                            Numero = c.Numero,
                            Detimp = c.Detimp,
                            Campo = c.Campo,
                            Campdb = c.Campdb,
                            Tipdat = c.Tipdat,
                            Formul = c.Formul,
                            Format = c.Format,
                            Espk = c.Espk,
                            Escons = c.Escons
                        })
                        .ToListAsync();
                }

                return new ImportacionConfigDTO
                {
                    Cabecera = new ImportacionCabeceraDTO
                    {
                        Numero = cab.Numero,
                        Nombre = cab.Nombre,
                        Descri = cab.Descri,
                        Sistema = cab.Sistema,
                        Tiprep = cab.Tiprep,
                        Sqlfin = cab.Sqlfin,
                        Separa = cab.Separa,
                        Tipvar = cab.Tipvar,
                        Ultimp = cab.Ultimp
                    },
                    Detalles = detalles,
                    Campos = campos
                };
            }
        }

        /// <summary>
        /// Saves the header, then its details, then its fields, then processes the deletions,
        /// writes the use-case log and commits, all in one transaction. Existing rows are addressed
        /// by Numero &gt; 0, and new ones receive max+1 keys. A missing detail or field number
        /// makes FirstAsync throw, which aborts the whole save and turns into a generic error.
        /// </summary>
        public async Task<ImportacionAbmResponseDTO> GrabarAsync(ImportacionGrabarRequestDTO request)
        {
            ImportacionAbmResponseDTO response = new();
            string? alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError();
                return response;
            }

            // Blank names are rejected before the script check, so an empty Nombre never reaches
            // the database.
            if (request?.Cabecera == null || string.IsNullOrWhiteSpace(request.Cabecera.Nombre))
            {
                return FallarParametro(response, "Nombre requerido.");
            }

            string? validacion = ValidarComoElEscritorio(request.Cabecera);
            if (validacion != null)
            {
                return FallarParametro(response, validacion);
            }

            try
            {
                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                await using (db)
                {
                    // Running the transaction through the context's execution strategy lets a
                    // retrying strategy repeat the whole unit of work; a user-opened transaction
                    // outside ExecuteAsync is not allowed when such a strategy is configured. On a
                    // retry the same response object is reused.
                    var strategy = db.Database.CreateExecutionStrategy();
                    return await strategy.ExecuteAsync(async () =>
                    {
                        // Disposing the transaction without CommitAsync rolls it back, so any
                        // exception below leaves the database unchanged.
                        await using var tx = await db.Database.BeginTransactionAsync();

                        ImportacionCabeceraDTO cab = request.Cabecera!;
                        SabioDbContext.ImportacionesModel entity;
                        if (cab.Numero > 0)
                        {
                            // A positive number that no longer exists is inserted under that same
                            // number instead of failing.
                            entity = await db.Importaciones.FirstOrDefaultAsync(i => i.Numero == cab.Numero)
                                ?? db.Importaciones.Add(new SabioDbContext.ImportacionesModel { Numero = cab.Numero }).Entity;
                        }
                        else
                        {
                            // The new key is MAX(Numero)+1 over the stored rows, with 0 when the
                            // table is empty, so the first header gets 1.
                            int max = await db.Importaciones.MaxAsync(i => (int?)i.Numero) ?? 0;
                            entity = new SabioDbContext.ImportacionesModel { Numero = max + 1 };
                            db.Importaciones.Add(entity);
                        }

                        entity.Nombre = cab.Nombre.Trim();
                        entity.Descri = cab.Descri?.Trim() ?? "";
                        entity.Sistema = cab.Sistema ?? 0;
                        entity.Tiprep = cab.Tiprep;
                        entity.Sqlfin = cab.Sqlfin;
                        entity.Separa = cab.Separa;
                        entity.Tipvar = cab.Tipvar;
                        // Saved here so the header row exists before any detail points at its
                        // number.
                        await db.SaveChangesAsync();

                        foreach (ImportacionDetalleDTO det in request.Detalles ?? new List<ImportacionDetalleDTO>())
                        {
                            SabioDbContext.DetimportacionesModel detEntity;
                            if (det.Numero > 0)
                            {
                                detEntity = await db.Detimportaciones.FirstAsync(d => d.Numero == det.Numero);
                            }
                            else
                            {
                                // MaxAsync reads the database, not the tracker, which is why each
                                // detail is saved inside the loop. If the stored maximum is 10,
                                // the first new detail is saved as 11, the next query returns 11
                                // and the second becomes 12. Without the per-iteration save, both
                                // would get 11.
                                int maxDet = await db.Detimportaciones.MaxAsync(d => (int?)d.Numero) ?? 0;
                                detEntity = new SabioDbContext.DetimportacionesModel { Numero = maxDet + 1 };
                                db.Detimportaciones.Add(detEntity);
                            }

                            detEntity.Numimp = entity.Numero;
                            detEntity.Numarc = det.Numarc;
                            detEntity.Tabla = det.Tabla?.Trim();
                            detEntity.Accion = det.Accion?.Trim();
                            detEntity.Orden = det.Orden;
                            await db.SaveChangesAsync();
                            // Writes the assigned key back into the request DTO, so after the loop
                            // new details carry their real numbers.
                            det.Numero = detEntity.Numero;
                        }

                        // The field maximum is queried once, and only when at least one field is
                        // new. New keys are then counted up in memory because fields are not saved
                        // inside the loop. With a stored maximum of 40, three new fields become
                        // 41, 42 and 43.
                        int ultimoCampo = (request.Campos ?? new List<ImportacionCampoDTO>()).Any(c => c.Numero <= 0)
                            ? (await db.Camposimp.MaxAsync(c => (int?)c.Numero) ?? 0)
                            : 0;

                        foreach (ImportacionCampoDTO camp in request.Campos ?? new List<ImportacionCampoDTO>())
                        {
                            SabioDbContext.CamposimpModel campEntity;
                            if (camp.Numero > 0)
                            {
                                campEntity = await db.Camposimp.FirstAsync(c => c.Numero == camp.Numero);
                            }
                            else
                            {
                                campEntity = new SabioDbContext.CamposimpModel { Numero = ++ultimoCampo };
                                db.Camposimp.Add(campEntity);
                            }

                            // Detimp is copied as sent, so each field must already carry the
                            // number of the detail it belongs to.
                            campEntity.Detimp = camp.Detimp;
                            campEntity.Campo = camp.Campo?.Trim() ?? "";
                            campEntity.Campdb = camp.Campdb?.Trim() ?? "";
                            campEntity.Tipdat = camp.Tipdat;
                            campEntity.Formul = camp.Formul;
                            // Format and the replacement pairs are merged into one stored string
                            // by SerializarFormato.
                            campEntity.Format = SerializarFormato(camp.Format, camp.Reemplazos);
                            campEntity.Espk = camp.Espk;
                            campEntity.Escons = camp.Escons;
                        }

                        // Deletions are applied after the inserts and updates above, so a request
                        // can both add new rows and drop old ones in the same save.
                        foreach (int id in request.CamposEliminados ?? new List<int>())
                        {
                            SabioDbContext.CamposimpModel? c = await db.Camposimp.FirstOrDefaultAsync(x => x.Numero == id);
                            if (c != null)
                                db.Camposimp.Remove(c);
                        }

                        foreach (int id in request.DetallesEliminados ?? new List<int>())
                        {
                            // RemoveRange enumerates this query, loading and removing every field
                            // of the detail before the detail itself, so no field keeps pointing
                            // at a removed detail.
                            var camposDet = db.Camposimp.Where(c => c.Detimp == id);
                            db.Camposimp.RemoveRange(camposDet);

                            SabioDbContext.DetimportacionesModel? d =
                                await db.Detimportaciones.FirstOrDefaultAsync(d => d.Numero == id);
                            if (d != null)
                                db.Detimportaciones.Remove(d);
                        }

                        // One save flushes the field changes and all removals at once.
                        await db.SaveChangesAsync();

                        // The log entry is written through the same context before the commit, so
                        // it is only kept when the import definition is kept.
                        short usuari = TryGetUsuariFromJwt();
                        await _useCaseEventLogService.AppendLogForCurrentRequestAsync(
                            db,
                            usuari,
                            $"Grabada importación {entity.Numero} - {entity.Nombre}",
                            entity.Numero,
                            null);

                        await tx.CommitAsync();

                        response.Success = true;
                        response.Numero = entity.Numero;
                        response.Mensaje = "Importación grabada correctamente.";
                        return response;
                    });
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImportacionesAsistService.GrabarAsync");
                response.Success = false;
                response.Error = CreateGenericError("Error al grabar importación.", ex);
                return response;
            }
        }

        /// <summary>
        /// Removes a header together with its details and their fields in one transaction.
        /// </summary>
        public async Task<ImportacionAbmResponseDTO> EliminarAsync(int numero)
        {
            ImportacionAbmResponseDTO response = new();
            string? alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError();
                return response;
            }

            try
            {
                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                await using (db)
                {
                    var strategy = db.Database.CreateExecutionStrategy();
                    return await strategy.ExecuteAsync(async () =>
                    {
                        await using var tx = await db.Database.BeginTransactionAsync();
                        // The detail keys are collected first because fields refer to details, not
                        // to the header.
                        List<int> detIds = await db.Detimportaciones
                            .Where(d => d.Numimp == numero)
                            .Select(d => d.Numero)
                            .ToListAsync();

                        db.Camposimp.RemoveRange(db.Camposimp.Where(c => detIds.Contains(c.Detimp)));
                        db.Detimportaciones.RemoveRange(db.Detimportaciones.Where(d => d.Numimp == numero));

                        SabioDbContext.ImportacionesModel? entity = await db.Importaciones
                            .FirstOrDefaultAsync(i => i.Numero == numero);

                        // Returning before SaveChangesAsync drops the removals already queued, and
                        // the transaction is disposed without commit, so nothing is deleted for an
                        // unknown number.
                        if (entity == null)
                        {
                            response.Success = false;
                            response.Error = CreateNotFoundError("Importación no encontrada.");
                            return response;
                        }

                        db.Importaciones.Remove(entity);
                        await db.SaveChangesAsync();
                        await tx.CommitAsync();

                        response.Success = true;
                        response.Mensaje = "Importación eliminada.";
                        return response;
                    });
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImportacionesAsistService.EliminarAsync");
                response.Success = false;
                response.Error = CreateGenericError("Error al eliminar importación.", ex);
                return response;
            }
        }

        /// <summary>
        /// Loads the three pick lists used when editing a definition. Without an alias it returns
        /// the DTO with whatever its constructor leaves, and no query runs.
        /// </summary>
        public async Task<ImportacionesLookupsDTO> ObtenerLookupsAsync()
        {
            ImportacionesLookupsDTO dto = new();
            string? alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
                return dto;

            SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            await using (db)
            {
                dto.Archivos = await db.Archivosimp
                    .AsNoTracking()
                    .OrderBy(a => a.Nombre)
                    .Select(a => new ImportacionArchivoDTO
                    {
                        Numero = a.Numero,
                        Nombre = a.Nombre,
                        Tipo = a.Tipo,
                        Concab = a.Concab,
                        Path = a.Path,
                        Filacab = a.Filacab,
                        Filacom = a.Filacom
                    })
                    .ToListAsync();

                dto.VarTipos = await db.Var_Tipo
                    .AsNoTracking()
                    .OrderBy(v => v.Nombre)
                    .Select(v => new ImportacionLookupItemDTO
                    {
                        Codigo = v.Numero.ToString(),
                        Nombre = v.Nombre ?? v.Numero.ToString()
                    })
                    .ToListAsync();

                dto.Tablas = await db.Tablas_Compro
                    .AsNoTracking()
                    .OrderBy(t => t.Codigo)
                    .Select(t => new ImportacionLookupItemDTO { Codigo = t.Codigo, Nombre = t.Descri ?? t.Codigo })
                    .ToListAsync();

                return dto;
            }
        }

        /// <summary>
        /// Lists the columns of a catalogued source file as 1-based position codes with display
        /// names.
        /// </summary>
        public async Task<ImportacionColumnasArchivoDTO> ObtenerColumnasArchivoAsync(int numArchivo)
        {
            ImportacionColumnasArchivoDTO response = new();
            string? alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError();
                return response;
            }

            SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            await using (db)
            {
                SabioDbContext.ArchivosimpModel? archivo = await db.Archivosimp
                    .AsNoTracking()
                    .FirstOrDefaultAsync(a => a.Numero == numArchivo);

                if (archivo == null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError("Archivo no encontrado.");
                    return response;
                }

                // When no file is reachable, 30 generic columns are offered instead, coded "1" to
                // "30" and named "Col1" to "Col30", so mappings can still be entered.
                if (string.IsNullOrWhiteSpace(archivo.Path) || !File.Exists(archivo.Path))
                {
                    response.Columnas = Enumerable.Range(1, 30)
                        .Select(i => new ImportacionLookupItemDTO { Codigo = i.ToString(), Nombre = $"Col{i}" })
                        .ToList();
                    response.Success = true;
                    return response;
                }

                // The header row is read from the real file. Position i becomes code i+1, so a
                // header of ["A","B"] yields {"1","A"} and {"2","B"}. Exceptions from the reader
                // are not caught here.
                string[] cols = ImportacionesArchivoReader.LeerCabecera(archivo);
                response.Columnas = cols.Select((c, i) => new ImportacionLookupItemDTO
                {
                    Codigo = (i + 1).ToString(),
                    Nombre = c
                }).ToList();
                response.Success = true;
                return response;
            }
        }

        /// <summary>
        /// Upserts and deletes source-file catalogue entries and persists everything with one
        /// SaveChangesAsync at the end, without an explicit transaction.
        /// </summary>
        public async Task<ImportacionAbmResponseDTO> GrabarArchivosAsync(ImportacionArchivosGrabarRequestDTO request)
        {
            ImportacionAbmResponseDTO response = new();
            string? alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError();
                return response;
            }

            try
            {
                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                await using (db)
                {
                    foreach (ImportacionArchivoDTO a in request.Archivos ?? new List<ImportacionArchivoDTO>())
                    {
                        SabioDbContext.ArchivosimpModel entity;
                        if (a.Numero > 0)
                        {
                            entity = await db.Archivosimp.FirstAsync(x => x.Numero == a.Numero);
                        }
                        else
                        {
                            // Nothing is saved inside this loop, so the database maximum alone
                            // would hand every new file the same key. Taking the larger of the
                            // stored maximum and the tracked maximum fixes that. With a stored
                            // maximum of 5, the first new file gets 6 and, once it is tracked, the
                            // second gets max(5, 6)+1 = 7.
                            int max = Math.Max(await db.Archivosimp.MaxAsync(x => (int?)x.Numero) ?? 0, db.Archivosimp.Local.Max(x => (int?)x.Numero) ?? 0);
                            entity = new SabioDbContext.ArchivosimpModel { Numero = max + 1 };
                            db.Archivosimp.Add(entity);
                        }

                        // Nombre and Tipo are trimmed without a null check, so a null in either
                        // throws and the whole batch fails into the catch below.
                        entity.Nombre = a.Nombre.Trim();
                        entity.Tipo = a.Tipo.Trim();
                        entity.Concab = a.Concab;
                        entity.Path = a.Path;
                        entity.Filacab = a.Filacab;
                        entity.Filacom = a.Filacom;
                    }

                    foreach (int id in request.Eliminados ?? new List<int>())
                    {
                        SabioDbContext.ArchivosimpModel? e = await db.Archivosimp.FirstOrDefaultAsync(x => x.Numero == id);
                        if (e != null)
                            db.Archivosimp.Remove(e);
                    }

                    await db.SaveChangesAsync();

                    response.Success = true;
                    response.Mensaje = "Archivos grabados.";
                    return response;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImportacionesAsistService.GrabarArchivosAsync");
                response.Success = false;
                response.Error = CreateGenericError("Error al grabar archivos.", ex);
                return response;
            }
        }

        /// <summary>
        /// Serializes one definition to XML and returns it as UTF-8 bytes. An unknown number or a
        /// missing alias both produce an empty array.
        /// </summary>
        public async Task<byte[]> ExportarXmlAsync(int numero)
        {
            ImportacionConfigDTO? config = await ObtenerConfigAsync(numero);
            if (config == null)
                return Array.Empty<byte>();

            StringBuilder sb = new();
            using XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = false });

            writer.WriteStartDocument();
            writer.WriteStartElement("ImportacionConfig");

            WriteCabeceraXml(writer, config.Cabecera);

            writer.WriteStartElement("Detalles");
            foreach (ImportacionDetalleDTO d in config.Detalles)
            {
                writer.WriteStartElement("Detalle");
                writer.WriteElementString("Numero", d.Numero.ToString());
                writer.WriteElementString("Numarc", d.Numarc.ToString());
                writer.WriteElementString("Tabla", d.Tabla ?? "");
                writer.WriteElementString("Accion", d.Accion ?? "");
                // Null Orden and Escons are written as 0, so a re-import reads them back as 0
                // rather than null.
                writer.WriteElementString("Orden", (d.Orden ?? 0).ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteStartElement("Campos");
            foreach (ImportacionCampoDTO c in config.Campos)
            {
                writer.WriteStartElement("Campo");
                writer.WriteElementString("Numero", c.Numero.ToString());
                writer.WriteElementString("Detimp", c.Detimp.ToString());
                writer.WriteElementString("Campo", c.Campo);
                writer.WriteElementString("Campdb", c.Campdb);
                writer.WriteElementString("Tipdat", c.Tipdat ?? "");
                writer.WriteElementString("Formul", c.Formul ?? "");
                writer.WriteElementString("Format", c.Format ?? "");
                writer.WriteElementString("Espk", c.Espk.ToString());
                writer.WriteElementString("Escons", (c.Escons ?? 0).ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();
            // The writer is only disposed at the end of the method, after the return expression
            // has been evaluated. Without this Flush, buffered output could be missing from sb.
            writer.Flush();

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Rebuilds a definition from XML produced by ExportarXmlAsync and saves it through
        /// GrabarAsync. Definitions are matched by Nombre: a clash fails unless reemplazar is set,
        /// in which case the existing header keeps its number and its old rows are replaced.
        /// </summary>
        public async Task<ImportacionAbmResponseDTO> ImportarXmlAsync(Stream xmlStream, bool reemplazar)
        {
            ImportacionAbmResponseDTO response = new();
            string? alias = TryGetAlias();
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = CreateUnauthorizedError();
                return response;
            }

            try
            {
                var doc = new XmlDocument();
                // With no resolver, the document cannot pull external DTDs or entities while
                // loading.
                doc.XmlResolver = null;
                doc.Load(xmlStream);

                // The descendant search accepts a Cabecera at any depth, not only directly under
                // the root.
                XmlNode? cabNode = doc.SelectSingleNode("//Cabecera");
                if (cabNode == null)
                {
                    return FallarParametro(response, "XML inválido.");
                }

                string nombre = cabNode["Nombre"]?.InnerText ?? "";
                SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                await using (db)
                {
                    // Matching is by exact name. The number stored in the XML is ignored, so a
                    // file exported from another database attaches to whichever local definition
                    // has the same name.
                    SabioDbContext.ImportacionesModel? existente = await db.Importaciones
                        .FirstOrDefaultAsync(i => i.Nombre == nombre);

                    if (existente != null && !reemplazar)
                    {
                        return FallarParametro(response, "Ya existe una importación con ese nombre.");
                    }

                    // Numero 0 makes GrabarAsync allocate a new header key, while reusing
                    // existente's number turns the save into an update of that header.
                    var request = new ImportacionGrabarRequestDTO
                    {
                        Cabecera = new ImportacionCabeceraDTO
                        {
                            Numero = existente?.Numero ?? 0,
                            Nombre = nombre,
                            Descri = cabNode["Descri"]?.InnerText ?? "",
                            Sistema = short.TryParse(cabNode["Sistema"]?.InnerText, out short s) ? s : (short)0,
                            Tiprep = int.TryParse(cabNode["Tiprep"]?.InnerText, out int t) ? t : null,
                            Sqlfin = cabNode["Sqlfin"]?.InnerText,
                            Separa = cabNode["Separa"]?.InnerText,
                            Tipvar = int.TryParse(cabNode["Tipvar"]?.InnerText, out int tv) ? tv : null,
                        }
                    };

                    // Detail numbers are not read from the XML, so every detail is inserted as a
                    // new row.
                    foreach (XmlNode node in doc.SelectNodes("//Detalles/Detalle") ?? doc.SelectNodes("//Detalle")!)
                    {
                        request.Detalles.Add(new ImportacionDetalleDTO
                        {
                            Numarc = int.Parse(node["Numarc"]?.InnerText ?? "0"),
                            Tabla = node["Tabla"]?.InnerText,
                            Accion = node["Accion"]?.InnerText,
                            Orden = int.TryParse(node["Orden"]?.InnerText, out int o) ? o : 0
                        });
                    }

                    // The path only selects Campo elements whose parent is Campos, so the inner
                    // Campo child element that holds the field name is not mistaken for a record.
                    foreach (XmlNode node in doc.SelectNodes("//Campos/Campo") ?? doc.SelectNodes("//Campo")!)
                    {
                        request.Campos.Add(new ImportacionCampoDTO
                        {
                            Campo = node["Campo"]?.InnerText ?? "",
                            Campdb = node["Campdb"]?.InnerText ?? "",
                            Tipdat = node["Tipdat"]?.InnerText,
                            Formul = node["Formul"]?.InnerText,
                            Format = node["Format"]?.InnerText,
                            Espk = short.TryParse(node["Espk"]?.InnerText, out short e) ? e : (short)0,
                            Escons = short.TryParse(node["Escons"]?.InnerText, out short c) ? c : (short)0
                        });
                    }

                    // When replacing, every existing detail and field key is queued for deletion.
                    // GrabarAsync first inserts the new rows and then removes these old ones in
                    // the same transaction.
                    if (existente != null)
                    {
                        List<int> detIds = await db.Detimportaciones
                            .Where(d => d.Numimp == existente.Numero)
                            .Select(d => d.Numero)
                            .ToListAsync();

                        request.DetallesEliminados = detIds;
                        request.CamposEliminados = await db.Camposimp
                            .Where(c => detIds.Contains(c.Detimp))
                            .Select(c => c.Numero)
                            .ToListAsync();
                    }

                    // GrabarAsync opens its own context and transaction, so this context serves
                    // only the lookups above.
                    return await GrabarAsync(request);
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ImportacionesAsistService.ImportarXmlAsync");
                response.Success = false;
                response.Error = CreateGenericError("Error al importar XML.", ex);
                return response;
            }
        }

        /// <summary>
        /// Forces Sistema to 1 on the caller's DTO, which makes ValidarComoElEscritorio demand a
        /// final script and, for Tiprep 1 or 3, a separator. The header is saved with no details or
        /// fields.
        /// </summary>
        public async Task<ImportacionAbmResponseDTO> GrabarImportacionMasivaAsync(ImportacionCabeceraDTO cabecera)
        {
            cabecera.Sistema = 1;
            return await GrabarAsync(new ImportacionGrabarRequestDTO { Cabecera = cabecera });
        }

        /// <summary>
        /// Returns the first validation message or null when the header passes. The
        /// forbidden-phrase check applies to every header, and the remaining checks only apply when
        /// Sistema is 1.
        /// </summary>
        internal static string? ValidarComoElEscritorio(ImportacionCabeceraDTO cab)
        {
            // The script is upper-cased once and compared ordinally, so "delete from asientos" is
            // caught as "DELETE FROM ASIENTOS". Matching is by plain substring, so a bare DROP or
            // ALTER is rejected even inside a longer word.
            string sql = (cab.Sqlfin ?? "").ToUpper();

            foreach (string prohibido in PalabrasProhibidas)
            {
                if (sql.Contains(prohibido, StringComparison.Ordinal))
                {
                    return $"No está permitida la palabra '{prohibido}' en el script.";
                }
            }

            if (cab.Sistema != 1)
                return null;

            if (string.IsNullOrEmpty(cab.Sqlfin))
                return "Debe ingresar un script final.";

            // Tiprep 1 and Tiprep 3 both need Separa and differ only in the message returned.
            if (cab.Tiprep == 1 && string.IsNullOrEmpty(cab.Separa))
                return "Debe ingresar un separador.";

            if (cab.Tiprep == 3 && string.IsNullOrEmpty(cab.Separa))
                return "Debe ingresar un TAG inicial raiz de items.";

            return null;
        }

        /// <summary>
        /// Marks the response as failed with a parameter error and returns the same instance so
        /// callers can return it directly.
        /// </summary>
        private static ImportacionAbmResponseDTO FallarParametro(ImportacionAbmResponseDTO response, string mensaje)
        {
            response.Success = false;
            response.Error = CreateParameterError(mensaje);
            return response;
        }

        /// <summary>
        /// Reads the "Alias" claim and lower-cases it, so the context factory always receives the
        /// alias in lower case regardless of how the token spells it.
        /// </summary>
        private string? TryGetAlias()
        {
            ClaimsPrincipal? user = _contextAccessor.HttpContext?.User;
            return user?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        }

        /// <summary>
        /// Returns 0 when there is no context, no "UserId" claim or a value that does not fit a
        /// short. For example, "40000" exceeds 32767 and logs as user 0.
        /// </summary>
        private short TryGetUsuariFromJwt()
        {
            string? str = _contextAccessor.HttpContext?.User
                ?.Claims.FirstOrDefault(c => c.Type == "UserId")
                ?.Value;

            return short.TryParse(str, out short id) ? id : (short)0;
        }

        private static ImportacionCabeceraDTO MapCabecera(SabioDbContext.ImportacionesModel cab)
        {
            return new ImportacionCabeceraDTO
            {
                Numero = cab.Numero,
                Nombre = cab.Nombre,
                Descri = cab.Descri,
                Sistema = cab.Sistema,
                Tiprep = cab.Tiprep,
                Sqlfin = cab.Sqlfin,
                Separa = cab.Separa,
                Tipvar = cab.Tipvar,
                Ultimp = cab.Ultimp
            };
        }

        private static List<ImportacionReemplazoDTO> ParseReemplazos(string? format)
        {
            var list = new List<ImportacionReemplazoDTO>();
            if (string.IsNullOrWhiteSpace(format))
                return list;

            foreach (Match m in Regex.Matches(format, @"R\(([^,]+),([^)]+)\)", RegexOptions.IgnoreCase))
            {
                list.Add(new ImportacionReemplazoDTO
                {
                    Origen = m.Groups[1].Value.Trim(),
                    Destino = m.Groups[2].Value.Trim()
                });
            }

            return list;
        }

        /// <summary>
        /// Appends each replacement pair as " R(origen,destino)" after the base format, and Trim
        /// drops the leading space when the base is empty. For example, "N2" with (A,B) gives "N2
        /// R(A,B)" and null with (A,B) gives "R(A,B)". With no pairs the result is the format or
        /// "", never null.
        /// </summary>
        private static string? SerializarFormato(string? format, List<ImportacionReemplazoDTO>? reemplazos)
        {
            string baseFormat = format ?? "";
            if (reemplazos == null || reemplazos.Count == 0)
                return baseFormat;

            var sb = new StringBuilder(baseFormat);
            foreach (ImportacionReemplazoDTO r in reemplazos)
            {
                sb.Append($" R({r.Origen},{r.Destino})");
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Writes the header fields, turning nulls into 0 or "" so that every element is always
        /// present for ImportarXmlAsync to read.
        /// </summary>
        private static void WriteCabeceraXml(XmlWriter writer, ImportacionCabeceraDTO cab)
        {
            writer.WriteStartElement("Cabecera");
            writer.WriteElementString("Numero", cab.Numero.ToString());
            writer.WriteElementString("Nombre", cab.Nombre);
            writer.WriteElementString("Descri", cab.Descri);
            writer.WriteElementString("Sistema", (cab.Sistema ?? 0).ToString());
            writer.WriteElementString("Tiprep", (cab.Tiprep ?? 0).ToString());
            writer.WriteElementString("Sqlfin", cab.Sqlfin ?? "");
            writer.WriteElementString("Separa", cab.Separa ?? "");
            writer.WriteElementString("Tipvar", (cab.Tipvar ?? 0).ToString());
            writer.WriteEndElement();
        }
    }
}
