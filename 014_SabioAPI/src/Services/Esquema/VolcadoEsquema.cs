using System.Data;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services.Esquema;

/// <summary>
/// Lee el esquema de las bases de datos Firebird y lo deja en un
/// <see cref="DataSet"/>, con complementos leídos del diccionario del motor (RDB$).
/// </summary>
public static class VolcadoEsquema
{
    /// <summary>
    /// Every msdata:DataType attribute in a saved schema is rewritten to this assembly name, and
    /// EnsambladosNoPortables reports any name that differs from it.
    /// </summary>
    private const string EnsambladoPortable =
        "System.Data, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

    /// <summary>
    /// Detecta, dentro del esquema XSD, el ensamblado de cada tipo de columna.
    /// </summary>
    private static readonly Regex TipoDelXsd =
        new Regex("msdata:DataType=\"[^\",]+, ([^\"]+)\"", RegexOptions.Compiled);

    /// <summary> Forma la cadena de conexión del cliente Firebird. </summary>
    /// <param name="baseDatos">
    /// Ruta de la base; se admite <c>servidor/puerto:ruta</c> o <c>servidor:ruta</c>.
    /// Sin servidor, se usa localhost y el puerto 3050.
    /// </param>
    public static string Cadena(string baseDatos, string usuario, string clave)
    {
        string servidor = "localhost", origen = baseDatos;
        int puerto = 3050;
        // The first colon splits the server from the path. For "srv/3051:/db/x.fdb" this gives
        // server "srv", port 3051 and path "/db/x.fdb". For "srv:/db/x.fdb" the port stays 3050.
        int dosPuntos = baseDatos.IndexOf(':');
        // A colon at index 1 is a drive letter, as in "C:\db.fdb", so the whole string is kept as
        // the path on localhost. A colon at index 0 also leaves everything unchanged.
        if (dosPuntos > 1)                               // no un drive "C:\..."
        {
            string parte = baseDatos[..dosPuntos];
            origen = baseDatos[(dosPuntos + 1)..];
            int barra = parte.IndexOf('/');
            if (barra > 0)
            {
                // int.Parse throws on a non-numeric or empty port, as in "srv/:path". The error
                // reaches the caller.
                puerto = int.Parse(parte[(barra + 1)..]);
                parte = parte[..barra];
            }
            servidor = parte;
        }
        var cs = new FbConnectionStringBuilder
        {
            DataSource = servidor, Port = puerto, Database = origen,
            UserID = usuario, Password = clave,
            Charset = "ISO8859_1",
            Dialect = 3,
            // Sin pool: la conexión sólo dura lo que dura leer.
            Pooling = false
        };
        return cs.ToString();
    }

    /// <summary>
    /// Vuelca todas las colecciones de esquema de la base y las excepciones a un
    /// DataSet. <paramref name="ct"/> permite cancelar entre colecciones.
    /// </summary>
    public static async Task<DataSet> LeerAsync(string cadena, CancellationToken ct)
    {
        var ds = new DataSet();

        await using var cn = new FbConnection(cadena);
        await cn.OpenAsync(ct);

        // The metadata collection lists every collection the provider offers. Each row's
        // CollectionName becomes one table of the dataset.
        var todas = cn.GetSchema();
        foreach (DataRow fila in todas.Rows)
        {
            // Cancellation is only checked between collections. A collection that is being read or
            // completed runs until it finishes.
            ct.ThrowIfCancellationRequested();

            var nombre = Convert.ToString(fila["CollectionName"]);
            DataTable dt;
            try
            {
                // Las colecciones que el proveedor no puede leer se omiten.
                dt = cn.GetSchema(nombre);
            }
            catch
            {
                continue;
            }

            // The completion has to run before the table is added, so the added column is part of
            // the table that goes into the dataset.
            switch (nombre)
            {
                case "ProcedureParameters":
                    await CompletarDefaultParametrosAsync(cn, dt, ct);
                    break;
                case "Functions":
                    await CompletarFuenteFuncionesAsync(cn, dt, ct);
                    break;
                case "FunctionArguments":
                    await CompletarDefaultArgumentosAsync(cn, dt, ct);
                    break;
                case "Indexes":
                    await CompletarExpresionIndicesAsync(cn, dt, ct);
                    break;
            }

            ds.Tables.Add(dt);
        }

        // Excepciones (RDB$EXCEPTIONS): GetSchema() no las expone.
        var excepciones = new DataTable("EXCEPTIONS");
        // The reader is disposed before the table is added. The TableName is set again after Load
        // in case loading changed it.
        await using (var cmd = new FbCommand("SELECT e.rdb$exception_name, e.rdb$message FROM rdb$exceptions e", cn))
        await using (var lector = await cmd.ExecuteReaderAsync(ct))
            excepciones.Load(lector);
        excepciones.TableName = "EXCEPTIONS";
        ds.Tables.Add(excepciones);

        return ds;
    }

