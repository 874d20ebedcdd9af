/*
 * Runs the voucher detail and history paths end to end against a PostgreSQL database that
 * Base.BaseAsync builds for each test. Every test uses its own database name, and any extra SQL
 * rows go on top of base rows such as entry 9001. Consulta and Acciones put the real services
 * together over that factory, with DispatchProxy doubles from ContabilidadAsientosTests answering
 * only the calls the tests map. The detail is reached in two ways: from a row returned by
 * ConsultarAsync, and through FlujoComprobanteTool, which gets only a number and a voucher code
 * and must work out the rest. The history tests call ObtenerAplicacionesAsync on both the
 * accounting and the non-accounting tables.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.UseCases;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.Services;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Base = Sabio.Tests.SabioAPI.VistasComprobantesContablesTests;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// El detalle de un comprobante (ConsultaComprobantesService.ObtenerDetalleAsync) con la tabla que traen las filas de la
/// consulta (MOVCONTABLES): desde la consulta y desde la tool flujo_comprobante, que lo busca por número y no manda Tipcom.
/// </summary>
[Collection("Pools de Npgsql")]
public class ConsultaComprobanteDetalleTests
{
    /// <summary>
    /// Each call builds a new MemoryCache, so no cached value carries over between tests;
    /// GetParametrosAsync answers an empty parameter map and PkSequenceService is the real one.
    /// </summary>
    private static ConsultaComprobantesService Consulta(ISabioDbContextFactory fabrica) => new(fabrica, Base.Usuario,
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>()) }),
        new PkSequenceService(), ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()), new CacheService(new MemoryCache(new MemoryCacheOptions())));

    /// <summary>
    /// TrazabilidadComprobantesService is real here, on the same factory and user; the other
    /// dependencies are proxies whose unmapped methods return defaults.
    /// </summary>
    private static ConsultaComprobantesAccionesService Acciones(ISabioDbContextFactory fabrica) => new(fabrica, Base.Usuario,
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()), ContabilidadAsientosTests.Doble<IComprobantesBorradoCascadaService>.Con(new()),
        ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()), ContabilidadAsientosTests.Doble<IReportesConDbContextService>.Con(new()),
        ContabilidadAsientosTests.Doble<ICaeWslspAjusteService>.Con(new()), new TrazabilidadComprobantesService(fabrica, Base.Usuario),
        ContabilidadAsientosTests.Doble<IArchivoTemporalService>.Con(new()));

    [Fact]
    public async Task El_detalle_de_una_fila_de_la_consulta_trae_su_cabecera_y_sus_renglones()
    {
        // An empty extra-SQL string leaves only the base rows, which already include entry 9001.
        var consulta = Consulta(await Base.BaseAsync("sabio_test_detalle_consulta", ""));
        // Single throws unless the first page of up to 20 rows, filtered to the whole year and
        // TablaGrupo 1, holds exactly one row for entry 9001.
        var fila = (await consulta.ConsultarAsync(new ConsultaComprobantesFiltrosDTO
        {
            FechaDesde = new DateTime(2026, 1, 1), FechaHasta = new DateTime(2026, 12, 31), TablaGrupo = 1, Pagina = 1, PageSize = 20,
        }, "test")).Items.Single(i => i.Asient == 9001);

        // The request is copied from the row the query returned, so Tabla and Tipcom come from the
        // query itself; a null Aplica is sent as 0.
        var detalle = await consulta.ObtenerDetalleAsync(new ComprobanteDetalleRequestDTO
            { Asient = fila.Asient, Tabla = fila.Tabla, Aplica = fila.Aplica ?? 0, Ctacte = fila.Ctacte, Tipcom = fila.Tipcom }, "test");

        Assert.Equal("000100000101A", detalle?.Cabecera.Nrocom);
        // Assert.Equal on sequences compares in order, so the lines must come back A001 then A002,
        // with quantities 3 and 2.
        Assert.Equal([("A001", 3m), ("A002", 2m)], detalle!.Renglones.Select(r => (r.Codigo, r.Cantidad)));
    }

    [Fact]
    public async Task La_tool_flujo_comprobante_halla_por_numero_el_comprobante_con_sus_renglones()
    {
        var fabrica = await Base.BaseAsync("sabio_test_detalle_flujo", "");
        // ListGrantedAsync answers an empty list of granted use cases and the actions service is a
        // proxy with default answers, while the query and traceability services run on the real
        // database.
        var tool = new FlujoComprobanteTool(Consulta(fabrica), ContabilidadAsientosTests.Doble<IConsultaComprobantesAccionesService>.Con(new()),
            new TrazabilidadComprobantesService(fabrica, Base.Usuario),
            ContabilidadAsientosTests.Doble<IUseCaseCatalog>.Con(new() { ["ListGrantedAsync"] = _ => Task.FromResult<IReadOnlyList<UseCaseEntry>>([]) }));

        // The arguments carry only the number and the voucher code, with no Tipcom; the principal
        // has company scope, the second context argument is null and the set is empty.
        var r = await tool.ExecuteAsync(JsonDocument.Parse("""{"numero":"101","compro":"FAA"}""").RootElement,
            new ToolExecutionContext(new AgentPrincipal("test", "usuario", "0") { Alcance = AgentDataScope.Empresa }, null!, new HashSet<string>()), default);

        // The tool's own content is used as the failure message, so a failed lookup shows what the
        // tool reported.
        Assert.False(r.IsError, r.ModelContent);
        // The heading must show the full number found from the short number that was given.
        Assert.StartsWith("## Circuito de FAA 000100000101A", r.ModelContent);
        Assert.Contains("- A002 Articulo A002", r.ModelContent);
    }

    [Fact]
    public async Task La_tool_flujo_comprobante_escribe_el_recorrido_de_una_factura_con_el_recibo_despues()
    {
        // The extra rows add receipt 9003 for 500 and an application row with 9003 as origin and
        // 9001 as destination.
        var fabrica = await Base.BaseAsync("sabio_test_recorrido_x", @"
            INSERT INTO asientos (numero, fecha, concep, asidep, deposi, respon, unineg, presup, compro) VALUES (9003, '2026-12-10', 'REC', 1, 1, 1, 1, 0, 'REC');
            INSERT INTO movcontables (asient, unineg, fecha, fecven, compro, nrocom, ctacte, numtit, forpag, moneda, lispre, tasa, total) VALUES
                (9003, 1, '2026-12-10', '2026-12-10', 'REC', '000100000050X', 1, 1, 1, 1, 1, 1, 500);
            INSERT INTO detaplicaciones (origen, destin, monto) VALUES (9003, 9001, 500);");
        var tool = new FlujoComprobanteTool(Consulta(fabrica), ContabilidadAsientosTests.Doble<IConsultaComprobantesAccionesService>.Con(new()),
            new TrazabilidadComprobantesService(fabrica, Base.Usuario),
            ContabilidadAsientosTests.Doble<IUseCaseCatalog>.Con(new() { ["ListGrantedAsync"] = _ => Task.FromResult<IReadOnlyList<UseCaseEntry>>([]) }));

        var r = await tool.ExecuteAsync(JsonDocument.Parse("""{"numero":"101","compro":"FAA"}""").RootElement,
            new ToolExecutionContext(new AgentPrincipal("test", "usuario", "0") { Alcance = AgentDataScope.Empresa }, null!, new HashSet<string>()), default);

        // The consulted invoice opens the path and the receipt applied to it is listed after it;
        // the link line reads from destination 9001 to origin 9003, the reverse of the row's
        // column order.
        Assert.Contains("### Recorrido\n- [consultado] FAA 000100000101A", r.ModelContent);
        Assert.Contains("- [después] REC 000100000050X", r.ModelContent);
        Assert.Contains("- 9001 → 9003 (cobrado", r.ModelContent);
    }

    [Fact]
    public async Task El_historial_de_una_factura_trae_el_recibo_que_se_le_aplico()
    {
        var fabrica = await Base.BaseAsync("sabio_test_aplic_historial", @"
            INSERT INTO asientos (numero, fecha, concep, asidep, deposi, respon, unineg, presup, compro) VALUES (9003, '2026-12-10', 'REC', 1, 1, 1, 1, 0, 'REC');
            INSERT INTO movcontables (asient, unineg, fecha, fecven, compro, nrocom, ctacte, numtit, forpag, moneda, lispre, tasa, total) VALUES
                (9003, 1, '2026-12-10', '2026-12-10', 'REC', '000100000050X', 1, 1, 1, 1, 1, 1, 500);
            INSERT INTO detaplicaciones (origen, destin, monto) VALUES (9003, 9001, 500);");
        // Same rows as the previous test, but this time read through the actions service for entry
        // 9001 in MOVCONTABLES instead of through the tool.
        var historial = await Acciones(fabrica).ObtenerAplicacionesAsync(9001, "MOVCONTABLES", "test");

        Assert.True(historial.Success, historial.Error);
        // The receipt must appear as a step whose amount is the 500 from its application row.
        Assert.Contains(historial.Pasos, p => p.Asient == 9003 && p.Compro == "REC" && p.Importe == 500m);
    }

    [Fact]
    public async Task El_historial_de_un_pedido_trae_su_cabecera_y_los_comprobantes_que_lo_tomaron()
    {
        var fabrica = await Base.BaseAsync("sabio_test_movcomproc_pedido", @"
            INSERT INTO movnocontables (numint, compro, nrocom, fecha, ctacte, respon, deposi, total) VALUES
                (2, 'PED', '000100000002X', '2026-11-30', 1, 1, 1, 968), (3, 'REM', '000100000003X', '2026-12-01', 1, 1, 1, 363);
            INSERT INTO detmovnoconart (numint, numero, cantid, codart, ctrcom, cencos) VALUES
                (1, 2, 3, 'A001', 1, 1), (2, 2, 2, 'A002', 2, 1), (3, 3, 3, 'A001', 1, 1);
            INSERT INTO detconxnoconxart (asient, reglon, numint) VALUES (9001, 1, 1), (9001, 2, 2);");

        // The number passed here is the order's internal number in MOVNOCONTABLES, not an
        // accounting entry.
        var historial = await Acciones(fabrica).ObtenerAplicacionesAsync(2, "MOVNOCONTABLES", "test");

        Assert.True(historial.Success, historial.Error);
        // The consulted step is reported under the table name MOVCOMPROC, with the account name
        // from the base data and the order's stored total of 968.
        Assert.Contains(historial.Pasos, p => p.Tabla == "MOVCOMPROC" && p.EsConsultado && p.Compro == "PED" && p.Nombre == "Cliente Uno" && p.Total == 968m);
        Assert.Contains(historial.Pasos, p => p.Asient == 9001 && p.Compro == "FAA");
        // For the delivery note, the step's Asient holds its internal number 3.
        Assert.Contains(historial.Pasos, p => p.Asient == 3 && p.Compro == "REM");
    }
}
