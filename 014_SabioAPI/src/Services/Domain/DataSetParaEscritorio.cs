using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using System.Text;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Adapta un DataSet (por ejemplo generado por ConvertirRdcADataset) para que FastReport,
/// que lee el esquema CLR en tiempo de ejecución, pueda usarlo en producción:
/// las columnas cuyo tipo no lo conoce el lector de FastReport se reemplazan por uno simple
/// (string, decimal, DateTime o byte[]).
/// Aplicarlo deja exactamente el mismo comportamiento en local y en producción.
/// </summary>
public static class DataSetParaEscritorio
{
    /// <summary>
    /// Tipos CLR simples que FastReport sabe leer con cualquier driver. El listado de
    /// FastReport incluye los tipos de base de datos habituales (string, int, decimal,
    /// DateTime, Guid, TimeSpan, StringBuilder, Image...); agregamos los numéricos y demás
    /// tipos básicos para no descartar nada normal en un reporte.
    /// </summary>
    private static readonly HashSet<Type> TiposLegibles = new()
    {
        typeof(bool), typeof(byte), typeof(char), typeof(DateTime),
        typeof(decimal), typeof(double), typeof(short), typeof(int), typeof(long),
        typeof(sbyte), typeof(float), typeof(string), typeof(TimeSpan),
        typeof(ushort), typeof(uint), typeof(ulong), typeof(byte[]), typeof(Guid)
    };

    /// <summary>
    /// Replaces in place every column whose type is not in TiposLegibles. A null DataSet is
    /// ignored.
    /// </summary>
    public static void AsegurarTiposLegibles(DataSet? datos)
    {
        if (datos == null) return;

        foreach (DataTable tabla in datos.Tables)
        {
            var conflictivas = new List<string>();
            foreach (DataColumn col in tabla.Columns)
                if (col.DataType == null || !TiposLegibles.Contains(col.DataType))
                    conflictivas.Add(col.ColumnName);

            // Names are collected first so the collection is not changed while it is being
            // iterated.
            foreach (var nombre in conflictivas)
                if (tabla.Columns.Contains(nombre))   // remover una autoincremental dispara el evento y puede sacar también a las otras
                    Reemplazar(tabla, tabla.Columns[nombre]!);
        }
    }

    /// <summary>
    /// The replacement keeps the column name, caption and position. Values are converted per row.
    /// </summary>
    private static void Reemplazar(DataTable tabla, DataColumn col)
    {
        // Las calculadas se regeneran solas sobre la columna nueva.
        if (col.Expression.Length > 0) return;

        var tipo = TipoSustituto(col.DataType!);

        var valores = new object?[tabla.Rows.Count];
        for (var i = 0; i < tabla.Rows.Count; i++)
        {
            var fila = tabla.Rows[i];
            valores[i] = fila.IsNull(col) ? DBNull.Value : Convertir(fila[col], tipo);
            // One failed conversion returns a string, and from then on the whole column becomes
            // string.
            if (tipo != typeof(string) && valores[i] is string) tipo = typeof(string);
        }

        // Algún valor que no se pudo convertir: todos como string para no perder el dato.
        if (tipo == typeof(string))
            for (var i = 0; i < valores.Length; i++)
                if (valores[i] is not DBNull && valores[i] is not string)
                    valores[i] = Convert.ToString(valores[i], CultureInfo.InvariantCulture) ?? "";

        var posicion = col.Ordinal;
        var titulo = col.Caption;

        // The temporary name ends in "_" so it does not clash with the old column. It is renamed
        // back after the old column is removed.
        var nueva = new DataColumn(col.ColumnName + "_", tipo) { AllowDBNull = true, Caption = titulo };
        tabla.Columns.Add(nueva);
        for (var i = 0; i < tabla.Rows.Count; i++)
            tabla.Rows[i][nueva] = valores[i];

        tabla.Columns.Remove(col);
        nueva.ColumnName = col.ColumnName;
        nueva.SetOrdinal(posicion);
    }

    /// <summary>
    /// The target type is picked from the type name. For example, a type name containing "Int" maps
    /// to decimal, and one containing "DateTime" maps to DateTime.
    /// </summary>
    private static Type TipoSustituto(Type origen)
    {
        var nombre = origen?.Name ?? "";
        // Date/Time is checked before the numeric names, so a name containing both Time and Int
        // maps to DateTime.
        if (nombre.Contains("Date", StringComparison.OrdinalIgnoreCase) || nombre.Contains("Time", StringComparison.OrdinalIgnoreCase))
            return typeof(DateTime);
        if (nombre.Contains("Byte", StringComparison.OrdinalIgnoreCase) || nombre.Contains("Binary", StringComparison.OrdinalIgnoreCase) || nombre.Contains("Blob", StringComparison.OrdinalIgnoreCase))
            return typeof(byte[]);
        if (nombre.Contains("Dec", StringComparison.OrdinalIgnoreCase) || nombre.Contains("Float", StringComparison.OrdinalIgnoreCase) ||
            nombre.Contains("Double", StringComparison.OrdinalIgnoreCase) || nombre.Contains("Int", StringComparison.OrdinalIgnoreCase) ||
            nombre.Contains("Num", StringComparison.OrdinalIgnoreCase) || nombre.Contains("Money", StringComparison.OrdinalIgnoreCase))
            return typeof(decimal);
        return typeof(string);
    }

    private static object Convertir(object? valor, Type destino)
    {
        try
        {
            if (destino == typeof(byte[]))
                return valor is byte[] b ? b : Encoding.UTF8.GetBytes(Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "");
            if (destino == typeof(DateTime))
                return Convert.ToDateTime(valor, CultureInfo.InvariantCulture);
            if (destino == typeof(decimal))
                return Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
            return Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "";
        }
        catch (Exception)
        {
            // On a failed conversion the text form is returned; Reemplazar uses this to switch the
            // column to string.
            return Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "";   // intento último: pasarlo a texto
        }
    }
}
