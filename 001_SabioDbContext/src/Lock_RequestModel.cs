/*
 * Maps LOCK_REQUEST, where each row records one request identifier with the time it was stored.
 * The identifier is up to 20 characters and, as the key, can appear only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("LOCK_REQUEST")][Descripcion("Tabla para manejar los bloqueos de procesos que pueden ser en paralelo.")]
[ClavePrimaria("PK_LOCK_REQUEST")]
public class Lock_RequestModel
{
    [Comunes.Models.IsPrimaryKey][Required][MaxLength(20)][Display(Name="Requestid")][Column("REQUESTID")]
    public string Requestid { get; set; } = null!;

    /// <summary>
    /// Declared with the TIMESTAMP Firebird type. The Defecto attribute names current_timestamp as
    /// its default.
    /// </summary>
    [Required][Firebird("TIMESTAMP")][Display(Name="Fecha")][Column("FECHA")][Defecto("current_timestamp")]
    public DateTime Fecha { get; set; }
}