    /// <summary>
    /// Escribe el esquema con sus datos en XML y sustituye el ensamblado de
    /// cada tipo de columna por el ensamblado portable.
    /// </summary>
    public static void Grabar(DataSet ds, string ruta)
    {
        // The schema is written inline, so Abrir can reload the column types without a separate
        // XSD.
        ds.WriteXml(ruta, XmlWriteMode.WriteSchema);

        // UTF-8 without a byte-order mark is used both when reading and when rewriting, so the
        // rewritten file has the same encoding as the original.
        var utf8 = new System.Text.UTF8Encoding(false);

        var texto = TipoDelXsd.Replace(File.ReadAllText(ruta, utf8), m =>
            m.Value.Replace(m.Groups[1].Value, EnsambladoPortable));

        File.WriteAllText(ruta, texto, utf8);
    }

    /// <summary>
    /// Ensamblados de los tipos de columna del archivo que no son el portable.
    /// </summary>
    public static IReadOnlyList<string> EnsambladosNoPortables(string ruta) =>
        TipoDelXsd.Matches(File.ReadAllText(ruta))
            .Select(m => m.Groups[1].Value)
            .Where(e => e != EnsambladoPortable)
            .Distinct()
            .ToList();

    /// <summary> Abre un esquema ya grabado. </summary>
    public static DataSet Abrir(string ruta)
    {
        var ds = new DataSet();
        ds.ReadXml(ruta);
        return ds;
    }

    //─────────────────────────────────────────────────────────────────────
    // Complementos propios: lo que no sale de GetSchema()
    //─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Añade a los parámetros de entrada de los procedimientos su valor por defecto.
    /// </summary>
    private static async Task CompletarDefaultParametrosAsync(
        FbConnection cn, DataTable dt, CancellationToken ct)
    {
        dt.Columns.Add("DEFAULT_SOURCE", typeof(string));
        // Only rows whose PARAMETER_DIRECTION is '1' get a default. The other rows keep DBNull in
        // DEFAULT_SOURCE.
        foreach (DataRow fila in dt.Select("PARAMETER_DIRECTION='1'"))
        {
            // A default taken from the domain wins. Without one, the parameter's own default is
            // prefixed with "TYPE OF" and either the relation.column or the domain name. When
            // nothing is found, an empty string is stored.
            fila["DEFAULT_SOURCE"] = await TextoAsync(cn,
    "select first 1\r\n       coalesce(f.rdb$default_source, coalesce( 'TYPE OF '||trim(p.rdb$relation_name)||'.'||trim(p.rdb$field_name)||' '||trim(p.rdb$default_source) ,\r\n                                        'TYPE OF '||trim(f.rdb$field_name)||' '||trim(p.rdb$default_source) )) as default_source\r\n  from RDB$PROCEDURE_PARAMETERS p\r\n       inner join rdb$fields f on p.rdb$field_source=f.rdb$field_name\r\n where p.rdb$procedure_name=@1 and p.rdb$parameter_name=@2",
    ct, fila["PROCEDURE_NAME"], fila["PARAMETER_NAME"]);
        }
    }

    /// <summary>
    /// Añade a las funciones que no son del sistema su código fuente.
    /// </summary>
    private static async Task CompletarFuenteFuncionesAsync(
        FbConnection cn, DataTable dt, CancellationToken ct)
    {
        dt.Columns.Add("SOURCE", typeof(string));
        // System functions are skipped, so their SOURCE stays DBNull.
        foreach (DataRow fila in dt.Select("IS_SYSTEM_FUNCTION=0"))
        {
            fila["SOURCE"] = await TextoAsync(cn,
                "select first 1 f.rdb$function_source from RDB$FUNCTIONS f where f.rdb$function_name=@1",
                ct,
                fila["FUNCTION_NAME"]);
        }
    }

