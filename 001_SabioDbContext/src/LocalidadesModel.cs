/*
 * Maps LOCALIDADES, each keyed by NUMERO. A row has a required name, an optional postal code of up
 * to 10 characters, an optional zone, and required links to PROVINCIAS and PAISES.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext;

[Table("LOCALIDADES")][Descripcion("Maestro de Localidades.")]
[ClavePrimaria("PK_LOCALIDADES")]
[ClaveForanea("FK_LOCALIDADES_PAIS", "PAIS", "PAISES", "NUMERO")]
[ClaveForanea("FK_LOCALIDADES_PROVIN", "PROVIN", "PROVINCIAS", "NUMERO")]
public class LocalidadesModel
{
    [Comunes.Models.IsPrimaryKey][Required][Display(Name="Número")][Column("NUMERO")]
    public int Numero { get; set; }

    [Required][MaxLength(40)][Display(Name="Nombre")][Column("NOMBRE")]
    public string Nombre { get; set; } = null!;

    [MaxLength(10)][Display(Name="C.Postal")][Column("CODPOS")]
    public string? Codpos { get; set; }

    /// <summary>
    /// Provin and Pais are both Required, and each backs its own class-level foreign key, so a
    /// locality must name both a province row and a country row.
    /// </summary>
    [IsForeignKey(Tabla="PROVINCIAS", Campo="NUMERO")][Display(Name="Provincia")][Required][Column("PROVIN")]
    public short Provin { get; set; }

    [IsForeignKey(Tabla="PAISES", Campo="NUMERO")][Display(Name="Pais")][Required][Column("PAIS")]
    public short Pais { get; set; }

    /// <summary>
    /// A nullable short with no foreign key declared for it.
    /// </summary>
    [Display(Name="Zona")][Column("ZONA")]
    public short? Zona { get; set; }
}
