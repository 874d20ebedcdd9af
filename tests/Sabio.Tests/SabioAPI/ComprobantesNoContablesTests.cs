/*
 * Tests ComprobantesNoContablesService.GrabarNoConAsync at two depths. The first three cases build
 * the service with nulls for nearly every collaborator, so they show that the account and line
 * checks return before any configuration or database read, and that the limit and disabled-account
 * checks collect all their errors. The last two seed a PostgreSQL database through
 * AutoasientoOrdenConciliacionTests.BaseAsync and wire real configuration, cache, pricing and
 * sequence services with doubles for the rest. They then save a pedido and either reopen it with
 * its images or modify a line that carries an origin link.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Npgsql;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Esquema;
using SabioDbContext;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioAPI.Services.Domain;

namespace Sabio.Tests.SabioAPI;

// Grabación de comprobantes no contables (GrabarNoConAsync): antes de leer la configuración o tocar
// la base exige una cuenta y al menos una línea con artículo; las líneas sin código se descartan.
[Collection("Pools de Npgsql")]
public class ComprobantesNoContablesTests
{
    /// <summary>
    /// Hands every context the one open in-memory Sqlite connection, which holds the tables; the
    /// alias is not used.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    /// <summary>
    /// Factory and configuration default to null, so a case that supplies neither passes only when
    /// validation stops before using them.
    /// </summary>
    private static ComprobantesNoContablesService Servicio(ISabioDbContextFactory? fabrica = null, ISistemaConfigService? sistema = null)
    {
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMP")])) }
        };
        // Arguments in order are accessor, factory, configuration and twelve further
        // collaborators, all null here.
        return new ComprobantesNoContablesService(http, fabrica!, sistema!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);
    }

    /// <summary>
    /// The code ' pe ' is padded and lower case, and each article code becomes one line with Cantid
    /// 1; the second case shows the service rewrites the code in place as 'PE'.
    /// </summary>
    private static GrabarNoConRequest Pedido(int ctacte, params string[] codigos) => new()
    {
        CodigoComprobante = " pe ",
        Cabecera = new GrabarNoConCabeceraDTO { Ctacte = ctacte, Fecha = new DateTime(2026, 3, 2) },
        Lineas = codigos.Select(c => new GrabarNoConLineaDTO { Codart = c, Cantid = 1 }).ToList()
    };

    [Fact]
    public async Task Sin_cuenta_no_graba_y_marca_el_campo_cuenta()
    {
        // Ctacte 0 counts as no account.
        var res = await Servicio().GrabarNoConAsync(Pedido(0, "A1"));
        Assert.Equal("Seleccioná una cuenta para el comprobante.", res.Error);
        Assert.Equal("cuenta", Assert.Single(res.ErroresCampos).Campo);
    }

    [Fact]
    public async Task Lineas_sin_codigo_de_articulo_cuentan_como_comprobante_vacio()
    {
        // Both codes are blank, so after discarding them no line is left and the request is
        // treated as empty.
        var request = Pedido(101, "", "  ");
        var res = await Servicio().GrabarNoConAsync(request);
        Assert.Equal("Agregá al menos un artículo al comprobante.", res.Error);
        Assert.Equal("lineas", Assert.Single(res.ErroresCampos).Tab);
        Assert.Equal("PE", request.CodigoComprobante);
    }

    [Fact]
    public async Task Valida_monto_limite_y_cuenta_deshabilitada_antes_de_grabar()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // Account 101 has HABILI 1 and CAUSA 'MOROSO'; the expected error below shows HABILI 1
            // is read as disabled and the cause is appended.
            cmd.CommandText = "CREATE TABLE CUENTAS (NUMINT INTEGER PRIMARY KEY, HABILI INTEGER, CAUSA TEXT); INSERT INTO CUENTAS VALUES (101, 1, 'MOROSO');";
            cmd.ExecuteNonQuery();
        }
        // Only the two configuration calls on this path are answered: a limit of 100 with zero
        // amounts accepted, and no parameters.
        var sistema = ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()
        {
            ["GetConfigComprobanteNoContableAsync"] = _ => Task.FromResult(new ComprobanteNoContableConfigDTO { MontoLimite = 100, AceptaMontoCero = true }),
            ["GetParametrosAsync"] = _ => Task.FromResult(new Dictionary<string, ParametrosModel>())
        });
        var request = Pedido(101, "A1");
        // 150 exceeds the 100 limit.
        request.Cabecera.Total = 150;

        var res = await Servicio(new Fabrica(conexion), sistema).GrabarNoConAsync(request);

        // Both errors come back together, the limit first, so validation does not stop at the
        // first one; the expected text formats 100m with N2 under the current culture, the same
        // way the service message is expected to.
        Assert.Equal([$"El total supera el monto límite permitido ({100m:N2}).", "¡Cuenta deshabilitada! MOROSO"], res.ErroresValidacion);
        // The second field error, the account one, points at the cuenta field.
        Assert.Equal("cuenta", res.ErroresCampos[1].Campo);
    }

    // Un pedido grabado con dos imágenes (IMAGENES e IMG_MOVNOCONTA) en una base de la herramienta de esquema se reabre
    // (GET /comprobantes-nocon/grabado) con sus renglones, sus imágenes y sin error.
    [Fact]
    public async Task El_pedido_grabado_con_imagenes_se_reabre_con_ellas()
    {
        // Npgsql reads this switch when it first loads, so it must be set before any Npgsql use in
        // the process; it restores the older DateTime-to-timestamp mapping.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // session_replication_role = replica turns off triggers for the session, and with them
        // foreign key checks, so seed rows can go in without every row they reference; the rows
        // include the currency, deposit, seller, payment form, user 1, account 1, comprobante PED,
        // talonario 1 and article A1 that the pedido below uses.
        var fabrica = await AutoasientoOrdenConciliacionTests.BaseAsync("sabio_test_imagenes_x", @"SET session_replication_role = replica;
            INSERT INTO monedas (numero, nombre, codigo, simbol, esdivisa) VALUES (1, 'Pesos', 'PES', '$', 0);
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 1, 1);
            INSERT INTO ubicaciones_art (numero, nombre, codigo, deposi) VALUES (1, 'General', 'GEN', 1);
            INSERT INTO centros_costo (numero, nombre, unineg, cuenta) VALUES (1, 'General', 1, 1);
            INSERT INTO estadosnocon (numero, nombre) VALUES (0, 'Pendiente'), (1, 'Validado');
            INSERT INTO listaprecios (numero, descri, factor) VALUES (1, 'Lista 1', 1);
            INSERT INTO forpagos (numero, nombre) VALUES (1, 'Contado');
            INSERT INTO vendedores (numero, nombre, permiso) VALUES (1, 'Vendedor Uno', 0);
            INSERT INTO usuarios (numero, login, nombre, esroot, deposi, habili) VALUES (1, 'admin', 'Administrador', 1, 1, 0);
            INSERT INTO cuentas (numint, tipo, numero, nombre, cuit, regiva, vended, permiso, habili, activo) VALUES (1, 1, 100, 'Cliente Uno', '20123456786', 1, 1, 0, 0, CURRENT_DATE);
            INSERT INTO comprobantes (codigo, descri, tipo, afesal, signo, afestk, sigstk, etique, titulo, libiva, deducc, tipcue, detall, aplica, forpag, tipnum, tabla, cprstk, sigcpr, presup)
                VALUES ('PED', 'Pedido', 6, 0, '+', 0, '+', 'PED', 'PEDIDO', 3, 0, 1, 1, 1, 1, 2, 'MOVNOCONTABLES', 1, '+', 1);
            INSERT INTO talonarios (numero, nombre, boca, unineg, estilo, tipimp, nrorep, copias, diacai, concae, escaea, eslocal, eliimp, imprim, nopcop, pregun, pregu_rep, vispre)
                VALUES (1, 'Tal PED', 1, 1, 1, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0);
            INSERT INTO comproxtal (compro, talona, letra) VALUES ('PED', 1, 'X');
            CREATE SEQUENCE gen_tal1;
            INSERT INTO tipoimagenes (numero, nombre) VALUES (3, 'Fotos');
            INSERT INTO articulos (codigo, descri, subrub, tippro, modelo, perfil, unidad, tipmov, moneda, presen, iva, cosrep, prelis, ubicac, artenproces)
                VALUES ('A1', 'Tornillo', 1, 1, 1, 1, 1, 1, 1, 1, 21, 60, 100, 1, 0);");
        // UserId 1 matches the seeded usuario 1.
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "emp"), new Claim("UserId", "1")], "test")) }
        };
        // Configuration, cache, prices and sequences are real and work on the seeded base; the
        // other collaborators are doubles, and only the credit-limit and obra controls answer,
        // with results whose fields are all null.
        var cache = new CacheService(new MemoryCache(new MemoryCacheOptions()));
        var sistema = new SistemaConfigService(http, fabrica, cache, new PkSequenceService(), new ConfigurationBuilder().Build());
        var servicio = new ComprobantesNoContablesService(http, fabrica, sistema, new PreciosService(), ContabilidadAsientosTests.Doble<IStockService>.Con(new()),
            ContabilidadAsientosTests.Doble<IStockReglasService>.Con(new()), cache, ContabilidadAsientosTests.Doble<ICuentasCorrientesService>.Con(new()),
            ContabilidadAsientosTests.Doble<ITesoreriaService>.Con(new()), new PkSequenceService(), ContabilidadAsientosTests.Doble<IStockDisponibleSnapshotService>.Con(new()),
            ContabilidadAsientosTests.Doble<IAvisosPreviosGrabacionService>.Con(new() { ["ControlarLimiteCreditoAsync"] = _ => Task.FromResult(new ResultadoLimiteCredito(null, null, null)) }),
            ContabilidadAsientosTests.Doble<IObrasNoConService>.Con(new() { ["ControlarAlGrabarAsync"] = _ => Task.FromResult(new ResultadoControlObra(null, null)) }),
            null!, ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()));
        var request = Pedido(1, "A1");
        // Header fields point at the seeded seller, deposit, payment form and talonario 1.
        request.CodigoComprobante = "PED"; request.Cabecera.Vended = 1; request.Cabecera.Deposi = 1; request.Cabecera.Forpag = 1; request.Cabecera.Talonario = 1; request.Cabecera.Total = 100;
        // Two images in upload order, a.png then b.jpg.
        request.Imagenes = [new ImagenAdjuntaDTO { Base64 = "AQID", NombreArchivo = "a.png" }, new ImagenAdjuntaDTO { Base64 = "BAUG", NombreArchivo = "b.jpg" }];

        var grabado = await servicio.GrabarNoConAsync(request);
        // Reopens by the internal number returned from the save.
        var reabierto = await servicio.ObtenerComprobanteNoContableGrabadoAsync("PED", grabado.Numint);

        // The save's error text becomes the assertion message, so a failure shows why saving
        // stopped.
        Assert.True(grabado.Success, grabado.Error);
        Assert.Null(reabierto.Error);
        Assert.Single(reabierto.LineasArticulos);
        // Images are expected back named '<numint>_<position>_<original name>', position counting
        // from 1 in upload order, each with its original Base64 content; with numint 5 the first
        // would be '5_1_a.png'.
        Assert.Equal([($"{grabado.Numint}_1_a.png", "AQID"), ($"{grabado.Numint}_2_b.jpg", "BAUG")],
            reabierto.Imagenes.Select(i => (i.NombreArchivo, i.Base64)));
    }

    // Un pedido cuyo renglón trae su vínculo de origen (detconxnoconxart, ORICON 0, como lo graba el alta desde una factura)
    // no está aplicado: se sigue pudiendo modificar.
    [Fact]
    public async Task El_pedido_con_vinculo_de_origen_se_puede_modificar()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        var fabrica = await AutoasientoOrdenConciliacionTests.BaseAsync("sabio_test_nocon_modifica", @"SET session_replication_role = replica;
            INSERT INTO monedas (numero, nombre, codigo, simbol, esdivisa) VALUES (1, 'Pesos', 'PES', '$', 0);
            INSERT INTO depositos (numero, nombre, numsuc, deposi) VALUES (1, 'Central', 1, 1);
            INSERT INTO ubicaciones_art (numero, nombre, codigo, deposi) VALUES (1, 'General', 'GEN', 1);
            INSERT INTO centros_costo (numero, nombre, unineg, cuenta) VALUES (1, 'General', 1, 1);
            INSERT INTO estadosnocon (numero, nombre) VALUES (0, 'Pendiente'), (1, 'Validado');
            INSERT INTO listaprecios (numero, descri, factor) VALUES (1, 'Lista 1', 1);
            INSERT INTO forpagos (numero, nombre) VALUES (1, 'Contado');
            INSERT INTO vendedores (numero, nombre, permiso) VALUES (1, 'Vendedor Uno', 0);
            INSERT INTO usuarios (numero, login, nombre, esroot, deposi, habili) VALUES (1, 'admin', 'Administrador', 1, 1, 0);
            INSERT INTO cuentas (numint, tipo, numero, nombre, cuit, regiva, vended, permiso, habili, activo) VALUES (1, 1, 100, 'Cliente Uno', '20123456786', 1, 1, 0, 0, CURRENT_DATE);
            INSERT INTO comprobantes (codigo, descri, tipo, afesal, signo, afestk, sigstk, etique, titulo, libiva, deducc, tipcue, detall, aplica, forpag, tipnum, tabla, cprstk, sigcpr, presup)
                VALUES ('PED', 'Pedido', 6, 0, '+', 0, '+', 'PED', 'PEDIDO', 3, 0, 1, 1, 1, 1, 2, 'MOVNOCONTABLES', 1, '+', 1);
            INSERT INTO talonarios (numero, nombre, boca, unineg, estilo, tipimp, nrorep, copias, diacai, concae, escaea, eslocal, eliimp, imprim, nopcop, pregun, pregu_rep, vispre)
                VALUES (1, 'Tal PED', 1, 1, 1, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0);
            INSERT INTO comproxtal (compro, talona, letra) VALUES ('PED', 1, 'X');
            CREATE SEQUENCE gen_tal1;
            INSERT INTO articulos (codigo, descri, subrub, tippro, modelo, perfil, unidad, tipmov, moneda, presen, iva, cosrep, prelis, ubicac, artenproces)
                VALUES ('A1', 'Tornillo', 1, 1, 1, 1, 1, 1, 1, 1, 21, 60, 100, 1, 0);");
        // Unlike the images case, applies PuestaAlDiaPostgres.AplicarBibliotecaAsync to this
        // database on a separate connection before the services are built.
        await using (var cn = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Password=postgres;Database=sabio_test_nocon_modifica"))
        {
            await cn.OpenAsync();
            await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default);
        }
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "emp"), new Claim("UserId", "1"), new Claim("TipoUsuario", "0")], "test")) }
        };
        var cache = new CacheService(new MemoryCache(new MemoryCacheOptions()));
        var sistema = new SistemaConfigService(http, fabrica, cache, new PkSequenceService(), new ConfigurationBuilder().Build());
        var servicio = new ComprobantesNoContablesService(http, fabrica, sistema, new PreciosService(), ContabilidadAsientosTests.Doble<IStockService>.Con(new()),
            ContabilidadAsientosTests.Doble<IStockReglasService>.Con(new()), cache, ContabilidadAsientosTests.Doble<ICuentasCorrientesService>.Con(new()),
            ContabilidadAsientosTests.Doble<ITesoreriaService>.Con(new()), new PkSequenceService(), ContabilidadAsientosTests.Doble<IStockDisponibleSnapshotService>.Con(new()),
            ContabilidadAsientosTests.Doble<IAvisosPreviosGrabacionService>.Con(new() { ["ControlarLimiteCreditoAsync"] = _ => Task.FromResult(new ResultadoLimiteCredito(null, null, null)) }),
            ContabilidadAsientosTests.Doble<IObrasNoConService>.Con(new() { ["ControlarAlGrabarAsync"] = _ => Task.FromResult(new ResultadoControlObra(null, null)) }),
            null!, ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()));
        var request = Pedido(1, "A1");
        request.CodigoComprobante = "PED"; request.Cabecera.Vended = 1; request.Cabecera.Deposi = 1; request.Cabecera.Forpag = 1; request.Cabecera.Talonario = 1; request.Cabecera.Total = 100;
        // The first save creates the pedido; its one line's internal number is read back below.
        var grabado = await servicio.GrabarNoConAsync(request);
        Assert.True(grabado.Success, grabado.Error);
        int renglon;
        using (var db = fabrica.CreateDbContext("emp"))
        {
            // Detail rows hang from the header through Numero; SingleAsync also checks that
            // exactly one was saved.
            renglon = await db.Detmovnoconart.Where(d => d.Numero == grabado.Numint).Select(d => d.Numint).SingleAsync();
            // Replica mode is set again in this command because it runs on its own connection, and
            // it lets the link point at asiento 900, which does not exist; renglon is an int, so
            // interpolating it yields a plain number.
            await db.Database.ExecuteSqlRawAsync($"SET session_replication_role = replica; INSERT INTO detconxnoconxart (asient, reglon, numint, oricon) VALUES (900, 1, {renglon}, 0)");
        }

        var cambio = Pedido(1, "A1");
        // Cabecera.Numint makes this a modification of the saved pedido and the line Numint
        // targets the existing row; quantity goes from 1 to 3 and total from 100 to 300.
        cambio.CodigoComprobante = "PED"; cambio.Cabecera.Numint = grabado.Numint; cambio.Cabecera.Vended = 1; cambio.Cabecera.Deposi = 1; cambio.Cabecera.Forpag = 1; cambio.Cabecera.Total = 300;
        cambio.Lineas[0].Numint = renglon; cambio.Lineas[0].Cantid = 3;
        var modificado = await servicio.GrabarNoConAsync(cambio);

        // A line carrying an ORICON 0 link is not treated as applied, so the change saves without
        // error and the stored quantity becomes 3.
        Assert.Null(modificado.Error);
        using var leer = fabrica.CreateDbContext("emp");
        Assert.Equal(3m, await leer.Detmovnoconart.Where(d => d.Numint == renglon).Select(d => d.Cantid).SingleAsync());
    }
}
