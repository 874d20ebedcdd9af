/*
 * Builds one article in an in-memory SQLite database and reads its ficha through
 * ArticulosAbmService, then checks the price calculation on its own. Each ficha test calls Ficha,
 * which opens a new connection, seeds the article together with its model, subrubro, supplier
 * account, supplier row, attributes, composition and application, and returns the loaded ficha.
 * Whether the price permission is granted is the only thing that changes from one ficha test to
 * the next. The two price tests call CalcularPrecios directly, with no database behind the
 * service.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using SabioDbContext;

namespace Sabio.Tests.SabioAPI;

// ABM de artículos (ArticulosAbmService): la ficha trae marca y rubro del modelo y subrubro, los
// proveedores (con el nombre de la cuenta si la fila no lo tiene) sólo con el permiso de precios y,
// si no, oscurece los precios; los atributos llevan lo guardado o el valor por defecto. El cálculo
// de precios compone bonificaciones y utilidades, o vuelve del total a la lista.
public class ArticulosAbmTests
{
    /// <summary>
    /// Every context it creates runs on the one open connection, so the rows the seeding context
    /// saves are the rows the service's own contexts read. An in-memory SQLite database lives only
    /// while that connection stays open.
    /// </summary>
    private sealed class Fabrica(SqliteConnection conexion) : ISabioDbContextFactory
    {
        public global::SabioDbContext.SabioDbContext CreateDbContext(string alias)
            => new(new DbContextOptionsBuilder<global::SabioDbContext.SabioDbContext>().UseSqlite(conexion).Options);
    }

    private static async Task<ArticuloABMFichaDTO> Ficha(bool permisoPrecios)
    {
        using var conexion = new SqliteConnection("Data Source=:memory:");
        // The connection is disposed when Ficha returns, so each test gets a new empty database.
        conexion.Open();
        var fabrica = new Fabrica(conexion);
        using (var db = fabrica.CreateDbContext("emp"))
        {
            // EnsureCreated builds the schema from the EF model, and the raw ARTIPR insert below
            // depends on a table of that name existing afterwards.
            db.Database.EnsureCreated();
            // The article stores only model 5 and subrubro 3. The expected Marca 2 and Rubro 4
            // come from those two rows. Iva 21 and Prelis 150 give the composition header total:
            // 150 × 1.21 = 181.5.
            db.Articulos.Add(new ArticulosModel { Codigo = "A1", Descri = "Tornillo", Modelo = 5, Subrub = 3, Iva = 21, Cosrep = 100, Prelis = 150 });
            db.Modelo.Add(new ModeloModel { Numero = 5, Nombre = "M5", Marca = 2 });
            db.Subrubros_Art.Add(new Subrubros_ArtModel { Numero = 3, Nombre = "Bulonería", Rubro = 4 });
            // The supplier row has no name, so the ficha is expected to show this account's name
            // as the supplier's Nombre.
            db.Cuentas.Add(new CuentasModel { Numint = 7, Tipo = 2, Nombre = "Proveedor Uno" });
            // ARTIPR es una vista sin clave (en PostgreSQL, sobre ARTICULOS_X_PROVEEDOR): aquí, una fila a mano.
            db.Database.ExecuteSqlRaw("INSERT INTO ARTIPR (CODART, NUMERO, CODPRO, CODIGO, PRECIO) VALUES ('A1', 1, 7, 'T-1', 90)");
            // Color has a default and no saved value, and Largo has an empty default and a saved
            // "30 mm". The expected list therefore has one value of each kind, with Color first
            // and then Largo.
            db.Atributos.AddRange(
                new AtributosModel { Numero = 1, Nombre = "Color", Tipoctrl = 10, Valdef = "Negro", Activoart = true, Paquete = 1, Objeto = 1, Tipoobjeto = 1 },
                new AtributosModel { Numero = 2, Nombre = "Largo", Tipoctrl = 10, Valdef = "", Activoart = true, Paquete = 1, Objeto = 1, Tipoobjeto = 1 });
            db.Atributos_Articulos.Add(new Atributos_ArticulosModel { Codart = "A1", Atributo = 2, Valor = "30 mm", Opcion = 0 });
            db.Artcom.Add(new ArtcomModel { Ppal = "A1", Numero = 1, Acom = "B1", Cuanto = 2, Coscom = 40, Precom = 60 });
            db.Artapl.Add(new ArtaplModel { Codigo = "A1", Numero = 1 });
            // Columns the rows above leave empty get the empty value of their type (NOT NULL in the model).
            foreach (var p in db.ChangeTracker.Entries().SelectMany(e => e.Properties).Where(p => p.CurrentValue == null && !p.Metadata.IsNullable))
                p.CurrentValue = p.Metadata.ClrType == typeof(string) ? "" : Activator.CreateInstance(Nullable.GetUnderlyingType(p.Metadata.ClrType) ?? p.Metadata.ClrType);
            // This save runs after the loop, so it writes the filled-in values.
            await db.SaveChangesAsync();
        }
        // The request user carries only an Alias claim.
        var http = new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "EMP") })) }
        };
        // The permission check answers permisoPrecios, whichever permission is asked for.
        var sistema = ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["TienePermisoAsync"] = _ => Task.FromResult(permisoPrecios) });
        var servicio = new ArticulosAbmService(fabrica, http, sistema, null!, null!, ContabilidadAsientosTests.Doble<IArticulosService>.Con(new()), null!);
        var respuesta = await servicio.ObtenerFichaAsync("A1");
        // If the load fails, the assertion message carries the error detail.
        Assert.True(respuesta.Success, respuesta.Error?.Detail);
        return respuesta.Ficha;
    }

    [Fact]
    public async Task Ficha_trae_marca_rubro_proveedores_y_atributos()
    {
        var ficha = await Ficha(permisoPrecios: true);

        Assert.Equal(2, ficha.Marca);
        Assert.Equal(4, ficha.Rubro);
        var proveedor = Assert.Single(ficha.Proveedores);
        Assert.Equal("Proveedor Uno", proveedor.Nombre);
        Assert.Equal("T-1", proveedor.Codint);
        Assert.Equal(90m, proveedor.Precio);
        Assert.Equal(new[] { ("Color", "Negro"), ("Largo", "30 mm") }, ficha.Atributos.Select(a => (a.Nombre, a.Valor)));
    }

    [Fact]
    public async Task Una_aplicacion_sin_tipo_sale_con_tipo_cero_y_la_ficha_carga()
    {
        var ficha = await Ficha(permisoPrecios: true);

        Assert.Equal(0, Assert.Single(ficha.Aplicaciones).Tipo);
    }

    [Fact]
    public async Task Sin_permiso_de_precios_la_ficha_oscurece_costo_y_no_trae_proveedores()
    {
        // Without the permission, Cosrep comes back as 0 and the supplier query is not reflected
        // in the ficha.
        var ficha = await Ficha(permisoPrecios: false);

        Assert.Equal(0m, ficha.Cosrep);
        Assert.Empty(ficha.Proveedores);
    }

    [Fact]
    public async Task Sin_permiso_de_precios_la_composicion_tampoco_muestra_costo_ni_precio()
    {
        var ficha = await Ficha(permisoPrecios: false);

        Assert.Equal(new[] { "A1", "B1" }, ficha.Composicion.Select(c => c.Codigo));
        // The composition still lists A1 and B1. Only their cost, list price and total are zeroed.
        Assert.All(ficha.Composicion, c => Assert.Equal((0m, 0m, 0m), (c.Cosrep, c.Prelis, c.Total)));
    }

    [Fact]
    public async Task La_cabecera_de_la_composicion_muestra_el_precio_de_lista_y_su_total()
    {
        var cabecera = (await Ficha(permisoPrecios: true)).Composicion[0];

        Assert.Equal((150m, 181.5m), (cabecera.Prelis, cabecera.Total));
    }

    [Fact]
    public void Calculo_compone_bonificaciones_y_utilidades_desde_el_costo()
    {
        var servicio = new ArticulosAbmService(null!, null!, null!, null!, null!, null!, null!);

        // Discounts and markups compound. 100 × 0.90 × 0.95 = 85.5, so Bonifi is 14.5. 85.5 × 1.20
        // × 1.10 = 112.86 is the list price, and 112.86 × 1.21 = 136.5606 is the total.
        var r = servicio.CalcularPrecios(new ArticuloABMCalculoPreciosRequestDTO { Cosrep = 100, Strbon = "10+5", Struti = "20+10", Iva = 21 });

        Assert.Equal(14.5m, r.Bonifi);
        Assert.Equal(85.5m, r.CostoReal);
        Assert.Equal(112.86m, r.Prelis);
        Assert.Equal(136.5606m, r.Total);
    }

    [Fact]
    public void Con_total_fijo_la_lista_sale_del_total_sin_iva()
    {
        var servicio = new ArticulosAbmService(null!, null!, null!, null!, null!, null!, null!);

        // The list price is the total without IVA: 121 / 1.21 = 100. The markup follows from cost
        // 80: 100 / 80 − 1 = 25%.
        var r = servicio.CalcularPrecios(new ArticuloABMCalculoPreciosRequestDTO { FijarTotal = true, Total = 121, Iva = 21, Cosrep = 80 });

        Assert.Equal(100m, r.Prelis);
        Assert.Equal(25m, r.Poruti);
    }
}
