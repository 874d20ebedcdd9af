/*
 * Turns a DataSet of schema metadata into a DbSchemaModel with one typed list per section:
 * domains, tables, columns, keys, indexes, generators, functions, views, procedures, exceptions
 * and triggers. FromDataSet reads each DataTable by name through Rows and reads each field through
 * S (trimmed text), I (integer) or B (flag). Object, table and column names are upper-cased.
 * Constraint, key and index names, rules and source text keep their case. A table or column that
 * is absent gives an empty list, or an empty string, zero or false, instead of an exception.
 */
using System.Data;
using SabioAPI.Services.Consola.Estructura.Modelo;

namespace SabioAPI.Services.Consola.Estructura
{
    public static class SchemaSetProjector
    {
        /// <summary>
        /// Builds every list eagerly with ToList, so the model holds no link back to the DataSet
        /// once it returns; a null ds is not checked and fails on the first Rows call.
        /// </summary>
        public static DbSchemaModel FromDataSet(DataSet ds)
        {
            // Four kinds of filter apply. Domains whose name contains '$' are dropped. Only Tables
            // rows whose TABLE_TYPE is "TABLE", in any case, are kept. Generators, functions,
            // views, procedures and triggers drop rows whose IS_SYSTEM_* flag is true. Exceptions
            // are read from a table named "EXCEPTIONS" with RDB$ column names rather than the
            // upper-case metadata names used elsewhere. Every other section keeps every row.
            // COLUMN_SIZE and ORDINAL_POSITION become integers, while precision and scale stay as
            // text, so an empty precision stays "" rather than becoming 0.
            return new DbSchemaModel
            {
                Domains = Rows(ds, "Domains")
                    .Where(r => !S(r, "DOMAIN_NAME").Contains('$'))
                    .Select(r => new DominioInfo(
                        S(r, "DOMAIN_NAME").ToUpperInvariant(),
                        S(r, "DOMAIN_DATA_TYPE").ToUpperInvariant(),
                        S(r, "NUMERIC_PRECISION"),
                        S(r, "NUMERIC_SCALE"),
                        S(r, "DOMAIN_SIZE")))
                    .ToList(),

                Tables = Rows(ds, "Tables")
                    .Where(r => string.Equals(S(r, "TABLE_TYPE"), "TABLE", StringComparison.OrdinalIgnoreCase))
                    .Select(r => new TablaInfo(S(r, "TABLE_NAME").ToUpperInvariant()))
                    .ToList(),

                Columns = Rows(ds, "Columns").Select(r => new ColumnaInfo(
                    S(r, "TABLE_NAME").ToUpperInvariant(),
                    S(r, "COLUMN_NAME").ToUpperInvariant(),
                    S(r, "DOMAIN_NAME").ToUpperInvariant(),
                    S(r, "COLUMN_DATA_TYPE").ToUpperInvariant(),
                    S(r, "NUMERIC_PRECISION"),
                    S(r, "NUMERIC_SCALE"),
                    I(r, "COLUMN_SIZE"),
                    S(r, "COLUMN_DEFAULT"),
                    B(r, "IS_NULLABLE"),
                    I(r, "ORDINAL_POSITION")))
                    .ToList(),

                PrimaryKeys = Rows(ds, "PrimaryKeys").Select(r => new PkColumnaInfo(
                    S(r, "TABLE_NAME").ToUpperInvariant(),
                    S(r, "COLUMN_NAME").ToUpperInvariant(),
                    S(r, "PK_NAME"),
                    I(r, "ORDINAL_POSITION")))
                    .ToList(),

                ForeignKeys = Rows(ds, "ForeignKeys").Select(r => new FkInfo(
                    S(r, "TABLE_NAME").ToUpperInvariant(),
                    S(r, "CONSTRAINT_NAME"),
                    S(r, "UPDATE_RULE"),
                    S(r, "DELETE_RULE")))
                    .ToList(),

                ForeignKeyColumns = Rows(ds, "ForeignKeyColumns").Select(r => new FkColumnaInfo(
                    S(r, "TABLE_NAME").ToUpperInvariant(),
                    S(r, "CONSTRAINT_NAME"),
                    S(r, "COLUMN_NAME").ToUpperInvariant(),
                    S(r, "REFERENCED_TABLE_NAME").ToUpperInvariant(),
                    S(r, "REFERENCED_COLUMN_NAME").ToUpperInvariant(),
                    I(r, "ORDINAL_POSITION")))
                    .ToList(),

                UniqueKeys = Rows(ds, "UniqueKeys").Select(r => new UkColumnaInfo(
                    S(r, "TABLE_NAME").ToUpperInvariant(),
                    S(r, "UK_NAME"),
                    S(r, "COLUMN_NAME").ToUpperInvariant(),
                    I(r, "ORDINAL_POSITION")))
                    .ToList(),

                Indexes = Rows(ds, "Indexes").Select(r => new IndiceInfo(
                    S(r, "INDEX_NAME"),
                    S(r, "TABLE_NAME").ToUpperInvariant()))
                    .ToList(),

                IndexColumns = Rows(ds, "IndexColumns").Select(r => new IndiceColumnaInfo(
                    S(r, "TABLE_NAME").ToUpperInvariant(),
                    S(r, "INDEX_NAME"),
                    S(r, "COLUMN_NAME").ToUpperInvariant(),
                    I(r, "ORDINAL_POSITION")))
                    .ToList(),

                Generators = Rows(ds, "Generators")
                    .Where(r => !IsSystem(r, "IS_SYSTEM_GENERATOR"))
                    .Select(r => new GeneradorInfo(S(r, "GENERATOR_NAME").ToUpperInvariant()))
                    .ToList(),

                Functions = Rows(ds, "Functions")
                    .Where(r => !IsSystem(r, "IS_SYSTEM_FUNCTION"))
                    .Select(r => new FuncionInfo(
                        S(r, "FUNCTION_NAME").ToUpperInvariant(),
                        S(r, "SOURCE")))
                    .ToList(),

                FunctionArguments = Rows(ds, "FunctionArguments").Select(r => new FuncionArgumentoInfo(
                    S(r, "FUNCTION_NAME").ToUpperInvariant(),
                    S(r, "ARGUMENT_NAME").ToUpperInvariant(),
                    S(r, "PARAMETER_DATA_TYPE").ToUpperInvariant(),
                    S(r, "NUMERIC_PRECISION"),
                    S(r, "NUMERIC_SCALE"),
                    S(r, "PARAMETER_SIZE"),
                    S(r, "DEFAULT_SOURCE"),
                    I(r, "ORDINAL_POSITION")))
                    .ToList(),

                Views = Rows(ds, "Views")
                    .Where(r => !IsSystem(r, "IS_SYSTEM_VIEW"))
                    .Select(r => new VistaInfo(
                        S(r, "VIEW_NAME").ToUpperInvariant(),
                        S(r, "DEFINITION")))
                    .ToList(),

                ViewColumns = Rows(ds, "ViewColumns").Select(r => new VistaColumnaInfo(
                    S(r, "VIEW_NAME").ToUpperInvariant(),
                    S(r, "COLUMN_NAME").ToUpperInvariant(),
                    I(r, "ORDINAL_POSITION")))
                    .ToList(),

                Procedures = Rows(ds, "Procedures")
                    .Where(r => !IsSystem(r, "IS_SYSTEM_PROCEDURE"))
                    .Select(r => new ProcedimientoInfo(
                        S(r, "PROCEDURE_NAME").ToUpperInvariant(),
                        S(r, "SOURCE")))
                    .ToList(),

                ProcedureParameters = Rows(ds, "ProcedureParameters").Select(r => new ProcedimientoParametroInfo(
                    S(r, "PROCEDURE_NAME").ToUpperInvariant(),
                    S(r, "PARAMETER_NAME").ToUpperInvariant(),
                    S(r, "PARAMETER_DIRECTION"),
                    S(r, "PARAMETER_DATA_TYPE").ToUpperInvariant(),
                    S(r, "NUMERIC_PRECISION"),
                    S(r, "NUMERIC_SCALE"),
                    S(r, "PARAMETER_SIZE"),
                    S(r, "DEFAULT_SOURCE"),
                    I(r, "ORDINAL_POSITION")))
                    .ToList(),

                Exceptions = Rows(ds, "EXCEPTIONS").Select(r => new ExcepcionInfo(
                    S(r, "RDB$EXCEPTION_NAME").Trim().ToUpperInvariant(),
                    S(r, "RDB$MESSAGE")))
                    .ToList(),

                Triggers = Rows(ds, "Triggers")
                    .Where(r => !IsSystem(r, "IS_SYSTEM_TRIGGER"))
                    .Select(r => new TriggerInfo(
                        S(r, "TRIGGER_NAME").ToUpperInvariant(),
                        S(r, "TABLE_NAME").ToUpperInvariant(),
                        S(r, "SEQUENCE"),
                        S(r, "TRIGGER_TYPE"),
                        IsSystem(r, "IS_INACTIVE"),
                        S(r, "SOURCE")))
                    .ToList(),
            };
        }
        /// <summary>
        /// A missing section gives an empty sequence, so the matching model list comes out empty
        /// instead of throwing.
        /// </summary>
        private static IEnumerable<DataRow> Rows(DataSet ds, string table) =>
            ds.Tables.Contains(table) ? ds.Tables[table]!.Rows.Cast<DataRow>() : Array.Empty<DataRow>();

        /// <summary>
        /// A missing column, a null value and a DBNull value all give "" (DBNull renders as an
        /// empty string), and every other value is trimmed, so "  ID  " becomes "ID".
        /// </summary>
        private static string S(DataRow r, string col) =>
            r.Table.Columns.Contains(col) ? r[col]?.ToString()?.Trim() ?? string.Empty : string.Empty;
        /// <summary>
        /// Parses the trimmed text and falls back to 0 on empty or non-numeric input, so " 3 "
        /// gives 3 while "" or "abc" gives 0; an unparseable ordinal position is therefore
        /// indistinguishable from position 0.
        /// </summary>
        private static int I(DataRow r, string col) =>
            int.TryParse(S(r, col), out int v) ? v : 0;
        private static bool B(DataRow r, string col)
        {
            // Reuses S, so a missing or null column reads as "" and ends up false.
            string s = S(r, col);
            // Only "true" in any case or exactly "1" counts as set; "0", "false", "yes" and "" all
            // give false.
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
        }
        /// <summary>
        /// Same test as B under another name; it is also used for IS_INACTIVE, so an inactive
        /// trigger is one whose flag reads "true" or "1".
        /// </summary>
        private static bool IsSystem(DataRow r, string col) => B(r, col);
    } 
}
