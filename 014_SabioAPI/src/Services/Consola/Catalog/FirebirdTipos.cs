/*
 * Turns the numeric codes stored in Firebird system tables into DDL-style text: field types with
 * their length, precision and scale, dependency object kinds, and trigger events. It also quotes
 * identifiers only when they need it. Every method is a pure function of its arguments.
 */
namespace SabioAPI.Services.Consola.Catalog;

/// <summary>
/// Traducción de los códigos de las tablas de sistema de Firebird a texto: los tipos de campo, las
/// dependencias entre objetos y los eventos de los triggers.<br/>
/// <br/>
/// Es un núcleo puro: no accede a Firebird, a la red ni al disco.
/// </summary>
public static class FirebirdTipos
{
    /// <summary>
    /// Arma el tipo de un campo con el mismo formato de los scripts de Firebird ("VARCHAR(10)",
    /// "NUMERIC(15,2)", "BLOB SUB_TYPE TEXT").
    /// </summary>
    /// <param name="fieldType">
    /// El tipo del campo (`RDB$FIELD_TYPE`): 7/8/16/26 = SMALLINT/INTEGER/BIGINT/INT128 (con subtipo 1/2 o
    /// escala negativa = NUMERIC/DECIMAL), 10/27 = FLOAT/DOUBLE PRECISION, 261 = BLOB.
    /// </param>
    /// <param name="subType">
    /// El subtipo del campo: 1 = NUMERIC, 2 = DECIMAL en los enteros; el subtipo del blob en los BLOB.
    /// </param>
    /// <param name="length">
    /// El largo del campo en bytes. Se usa solo cuando no hay largo en caracteres.
    /// </param>
    /// <param name="charLength">
    /// El largo del campo en caracteres (`RDB$CHARACTER_LENGTH`). Se prefiere cuando es mayor que cero.
    /// </param>
    /// <param name="precision">
    /// La precisión del campo exacto (`RDB$FIELD_PRECISION`). Sin ella se usa la precisión por defecto
    /// del tipo.
    /// </param>
    /// <param name="scale">
    /// La escala del campo exacto, en negativo cuando es un NUMERIC/DECIMAL (`NUMERIC(15,2)` consta
    /// con `scale: -2` y `precision: 15`).
    /// </param>
    public static string Formatear(short fieldType, short? subType, int? length, int? charLength, short? precision, short? scale)
    {
        var escala = scale ?? 0;
        // The pattern groups as (7 to 8) or 16 or (26 to 27), so a negative scale on SMALLINT,
        // INTEGER, BIGINT, INT128 or type 27 is shown as exact numeric. Example: type 8, subtype
        // 1, precision 9, scale -2 gives "NUMERIC(9,2)".
        if (escala < 0 && fieldType is >= 7 and <= 8 or 16 or >= 26 and <= 27)
        {
            // Any subtype other than 2, including null or 0, prints NUMERIC.
            var ent = subType == 2 ? "DECIMAL" : "NUMERIC";
            // A null or non-positive precision falls back to the type's default. Example: type 16
            // with no precision and scale -4 gives "NUMERIC(18,4)".
            var prec = precision is > 0 ? precision.Value : PrecisionPorDefecto(fieldType);
            return $"{ent}({prec},{-escala})";
        }
        // Character length wins when positive; otherwise the byte length is used, and it may be
        // null. Example: charLength 10 gives "VARCHAR(10)"; charLength 0 and length 40 give
        // "VARCHAR(40)"; both null give "VARCHAR".
        int? chars = charLength is > 0 ? charLength : length;
        // Reached with a scale of zero, a positive scale or no scale. The integer arms with
        // subtype 1 or 2 print scale 0, and unknown codes come out as "TYPE_n".
        return fieldType switch
        {
            7 when subType is 1 or 2 => $"{(subType == 2 ? "DECIMAL" : "NUMERIC")}({precision ?? 4},0)",
            7 => "SMALLINT",
            8 when subType is 1 or 2 => $"{(subType == 2 ? "DECIMAL" : "NUMERIC")}({precision ?? 9},0)",
            8 => "INTEGER",
            16 when subType is 1 or 2 => $"{(subType == 2 ? "DECIMAL" : "NUMERIC")}({precision ?? 18},0)",
            16 => "BIGINT",
            26 when subType is 1 or 2 => $"{(subType == 2 ? "DECIMAL" : "NUMERIC")}({precision ?? 38},0)",
            26 => "INT128",
            9 => "QUAD",
            10 => "FLOAT",
            11 or 27 => "DOUBLE PRECISION",
            12 => "DATE",
            13 => "TIME",
            28 => "TIME WITH TIME ZONE",
            35 => "TIMESTAMP",
            29 => "TIMESTAMP WITH TIME ZONE",
            14 => chars.HasValue ? $"CHAR({chars})" : "CHAR",
            37 => chars.HasValue ? $"VARCHAR({chars})" : "VARCHAR",
            40 => chars.HasValue ? $"CSTRING({chars})" : "CSTRING",
            23 => "BOOLEAN",
            24 => "DECFLOAT(16)",
            25 => "DECFLOAT(34)",
            45 => "BLOB_ID",
            261 => FormatearBlob(subType),
            _ => $"TYPE_{fieldType}",
        };
    }

