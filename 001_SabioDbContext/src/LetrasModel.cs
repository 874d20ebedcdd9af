/*
 * Maps LETRAS, which assigns a one-character letter to each pair of REGIVA rows. EMITE holds the
 * issuing row and RECIBE holds the receiving row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("LETRAS")][Descripcion("Definicion de las letras en operaciones fiscales, Ejemplo Responsable inscripto genera A a otro responsable pero B a un consumidor final.")]
[ClavePrimaria("PK_LETRAS")]
[ClaveForanea("FK_LETRAS_EMITE", "EMITE", "REGIVA", "NUMERO")]
[ClaveForanea("FK_LETRAS_RECIBE", "RECIBE", "REGIVA", "NUMERO")]
public class LetrasModel
{
    /// <summary>
    /// EMITE and RECIBE together form the composite key, and each is also a foreign key to
    /// REGIVA.NUMERO. This allows one letter per ordered pair, so swapping the two can give a
    /// different letter.
    /// </summary>
    [Comunes.Models.IsPrimaryKey][Required][IsForeignKey(Tabla="REGIVA", Campo="NUMERO")][Display(Name="Emite")][Column("EMITE")]
    public short Emite { get; set; }

    [Comunes.Models.IsPrimaryKey][Required][IsForeignKey(Tabla="REGIVA", Campo="NUMERO")][Display(Name="Recibe")][Column("RECIBE")]
    public short Recibe { get; set; }

    /// <summary>
    /// Limited to one character both by MaxLength and by the CHAR(1) Firebird type.
    /// </summary>
    [Required][MaxLength(1)][Firebird("CHAR(1)")][Display(Name="Letra")][Column("LETRA")]
    public string Letra { get; set; } = null!;
}
