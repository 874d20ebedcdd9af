/*
 * Builds the full description of one export definition by number: its header, its input entries,
 * its output files and each file's output columns, all read without change tracking. Entries and
 * columns carry a JSON web configuration that is parsed in memory after each query runs. Columns
 * are fetched in one query covering every file, then attached to their file by Numdet. Header
 * flags and the button list come from HayTexto, FuncionesDelEsquema and TextoBotonComprobante.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Exportaciones;

namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{
    public async Task<ExportacionDetalleDTO?> ObtenerDetalleAsync(int numero)
    {
        // The context is opened for the alias returned by GetAlias and disposed when the method
        // returns.
        using var db = _dbFactory.CreateDbContext(GetAlias());

        // Fastre is reduced to a presence flag, so its content is never loaded.
        var cab = await db.Exportaciones.AsNoTracking().Where(e => e.Numero == numero)
            .Select(e => new { e.Numero, e.Nombre, e.Descri, TieneFastre = e.Fastre != null, e.Sistema, e.Tiprep, e.Parnoc, e.Parcon, e.Conchk, e.Ismodi, e.Edicam, e.Combexp, e.Codifi, e.Parbt1, e.Sqlbt1, e.Parbt2, e.Sqlbt2, e.Parbt3, e.Sqlbt3, e.Url_Post_Table, e.Json_Model_Post, e.Configweb })
            .FirstOrDefaultAsync();
        // An unknown number yields null instead of an exception.
        if (cab == null) return null;

        // The database sorts by Numero, then the stable in-memory sort by Web.Orden puts unordered
        // entries last: orders 2, none, 1 become 1, 2, none.
        var entradas = (await db.Entradaexportaciones.AsNoTracking().Where(e => e.Numexp == numero).OrderBy(e => e.Numero)
                .Select(e => new { Dto = new EntradaExportacionDTO { Numero = e.Numero, Numexp = e.Numexp, Nombre = e.Nombre, Key = e.Key, Tipo = e.Tipo, Tablafo = e.Tablafo, Campfo = e.Campfo, Opcion = e.Opcion, Valdef = e.Valdef }, e.Configweb })
                .ToListAsync())
            .Select(e => { e.Dto.Web = ConfigWebJson.Leer<EntradaConfigWebDTO>(e.Configweb); return e.Dto; })
            .OrderBy(e => e.Web?.Orden ?? int.MaxValue).ToList();

        var archis = await db.Detexportaciones.AsNoTracking().Where(d => d.Numexp == numero).OrderBy(d => d.Numero)
            .Select(d => new ArchivoExportacionDTO { Numero = d.Numero, Numexp = d.Numexp, Nombre = d.Nombre, Archiv = d.Archiv, Tipo = d.Tipo, Sql = d.Sql, Separa = d.Separa, Sincab = d.Sincab })
            .ToListAsync();

        var ids = archis.Select(a => a.Numero).ToList();
        // With no files, ids is empty and this query returns no columns.
        var salidas = await db.Salidaexportaciones.AsNoTracking().Where(s => ids.Contains(s.Numdet)).OrderBy(s => s.Numdet).ThenBy(s => s.Orden)
            .Select(s => new { Dto = new SalidaExportacionDTO { Numero = s.Numero, Numdet = s.Numdet, Campo = s.Campo, Orden = s.Orden, Nombre = s.Nombre, Tipo = s.Tipo, Desde = s.Desde, Hasta = s.Hasta, Format = s.Format }, s.Configweb })
            .ToListAsync();
        var salidasPorArchivo = salidas.Select(s => { s.Dto.Web = ConfigWebJson.Leer<SalidaConfigWebDTO>(s.Configweb); return s.Dto; }).ToList();
        // A file with no matching columns gets an empty list, not null.
        foreach (var a in archis) a.Salidas = salidasPorArchivo.Where(s => s.Numdet == a.Numero).ToList();

        var esquema = ConfigWebJson.Leer<EsquemaConfigWebDTO>(cab.Configweb);
        if (esquema?.Crud != null)
        {
            CrudInformeDTO c = esquema.Crud;
            // c is the same object as esquema.Crud, so Clave appears in Web; it stays null when
            // the table has no entity or no primary key.
            c.Clave = VersionesModelo.Entidad(db, esquema.Crud.Tabla)?.FindPrimaryKey()?.Properties.Select(VersionesModelo.Columna).ToList();
        }

        // HayFunciones needs a voucher parameter or a button with both parameter and SQL; HayApi
        // needs both URL and JSON model.
        var dto = new ExportacionDetalleDTO
        {
            Numero = cab.Numero, Nombre = cab.Nombre, Descri = cab.Descri, TieneFastre = cab.TieneFastre,
            Sistema = cab.Sistema, Tiprep = cab.Tiprep, Parnoc = cab.Parnoc, Parcon = cab.Parcon,
            Conchk = cab.Conchk, Ismodi = cab.Ismodi, Edicam = cab.Edicam, Combexp = cab.Combexp,
            Codificacion = CodificacionesDeTexto.Normalizar(cab.Codifi),
            HayFunciones = HayTexto(cab.Parnoc) || HayTexto(cab.Parcon) || (HayTexto(cab.Parbt1) && HayTexto(cab.Sqlbt1)) || (HayTexto(cab.Parbt2) && HayTexto(cab.Sqlbt2)) || (HayTexto(cab.Parbt3) && HayTexto(cab.Sqlbt3)),
            HayApi = HayTexto(cab.Url_Post_Table) && HayTexto(cab.Json_Model_Post),
            Funciones = FuncionesDelEsquema((1, cab.Parbt1, cab.Sqlbt1), (2, cab.Parbt2, cab.Sqlbt2), (3, cab.Parbt3, cab.Sqlbt3)),
            TextoNoContable = TextoBotonComprobante(cab.Parnoc, true), TextoContable = TextoBotonComprobante(cab.Parcon, false),
            Web = esquema,
            Entradas = entradas, Archivos = archis
        };
        return dto;
    }
}