    /// <summary>
    /// ¿Es un blob? El tipo llega ya formateado por <see cref="Formatear"/>.
    /// </summary>
    public static bool EsBlob(string tipo) =>
        !string.IsNullOrEmpty(tipo) && tipo.StartsWith("BLOB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Traduce el tipo de objeto de una dependencia de `RDB$DEPENDENCIES`. Los códigos sin nombre
    /// conocido caen a "Otro".
    /// </summary>
    public static string TipoDependencia(short tipo) => tipo switch
    {
        0 => "Table",
        1 => "View",
        2 => "Trigger",
        3 => "Computed",
        4 => "Validation",
        5 => "Procedure",
        6 => "ExpressionIndex",
        7 => "Exception",
        8 => "User",
        9 => "Field",
        10 => "Index",
        14 => "Generator",
        15 => "Function",
        17 => "Collation",
        18 or 19 => "Package",
        _ => "Otro",
    };

    /// <summary>
    /// Traduce el código de tipo de un trigger (`RDB$TRIGGER_TYPE`) a los eventos de un CREATE TRIGGER:
    /// los triggers de base de datos (ON CONNECT, ON TRANSACTION COMMIT...), los triggers DDL
    /// (BEFORE/AFTER ANY DDL STATEMENT) y los triggers DML, con su fase y hasta tres eventos
    /// (INSERT, UPDATE, DELETE) unidos con OR.
    /// </summary>
    public static string EventoTrigger(long tipo)
    {
        // triggers de base de datos
        if ((tipo & 0x2000) != 0 && tipo < 0x4000)
            return ((tipo - 0x2000) switch
            {
                0 => "ON CONNECT",
                1 => "ON DISCONNECT",
                2 => "ON TRANSACTION START",
                3 => "ON TRANSACTION COMMIT",
                4 => "ON TRANSACTION ROLLBACK",
                _ => $"ON DATABASE /* tipo {tipo} */",
            });
        // Database triggers, 0x2000 up to below 0x4000, have already returned; for example 0x2003
        // gives "ON TRANSACTION COMMIT". From 0x4000 up only the lowest bit counts: 0x4001 gives
        // "AFTER ANY DDL STATEMENT".
        if (tipo >= 0x4000)
            return (tipo & 1L) != 0 ? "AFTER ANY DDL STATEMENT" : "BEFORE ANY DDL STATEMENT";

        // The phase comes from the parity of tipo + 1: even gives BEFORE, odd gives AFTER.
        // Example: tipo 1 gives BEFORE and tipo 2 gives AFTER.
        var fase = (tipo + 1) % 2 == 0 ? "BEFORE" : "AFTER";
        var eventos = new List<string>();
        for (var i = 1; i <= 3; i++)
        {
            // Each event is a 2-bit slot of tipo + 1, taken at bits 1, 3 and 5. Example: tipo 17
            // gives 18 = 10010b; slot 1 is 1 (INSERT), slot 2 is 2 (UPDATE) and slot 3 is 0, so
            // the result is "BEFORE INSERT OR UPDATE".
            var ev = (tipo + 1) >> (2 * i - 1) & 0x3;
            var nombre = ev switch { 1 => "INSERT", 2 => "UPDATE", 3 => "DELETE", _ => null };
            if (nombre is not null)
                eventos.Add(nombre);
        }
        // When every slot is 0, only the phase word is returned.
        return eventos.Count > 0 ? $"{fase} {string.Join(" OR ", eventos)}" : fase;
    }

    /// <summary>
    /// Cita un nombre solo cuando hace falta: si no empieza con mayúscula o tiene algo distinto de
    /// mayúsculas, dígitos, '$' o '_', va entre comillas dobles (duplicando las comillas internas).
    /// </summary>
    public static string Identificador(string nombre)
    {
        // The name is trimmed before the check, so surrounding spaces are never part of the
        // result.
        var n = nombre.Trim();
        // Example: "CLIENTES" and "T$1_A" are returned unquoted. "Clientes" and "MY TABLE" become
        // quoted, and an empty name becomes a pair of double quotes.
        return n.Length > 0 && char.IsAsciiLetterUpper(n[0]) && n.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c is '$' or '_')
            ? n
            : "\"" + n.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// A null subtype and subtype 0 both print plain "BLOB", and subtype 1 prints TEXT. Any other
    /// subtype keeps its number, for example 2 gives "BLOB SUB_TYPE 2". EsBlob matches on the
    /// "BLOB" prefix, so it is also true for "BLOB_ID".
    /// </summary>
    private static string FormatearBlob(short? subType) => subType switch
    {
        null => "BLOB",
        0 => "BLOB",
        1 => "BLOB SUB_TYPE TEXT",
        _ => $"BLOB SUB_TYPE {subType}",
    };

    /// <summary>
    /// The fallback of 15 is reached only from Formatear's negative-scale branch, for type 27.
    /// </summary>
    private static int PrecisionPorDefecto(short fieldType) => fieldType switch
    {
        7 => 4,
        8 => 9,
        16 => 18,
        26 => 38,
        _ => 15,
    };
}
