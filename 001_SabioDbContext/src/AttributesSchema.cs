/*
 * Declares attributes that attach schema metadata to model classes and their properties. At
 * property level they hold a column's database type and default value; at class level they hold
 * primary, foreign and unique keys, indexes and check constraints; a description can go on either.
 * Each one only stores the strings or flags it is given, and none of these classes validates,
 * parses or combines them. Keys, indexes and checks allow several per class, while the
 * column-level attributes and the primary key allow one per target.
 */
using System;

namespace SabioDbContext
{
    /* ---------- Atributos de columna ---------- */
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class FirebirdAttribute : Attribute
    {
        public string Tipo { get; }
        /// <summary>
        /// The type text is kept exactly as written, with no trimming or checking.
        /// </summary>
        public FirebirdAttribute(string nombreTipo) => Tipo = nombreTipo;
    }

    // Valor por defecto en la columna al crear.
    // Se escribe el valor tal cual se desea en el SQL (ej: [Defecto("1")], [Defecto("CURRENT_TIMESTAMP")], [Defecto("FALSE")]).
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class DefectoAttribute : Attribute
    {
        public string Valor { get; }

        public DefectoAttribute(string valor)
        {
            // Kept verbatim, so a text default must carry its own SQL quotes inside the string.
            Valor = valor;
        }
    }

    // Comentario/descripcion de una columna o tabla para documentar el esquema.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class DescripcionAttribute : Attribute
    {
        public string Texto { get; }

        public DescripcionAttribute(string texto)
        {
            Texto = texto;
        }
    }

    /* ---------- Atributos de tabla ---------- */
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ClavePrimariaAttribute : Attribute
    {
        public string Nombre { get; }
        // Columnas por init
        public string Columnas { get; init; }
        /// <summary>
        /// Columnas is set only through an initializer and stays null when omitted, as in
        /// ZonasModel and Zonas_TvModel, which pass just the name.
        /// </summary>
        public ClavePrimariaAttribute(string nombre) => Nombre = nombre;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ClaveForaneaAttribute : Attribute
    {
        public string Nombre { get; }
        public string Columnas { get; }
        public string TablaReferida { get; }
        public string ColumnasReferidas { get; }

        // Opcionales con valores por defecto
        public string AlBorrar { get; init; } = "RESTRICT";
        /// <summary>
        /// Both referential actions start as "RESTRICT" and change only when set in the attribute's
        /// initializer.
        /// </summary>
        public string AlActualizar { get; init; } = "RESTRICT";
        public string Indice { get; init; }           // índice manual opcional

        public ClaveForaneaAttribute(string nombre, string columnas,
                                     string tablaReferida, string columnasReferidas)
        {
            Nombre = nombre;
            Columnas = columnas;
            TablaReferida = tablaReferida;
            ColumnasReferidas = columnasReferidas;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ClaveUnicaAttribute : Attribute
    {
        public string Nombre { get; }
        public string Columnas { get; }
        public string Indice { get; init; }
        public ClaveUnicaAttribute(string nombre, string columnas)
        {
            Nombre = nombre;
            Columnas = columnas;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IndiceAttribute : Attribute
    {
        public string Nombre { get; }
        public string Columnas { get; }

        // Opcionales
        public bool Unico { get; init; } = false;
        public bool Descendente { get; init; } = false;   // ASC si false
        /// <summary>
        /// All three flags start false, so a plain [Indice] describes an active, non-unique,
        /// ascending index.
        /// </summary>
        public bool Inactivo { get; init; } = false;
        public string Expresion { get; init; }            // índice por expresión

        public IndiceAttribute(string nombre, string columnas)
        {
            Nombre = nombre;
            Columnas = columnas;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ChequeoAttribute : Attribute
    {
        public string Nombre { get; }
        public string Condicion { get; }   // p.ej. "AMOUNT IN (0,1)"
        public ChequeoAttribute(string nombre, string condicion)
        {
            Nombre = nombre;
            // Only the condition is trimmed, e.g. " AMOUNT IN (0,1) " becomes "AMOUNT IN (0,1)"; a
            // null condition stays null instead of throwing.
            Condicion = condicion?.Trim();
        }
    }
}
