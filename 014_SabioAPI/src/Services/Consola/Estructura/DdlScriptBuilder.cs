using System.Text;
using SabioAPI.Services.Consola.Estructura.Modelo;

namespace SabioAPI.Services.Consola.Estructura;

/// <summary>
/// Arma los scripts DDL a partir de los modelos leídos del sistema.
/// </summary>
public static class DdlScriptBuilder
{
    private const string Nl = "\r\n";

    // -------------------------------- Tipos ---------------------------------

    /// <summary>Tipo SQL de un campo/dominio: NUMERIC con precisión y escala, texto con su tamaño.</summary>
    public static string Tipo(string dataType, string size, string precision, string scale) => dataType switch
    {
        "NUMERIC" => $"NUMERIC({precision}, {scale})",
        "VARCHAR" or "CHAR" => $"{dataType}({size})",
        _ => dataType,
    };

    /// <summary>El dominio manda sobre el tipo del campo (si el campo lo usa).</summary>
    private static string TipoColumna(ColumnaInfo c)
    {
        // A domain name is passed as the type; Tipo returns it unchanged since it matches no case.
        var tipo = string.IsNullOrEmpty(c.Domain) ? c.DataType : c.Domain;
        // Example: VARCHAR with Size 40 gives "VARCHAR(40)"; NUMERIC with precision 15 and scale 2
        // gives "NUMERIC(15, 2)".
        return Tipo(tipo, c.Size.ToString(), c.Precision, c.Scale);
    }

    /// <summary>Campo completo, igual que en un CREATE TABLE: nombre, tipo, default y null.</summary>
    private static string ClausulaColumna(ColumnaInfo c)
    {
        // The trailing space in " NOT NULL " is removed by the TrimEnd below when nothing follows.
        var notNull = c.Nullable ? " " : " NOT NULL ";
        // El DEFAULT completo ya trae la palabra DEFAULT delante; va tal cual.
        return $"{c.Name} {TipoColumna(c)} {LimpiarDefaultSql(c.Default)}{notNull}".TrimEnd();
    }

    private static string LimpiarDefaultSql(string? defau)
    {
        if (string.IsNullOrEmpty(defau)) return "";
        // Cuts at the first "--" anywhere, including one inside a quoted default value.
        int uno = defau.IndexOf("--", StringComparison.Ordinal);if (uno>=0 ) defau = defau.Substring(0, uno);
        int dos = defau.IndexOf("/*", StringComparison.Ordinal);if (dos>=0 ) defau = defau.Substring(0, dos);
        
        return defau.Trim();
    }

    // ------------------------------- Dominio --------------------------------

    /// <summary>DDL completo de un dominio.</summary>
    public static string CrearDominio(DominioInfo d) =>
        $"CREATE DOMAIN {d.Name} AS {Tipo(d.DataType, d.Size, d.Precision, d.Scale)};{Nl}";

    /// <summary>Cambio de un dominio: solo se puede cambiar su tipo, así se arma el DDL.</summary>
    public static string ModificarDominio(DominioInfo d) =>
        $"ALTER DOMAIN {d.Name} TYPE {Tipo(d.DataType, d.Size, d.Precision, d.Scale)};{Nl}";

    // -------------------------------- Tabla ---------------------------------

    /// <summary>DDL completo de un CREATE TABLE con sus campos.</summary>
    public static string CrearTabla(string tabla, IReadOnlyList<ColumnaInfo> columnas)
    {
        var sb = new StringBuilder();
        sb.Append("CREATE TABLE ").Append(tabla).Append(" (").Append(Nl);
        // Columns are joined with ",\r\n" so no trailing comma follows the last field; an empty
        // list yields "CREATE TABLE t (" with no fields.
        sb.Append(string.Join(",\r\n", columnas.Select(c => "   " + ClausulaColumna(c))));
        sb.Append(Nl).Append(");").Append(Nl);
        return sb.ToString();
    }

    // ------------------------------- Columna --------------------------------

    public static string AgregarColumna(ColumnaInfo c) =>
        $"ALTER TABLE {c.Table} ADD {ClausulaColumna(c)};{Nl}";

