/*
 * Holds the fixed texts that Entorno composes by concatenation: a usage query, favorites file
 * names and filter parts, connection values, DDL fragments, schema collection and column names,
 * analysis messages and trigger moment texts. Nothing here runs. Each value has meaning only once
 * joined to the pieces around it, as the examples on each group show.
 */
namespace SylaVel
{
    /// <summary>
    /// Textos del Entorno: consultas, nombres de archivo, y las piezas de DDL y mensajes del analisis
    /// de estructura. Las tablas y columnas del esquema (TABLE_*, COL_*) son las colecciones de
    /// FbConnection.GetSchema que devuelve ISQL.GetSchema (INDEX_EXPR la agrega UtilData.SQL).
    /// </summary>
    public static class EntornoSQL
    {
        /// <summary>Casos de uso del menu que mas uso el usuario (@USUARIO), segun LOGS.</summary>
        public const string GET_NODOS_MAS_USADOS = "SELECT L.CASOUS AS CODIGO, U.LABEL, U.FORMUL, U.PARAME, COUNT(*) AS CANTIDAD FROM LOGS L INNER JOIN USECASE U ON U.CODIGO = L.CASOUS WHERE L.USUARI = " + EntornoParams.NUMERO_USUARIO + " AND U.ESNODO = TRUE GROUP BY L.CASOUS, U.LABEL, U.FORMUL, U.PARAME ORDER BY 5 DESC";

        // Favoritos: un XML por usuario en LOCAL_PATH (FAVORITOS<usuario>.xml) con la columna UC.
        public const string FAVORITOS_FILE = "FAVORITOS";
        /// <summary>
        /// Joined as FAVORITOS_FILE + user + extension, for example FAVORITOS7.xml. The filter
        /// pieces build UC = 'value' for a select on the UC string column.
        /// </summary>
        public const string FAVORITOS_FILE_EXT = ".xml";
        public const string FAVORITOS_UC = "UC";
        public const string FAVORITOS_UC_TYPE = "System.String";
        public const string FAVORITOS_FILTRO = "UC = '";
        public const string FAVORITOS_FILTRO_CIERRE = "'";

        /// <summary>Juego de caracteres de la conexion.</summary>
        public const string CONEXION_PARAMETRO_EXTRA = "ISO8859_1";
        /// <summary>
        /// Separates server from database path, in the server:path form Firebird uses for a
        /// database location.
        /// </summary>
        public const string SERVER_BASE_SEPARATOR_EN_LA_BDD_ACTIVA = ":";
        public const string VALOR_BDD_ACTIVA_VACIA = "";

        // Version de la base: parametro VERSION (TEXTO1 = a.b.c.d) y scripts <numero>.sql.
        public const string VERSION_BASE_PARAM = "VERSION";
        public const string VERSION_BASE_PARAM_DESCRI = "Versión de la base de datos";
        public const string SCRIPTS_FOLDER = "Scripts";
        /// <summary>
        /// The pattern is a file-system wildcard, so every .sql file in the Scripts folder matches,
        /// whatever its number.
        /// </summary>
        public const string SCRIPTS_FILE_PATTERN = "*.sql";

        // Tipos de dato del DDL.
        public const string DTYPE_DECIMAL = "DECIMAL";
        /// <summary>
        /// Type pieces compose as DECIMAL + ( + 15 + , + 2 + ), giving DECIMAL(15,2), or
        /// VARCHAR(50) for a text column of length 50.
        /// </summary>
        public const string DTYPE_VARCHAR = "VARCHAR";
        public const string DTYPE_CHAR = "CHAR";
        public const string DTYPE_FORMAT_OPEN = "(";
        public const string DTYPE_FORMAT_SEPARATOR = ",";
        public const string DTYPE_FORMAT_CLOSE = ")";
        public const string DEFAULT_STOP_TOKEN_NOT_NULL = "NOT NULL";
        public const string DEFAULT_STOP_TOKEN_PRIMARY = "PRIMARY";

