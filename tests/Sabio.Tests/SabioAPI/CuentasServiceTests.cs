/*
 * Checks the next number offered for a new account. It builds the model's tables on in-memory
 * SQLite, loads three accounts of two types, and asks CuentasService for the next number of a
 * type.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// ABM de cuentas (CuentasService) sobre SQLite en memoria: el número sugerido para una cuenta nueva.
public class CuentasServiceTests
{
    /// <summary>
    /// Every context shares the one open connection, which keeps the in-memory database alive
    /// between contexts.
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
            // EnsureCreated builds every table of the model on the empty in-memory database.
            db.Database.EnsureCreated();
            // Type 1 holds numbers 457 and 12; type 2 holds 900.
            db.Cuentas.AddRange(new CuentasModel { Numint = 1, Tipo = 1, Numero = 457, Nombre = "Cliente" },
                new CuentasModel { Numint = 2, Tipo = 1, Numero = 12, Nombre = "Otro cliente" },
                new CuentasModel { Numint = 3, Tipo = 2, Numero = 900, Nombre = "Proveedor" });
            await db.SaveChangesAsync();
        }
        var usuario = new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo")])) } };
        // Only the user accessor and the factory are real; the call tested here runs with the rest
        // null.
        var servicio = new CuentasService(usuario, fabrica, null!, null!, null!, null!, null!, null!, null!, null!);

        // The highest number of type 1 is 457, giving 458; type 2's 900 is not considered.
        Assert.Equal(458, await servicio.ObtenerProximoNumeroABMAsync(1));
        // Type 3 has no accounts, so numbering starts at 1.
        Assert.Equal(1, await servicio.ObtenerProximoNumeroABMAsync(3));
    }
}