    /// <summary>
    /// Igual que los parámetros de procedimiento, para los argumentos de función;
    /// el argumento sin nombre es el retorno de la función.
    /// </summary>
    private static async Task CompletarDefaultArgumentosAsync(
        FbConnection cn, DataTable dt, CancellationToken ct)
    {
        dt.Columns.Add("DEFAULT_SOURCE", typeof(string));
        foreach (DataRow fila in dt.Rows)
        {
            // ARGUMENT_NAME puede llegar en DBNull.
            var arg = fila["ARGUMENT_NAME"];
            // Null and blank names are both treated as the return argument. That row is looked up
            // with "argument_name is null" because comparing with = null would never match.
            var nombreArg = arg is null || arg == DBNull.Value ? "" : Convert.ToString(arg)!.Trim();
            fila["DEFAULT_SOURCE"] = (nombreArg.Length == 0)
                ? await TextoAsync(cn,
    "select first 1 (case when p.rdb$argument_name is null then p.rdb$field_source else\r\n       coalesce(f.rdb$default_source, coalesce( 'TYPE OF '||trim(p.rdb$relation_name)||'.'||trim(p.rdb$field_name)||' '||trim(p.rdb$default_source) ,\r\n                                                'TYPE OF '||trim(f.rdb$field_name)||' '||trim(p.rdb$default_source) )) end) as default_source\r\n  from RDB$FUNCTION_ARGUMENTS p\r\n       inner join rdb$fields f on p.rdb$field_source=f.rdb$field_name\r\n where p.rdb$function_name=@1 and p.rdb$argument_name is null",
    ct, fila["FUNCTION_NAME"])
                : await TextoAsync(cn,
    "select first 1 (case when p.rdb$argument_name is null then p.rdb$field_source else\r\n       coalesce(f.rdb$default_source, coalesce( 'TYPE OF '||trim(p.rdb$relation_name)||'.'||trim(p.rdb$field_name)||' '||trim(p.rdb$default_source) ,\r\n                                                'TYPE OF '||trim(f.rdb$field_name)||' '||trim(p.rdb$default_source) )) end) as default_source\r\n  from RDB$FUNCTION_ARGUMENTS p\r\n       inner join rdb$fields f on p.rdb$field_source=f.rdb$field_name\r\n where p.rdb$function_name=@1 and p.rdb$argument_name =@2",
    ct, fila["FUNCTION_NAME"], fila["ARGUMENT_NAME"]);
        }
    }

    /// <summary>
    /// Añade a los índices calculados (COMPUTED BY) su expresión.
    /// </summary>
    private static async Task CompletarExpresionIndicesAsync(
        FbConnection cn, DataTable dt, CancellationToken ct)
    {
        // The column is only added when the provider does not already supply it. Adding an
        // existing column name would throw.
        if (!dt.Columns.Contains("EXPRESSION_SOURCE"))
            dt.Columns.Add("EXPRESSION_SOURCE", typeof(string));

        const string sql =
            "SELECT TRIM(i.rdb$index_name) AS iname, i.rdb$expression_source AS expr "
            + "FROM rdb$indices i WHERE i.rdb$expression_source IS NOT NULL";
        await using var cmd = new FbCommand(sql, cn);
        await using var lector = await cmd.ExecuteReaderAsync(ct);
        // Each indexed expression goes to the first row with a matching INDEX_NAME. The comparison
        // trims both sides and ignores case, and later rows with the same name are left untouched.
        while (await lector.ReadAsync(ct))
        {
            var iname = lector.GetString(0).Trim();
            var expr = lector.IsDBNull(1) ? "" : lector.GetString(1);
            foreach (DataRow f in dt.Rows)
            {
                if (string.Equals(Convert.ToString(f["INDEX_NAME"])?.Trim(), iname,
                    StringComparison.OrdinalIgnoreCase))
                {
                    f["EXPRESSION_SOURCE"] = expr;
                    break;
                }
            }
        }
    }

    /// <summary> Parámetros enlazados, no interpolación. </summary>
    private static async Task<object> TextoAsync(
        FbConnection cn, string sql, CancellationToken ct, params object?[] valores)
    {
        await using var cmd = new FbCommand(sql, cn);
        for (int i = 0; i < valores.Length; i++)
            cmd.Parameters.AddWithValue("@" + (i + 1), valores[i] ?? DBNull.Value);
        var v = await cmd.ExecuteScalarAsync(ct);
        // No row, SQL NULL and DBNull all become "". This means a missing default looks the same
        // as an empty one.
        return v == null || v == DBNull.Value ? "" : Convert.ToString(v)!;
    }
}