    /// <summary>
    /// Only the type changes; the default and nullability are left out.
    /// </summary>
    public static string ModificarColumna(ColumnaInfo c) =>
        $"ALTER TABLE {c.Table} ALTER COLUMN {c.Name} TYPE {TipoColumna(c)} ;{Nl}";

    // ----------------------------- Constraints ------------------------------

    public static string CrearPrimaryKey(string tabla, string pkName, string columnas) =>
        $"ALTER TABLE {tabla} ADD CONSTRAINT {pkName} PRIMARY KEY {columnas};{Nl}";

    /// <summary>Modifica una Primary key (cambiar campos).</summary>
    public static string ModificarPrimaryKey(string tabla, string pkName, string columnas) =>
        $"ALTER TABLE {tabla} DROP CONSTRAINT {pkName}, ADD CONSTRAINT {pkName} PRIMARY KEY {columnas};{Nl}";

    /// <summary>Instruccion ALTER TABLE ADD para crear una Clave Foreign Key </summary>
    public static string CrearForeignKey(string tabla, string fkName, string cuerpoFk) =>
        $"ALTER TABLE {tabla} ADD CONSTRAINT {fkName} FOREIGN KEY {cuerpoFk};{Nl}";

    /// <summary>Instruccion ALTER TABLE DROP + ADD para modificar una Clave Foreign Key.</summary>
    public static string ModificarForeignKey(string tabla, string fkNameDestino, string fkName, string cuerpoFk) =>
        $"ALTER TABLE {tabla} DROP CONSTRAINT {fkNameDestino}, ADD CONSTRAINT {fkName} FOREIGN KEY {cuerpoFk};{Nl}";

    /// <summary>Instruccion ALTER TABLE ADD para crear una Clave Unique (UK).</summary>
    public static string CrearUnique(string tabla, string ukName, string columnas) =>
        $"ALTER TABLE {tabla} ADD CONSTRAINT {ukName} UNIQUE {columnas};{Nl}";

    /// <summary>Instruccion ALTER TABLE DROP + ADD para modificar una Clave Unique (UK).</summary>
    public static string ModificarUnique(string tabla, string ukName, string columnas) =>
        $"ALTER TABLE {tabla} DROP CONSTRAINT {ukName}, ADD CONSTRAINT {ukName} UNIQUE {columnas};{Nl}";

    // --------------------------------- Indice -------------------------------

    /// <summary>DDL de un índice (lista de campos ya armada).</summary>
    public static string CrearIndice(string name, string tabla, string columnas)
        => $"CREATE INDEX {name} ON {tabla}{columnas};{Nl}";

    // -------------------------------- Generador -----------------------------

    /// <summary>DDL de un generador / secuencia.</summary>
    public static string CrearGenerador(string name) => "CREATE SEQUENCE " + name + ";" + Nl;

    // -------------------------------- Excepcion -----------------------------

    public static string CrearExcepcion(ExcepcionInfo e) =>
        $"CREATE EXCEPTION {e.Name} '{e.Message?.Replace("'", "''")}';{Nl}";

    // -------------------------------- Funcion -------------------------------

    /// <summary>
    /// DDL de una función (CREATE OR ALTER). Los argumentos con nombre son las entradas;
    /// el que no lo tiene es el retorno. Ambos se ordenan por su número de orden.
    /// </summary>
    public static string CrearOModificarFuncion(FuncionInfo f, IReadOnlyList<FuncionArgumentoInfo> argumentos)
    {
        // Inputs have a non-empty name, the return argument an empty one; a null name would throw
        // here.
        var entradas = argumentos.Where(a => a.ArgumentName.Length > 0).OrderBy(a => a.Ordinal).ToList();
        var salida = argumentos.Where(a => a.ArgumentName.Length == 0).OrderBy(a => a.Ordinal).ToList();

        var sb = new StringBuilder();
        sb.Append("SET TERM ^ ;").Append(Nl);
        sb.Append("CREATE OR ALTER FUNCTION ").Append(f.Name).Append(' ').Append(Nl);

        if (entradas.Count > 0)
        {
            sb.Append(" ( ").Append(Nl);
            sb.Append(string.Join(",\r\n", entradas.Select(LineaParametro)));
            sb.Append(") ").Append(Nl);
        }
        // Only the first unnamed argument is used as the return type.
        var ret = salida.FirstOrDefault();
        if (ret != null)
            sb.Append(" RETURNS  ").Append(TipoRetorno(ret)).Append(Nl);

        // The trailing ';' is removed before '^' so the body ends with the SET TERM terminator
        // only.
        sb.Append(" AS ").Append(Nl).Append(FuenteLimpia(f.Source)).Append('^').Append(Nl);
        sb.Append("SET TERM ; ^").Append(Nl);
        return sb.ToString();
    }

