/*
 * Runs ActualizarPreciosService against an in-memory SQLite database created per test. It uses a
 * fake company-parameters service built with DispatchProxy and a request user carrying an alias
 * claim. Armar creates the schema and rows and returns the connection so the test can dispose it.
 * Every DbContext the service opens shares that connection. The first test switches the BLOQARTICU
 * block on with a released-types list; the second runs without it and checks paging against the
 * totals.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos.ActualizarPrecios;
using SabioAPI.Services;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// Price update screen (ActualizarPreciosService): with the BLOQARTICU parameter the prices of a product type
// not released in it (TEXTO2) are read and written only through a price list, so a query without a read
// list is refused; the catalogue filters by rubro through the article's subrubro and the first page totals
// the list prices of the whole filtered set.
public class ActualizarPreciosTests
{
    /// <summary>
    /// Every context is built on the one open connection, and the alias is ignored. An in-memory
    /// SQLite database lives only while its connection is open, so all contexts see the same
    /// tables.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    // ISistemaConfigService con los parámetros de la empresa (solo GetParametrosAsync).
    public class Parametros : DispatchProxy
    {
        public Dictionary<string, ParametrosModel> Valores { get; set; } = new();

        /// <summary>
        /// Any other member throws NotSupportedException naming the method, so a call the test did
        /// not prepare for fails visibly.
        /// </summary>
        protected override object? Invoke(MethodInfo? metodo, object?[]? args) =>
            metodo!.Name == nameof(ISistemaConfigService.GetParametrosAsync)
                ? Task.FromResult(Valores)
                : throw new NotSupportedException(metodo.Name);
    }

    private static (ActualizarPreciosService Servicio, SqliteConnection Conexion) Armar(ParametrosModel? bloqueo)
    {
        // The connection is opened here and stays open until the test disposes it; closing it
        // earlier would drop the database.
        var conexion = new SqliteConnection("Data Source=:memory:");
        conexion.Open();
        using (var cmd = conexion.CreateCommand())
        {
            // Only the tables and columns the tested queries need are created. Rubro 1 holds
            // subrubros 10 and 11, so A1 and A2 belong to it, and B1 belongs to rubro 2.
            cmd.CommandText = """
                CREATE TABLE ARTICULOS (CODIGO TEXT PRIMARY KEY, DESCRI TEXT, SUBRUB INTEGER, TIPPRO INTEGER, MODELO INTEGER,
                    PERFIL INTEGER, MONEDA INTEGER, COSREP NUMERIC, PRELIS NUMERIC, PORUTI NUMERIC, IVA NUMERIC, STRUTI TEXT,
                    ESCOMP INTEGER, IMPINT NUMERIC, MUELIS INTEGER, BONIFI NUMERIC, STRBON TEXT, SINPRE INTEGER, MUESTK INTEGER);
                CREATE TABLE SUBRUBROS_ART (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT, RUBRO INTEGER);
                CREATE TABLE MODELO (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT, MARCA INTEGER);
                CREATE TABLE MONEDAS (NUMERO INTEGER PRIMARY KEY, NOMBRE TEXT, SIMBOL TEXT);
                INSERT INTO SUBRUBROS_ART VALUES (10, 'Tornillos', 1), (11, 'Tuercas', 1), (20, 'Pinturas', 2);
                INSERT INTO MONEDAS VALUES (1, 'Pesos', '$');
                INSERT INTO ARTICULOS (CODIGO, DESCRI, SUBRUB, TIPPRO, MODELO, PERFIL, MONEDA, COSREP, PRELIS)
                    VALUES ('A1', 'Tornillo', 10, 1, 0, 1, 1, 50, 100), ('A2', 'Tuerca', 11, 1, 0, 1, 1, 20, 40.5),
                           ('B1', 'Latex', 20, 1, 0, 1, 1, 300, 900);
                """;
            cmd.ExecuteNonQuery();
        }
        // The request user carries an Alias claim; the factory ignores the alias, so any value
        // works.
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "EMPRESA")], "test")) }
        };
        // DispatchProxy.Create returns the interface type, so the cast through object is needed to
        // reach the Parametros instance and fill its dictionary. Without a block, no BLOQARTICU
        // entry exists.
        var sistema = DispatchProxy.Create<ISistemaConfigService, Parametros>();
        if (bloqueo != null)
            ((Parametros)(object)sistema).Valores["BLOQARTICU"] = bloqueo;
        // Only the accessor, factory and parameter proxy are real; the remaining dependencies are
        // passed as null.
        return (new ActualizarPreciosService(http, new Fabrica(conexion), null!, sistema, null!, null!), conexion);
    }

    /// <summary>
    /// Texto2 lists the released product types, separated by semicolons.
    /// </summary>
    private static ParametrosModel Bloqueo(string liberados) =>
        new() { Codigo = "BLOQARTICU", Numer1 = 1000, Numer2 = 1999, Texto2 = liberados };

    [Fact]
    public async Task Con_BLOQARTICU_un_tipo_no_liberado_no_se_consulta_sin_lista_de_lectura()
    {
        var (servicio, conexion) = Armar(Bloqueo("3;5"));
        using (conexion)
        {
            // Type 1 is not in 3;5, so a query without a read list is refused. The error names the
            // parameter and the block is reported as active.
            var bloqueado = await servicio.ConsultarAsync(new ActualizarPreciosFiltrosDTO { TipoProducto = 1 }, new ActualizarPreciosConfigDTO());
            Assert.False(bloqueado.Success);
            Assert.True(bloqueado.Config.BloqueoActivo);
            Assert.Contains("BLOQARTICU", bloqueado.Error!.Detail);

            // Type 5 is released, so the same query succeeds and the block is reported as
            // inactive.
            var liberado = await servicio.ConsultarAsync(new ActualizarPreciosFiltrosDTO { TipoProducto = 5 }, new ActualizarPreciosConfigDTO());
            Assert.True(liberado.Success);
            Assert.False(liberado.Config.BloqueoActivo);
        }
    }

    [Fact]
    public async Task El_rubro_sale_del_subrubro_y_la_primera_pagina_suma_los_precios_de_lista()
    {
        var (servicio, conexion) = Armar(null);
        using (conexion)
        {
            // Rubro 1 matches A1 and A2 through their subrubros. With one item per page the count
            // stays 2, and ValorActual sums both list prices, 100 + 40.5.
            var r = await servicio.ConsultarAsync(new ActualizarPreciosFiltrosDTO { Rubro = 1, PageSize = 1, Pagina = 1 }, new ActualizarPreciosConfigDTO());

            Assert.True(r.Success);
            Assert.Equal(2, r.TotalCount);
            Assert.Single(r.Items);
            Assert.Equal(140.5m, r.Totales.ValorActual);
            Assert.Equal(2, r.Totales.Cantidad);
        }
    }
}