        public const string SINGLE_SPACE = " ";
        public const string DOUBLE_SPACE = "  ";
        public const string TRAILING_SEMICOLON = ";";
        public const string APOSTROPHE_STR = "'";
        /// <summary>
        /// Doubling an apostrophe is how an SQL literal carries one, so O'X is written as 'O''X'.
        /// </summary>
        public const string DOUBLE_APOSTROPHE = "''";
        public const string SEPARATOR_DOUBLE_PIPE = "||";
        /// <summary>Marca en la cache de tablas vacias de las que tienen datos.</summary>
        public const string CACHE_NEG_PREFIX = "!";
        /// <summary>
        /// Followed by a table name, as in SELECT COUNT(*) FROM EMPRESAS, it yields the row count
        /// used to tell whether a table has data.
        /// </summary>
        public const string SELECT_COUNT_PREFIX = "SELECT COUNT(*) FROM ";
        /// <summary>Lista de columnas vacia, tal como la arman MakeUK/MakeIDX sin columnas.</summary>
        public const string EDITOR_SQL_EJEMPLO = "()";

        // Colecciones de GetSchema y sus columnas.
        public const string TABLE_FK = "ForeignKeyColumns";
        public const string TABLE_PK = "PrimaryKeys";
        public const string TABLE_UK = "UniqueKeys";
        public const string TABLE_INDEXES = "IndexColumns";
        public const string TABLE_COLUMNS_DESTINO = "Columns";
        public const string COL_TABLE_NAME = "TABLE_NAME";
        public const string COL_FIELD_NAME = "COLUMN_NAME";
        public const string COL_FIELD_TABLE_REF = "REFERENCED_TABLE_NAME";
        public const string COL_FIELD_NAME_REF = "REFERENCED_COLUMN_NAME";
        public const string COL_CONSTRAINT_NAME = "CONSTRAINT_NAME";
        public const string COL_TABLE_UK_NAME = "UK_NAME";
        public const string COL_TABLE_INDEX_NAME = "INDEX_NAME";
        public const string COL_FIELD_EXPRESSION = "INDEX_EXPR";
        public const string COL_NULL_FLAG = "IS_NULLABLE";
        /// <summary>
        /// With a closing apostrophe, the filter pieces give TABLE_NAME = 'EMPRESAS' AND
        /// COLUMN_NAME = 'NUMERO_' for a select on a schema collection.
        /// </summary>
        public const string FILTER_TABLE_NAME = "TABLE_NAME = '";
        public const string FILTER_AND_FIELD_NAME = "' AND COLUMN_NAME = '";
        /// <summary>
        /// Three spellings of yes in IS_NULLABLE; any of them marks the column as nullable.
        /// </summary>
        public const string NULL_YES_SHORT = "1";
        public const string NULL_YES_LONG = "TRUE";
        public const string NULL_YES_MYSQL = "YES";

        // Piezas del DDL que emite el analisis.
        public const string DROP_ALTER_TABLE = "ALTER TABLE ";
        /// <summary>
        /// The pieces compose as ALTER TABLE EMPRESAS ALTER COLUMN NOMBRE_ TYPE VARCHAR(50); and,
        /// with the SET NOT NULL ending, as ALTER TABLE EMPRESAS ALTER COLUMN NUMERO_ SET NOT
        /// NULL;.
        /// </summary>
        public const string DROP_ALTER_COLUMN = " ALTER COLUMN ";
        public const string DROP_ALTER_TYPE = " TYPE ";
        public const string DROP_ALTER_POST = ";";
        public const string ALTER_SET_NOT_NULL_POST = " SET NOT NULL;";
        public const string MSG_ALTER_POST = ";";
        /// <summary>
        /// Constraint pieces sit between table, constraint name and column list, as in ALTER TABLE
        /// t ADD CONSTRAINT n UNIQUE (c1,c2). Their leading and trailing spaces let them be joined
        /// without extra separators.
        /// </summary>
        public const string MSG_RESTORE_ADD_UK = " ADD CONSTRAINT ";
        public const string MSG_RESTORE_UK_COLS = " UNIQUE ";
        public const string MSG_RESTORE_DROP_FK = " DROP CONSTRAINT ";
        public const string MSG_RESTORE_FK_BODY_OPEN = " FOREIGN KEY ";
        public const string MSG_RESTORE_PK_BODY_OPEN = " PRIMARY KEY ";