    /// <summary>
    /// A "TYPE OF ..." default already carries the type, so Tipo is skipped to avoid writing the
    /// type twice.
    /// </summary>
    private static string LineaParametro(FuncionArgumentoInfo a) =>
        a.DefaultSource.StartsWith("TYPE OF ", StringComparison.OrdinalIgnoreCase)
            ? $"{a.ArgumentName} {a.DefaultSource}"
            : $"{a.ArgumentName} {Tipo(a.DataType, a.Size, a.Precision, a.Scale)} {a.DefaultSource}".TrimEnd();

    /// <summary>
    /// A source naming an RDB$ system domain is replaced by the plain built type; otherwise the
    /// source is used as the type.
    /// </summary>
    private static string TipoRetorno(FuncionArgumentoInfo ret) =>
        string.IsNullOrEmpty(ret.DefaultSource) || ret.DefaultSource
             .Contains("RDB$", StringComparison.OrdinalIgnoreCase)
            ? Tipo(ret.DataType, ret.Size, ret.Precision, ret.Scale)
            : ret.DefaultSource;

    // ------------------------------ Procedimiento ---------------------------

    /// <summary>DDL de un procedimiento (CREATE OR ALTER).</summary>
    public static string CrearOModificarProcedimiento(ProcedimientoInfo p,
        IReadOnlyList<ProcedimientoParametroInfo> parametros)
    {
        // Direction "1" is input and "2" output; any other value leaves the parameter out of the
        // script.
        var entradas = parametros.Where(x => x.Direction == "1").OrderBy(x => x.Ordinal).ToList();
        var salidas = parametros.Where(x => x.Direction == "2").OrderBy(x => x.Ordinal).ToList();

        var sb = new StringBuilder();
        sb.Append("SET TERM ^ ;").Append(Nl);
        sb.Append("CREATE OR ALTER PROCEDURE ").Append(p.Name).Append(' ').Append(Nl);

        if (entradas.Count > 0)
        {
            sb.Append(" ( ").Append(Nl);
            sb.Append(string.Join(",\r\n", entradas.Select(LineaParametroProc)));
            sb.Append(") ").Append(Nl);
        }
        if (salidas.Count > 0)
        {
            sb.Append(" RETURNS (").Append(Nl);
            sb.Append(string.Join(",\r\n", salidas.Select(a => a.Name + " " + Tipo(a.DataType, a.Size, a.Precision, a.Scale))));
            sb.Append(") ").Append(Nl);
        }

        sb.Append(" AS ").Append(Nl).Append(FuenteLimpia(p.Source)).Append('^').Append(Nl);
        sb.Append("SET TERM ; ^").Append(Nl);
        return sb.ToString();
    }

    private static string LineaParametroProc(ProcedimientoParametroInfo a) =>
        a.DefaultSource.StartsWith("TYPE OF ", StringComparison.OrdinalIgnoreCase)
            ? $"{a.Name} {a.DefaultSource}"
            : $"{a.Name} {Tipo(a.DataType, a.Size, a.Precision, a.Scale)} {a.DefaultSource}".TrimEnd();

    // --------------------------------- Vista --------------------------------

