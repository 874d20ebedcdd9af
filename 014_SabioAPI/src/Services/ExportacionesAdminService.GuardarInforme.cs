using System.Data;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Exportaciones;
using SabioDbContext;
using EntradaExportacionesModel = SabioDbContext.EntradaexportacionesModel;
using ExportacionesModel = SabioDbContext.ExportacionesModel;
using UsecaseModel = SabioDbContext.UsecaseModel;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{
    public async Task<(string? Codigo, string? Error)> ColgarDelMenuAsync(int numero, ColgarInformeRequestDTO req)
    {
        var alias = GetAlias();
        using var db = _dbFactory.CreateDbContext(alias);

        // A null branch becomes empty and fails the existence check below.
        var rama = (req.Rama ?? string.Empty).Trim();
        if (!await db.Arbol.AsNoTracking().AnyAsync(a => a.Codigo == rama))
            return (null, "Elegí una rama del menú.");

        var nombre = await db.Exportaciones.AsNoTracking()
            .Where(e => e.Numero == numero).Select(e => e.Nombre).FirstOrDefaultAsync();
        if (nombre is null) return (null, $"El informe {numero} ya no existe.");

        // La etiqueta es el título del informe; el código de menú se arma aparte a partir de ella,
        // con un sufijo si ese código ya existe.
        var etiqueta = string.IsNullOrWhiteSpace(req.Etiqueta) ? nombre.Trim() : req.Etiqueta.Trim();
        // The label is cut to 40 characters, and Descri and Label store that cut value.
        etiqueta = etiqueta.Length > 40 ? etiqueta[..40] : etiqueta;
        var baseCodigo = CodigoLegible.Armar(etiqueta, 10);

        var codigo = baseCodigo;
        // Each round checks the candidate against the database, so one query runs per code already
        // taken.
        for (var sufijo = 2; await db.Usecase.AsNoTracking().AnyAsync(u => u.Codigo == codigo); sufijo++)
        {
            var s = sufijo.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The suffix replaces the tail so the code never exceeds 10 characters. Example: base
            // "VENTASMENS" with suffix 2 becomes "VENTASMEN2", and with suffix 12 it becomes
            // "VENTASME12".
            codigo = baseCodigo[..Math.Min(baseCodigo.Length, 10 - s.Length)] + s;
        }

        db.Usecase.Add(new UsecaseModel
        {
            Codigo = codigo, Descri = etiqueta, Label = etiqueta, Rama = rama,
            Bloque = false, Nodo = codigo,
            Esnodo = true, Formul = "frmExportaciones", Parame = $"nroexportacion={numero}", Oculta = false
        });
        await db.SaveChangesAsync();
        // The new menu entry shows up only after the cached configuration is discarded.
        await _sistemaConfig.InvalidarConfiguracionAsync(alias);
        return (codigo, null);
    }

    // Entradas sin campo propio en el formulario.
    private static bool EsEntradaSinValor(string tipo) =>
        int.TryParse(tipo, out var t) && t is 70 or 130 or 160 or 190 or 200 or 210 or 220 or 230;

    // Una entrada es candidata a selector cuando es de uno de los tipos de texto o número, todavía no
    // tiene plantilla y su nombre o su clave sugieren una plantilla de filtro conocida.
    private static bool EsCandidatoASelector(string? tipo, string? nombre, string? key, string? configweb)
    {
        // Only types 10, 20, 150 and 180 qualify; a template already set in the config excludes
        // the entry.
        if (tipo?.Trim() is not ("10" or "20" or "150" or "180")) return false;
        return string.IsNullOrWhiteSpace(ConfigWebJson.Leer<EntradaConfigWebDTO>(configweb)?.Plantilla)
            && (PlantillasDeFiltro.Sugerir(nombre) is not null || PlantillasDeFiltro.Sugerir(key) is not null);
    }

    public async Task<(int? Numero, string? Error)> GrabarEstudioAsync(ExportacionDetalleDTO dto)
    {
        // A null fastre leaves the stored design untouched, and a null summary lets the title be
        // built from the report name.
        if (string.IsNullOrWhiteSpace(dto.Nombre))
            return (null, "Falta el nombre del informe.");
        // El CRUD del estudio deja el Diseño como está.
        return await GuardarInformeAsync(dto, fastre: null, resumen: null);
    }

    // El proceso común detrás del estudio y del Diseño de Salida: la foto previa del informe, el upsert
    // del ExportacionesModel con sus entradas y archivos, y la versión. `fastre` no nulo pisa el diseño;
    // `resumen` no nulo da el título de la versión.
    private async Task<(int? Numero, string? Error)> GuardarInformeAsync(ExportacionDetalleDTO dto, string? fastre, string? resumen)
    {
        // Text file layouts are checked before anything is written; the first error stops the save
        // and names the file, or its path if it has no name.
        foreach (var a in dto.Archivos ?? new List<ArchivoExportacionDTO>())
            if (a.Tipo == TipoDetalle.Texto)
            {
                var controlada = PosicionesDeTxt.Controlar(a.Salidas);
                if (controlada is not null) return (null, $"{(string.IsNullOrWhiteSpace(a.Nombre) ? a.Archiv : a.Nombre)}: {controlada}");
            }

        var alias = GetAlias();
        var esNuevo = dto.Numero == 0;
        // The snapshot is taken before the context is opened and before any change, so it holds
        // the saved state of the report.
        var fotoAntes = esNuevo ? null : await ExportarXmlAsync(dto.Numero);

        using var db = _dbFactory.CreateDbContext(alias);

        // The number of a new report is taken outside the transaction and is not reserved inside
        // it.
        var numero = esNuevo ? await ObtenerSiguienteNumero(db) : dto.Numero;
        VersionEnCurso? version = null;

        var guardado = await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // The execution strategy may run this block again after a transient failure, so
            // tracked entities from an earlier attempt are dropped first.
            db.ChangeTracker.Clear();
            // The version is rebuilt on each attempt so rows from a failed attempt are not kept.
            version = new VersionEnCurso { Tipo = TipoVersionInforme, Titulo = $"Informe {numero}: {resumen ?? (esNuevo ? $"creó «{dto.Nombre.Trim()}»" : $"cambió «{dto.Nombre.Trim()}»")}" };
            await using var tx = await db.Database.BeginTransactionAsync();
            using (version.Abrir())
            {
                var model = esNuevo ? null : await db.Exportaciones.FirstOrDefaultAsync(e => e.Numero == numero);
                // The report was deleted after it was loaded into the form; the caller receives
                // the same "no longer exists" error.
                if (!esNuevo && model is null) return false;

                if (model is null)
                {
                    model = new ExportacionesModel { Numero = numero };
                    db.Exportaciones.Add(model);
                }
                model.Nombre = dto.Nombre.Trim();
                model.Descri = dto.Descri?.Trim() ?? string.Empty;
                model.Sistema = dto.Sistema;
                model.Tiprep = dto.Tiprep;
                model.Parnoc = dto.Parnoc;
                model.Parcon = dto.Parcon;
                model.Conchk = dto.Conchk;
                model.Ismodi = dto.Ismodi;
                model.Edicam = dto.Edicam;
                model.Combexp = dto.Combexp;
                model.Codifi = CodificacionesDeTexto.Normalizar(dto.Codificacion);
                model.Configweb = ConfigWebJson.Escribir(dto.Web);
                if (fastre is not null) model.Fastre = fastre;
                if (dto.Acciones is { } ac)
                {
                    model.Parbt1 = ac.Parbt1; model.Sqlbt1 = ac.Sqlbt1; model.Presql1 = ac.Presql1; model.Possql1 = ac.Possql1;
                    model.Parbt2 = ac.Parbt2; model.Sqlbt2 = ac.Sqlbt2; model.Presql2 = ac.Presql2; model.Possql2 = ac.Possql2;
                    model.Parbt3 = ac.Parbt3; model.Sqlbt3 = ac.Sqlbt3; model.Presql3 = ac.Presql3; model.Possql3 = ac.Possql3;
                    model.Url_Post_Login = ac.UrlPostLogin; model.Json_Post_Login = ac.JsonPostLogin; model.Json_Model_Post = ac.JsonModelPost;
                    model.Url_Post_Table = ac.UrlPostTable;
                    model.Rows_Per_Page = ac.RowsPerPage; model.Cron = ac.Cron; model.Key_Header_Token = ac.KeyHeaderToken;
                }
                // The header is saved first so that it exists before its entries and files are
                // written.
                await db.SaveChangesAsync();
                await SincronizarEntradasAsync(db, numero, dto.Entradas ?? new List<EntradaExportacionDTO>());
                await SincronizarArchivosAsync(db, numero, dto.Archivos ?? new List<ArchivoExportacionDTO>());
            }
            await tx.CommitAsync();
            return true;
        });
        if (!guardado) return (null, $"El informe {numero} ya no existe.");

        // Sin renglones, se compara la foto: si no cambió no se graba nada; si cambió, se anota un
        // renglón con el nombre del informe.
        if (version!.Renglones.Count == 0 && fotoAntes is not null)
        {
            var fotoDespues = await ExportarXmlAsync(numero);
            // Identical snapshots before and after mean the save changed nothing, so no version is
            // written.
            if (fotoAntes.AsSpan().SequenceEqual(fotoDespues)) return (numero, null);   // un GUARDAR que no cambió nada no hace ruido
            // Something changed without producing rows, so a single row naming the report is added
            // to keep the version from being empty.
            version.Cambio("EXPORTACIONES", numero.ToString(System.Globalization.CultureInfo.InvariantCulture), "NOMBRE", null, null, dto.Nombre.Trim(), dto.Nombre.Trim());
        }
        if (fotoAntes is not null) version.Archivos.Add(new Versiones.VersionArchivo($"Informe {numero}.xml", TipoFotoInforme, fotoAntes));
        await _versiones.GrabarAparteAsync(alias, version!);
        return (numero, null);
    }

    // Elimina el informe con todo lo que cuelga: las Salidaexportaciones de sus Detexportaciones, los
    // Detexportaciones y las Entradaexportaciones. La foto previa queda en la versión. Devuelve false si
    // el número no existía.
    public async Task<bool> EliminarEsquemaAsync(int numero)
    {
        var alias = GetAlias();
        using var db = _dbFactory.CreateDbContext(alias);
        var nombre = await db.Exportaciones.AsNoTracking().Where(e => e.Numero == numero).Select(e => e.Nombre).FirstOrDefaultAsync();
        if (nombre is null) return false;
        // The snapshot is taken before deleting; it is the only copy of the report kept with the
        // version.
        var foto = await ExportarXmlAsync(numero);

        VersionEnCurso? version = null;
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            db.ChangeTracker.Clear();
            version = new VersionEnCurso { Tipo = TipoVersionInforme, Titulo = $"Informe {numero}: eliminó «{nombre.Trim()}»" };
            await using var tx = await db.Database.BeginTransactionAsync();
            using (version.Abrir())
            {
                var archivos = await db.Detexportaciones.Where(d => d.Numexp == numero).ToListAsync();
                var numerosDeArchivo = archivos.Select(a => a.Numero).ToList();
                // Outputs point to files through Numdet, so they are removed and saved before the
                // files that own them.
                var salidas = await db.Salidaexportaciones.Where(s => numerosDeArchivo.Contains(s.Numdet)).ToListAsync();
                db.Salidaexportaciones.RemoveRange(salidas);
                await db.SaveChangesAsync();
                db.Detexportaciones.RemoveRange(archivos);
                var entradas = await db.Entradaexportaciones.Where(e => e.Numexp == numero).ToListAsync();
                db.Entradaexportaciones.RemoveRange(entradas);
                // The report row is removed last, after everything that points to it by Numexp.
                await db.SaveChangesAsync();
                var model = await db.Exportaciones.FirstAsync(e => e.Numero == numero);
                db.Exportaciones.Remove(model);
                await db.SaveChangesAsync();
            }
            await tx.CommitAsync();
        });
        version!.Archivos.Add(new Versiones.VersionArchivo($"Informe {numero}.xml", TipoFotoInforme, foto!));
        await _versiones.GrabarAparteAsync(alias, version!);
        return true;
    }

    // Las entradas que no vienen con número son nuevas. Las quitadas se borran.

    private static async Task SincronizarEntradasAsync(SabioDbContext.SabioDbContext db, int numero, List<EntradaExportacionDTO> entradas)
    {
        var actuales = await db.Entradaexportaciones.Where(e => e.Numexp == numero).ToListAsync();
        // Entries sent with no number, or with zero, are never in this set, so every existing
        // entry not sent back is deleted.
        var quedan = entradas.Where(e => e.Numero > 0).Select(e => e.Numero).ToHashSet();
        foreach (var borrar in actuales.Where(e => !quedan.Contains(e.Numero)))
            db.Entradaexportaciones.Remove(borrar);

        // Si las entradas numeradas vienen primero y en orden ascendente, el orden es el natural y no
        // hace falta guardarlo.
        var numerados = entradas.Select(e => e.Numero).Where(n => n > 0).ToList();
        // Order counts as natural only when the numbered entries are already ascending and none of
        // them comes after a new one. Example: numbers 3,5 then a new entry is natural, but 3,
        // new, 5 is not, so every entry then stores its position.
        var ordenNatural = numerados.SequenceEqual(numerados.OrderBy(n => n))
            && entradas.TakeWhile(e => e.Numero > 0).Count() == numerados.Count;

        for (int i = 0; i < entradas.Count; i++)
        {
            var e = entradas[i];
            var web = e.Web;
            // Entries with no web config of their own get one only when the order has to be saved;
            // in the natural order a null config stays null.
            if (web is not null || !ordenNatural)
            {
                web ??= new EntradaConfigWebDTO();
                web.Orden = ordenNatural ? null : i + 1;     // fuera del orden natural, la posición va en el JSON
            }

            var model = e.Numero > 0 ? actuales.FirstOrDefault(x => x.Numero == e.Numero) : null;
            if (model is null)
            {
                // Each new entry asks for the next number right away, before the save that closes
                // this method.
                model = new SabioDbContext.EntradaexportacionesModel { Numero = await ObtenerSiguienteNumeroEntrada(db), Numexp = numero };
                db.Entradaexportaciones.Add(model);
            }
            model.Nombre = e.Nombre?.Trim() ?? string.Empty;
            model.Key = e.Key?.Trim() ?? string.Empty;
            // An entry with no type is saved as type "10".
            model.Tipo = string.IsNullOrWhiteSpace(e.Tipo) ? "10" : e.Tipo.Trim();
            model.Tablafo = string.IsNullOrWhiteSpace(e.Tablafo) ? null : e.Tablafo.Trim();
            model.Campfo = string.IsNullOrWhiteSpace(e.Campfo) ? null : e.Campfo.Trim();
            model.Opcion = e.Opcion;
            model.Valdef = string.IsNullOrWhiteSpace(e.Valdef) ? null : e.Valdef.Trim();
            model.Configweb = ConfigWebJson.Escribir(web);
        }
        await db.SaveChangesAsync();
    }

}