        // Mensajes del analisis (EstructuraOutput).
        public const string MSG_ALTER_PREFIX = " - Clave primaria de ";
        /// <summary>
        /// Message parts are joined around table and column names, for example " - Clave primaria
        /// de EMPRESAS: la columna NUMERO_ pasa a NOT NULL".
        /// </summary>
        public const string MSG_ALTER_MID = ": la columna ";
        public const string MSG_ALTER_SUFFIX = " pasa a NOT NULL";
        public const string MSG_RESTORE_UK_NO_UNICO = ": no tiene columnas, no se crea";
        public const string MSG_RESTORE_UK_NOM_OCUPADO = ": el nombre ya lo usa otra clave o índice, no se crea";
        public const string MSG_DROP_ALTER_BLOQUEADO = " - Cambio de tipo de la columna ";
        public const string MSG_BLOCKED_FK_UK_SIN_DATOS = " con claves en la tabla ";
        public const string MSG_BLOCKED_FK_UK_SIN_DATOS_SUFFIX = ": la tabla tiene datos, no se altera";
        public const string MSG_DROP_ALTER_RESTORE_SUFFIX = ": se sueltan sus claves y se recrean despues";
        public const string MSG_ALTER_SIN_CONSTRAINTS = " - Cambio de tipo de la columna ";
        public const string MSG_ALTER_SIN_CONSTRAINTS_PRESERVA = " sin claves, en la tabla ";

        // Momento de los triggers (RDB$TRIGGER_TYPE).
        public const string VAL_ACTIVE = "ACTIVE";
        public const string VAL_INACTIVE = "INACTIVE";
        public const string VAL_MOMENT_INVALID = "ON ";
        /// <summary>
        /// Each TRIGGER_TIPO_n pairs with MOMENTO_TRIGGER_n by its suffix. Moments 1 to 6 have a
        /// text here but no type constant.
        /// </summary>
        public const string TRIGGER_TIPO_17 = "17";
        public const string TRIGGER_TIPO_18 = "18";
        public const string TRIGGER_TIPO_25 = "25";
        public const string TRIGGER_TIPO_26 = "26";
        public const string TRIGGER_TIPO_27 = "27";
        public const string TRIGGER_TIPO_28 = "28";
        public const string TRIGGER_TIPO_113 = "113";
        public const string TRIGGER_TIPO_114 = "114";
        public const string TRIGGER_TIPO_8192 = "8192";
        public const string TRIGGER_TIPO_8193 = "8193";
        public const string TRIGGER_TIPO_8194 = "8194";
        public const string TRIGGER_TIPO_8195 = "8195";
        public const string TRIGGER_TIPO_8196 = "8196";
        /// <summary>
        /// Every moment ends with a space, so the next part of the trigger header can be appended
        /// directly.
        /// </summary>
        public const string MOMENTO_TRIGGER_1 = "BEFORE INSERT ";
        public const string MOMENTO_TRIGGER_2 = "AFTER INSERT ";
        public const string MOMENTO_TRIGGER_3 = "BEFORE UPDATE ";
        public const string MOMENTO_TRIGGER_4 = "AFTER UPDATE ";
        public const string MOMENTO_TRIGGER_5 = "BEFORE DELETE ";
        public const string MOMENTO_TRIGGER_6 = "AFTER DELETE ";
        public const string MOMENTO_TRIGGER_17 = "BEFORE INSERT OR UPDATE ";
        public const string MOMENTO_TRIGGER_18 = "AFTER INSERT OR UPDATE ";
        public const string MOMENTO_TRIGGER_25 = "BEFORE INSERT OR DELETE ";
        public const string MOMENTO_TRIGGER_26 = "AFTER INSERT OR DELETE ";
        public const string MOMENTO_TRIGGER_27 = "BEFORE UPDATE OR DELETE ";
        public const string MOMENTO_TRIGGER_28 = "AFTER UPDATE OR DELETE ";
        public const string MOMENTO_TRIGGER_113 = "BEFORE INSERT OR UPDATE OR DELETE ";
        public const string MOMENTO_TRIGGER_114 = "AFTER INSERT OR UPDATE OR DELETE ";
        public const string MOMENTO_TRIGGER_8192 = "ON CONNECT ";
        public const string MOMENTO_TRIGGER_8193 = "ON DISCONNECT ";
        public const string MOMENTO_TRIGGER_8194 = "ON TRANSACTION START ";
        public const string MOMENTO_TRIGGER_8195 = "ON TRANSACTION COMMIT ";
        public const string MOMENTO_TRIGGER_8196 = "ON TRANSACTION ROLLBACK ";
    }
}
