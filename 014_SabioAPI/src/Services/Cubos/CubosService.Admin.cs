/*
 * Admin operations of the cube service: listing the values of a grouping field for filter
 * dropdowns, deleting a cube, applying an automatic SQL correction and exporting a cube definition
 * as a .cubodef file. Each method creates its DTO first and reports problems through Fallar
 * instead of throwing. The methods that need admin rights get the company alias from
 * ContextoAdminAsync before touching data, and a deletion then clears caches and writes an audit
 * entry.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Cubos;

public sealed partial class CubosService
{
    /// <summary>
    /// Los valores de un campo del cubo en el período, con cuántas filas trae cada uno, en el orden del
    /// campo: para los desplegables de filtro.
    /// </summary>
    public async Task<CuboMiembrosDTO> ObtenerMiembrosAsync(CuboMiembrosRequestDTO request, CancellationToken cancellationToken)
    {
        var dto = new CuboMiembrosDTO();
        try
        {
            var (datos, esquema, _, _, error) = await PrepararAsync(new PivotConsultaRequestDTO
            {
                Cubo = request?.Cubo ?? string.Empty,
                Desde = request?.Desde,
                Hasta = request?.Hasta,
            }, cancellationToken);
            // PrepararAsync signals failure by returning null data together with the error, so the
            // error is read only on that path.
            if (datos is null) return Fallar(dto, error!);

            // The requested name is resolved to the schema's canonical field, and only grouping
            // fields are accepted; a null Campo becomes an empty string and fails here.
            var campo = esquema.Canonico(request!.Campo ?? string.Empty);
            if (campo is null || !esquema.EsCampoAgrupador(campo))
                return Fallar(dto, CreateParameterError($"El cubo no tiene el campo «{request.Campo}» para filtrar."));

            var sel = new MiembrosNivel { nivel = esquema.Nivel(datos, campo) };
            sel.cuenta = new int[sel.nivel.Etiquetas.Length];
            // Counts rows per label code and skips codes outside the label range. Example: three
            // labels and codes 0, 2, 2, -1 give counts 1, 0, 2, so only members 0 and 2 are
            // listed.
            foreach (var codigo in sel.nivel.Codigos)
                if (codigo >= 0 && codigo < sel.cuenta.Length) sel.cuenta[codigo]++;
            // Sólo los valores que aparecen en el período, en el orden del campo.
            dto.Miembros = Enumerable.Range(0, sel.cuenta.Length)
                .Where(c => sel.cuenta[c] > 0)
                .OrderBy(sel.Posicion)
                .Select(sel.Miembro)
                .ToList();
            return dto;
        }
        catch (Exception ex)
        {
            Registrar(ex, "valores de un campo", $"cubo {request?.Cubo}, campo {request?.Campo}, período {Periodo(request?.Desde, request?.Hasta)}");
            return Fallar(dto, CreateGenericError("No se pudieron leer los valores del campo. " + MsgAvisarAdmin, ex, MaxFilasPrueba));
        }
    }

    /// <summary>Elimina un cubo con sus diseños, accesos directos y envíos programados.</summary>
    public async Task<CuboEliminadoDTO> EliminarCuboAsync(string codigo)
    {
        var dto = new CuboEliminadoDTO();
        // The code is trimmed once, and the trimmed value is used for the deletion, the cache
        // invalidation and the audit entry.
        var cod = (codigo ?? string.Empty).Trim();
        try
        {
            var (ctx, error) = await ContextoAdminAsync();
            if (ctx == null) return Fallar(dto, error!);

            using var db = contextFactory.CreateDbContext(ctx.Alias);
            var estrategia = db.Database.CreateExecutionStrategy();
            // The strategy may rerun the unit, so the counters start over on each try.
            var (meta, ocultos) = await estrategia.ExecuteAsync(() =>
            {
                dto.Accesos = 0;
                dto.Envios = 0;
                return EliminarCuboAsync(db, cod, dto);
            });

            // Caches are cleared only after the execution strategy finishes without throwing; the
            // parameter cache is always cleared, and the node and permission caches only when at
            // least one direct access was removed.
            await sistemaConfig.InvalidateParametrosCacheAsync(ctx.Alias);
            if (dto.Accesos > 0)
            {
                await sistemaConfig.InvalidateNodosCacheAsync(ctx.Alias);
                await sistemaConfig.InvalidatePermisosCacheAsync(ctx.Alias);
            }
            datosCache.InvalidarCubo(ctx.Alias, cod);
            // The audit entry mentions hidden direct accesses only when ocultos is above zero;
            // otherwise the sentence simply ends with a period.
            await AuditarAsync(ctx.Alias,
                $"Cubos OLAP: eliminó el cubo «{meta}» ({cod}) con {dto.Disenos} diseño(s)" +
                (ocultos > 0 ? $"; {ocultos} acceso(s) directo(s) quedaron ocultos porque figuran en LOGS." : "."), null, cod);
            return dto;
        }
        catch (InvalidOperationException vx) { return Fallar(dto, CreateNotFoundError(vx.Message)); }
        catch (Exception ex)
        {
            Registrar(ex, "configurar cubos", "eliminar el cubo " + cod);
            return Fallar(dto, CreateGenericError("No se pudo eliminar el cubo; no se cambió nada. " + MsgAvisarAdmin, ex, MaxFilasPrueba));
        }
    }

    /// <summary>Aplica la corrección de un aviso corregible (CuboSql.Corregir) y vuelve a revisar el SQL.</summary>
    public async Task<CuboCorregirDTO> CorregirCuboAsync(CuboCorregirRequestDTO request)
    {
        var dto = new CuboCorregirDTO();
        var (ctx, error) = await ContextoAdminAsync();
        if (ctx == null) return Fallar(dto, error!);

        var corregido = CuboSql.Corregir(request?.Sql ?? string.Empty, request?.Codigo ?? string.Empty);
        // Corregir returns null when the warning code has no automatic fix; otherwise the
        // corrected SQL is reviewed again, so the caller sees the warnings that remain.
        if (corregido == null)
            return Fallar(dto, CreateParameterError("Ese aviso no tiene corrección automática: hay que cambiar el SQL a mano."));
        dto.Sql = corregido;
        dto.Revisiones = CuboSql.Revisar(corregido);
        return dto;
    }

    /// <summary>El cubo (nombre, SQL y configuración) en un archivo .cubodef, el que lee ImportarCuboAsync.</summary>
    public async Task<CuboArchivoDTO> ExportarCuboAsync(string codigo)
    {
        var archivo = new CuboArchivoDTO();
        try
        {
            var (ctx, error) = await ContextoAdminAsync();
            if (ctx == null) return Fallar(archivo, error!);

            var detalle = await DetalleAdminAsync(ctx.Alias, codigo, new CuboAdminDetalleDTO());
            if (!detalle.Success) return Fallar(archivo, detalle.Error!);

            // The file wraps the detail that DetalleAdminAsync loads, together with a format
            // marker, the export time in local time and the source company alias.
            var json = JsonSerializer.Serialize(new ArchivoCubo(FormatoArchivo, 1, DateTime.Now, ctx.Alias, detalle.Cubo), JsonMeta);
            // Characters not allowed in file names become underscores, so "Ventas/Mes" gives
            // "Ventas_Mes.cubodef"; a name that trims to nothing falls back to the cube code.
            var nombre = string.Concat(detalle.Cubo.Nombre.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim();
            archivo.NombreArchivo = $"{(nombre.Length == 0 ? detalle.Cubo.Codigo : nombre)}.cubodef";
            archivo.ContentType = "application/json";
            // The JSON is sent as Base64 of its UTF-8 bytes, so names with accented characters
            // reach the client unchanged.
            archivo.ContenidoBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            return archivo;
        }
        catch (Exception ex)
        {
            Registrar(ex, "configurar cubos", "exportar el cubo " + codigo);
            return Fallar(archivo, CreateGenericError("No se pudo exportar el cubo. " + MsgAvisarAdmin, ex, MaxFilasPrueba));
        }
    }
}
