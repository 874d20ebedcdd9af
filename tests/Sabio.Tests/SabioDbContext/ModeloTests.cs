/*
 * Builds the EF Core model of SabioDbContext without opening a connection. It checks how
 * OnModelCreating maps one entity's table, key, column names, lengths, nullability and boolean
 * conversion, and the code-side table description the schema tool reads.
 */
using Microsoft.EntityFrameworkCore;
using Contexto = SabioDbContext.SabioDbContext;

namespace Sabio.Tests.SabioDbContext;

public class ModeloTests
{
    private static Microsoft.EntityFrameworkCore.Metadata.IModel Modelo()
    {
        var opciones = new DbContextOptionsBuilder<Contexto>().UseNpgsql("Host=127.0.0.1;Database=sabio").Options;
        using var contexto = new Contexto(opciones);
        // Reading Model only builds metadata and never opens the connection string, so no server
        // is needed.
        return contexto.Model;
    }

    [Fact]
    public void OnModelCreating_toma_tabla_clave_columnas_y_largo_de_los_atributos()
    {
        var tipos = Modelo().FindEntityType(typeof(global::SabioDbContext.Archivos_Transac_TiposModel))!;
        Assert.Equal("ARCHIVOS_TRANSAC_TIPOS", tipos.GetTableName());
        // Numint alone forms the primary key.
        Assert.Equal(new[] { "Numint" }, tipos.FindPrimaryKey()!.Properties.Select(p => p.Name));
        Assert.Equal("NOMBRE", tipos.FindProperty("Nombre")!.GetColumnName());
        Assert.Equal(100, tipos.FindProperty("Nombre")!.GetMaxLength());
    }

    [Fact]
    public void OnModelCreating_guarda_los_booleanos_como_uno_o_cero()
    {
        var export = Modelo().FindEntityType(typeof(global::SabioDbContext.Archivos_Transac_TiposModel))!.FindProperty("Export")!;
        var conversor = export.GetValueConverter()!;
        Assert.Equal((short)1, conversor.ConvertToProvider(true));
        Assert.Equal((short)0, conversor.ConvertToProvider(false));
        // Reading is lenient: any nonzero value, 2 here, comes back as true.
        Assert.Equal(true, conversor.ConvertFromProvider((short)2));
    }

    [Fact]
    public void Texto_sin_Required_admite_null_al_leer()
    {
        // MOVCONTABLES.CUIT may be empty in the base: the model reads it as optional.
        var cuit = Modelo().FindEntityType(typeof(global::SabioDbContext.MovcontablesModel))!.FindProperty("Cuit")!;
        Assert.True(cuit.IsNullable);
    }

    [Fact]
    public void El_modelo_en_codigo_da_el_tipo_Firebird_de_cada_columna_de_cada_tabla()
    {
        // The schema tool (--esquema postgres) builds the company database from this description.
        var tablas = global::SabioDbContext.Esquema.ModeloEnCodigo.Tablas();
        var serial = tablas.Single(t => t.Nombre == "ACT_STOCK_SERIAL");
        // TipoFirebird holds the column's declared type name as text, here MONTOS for
        // ACT_STOCK_SERIAL.STOCK.
        Assert.Equal("MONTOS", serial.Columnas.Single(c => c.Nombre == "STOCK").TipoFirebird);
    }
}
