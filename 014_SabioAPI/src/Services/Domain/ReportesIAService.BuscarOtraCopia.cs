/*
 * Reads the catalogs that describe one request type from the database and assembles them into a
 * single in-memory candidate bundle. The catalogs are systems, folder routes by branch, sections,
 * subsections, fields and visible use cases. Every query runs in order on one short-lived context
 * and is read-only. The route dictionary loaded early is reused later to give each use case a
 * branch label. An optional alias lookup can add one more use case to the bundle.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.Domain;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
namespace SabioAPI.Services.Domain;
public sealed partial class ReportesIAService:
    ServiceErrorBase,
    IReportesIAService
{
    /// <summary>
    /// The pedido value matches TipoPedido on sections, subsections and fields. The alias value
    /// only triggers the extra lookup, permitirLegal widens the allowed-number list, and ct is
    /// passed to every query.
    /// </summary>
    public async Task<BuscarInformeBaseResultadoDTO?>
        BuscarInformeBaseAsync
    (
        string pedido,
        string? alias,
        bool permitirLegal,
        CancellationToken ct
    )
    {
        var dto = new BuscarInformeBaseResultadoDTO();
        // The context is created here rather than injected, and await using disposes it when the
        // method ends, so every query below must finish before the return.
        await using var ctx = new SabioDbContext.SabioDbContext();
        var sistemas = await ctx
            .PostgreSQLUseCaseSistema
            .AsNoTracking()
            .Select(x => new
            {
                Codigo = x.CodigoUseCaseSistema,
                Descripcion = x.DescripcionUseCaseSistema
            })
            .ToListAsync(ct)
            ;
        // ToDictionaryAsync throws if two rows share the same CodigoRama or if one has a null key.
        // Keys are stored exactly as read, without trimming.
        var rutas = await ctx
            .PostgreSQLUseCaseSistemaRutas
            .AsNoTracking()
            .Select(x => new
            {
                Rama = x.CodigoRama,
                Ruta = x.RutaCarpeta
            })
            .ToDictionaryAsync
            (
                x => x.Rama,
                x => x.Ruta,
                ct
            )
            ;
        // Only sections are ordered by number. Subsections and fields keep whatever order the
        // database returns.
        var secciones = await ctx
            .PostgreSQLPedidoSecciones
            .AsNoTracking()
            .Where(x => x.TipoPedido == pedido)
            .Select(x => new
            {
                x.NumeroPedidoSeccion,
                x.NombrePedidoSeccion,
                x.CambioPedidoSeccion
            })
            .OrderBy(x => x.NumeroPedidoSeccion)
            .ToListAsync(ct)
            ;
        var subsecciones =
            await ctx
                .PostgreSQLPedidoSubsecciones
                .AsNoTracking()
                .Where(x => x.TipoPedido == pedido)
                .Select(x => new
                {
                    x.NumeroPedidoSeccion,
                    x.NumeroPedidoSubseccion,
                    x.NombrePedidoSubseccion,
                    x.CambioPedidoSubseccion
                })
                .ToListAsync(ct)
            ;
        // Obligatorio may be null here. It becomes false when the field DTO is built below.
        var campos = await ctx
            .PostgreSQLPedidoSeccionesCampos
            .AsNoTracking()
            .Where(x => x.TipoPedido == pedido)
            .Select(x => new
            {
                x.NumeroPedidoSeccion,
                x.NumeroPedidoSubseccion,
                x.NumeroPedidoSeccionCampo,
                x.DatoAPedirPedidoSeccionCampo,
                x.DatoAMostrarPedidoSeccionCampo,
                x.CambioPedidoSeccionCampo,
                x.NombreUseCaseSistema,
                Obligatorio = x.Obligatorio,
                x.UseCasesPedidoSeccionCampo
            })
            .ToListAsync(ct)
            ;
        // Only rows whose hidden flag is exactly false pass this filter; rows with a null flag are
        // left out. As a result, Oculta is false for every row in this list.
        var useCases =
            await ctx
                .PostgreSQLUseCases
                .AsNoTracking()
                .Where(x => x.OcultoMenuUseCases == false)
                .Select(x => new
                {
                    Numero = x.NumeroUseCases,
                    Rama = x.CodigoRamaUseCases,
                    Permiso = x.AccesoPolicyUseCases,
                    Legal = x.AprobacionLegalUseCases,
                    Alias = x.AliasUseCases,
                    Codigo = x.CodigoUseCases,
                    Label = x.LabelMenuUseCases,
                    Oculta = x.OcultoMenuUseCases
                })
                .OrderBy(x => x.Numero)
                .ToListAsync(ct)
            ;
        // Everything below is built in memory from the lists already loaded. No further query runs
        // until the alias lookup.
        var bundle = new InformeBaseCandidatoDTO
        {
            Sistemas = sistemas
                .Select
                (
                    s => new
                        CatalogoUseCaseSistemaDTO
                        {
                            Codigo = s.Codigo,
                            Descripcion = s.Descripcion
                        }
                )
                .ToList()
                ,
            Carpetas = rutas
                .Select
                (
                    r => new
                        CarpetaUseCaseInfoDTO
                        {
                            Rama = r.Key,
                            Ruta = r.Value
                        }
                )
                .ToList()
                ,
            Secciones = secciones
                .Select
                (
                    s => new
                        InformePedidoSeccionDTO
                        {
                            Numero = s.NumeroPedidoSeccion,
                            Nombre = s.NombrePedidoSeccion,
                            Cambio = s.CambioPedidoSeccion
                        }
                )
                .ToList()
                ,
            Subsecciones = subsecciones
                .Select
                (
                    ss => new
                        InformePedidoSubseccionDTO
                        {
                            SeccionNumero = ss.NumeroPedidoSeccion,
                            Numero = ss.NumeroPedidoSubseccion,
                            Nombre = ss.NombrePedidoSubseccion,
                            Cambio = ss.CambioPedidoSubseccion
                        }
                )
                .ToList(),
            Campos = campos
                .Select
                (
                    c => new
                        InformePedidoCampoDTO
                        {
                            SeccionNumero = c.NumeroPedidoSeccion,
                            SubseccionNumero = c.NumeroPedidoSubseccion,
                            Numero = c.NumeroPedidoSeccionCampo,
                            DatoAPedir = c.DatoAPedirPedidoSeccionCampo,
                            DatoAMostrar = c.DatoAMostrarPedidoSeccionCampo,
                            Cambio = c.CambioPedidoSeccionCampo,
                            Sistema = c.NombreUseCaseSistema,
                            Obligatorio = c.Obligatorio.GetValueOrDefault(),
                            UseCasesSugeridos = c.UseCasesPedidoSeccionCampo
                        }
                )
                .ToList()
                ,
            UseCase = useCases
                .Select
                (
                    u => new
                        InformeBaseCandidatoDTO
                        {
                            Numero = u.Numero,
                            Nombre = u.Label ?? u.Codigo,
                            CodigoUseCase = u.Codigo,
                            Rama = u.Rama,
                            RamaLabel = rutas.GetValueOrDefault((u.Rama ?? string.Empty).Trim()) ?? u.Rama,
                            LabelMenu = u.Label ?? u.Codigo,
                            OcultoEnMenu = u.Oculta.GetValueOrDefault()
                        }
                )
                .ToList()
        };
        // If permitirLegal is false, only use cases whose Legal flag is false or null pass;
        // otherwise every visible use case passes. For example, take numbers 5 (Legal true), 2
        // (null) and 7 (false). The result is [2, 7] without permission and [2, 5, 7] with it.
        // Distinct and OrderBy then give a sorted list with no repeated numbers.
        bundle.UseCasesPermitidos = useCases.Where
        (u =>
            !permitirLegal 
                ? 
                    (u.Legal == false || u.Legal == null)
                : 
                    true
        ).Select(u=>u.Numero)
            .Distinct()
            .OrderBy(n => n)
            .ToList();
        // Takes the default value when no use case passes the filter, for example when
        // every visible use case needs legal approval and permitirLegal is false.
        bundle.UseCasesPrimero = bundle.UseCasesPermitidos.FirstOrDefault();
        // A null, empty or whitespace alias skips the extra lookup entirely.
        if(!string.IsNullOrWhiteSpace(alias))
        {
            // Unlike the list above, != true also accepts rows whose hidden flag is null. If
            // several rows share the alias, the one with the lowest number is taken.
            var candidato =
                await ctx
                    .PostgreSQLUseCases
                    .AsNoTracking()
                    .Where
                    (
                        u =>
                            u.AliasUseCases == alias
                            &&
                            u.OcultoMenuUseCases != true
                    )
                    .Select
                    (
                        u => new
                            InformeBaseCandidatoDTO
                            {
                                Numero = u.NumeroUseCases,
                                Nombre = u.LabelMenuUseCases ?? u.CodigoUseCases,
                                CodigoUseCase = u.CodigoUseCases,
                                Rama = u.CodigoRamaUseCases,
                                RamaLabel = rutas.GetValueOrDefault
                                (
                                    (u.CodigoRamaUseCases ?? string.Empty).Trim()
                                ) ?? u.CodigoRamaUseCases,
                                LabelMenu = u.LabelMenuUseCases ?? u.CodigoUseCases,
                                OcultoEnMenu = u.OcultoMenuUseCases.GetValueOrDefault()
                            }
                    )
                    .OrderBy(u => u.Numero)
                    .FirstOrDefaultAsync(ct)
                    ;
            if(candidato is not null)
            {
                // The candidate is appended after the use cases already listed. It can repeat a
                // number already in that list, because the list is not checked first.
                bundle.UseCase.Add(candidato);
            }
        }
        return dto;
    }
}
