namespace UtilData.SQL
{
    /// <summary>
    /// Textos del motor Firebird (clase SQL): consultas al catálogo RDB$/MON$ y mensajes de error.
    /// Las columnas que devuelven son las que lee el código (HORA, DATE_NOW, INDICE, DEFINICION).
    /// </summary>
    internal static class Sql
    {
        /// <summary>Resultado sin error de los métodos que devuelven el mensaje de la falla.</summary>
        internal const string StrVacio = "";

        internal const string SinConexion = "Se perdió la conexión con la base de datos.";
        internal const string ErrNull = "Faltan datos obligatorios: hay campos requeridos sin completar.";
        internal const string VerifConexion = ". Verifique la conexión y que no haya otros usuarios modificando la estructura.";

        /// <summary>Espacio libre de la base en MB.</summary>
        internal const string QryTamanioDB = "SELECT (MON$PAGE_SIZE * (S.MON$ALLOCATED_PAGES - S.MON$PAGES)) / (1024 * 1024) AS FREE_MB FROM MON$DATABASE, MON$DATABASE S";
        internal const string QryBaseActiva = "SELECT MON$DATABASE_NAME FROM MON$DATABASE";
        internal const string QryServerDateTime = "SELECT CURRENT_TIME AS HORA FROM RDB$DATABASE";
        internal const string QryFechaBase = "SELECT CURRENT_DATE AS DATE_NOW FROM RDB$DATABASE";

        /// <summary>Descripción del índice de una clave foránea: @FIELD_NAME es la tabla y @CONSTRAINT_NAME la restricción.</summary>
        internal const string QryForeignKeysUndocumented = "SELECT CAST(I.RDB$DESCRIPTION AS VARCHAR(8191)) FROM RDB$RELATION_CONSTRAINTS RC JOIN RDB$INDICES I ON I.RDB$INDEX_NAME = RC.RDB$INDEX_NAME WHERE RC.RDB$RELATION_NAME = @FIELD_NAME AND RC.RDB$CONSTRAINT_NAME = @CONSTRAINT_NAME";
        /// <summary>Dominio de la columna @FIELD_NAME.</summary>
        internal const string QryFieldAttributes = "SELECT FIRST 1 TRIM(RDB$FIELD_SOURCE) FROM RDB$RELATION_FIELDS WHERE RDB$FIELD_NAME = @FIELD_NAME";
        /// <summary>Índice que contiene la columna @FIELD_NAME; se completa con QryIndexFields2Asc o QryIndexFields2Desc.</summary>
        internal const string QryIndexFields = "SELECT FIRST 1 TRIM(I.RDB$INDEX_NAME) FROM RDB$INDICES I JOIN RDB$INDEX_SEGMENTS S ON S.RDB$INDEX_NAME = I.RDB$INDEX_NAME WHERE S.RDB$FIELD_NAME = @FIELD_NAME";
        internal const string QryIndexFields2Asc = " AND COALESCE(I.RDB$INDEX_TYPE, 0) = 0";
        internal const string QryIndexFields2Desc = " AND I.RDB$INDEX_TYPE = 1 AND I.RDB$INDEX_NAME = @CONSTRAINT_NAME";
        internal const string QryNuevosGeneradores = "SELECT TRIM(RDB$GENERATOR_NAME) AS GENERATOR_NAME FROM RDB$GENERATORS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0";
        /// <summary>Definición de los índices por expresión.</summary>
        internal const string QryIndexDDLDefinicion = "SELECT TRIM(RDB$INDEX_NAME) AS INDICE, CAST(RDB$EXPRESSION_SOURCE AS VARCHAR(8191)) AS DEFINICION FROM RDB$INDICES WHERE RDB$EXPRESSION_SOURCE IS NOT NULL";

        /// <summary>Se completa con: generador, incremento) FROM RDB$DATABASE.</summary>
        internal const string QryGenId = "SELECT GEN_ID(";
        /// <summary>Se completa con: generador TO valor.</summary>
        internal const string QryGenSet = "SET GENERATOR ";
        internal const string QryGenCreate = "CREATE GENERATOR ";
        internal const string QryGenExist = "SELECT COUNT(RDB$GENERATOR_NAME) FROM RDB$GENERATORS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 AND RDB$GENERATOR_NAME = @GENERADOR";
        internal const string ParamGenName = "@GENERADOR";
        /// <summary>Se completa con: campo), 0) FROM tabla.</summary>
        internal const string QrySelectCampoDeTabla = "SELECT COALESCE(MAX(";
        internal const string QryFromTableWhere = " FROM ";
    }
}
