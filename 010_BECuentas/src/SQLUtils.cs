namespace BE_Cuentas
{
    /// <summary>
    /// Catalog queries MigracionPGHelper runs on the SQL Server source of a migration: its stored
    /// procedures (PROCEDURE_NAME, PROCEDURE_DEFINITION), views (TABLE_NAME), a view's definition and
    /// columns (COLUMN_NAME), and a procedure's parameters (ParamName, SqlType, MaxLength, IsInput).
    /// The object names come from the source's own catalog; the callers add no parameters.
    /// </summary>
    public static class SQLUtils
    {
        public static string GetSPs =>
            "SELECT p.name AS PROCEDURE_NAME, m.definition AS PROCEDURE_DEFINITION FROM sys.procedures p JOIN sys.sql_modules m ON m.object_id = p.object_id ORDER BY p.name";

        public static string GetViews =>
            "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.VIEWS ORDER BY TABLE_NAME";

        public static string GetViewDefinition(string vista) =>
            "SELECT OBJECT_DEFINITION(OBJECT_ID(" + Literal(vista) + "))";

        public static string GetViewColumns(string vista) =>
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = " + Literal(vista) + " ORDER BY ORDINAL_POSITION";

        public static string GetSpParams(string procedimiento) =>
            "SELECT SUBSTRING(p.name, 2, 128) AS ParamName, TYPE_NAME(p.user_type_id) AS SqlType, p.max_length AS MaxLength, CASE WHEN p.is_output = 1 THEN 0 ELSE 1 END AS IsInput"
            + " FROM sys.parameters p WHERE p.object_id = OBJECT_ID(" + Literal(procedimiento) + ") ORDER BY p.parameter_id";

        private static string Literal(string nombre) => "'" + (nombre ?? "").Replace("'", "''") + "'";
    }
}
