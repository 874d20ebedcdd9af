using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext.Esquema;

/// <summary>
/// Lo que *quiere* la base, tal como está escrito en SabioDbContext: las clases de sus <c>DbSet</c>
/// leídas con reflexión y dejadas como <see cref="TablaFisica"/>.
/// </summary>
public static class ModeloEnCodigo
{
    /// <summary>
    /// Largest length a string property may declare with MaxLength and still map to VARCHAR; a
    /// length of 0, a negative one, or anything above this falls back to a text BLOB.
    /// </summary>
    private const int MaximoVarchar = 32765;

    /// <summary>Cada tabla del modelo: un <c>DbSet</c> declarado, con un <c>TableAttribute</c>.</summary>
    public static IReadOnlyList<TablaFisica> Tablas() => Clases().Select(Tabla).ToList();

    /// <summary>Las clases de los <c>DbSet</c> del modelo que tienen <c>TableAttribute</c>. Marcar una clase
    /// con KeylessAttribute la deja afuera.</summary>
    public static IReadOnlyList<Type> Clases() =>
        typeof(SabioDbContext).GetProperties()
            .Where(p => p.PropertyType.IsGenericType &&
                        p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .Select(p => p.PropertyType.GetGenericArguments()[0])
            .Where(t => t.GetCustomAttribute<KeylessAttribute>() == null &&
                        t.GetCustomAttribute<TableAttribute>() != null)
            .ToList();

    public static string NombreTabla(Type clase) => clase.GetCustomAttribute<TableAttribute>()!.Name;

    /// <summary>Las columnas que una clase se declaró como parte de su PK con <see cref="IsPrimaryKeyAttribute"/>
    /// (en orden).</summary>
    public static IReadOnlyList<string> ColumnasMarcadasPk(Type clase) =>
        Propiedades(clase).Where(p => p.GetCustomAttribute<IsPrimaryKeyAttribute>() != null)
                          .Select(NombreColumna).ToList();

    public static TablaFisica Tabla(Type clase)
    {
        // Only classes from Clases reach here in Tablas; a class without TableAttribute throws on
        // the null-forgiving access.
        string nombre = clase.GetCustomAttribute<TableAttribute>()!.Name;
        var propiedades = Propiedades(clase);
        var columnas = propiedades.Select(Columna).ToList();

        var clavePrimaria = clase.GetCustomAttribute<ClavePrimariaAttribute>();
        // A ClavePrimariaAttribute with a column list wins over any IsPrimaryKey marks, even when
        // both are present; without that list the marks are used in declaration order.
        IReadOnlyList<string> columnasDePk = clavePrimaria?.Columnas is { } lista
            ? Lista(lista)                                                   // la compuesta, en su propio orden
            : propiedades.Where(p => p.GetCustomAttribute<IsPrimaryKeyAttribute>() != null)
                         .Select(NombreColumna).ToList();                    // marcas sueltas [IsPrimaryKey], en orden

        return new TablaFisica(
            nombre,
            clase,
            clase.GetCustomAttribute<DescripcionAttribute>()?.Texto,
            clavePrimaria?.Nombre,
            columnasDePk,
            columnas,
            clase.GetCustomAttributes<ClaveForaneaAttribute>()
                 .Select(f => new ClaveForaneaFisica(f.Nombre, Lista(f.Columnas), f.TablaReferida,
                                                     Lista(f.ColumnasReferidas),
                                                     f.AlBorrar, f.AlActualizar, f.Indice)).ToList(),
            clase.GetCustomAttributes<ClaveUnicaAttribute>()
                 .Select(u => new ClaveUnicaFisica(u.Nombre, Lista(u.Columnas), u.Indice)).ToList(),
            clase.GetCustomAttributes<IndiceAttribute>()
                 .Select(i => new IndiceFisico(i.Nombre, Lista(i.Columnas), i.Unico, i.Descendente,
                                               i.Inactivo, i.Expresion)).ToList(),
            clase.GetCustomAttributes<ChequeoAttribute>()
                 .Select(c => new ChequeoFisico(c.Nombre, c.Condicion)).ToList());
    }

    /// <summary>
    /// Las propiedades públicas de instancia, escribibles y no marcadas con <c>[NotMapped]</c>,
    /// en el orden en que están declaradas en la clase.
    /// </summary>
    public static IReadOnlyList<PropertyInfo> Propiedades(Type clase) =>
        clase.GetProperties(BindingFlags.Instance | BindingFlags.Public)
             .Where(p => p.GetCustomAttribute<NotMappedAttribute>() == null && p.CanWrite)
             .OrderBy(p => p.MetadataToken)
             .ToList();

    /// <summary>
    /// Without ColumnAttribute the property name is upper-cased, so a property named Codigo becomes
    /// the column CODIGO.
    /// </summary>
    public static string NombreColumna(PropertyInfo p) =>
        p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name.ToUpperInvariant();

    /// <summary>
    /// El tipo Firebird de una columna. <c>[Firebird]</c> lo da explícito; si no, sale del tipo de la
    /// propiedad, y un tipo sin correspondencia necesita ese atributo.
    /// </summary>
    public static string TipoFirebird(PropertyInfo p)
    {
        var firebird = p.GetCustomAttribute<FirebirdAttribute>();
        if (firebird != null)
            return firebird.Tipo;

        // Unwrapping Nullable lets int? and int share a type; whether the column is NOT NULL comes
        // only from RequiredAttribute in Columna.
        var tipo = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;

        if (tipo == typeof(string))
        {
            // Example: MaxLength(80) gives VARCHAR(80); MaxLength(40000), or no MaxLength at all,
            // gives BLOB SUB_TYPE 1.
            if (p.GetCustomAttribute<MaxLengthAttribute>() is { Length: > 0 and <= MaximoVarchar } maxLength)
                return $"VARCHAR({maxLength.Length})";
            return "BLOB SUB_TYPE 1";   // texto sin largo o más largo que un VARCHAR
        }

        if (tipo == typeof(int))      return "INTEGER";
        if (tipo == typeof(short))    return "SMALLINT";
        // Booleans have no column type of their own here and are stored as SMALLINT.
        if (tipo == typeof(bool))     return "SMALLINT";
        if (tipo == typeof(long))     return "BIGINT";
        // DateTime maps to DATE, so only the day is described for the column, with no time of day.
        if (tipo == typeof(DateTime)) return "DATE";
        if (tipo == typeof(TimeSpan)) return "TIME";
        if (tipo == typeof(double))   return "DOUBLE PRECISION";
        if (tipo == typeof(float))    return "FLOAT";
        if (tipo == typeof(byte[]))   return "BLOB";

        // Failing here stops the whole description, because Tablas maps every class through
        // Columna; an unmapped type anywhere needs a Firebird attribute to go on.
        throw new InvalidOperationException(
            $"{p.DeclaringType?.Name}.{p.Name}: el tipo {tipo.Name} necesita [Firebird(\"...\")] con el tipo de la columna.");
    }

    /// <summary>
    /// The PropertyInfo is kept in the column so callers can read further attributes of the
    /// property.
    /// </summary>
    private static ColumnaFisica Columna(PropertyInfo p) => new(
        NombreColumna(p),
        TipoFirebird(p),
        p.GetCustomAttribute<RequiredAttribute>() != null,
        p.GetCustomAttribute<DefectoAttribute>()?.Valor,
        p.GetCustomAttribute<DescripcionAttribute>()?.Texto,
        p);

    /// <summary>
    /// Column lists in attributes are comma separated; blanks around names are trimmed and empty
    /// entries dropped, so "A, B," gives [A, B].
    /// </summary>
    private static List<string> Lista(string columnas) =>
        columnas.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
}
