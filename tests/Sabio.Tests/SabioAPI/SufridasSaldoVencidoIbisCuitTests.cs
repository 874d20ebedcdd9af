/*
 * Each test builds its own PostgreSQL database with the project's schema tool, planning and
 * applying the full schema and its library, then runs a service against it. BaseAsync recreates
 * the named database, applies the schema, executes the test's seed SQL and returns a factory bound
 * to that database, so the tests share no data. Three behaviours are checked. Suffered
 * withholdings keep only type 8 vouchers. The CRM overdue balance adds overdue invoices and
 * subtracts receipts. A repeated Ibis sign-up with the same CUIT leaves a single account.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Npgsql;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Ibis;
using SabioAPI.Services;
using SabioAPI.Services.CRM;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Esquema;
using SabioAPI.Services.Ibis;
using SabioAPI.Services.Impuestos;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Sobre bases de PostgreSQL armadas por la herramienta de esquema (con su biblioteca): las retenciones sufridas
/// son sólo las de tipo 8; el saldo vencido del CRM cuenta toda factura (tipo 1, "+") y recibo (tipo 4) de
/// COMPROBANTES; un alta de Ibis repetida encuentra por su CUIT la empresa que creó la primera.
/// </summary>
[Collection("Pools de Npgsql")]
public class SufridasSaldoVencidoIbisCuitTests
{
    /// <summary>
    /// A local PostgreSQL server with these credentials is required.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";

    private sealed class Fabrica(string nombre) : ISabioDbContextFactory
    {
        /// <summary>
        /// Ignores the alias. SabioModelCustomizer replaces EF's default IModelCustomizer for these
        /// contexts.
        /// </summary>
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>()
            .UseNpgsql(Servidor + ";Database=" + nombre).ReplaceService<IModelCustomizer, SabioModelCustomizer>().Options);
    }

    private static async Task<Fabrica> BaseAsync(string nombre, string datos)
    {
        // Set before any connection opens so DateTime values follow Npgsql's legacy timestamp
        // mapping.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        await using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            await con.OpenAsync();
            // FORCE ends sessions a previous run left open, such as pooled connections, so they
            // cannot block the drop.
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {nombre} WITH (FORCE)", con).ExecuteNonQueryAsync();
            // PostgreSQL requires cloning template0 when the encoding or collation differs from
            // the default template's. The C collation compares strings byte by byte.
            await new NpgsqlCommand($"CREATE DATABASE {nombre} TEMPLATE template0 ENCODING 'UTF8' LC_COLLATE 'C' LC_CTYPE 'C'", con).ExecuteNonQueryAsync();
        }
        await using (var cn = new NpgsqlConnection(Servidor + ";Database=" + nombre))
        {
            await cn.OpenAsync();
            // Plans the changes from the empty database to the full schema from
            // EsquemaPostgres.Armar and applies them. The library is applied afterwards, once the
            // tables exist.
            await PuestaAlDiaPostgres.AplicarAsync(cn, await PuestaAlDiaPostgres.PlanAsync(cn, EsquemaPostgres.Armar(), default), default);
            await PuestaAlDiaPostgres.AplicarBibliotecaAsync(cn, default);
            // The seed SQL runs last, on the fully built schema.
            await new NpgsqlCommand(datos, cn).ExecuteNonQueryAsync();
        }
        return new Fabrica(nombre);
    }

    /// <summary>
    /// A new accessor on each call, carrying only the Alias and UserId claims.
    /// </summary>
    private static HttpContextAccessor Sesion() => new()
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo"), new Claim("UserId", "1")], "test")) }
    };

    [Fact]
    public async Task Las_retenciones_sufridas_son_solo_las_de_tipo_8()
    {
        // Setting session_replication_role to replica skips triggers, including foreign key
        // checks, so rows can be inserted without the records they reference.
        var fabrica = await BaseAsync("sabio_test_tax_sufridas", @"SET session_replication_role = replica;
            INSERT INTO comprobantes (codigo, descri, tipo, signo, afesal, afestk, sigstk, libiva, deducc, tipcue, detall, aplica, forpag, tipnum)
                SELECT c, c, t, '+', 0, 0, ' ', 0, 0, 1, 1, 1, 1, 1 FROM (VALUES ('RIV', 7), ('RSI', 8)) v(c, t);
            INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, numtit, moneda) VALUES
                (1, 1, CURRENT_DATE, 'OPA', '0001-00000031', 5, 1, 10000, 5, 1), (2, 1, CURRENT_DATE, 'REC', '0001-00000007', 6, 1, 5000, 6, 1);
            INSERT INTO detretenciones (numint, asient, reglon, compro, total, numero, fecha) VALUES (1, 1, 1, 'RIV', 210, '0001-101', CURRENT_DATE), (2, 2, 1, 'RSI', 100, '0009-1', CURRENT_DATE);");
        var servicio = new ImpuestosService(fabrica, Sesion(), new RetencionesConsultaService(fabrica, Sesion()), null!, null!, null!, null!, null!);

        // The window from yesterday to today includes the rows dated CURRENT_DATE.
        var sufridas = await servicio.SufridasAsync(DateTime.Today.AddDays(-1), DateTime.Today);

        // RIV is type 7 and is left out, so only the RSI row (type 8, 100) is listed and totalled.
        Assert.Equal((2, 100m), (Assert.Single(sufridas.Filas).Numint, sufridas.Total));
    }

    [Fact]
    public async Task El_saldo_vencido_cuenta_las_facturas_y_recibos_de_comprobantes()
    {
        // Due dates are 3 to 5 days in the past, so every document is overdue.
        var fabrica = await BaseAsync("sabio_test_tax_vencido", @"SET session_replication_role = replica;
            INSERT INTO cuentas (numint, tipo, numero, nombre, regiva, vended, permiso) VALUES (1, 1, 1, 'Cliente Uno SA', 1, 0, 0);
            INSERT INTO comprobantes (codigo, descri, tipo, signo, afesal, afestk, sigstk, libiva, deducc, tipcue, detall, aplica, forpag, tipnum)
                SELECT c, c, t, s, 1, 0, ' ', 0, 0, 1, 1, 1, 1, 1 FROM (VALUES ('FAA', 1, '+'), ('FAC', 1, '+'), ('REC', 4, '-'), ('PRS', 6, '+')) v(c, t, s);
            INSERT INTO movcontables (asient, unineg, fecha, compro, nrocom, ctacte, forpag, total, numtit, moneda, fecven)
                SELECT a, 1, CURRENT_DATE - 10, c, '0001-1', 1, 2, t, 1, 1, CURRENT_DATE - d FROM (VALUES (1, 'FAA', 1500, 5), (2, 'FAC', 500, 3), (3, 'REC', 300, 4), (4, 'PRS', 900, 4)) v(a, c, t, d);");
        // The cobros service double answers ObtenerComprobantesPendientesAsync with an empty list.
        var servicio = new CrmCobrosService(fabrica, new MercadoPagoConexiones(fabrica, null!, null!, null!),
            null!, null!, null!, null!, null!, null!, null!, null!, new CrmFacturacion(null!, null!, ContabilidadAsientosTests.Doble<ICobrosPagosService>.Con(new()
            { ["ObtenerComprobantesPendientesAsync"] = _ => Task.FromResult(new List<ComprobantePendienteAplicacionDTO>()) }), null!, null!), null!, null!, null!, null!, null!, null!);

        // FAA 1500 and FAC 500 are added, REC 300 is subtracted, and PRS (type 6) is ignored: 1500
        // + 500 - 300 = 1700.
        Assert.Equal(1700m, (await servicio.SaldoAsync("demo", 1)).Vencido);
    }

    [Fact]
    public async Task Un_alta_de_ibis_repetida_encuentra_la_empresa_por_su_cuit()
    {
        // Seeds reference rows before any sign-up: a chart-of-accounts entry, a client account
        // type and a CRM relation type.
        var fabrica = await BaseAsync("sabio_test_tax_ibis", @"
            INSERT INTO plancuentas (cuenta, descri, habili, moneda) VALUES ('1101', 'Deudores por ventas', 1, NULL);
            INSERT INTO tipocuenta (numero, nombre, esdeud, cuenta) VALUES (1, 'Clientes', 1, NULL);
            INSERT INTO crm_tipo_relaciones (numero, nombre) VALUES (1, 'Soporte');");
        var servicio = new IbisCuentasService(fabrica, new PkSequenceService(), new ConfigurationBuilder().Build(), null!,
            new CRMTicketsService(fabrica, Sesion(), null!, null!, null, null));
        var pedido = new IbisRegistroDTO { Nombre = "Laura Díaz", Mail = "laura.diaz@example.com", Cuit = "27123456780", Rol = "dueno" };

        // Both sign-ups with the same data answer 202, so the repeat neither fails nor changes the
        // answer.
        Assert.Equal(202, (await servicio.RegistrarAsync(pedido, "", default)).Estado);
        Assert.Equal(202, (await servicio.RegistrarAsync(pedido, "", default)).Estado);

        // Fabrica ignores the alias, so this opens the same test database.
        await using var db = fabrica.CreateDbContext("seldetia");
        // The CUIT is stored with hyphens inserted, and only one account carries it after two
        // sign-ups.
        Assert.Equal(1, await db.Cuentas.CountAsync(c => c.Cuit == "27-12345678-0"));
    }
}
