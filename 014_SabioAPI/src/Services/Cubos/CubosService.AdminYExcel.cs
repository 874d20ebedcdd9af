/*
 * Loads the administration view of a cube and exports a cube pivot query to Excel. A cube is a
 * Parametros row whose code carries PrefijoCubo. DetalleAdminAsync merges that row's name and SQL
 * with settings read from a separate metadata row, SQL checks from CuboSql.Revisar, and the cube's
 * designs flagged for access and sending. ExcelAsync runs PrepararAsync, passes its data, schema
 * and layout to ArmarExcelAsync, and copies the file fields into its result. Both methods report
 * failure through Fallar with an error model.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using System.Globalization;

namespace SabioAPI.Services.Cubos;

public sealed partial class CubosService : ServiceErrorBase, ICubosService
{
    #region Administración

    private async Task<CuboAdminDetalleDTO> DetalleAdminAsync(string alias, string codigo, CuboAdminDetalleDTO dto)
    {
        using var db = contextFactory.CreateDbContext(alias);

        // A null code becomes empty, and trimming lets the lookup and the prefix check use the
        // same value.
        string cod = (codigo ?? string.Empty).Trim();
        var cubo = await db.Parametros.AsNoTracking().FirstOrDefaultAsync(p => p.Codigo == cod);
        // The prefix is checked after the lookup, so an existing row without the cube prefix still
        // gets the not-found error.
        if (cubo is null || !cod.StartsWith(PrefijoCubo, StringComparison.OrdinalIgnoreCase))
            return Fallar(dto, ServiceErrorBase.CreateNotFoundError(
                $"El cubo {cod} no existe: puede que otro usuario lo haya eliminado."));

        // Settings live in their own Parametros row under a derived code; when that row or its
        // content yields null, a default config is used.
        string codigoMeta = CodigoMeta(cod);
        var meta = await db.Parametros.AsNoTracking().FirstOrDefaultAsync(p => p.Codigo == codigoMeta);
        CuboConfigDTO config = LeerMeta(meta?.Memo1) ?? new CuboConfigDTO();
        config.Codigo = cod;
        // A blank description falls back to the code as the display name.
        config.Nombre = string.IsNullOrWhiteSpace(cubo.Descri) ? cod : cubo.Descri.Trim();
        config.Sql = cubo.Memo1 ?? string.Empty;
        dto.Cubo = config;
        dto.Revisiones = CuboSql.Revisar(cubo.Memo1);

        var disenos = await db.Detcubos.AsNoTracking()
            .Where(d => d.Cubo == cod)
            .Select(d => new { d.Numero, d.Nombre, d.Diseno })
            .ToListAsync();
        // Access and send codes are derived per design number so each flag set comes from a single
        // Contains query.
        List<int> numeros = disenos.Select(d => d.Numero).ToList();
        List<string> codigosAcceso = numeros.Select(CodigoAcceso).ToList();
        List<string> codigosEnvio = numeros.Select(CodigoEnvio).ToList();

        // A null Oculta still counts as accessible; only rows explicitly marked hidden are
        // excluded.
        List<string> codigosConAcceso = await db.Usecase.AsNoTracking()
            .Where(u => codigosAcceso.Contains(u.Codigo) && u.Oculta != true)
            .Select(u => u.Codigo)
            .ToListAsync();
        // Trimming plus case-insensitive matching lets stored codes with padding or different
        // casing still match the derived codes.
        HashSet<string> accesos = codigosConAcceso.Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only Boole1 true enables sending; false or null means no send.
        List<string> codigosConEnvio = await db.Parametros.AsNoTracking()
            .Where(p => codigosEnvio.Contains(p.Codigo) && p.Boole1 == true)
            .Select(p => p.Codigo)
            .ToListAsync();
        HashSet<string> envios = codigosConEnvio.Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Sorted by name with case-insensitive es-AR culture rules.
        dto.Disenos = disenos
            .Select(d => new CuboDisenoAdminDTO
            {
                Numero = d.Numero,
                Nombre = d.Nombre,
                Acceso = accesos.Contains(CodigoAcceso(d.Numero)),
                Envio = envios.Contains(CodigoEnvio(d.Numero))
            })
            .OrderBy(d => d.Nombre, StringComparer.Create(CultureInfo.GetCultureInfo("es-AR"), true))
            .ToList();

        // A default design that no longer exists is dropped: a default of 3 with designs 1 and 2
        // becomes null.
        if (dto.Cubo.DisenoPorDefecto is int porDefecto && !numeros.Contains(porDefecto))
            dto.Cubo.DisenoPorDefecto = null;

        return dto;
    }

    #endregion

    #region Exportación a Excel

    public async Task<CuboArchivoDTO> ExcelAsync(
        CuboExcelRequestDTO request, CancellationToken cancellationToken = default)
    {
        var resultado = new CuboArchivoDTO();
        try
        {
            // A missing query is replaced by an empty one so PrepararAsync always receives a
            // request.
            PivotConsultaRequestDTO consulta = request.Consulta ?? new PivotConsultaRequestDTO();
            (CuboDatos? datos, CuboEsquema? esquema, PivotLayoutDTO? layout, string aliasRemoto, ErrorModelDTO? error) =
                await PrepararAsync(consulta, cancellationToken);
            // Any missing piece means preparation failed; its error is passed through.
            if (datos is null || esquema is null || layout is null)
                return Fallar(resultado, error);

            string usuario = ApiUseCaseAuthorization.GetAliasFromClaims(httpContextAccessor.HttpContext);
            (CuboArchivoDTO? archivo, _, ErrorModelDTO? errorExcel) = await ArmarExcelAsync(
                usuario, aliasRemoto, datos, esquema, layout, consulta.Desde, consulta.Hasta,
                request.TodoAbierto, request.Titulo, false, cancellationToken);
            if (archivo is null)
                return Fallar(resultado, errorExcel);

            resultado.NombreArchivo = archivo.NombreArchivo;
            resultado.ContentType = archivo.ContentType;
            resultado.ContenidoBase64 = archivo.ContenidoBase64;
            return resultado;
        }
        catch (PivotDemasiadoGrandeException ex)
        {
            // El error guiado va al cliente tal cual; sin log: es lo esperado, no un fallo del backend.
            return Fallar(resultado,
                ServiceErrorBase.CreateParameterError(
                    $"{ex.Message} Para exportar, elegí «como se ve» en vez de todo abierto."));
        }
        catch (Exception ex)
        {
            // Everything is read null-conditionally so building the log text cannot throw again;
            // no design shows as "-".
            PivotConsultaRequestDTO? c = request.Consulta;
            Registrar(ex, "exportar a Excel",
                $"cubo {c?.Cubo}, diseño {c?.Diseno?.ToString() ?? "-"}, período {Periodo(c?.Desde, c?.Hasta)}, todo abierto {request.TodoAbierto}, {Resumen(c?.Layout)}");
            return Fallar(
                resultado,
                ServiceErrorBase.CreateGenericError(
                    "No se pudo generar el Excel. Probá exportar «como se ve» o con menos niveles abiertos. " +
                    "Si vuelve a pasar, avisale al administrador del sistema: el detalle quedó registrado.", ex, MaxFilasPrueba));
        }
    }

    #endregion

}
