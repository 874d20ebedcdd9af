/*
 * Tests truck weighing with BalanzaService on a PostgreSQL database that holds only the PESAJES
 * table and is rebuilt for every test. The sequence double always returns 40, so the first tare
 * becomes weighing 40. The gross weight is then recorded against it, and the weighing stays
 * pending until a delivery note is linked. After that link, a second link and any further gross
 * weight are refused, as is a gross weight below the tare.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Balanza;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using Contexto = SabioDbContext.SabioDbContext;
using static Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

// Truck weighing (BalanzaService) on PostgreSQL (pg_ctlcluster 15 main start): tare first, gross on the way back,
// then the delivery note is linked once.
public class BalanzaTests
{
    /// <summary>
    /// The test drops and recreates its database on this local server.
    /// </summary>
    private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
    private const string Cadena = Servidor + ";Database=sabio_test_balanza";

    /// <summary>
    /// Each call opens a new context on the test database, and the factory hands out one of these
    /// per service call.
    /// </summary>
    private static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);

    private sealed class Fabrica : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => Nuevo();
    }

    /// <summary>
    /// Each call gives a clean database, so the tests do not depend on one another.
    /// </summary>
    private static BalanzaService Servicio()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var con = new NpgsqlConnection(Servidor + ";Database=postgres"))
        {
            con.Open();
            new NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_balanza WITH (FORCE)", con).ExecuteNonQuery();
            new NpgsqlCommand("CREATE DATABASE sabio_test_balanza", con).ExecuteNonQuery();
        }
        // Pooled connections to the dropped database are discarded before the new one is used.
        NpgsqlConnection.ClearAllPools();
        using (var db = Nuevo())
        {
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // Only the PESAJES statement is run. The trailing space keeps longer names that
                // start with PESAJES from matching.
                if (s.StartsWith("CREATE TABLE \"PESAJES\" "))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
        }
        var usuario = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "test"), new Claim("UserId", "7") }, "test")) }
        };
        // The next number is always 40, which is why the tests look up weighing 40.
        var numeros = Doble<IPkSequenceService>.Con(new() { ["GetNextByNameAsync"] = _ => Task.FromResult(40) });
        return new BalanzaService(usuario, new Fabrica(), numeros, Doble<IUseCaseEventLogService>.Con(new()));
    }

    [Fact]
    public async Task El_pesaje_graba_tara_y_bruto_y_queda_pendiente_hasta_el_remito()
    {
        var servicio = Servicio();

        // The padded Codart is stored trimmed, and LugarCarga comes back later as Lugcar.
        var tara = await servicio.GrabarTaraAsync(new GrabarTaraRequest { Vehiculo = 1, Cuenta = 5, Codart = " ARENA ", Tara = 3000m, LugarCarga = 2 });
        // A gross weight of 9500 is above the 3000 tare, so it is accepted.
        var bruto = await servicio.GrabarBrutoAsync(40, new GrabarBrutoRequest { Bruto = 9500m, Obra = 8 });

        Assert.True(bruto.Success);
        Assert.Equal("ARENA", tara.Pesaje.Codart);
        Assert.Equal(2, bruto.Pesaje.Lugcar);
        Assert.Equal(9500m, bruto.Pesaje.Bruto);
        // With a gross weight but no delivery note, weighing 40 is the only pending one.
        Assert.Equal(40, Assert.Single((await servicio.ObtenerPendientesAsync()).Pesajes).Numint);

        await servicio.VincularRemitoAsync(40, new VincularRemitoRequest { Numrem = 77 });
        // Linking delivery note 77 removes the weighing from the pending list.
        Assert.Empty((await servicio.ObtenerPendientesAsync()).Pesajes);
    }

    [Fact]
    public async Task El_bruto_debe_superar_la_tara_y_el_remito_no_se_pisa()
    {
        var servicio = Servicio();
        await servicio.GrabarTaraAsync(new GrabarTaraRequest { Vehiculo = 1, Cuenta = 5, Codart = "ARENA", Tara = 3000m });

        // A gross weight of 2500 is below the 3000 tare, so it is rejected.
        Assert.False((await servicio.GrabarBrutoAsync(40, new GrabarBrutoRequest { Bruto = 2500m })).Success);
        Assert.True((await servicio.VincularRemitoAsync(40, new VincularRemitoRequest { Numrem = 77 })).Success);
        // The weighing already has note 77, so linking 78 is refused.
        Assert.False((await servicio.VincularRemitoAsync(40, new VincularRemitoRequest { Numrem = 78 })).Success);
        // Once a note is linked, the gross weight is refused even though 9000 exceeds the tare.
        Assert.False((await servicio.GrabarBrutoAsync(40, new GrabarBrutoRequest { Bruto = 9000m })).Success);
    }
}
