/*
 * Tests CuentasService. The next-number suggestion runs on in-memory SQLite seeded with three
 * accounts. Registration runs on a PostgreSQL database from
 * AutoasientoOrdenConciliacionTests.BaseAsync, with eight registrations started concurrently.
 * Dependencies that these paths don't use are passed as null!.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cuentas;
using SabioAPI.Services;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// ABM de cuentas (CuentasService) sobre SQLite en memoria: el número sugerido para una cuenta nueva;
// sobre PostgreSQL, altas a la vez con números distintos.
[Collection("Pools de Npgsql")]
public class CuentasServiceTests
{
    /// <summary>
    /// All contexts share one open connection. An in-memory SQLite database exists only while its
    /// connection stays open, so every context sees the same data.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public Contexto CreateDbContext(string alias) => new(new DbContextOptionsBuilder<Contexto>().UseSqlite(conexion).Options);
    }

    [Fact]
    public async Task El_proximo_numero_es_el_mayor_del_tipo_mas_uno_y_un_tipo_sin_cuentas_empieza_en_uno()
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        var fabrica = new Fabrica(conexion);
        await using (var db = fabrica.CreateDbContext("demo"))
        {
            // EnsureCreated builds the tables from the EF model, since no migration runs here.
            db.Database.EnsureCreated();
            // Type 1 has numbers 457 and 12, so the next number is 457 + 1 = 458. Type 3 has no
            // accounts, so it starts at 1.
            db.Cuentas.AddRange(new CuentasModel { Numint = 1, Tipo = 1, Numero = 457, Nombre = "Cliente" },
                new CuentasModel { Numint = 2, Tipo = 1, Numero = 12, Nombre = "Otro cliente" },
                new CuentasModel { Numint = 3, Tipo = 2, Numero = 900, Nombre = "Proveedor" });
            await db.SaveChangesAsync();
        }
        var usuario = new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")])) } };
        var servicio = new CuentasService(usuario, fabrica, null!, null!, null!, null!, null!, null!, null!, null!);

        Assert.Equal(458, await servicio.ObtenerProximoNumeroABMAsync(1));
        Assert.Equal(1, await servicio.ObtenerProximoNumeroABMAsync(3));
    }

    [Fact]
    public async Task Altas_a_la_vez_toman_numeros_distintos()
    {
        // Called without seed SQL, so type 1 starts with no accounts.
        var fabrica = await AutoasientoOrdenConciliacionTests.BaseAsync("sabio_test_cuentas_altas");
        var servicio = new CuentasService(AutoasientoOrdenConciliacionTests.ConAlias(), fabrica, null!, ContabilidadAsientosTests.Doble<ICacheService>.Con(new()),
            ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new()), null!, null!, null!, null!, null!);

        // The eight registrations run concurrently, all for type 1.
        var respuestas = await Task.WhenAll(Enumerable.Range(1, 8).Select(i => servicio.RegistrarCuentaAsync(new CuentaDTO { TIPO = 1, NOMBRE = "Cliente " + i })));

        Assert.All(respuestas, r => Assert.True(r.Success, r.Error?.Detail));
        await using var db = fabrica.CreateDbContext("demo");
        // The numbers must be exactly 1 through 8, with no duplicates and no gaps. A null Numero
        // maps to 0, which would make the comparison fail.
        Assert.Equal(Enumerable.Range(1, 8), (await db.Cuentas.Select(c => c.Numero ?? 0).ToListAsync()).Order());
    }
}