    /// <summary>
    /// DDL de una vista (CREATE OR ALTER): lista de columnas por su número de orden y
    /// la definición tal como viene.
    /// </summary>
    public static string CrearOModificarVista(VistaInfo v, IReadOnlyList<VistaColumnaInfo> columnas)
    {
        var sb = new StringBuilder();
        sb.Append("CREATE OR ALTER VIEW ").Append(v.Name).Append(" ( ").Append(Nl);
        // Sorted by Ordinal to keep the view's column order regardless of the input list order.
        sb.Append(string.Join(",\r\n", columnas.OrderBy(c => c.Ordinal).Select(c => c.Column)));
        sb.Append(") ").Append(Nl).Append(" AS ").Append(Nl);

        // La definición se cierra con ';' si no lo trae.
        var def = v.Definition.Trim();
        sb.Append(def);
        // Unlike procedures, a view is not wrapped in SET TERM, so ';' is its terminator.
        if (!def.EndsWith(';')) sb.Append(';');
        sb.Append(Nl);
        return sb.ToString();
    }

    // -------------------------------- Trigger -------------------------------

    /// <summary>DDL de un trigger (CREATE OR ALTER).</summary>
    public static string CrearOModificarTrigger(TriggerInfo t)
    {
        var sb = new StringBuilder();
        sb.Append("SET TERM ^ ;").Append(Nl);
        sb.Append("CREATE OR ALTER TRIGGER ").Append(t.Name);
        if (!string.IsNullOrWhiteSpace(t.Table)) sb.Append(" FOR ").Append(t.Table);
        sb.Append(Nl);
        // Trigger activity comes before the moment, then POSITION, matching the header order of
        // the statement.
        sb.Append(t.Inactive ? "INACTIVE " : "ACTIVE ");
        sb.Append(MomentoTrigger(t.Type));
        sb.Append("POSITION ").Append(t.Sequence).Append(Nl);
        sb.Append(' ').Append(Nl).Append(FuenteLimpia(t.Source)).Append('^').Append(Nl);
        sb.Append("SET TERM ; ^").Append(Nl);
        return sb.ToString();
    }

    /// <summary>
    /// Momento del trigger en inglés para el script. <c>RDB$TRIGGER_TYPE</c> puede venir
    /// numérico (1=BEFORE INSERT…) o ya con el inglés ("ON CONNECT"); con un número sin
    /// clasificar no se indica nada.
    /// </summary>
    private static string MomentoTrigger(string type)
    {
        // A null type becomes empty and yields no moment text.
        var t = (type ?? "").Trim();
        int punto = t.IndexOf('.');
        // Drops a decimal part, e.g. "17.0" becomes "17"; a dot at position 0 is kept.
        if (punto> 0) t = t.Substring(0, punto);
        
        // Text already in English passes through, upper-cased, with one trailing space for the
        // next token.
        if (t.StartsWith("BEFORE", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("AFTER", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("ON ", StringComparison.OrdinalIgnoreCase))
            return t.ToUpperInvariant().TrimEnd() + " ";
        // Unknown codes yield empty text, so the script omits the moment.
        return t switch
        {
            "1" => "BEFORE INSERT ",
            "2" => "AFTER INSERT ",
            "3" => "BEFORE UPDATE ",
            "4" => "AFTER UPDATE ",
            "5" => "BEFORE DELETE ",
            "6" => "AFTER DELETE ",
            "17" => "BEFORE INSERT OR UPDATE ",
            "18" => "AFTER INSERT OR UPDATE ",
            "25" => "BEFORE INSERT OR DELETE ",
            "26" => "AFTER INSERT OR DELETE ",
            "27" => "BEFORE UPDATE OR DELETE ",
            "28" => "AFTER UPDATE OR DELETE ",
            "113" => "BEFORE INSERT OR UPDATE OR DELETE ",
            "114" => "AFTER INSERT OR UPDATE OR DELETE ",
            "8192" => "ON CONNECT ",
            "8193" => "ON DISCONNECT ",
            "8194" => "ON TRANSACTION START ",
            "8195" => "ON TRANSACTION COMMIT ",
            "8196" => "ON TRANSACTION ROLLBACK ",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Only one trailing ';' is removed; a null source would throw.
    /// </summary>
    private static string FuenteLimpia(string source)
    {
        var s = source.Trim();
        if (s.EndsWith(';')) s = s[..^1];
        return s;
    }
}
