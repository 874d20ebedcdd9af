/*
 * Maps the VEHXTRA table, which links transports to vehicles. The key is the pair Numtra and
 * Numveh, and each half is declared as a foreign key: Numtra to TRANSPORTES.CUENTA and Numveh to
 * VEHICULOS.NUMERO.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Only the pair must be unique, so one vehicle can appear under several transports, and one
    /// transport can have several vehicles.
    /// </summary>
    [Table("VEHXTRA")]
    [Descripcion("Vehiculos por Transportes")]
    [ClavePrimaria("PK_VEHXTRA")]
    [ClaveForanea("FK_VEHXTRA_REFERENCE_TRANSPOR", "NUMTRA", "TRANSPORTES", "CUENTA")]
    [ClaveForanea("FK_VEHXTRA_REFERENCE_VEHICULO", "NUMVEH", "VEHICULOS", "NUMERO")]
    public class VehxtraModel
    {
        /// <summary>
        /// DES: Codigo de Transportes
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Transporte")]
        [Column("NUMTRA")]
        [IsForeignKey(Tabla = "TRANSPORTES", Campo = "CUENTA")]
        public int Numtra { get; set; }

        /// <summary>
        /// DES: Numero de VEHÍCULOS
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Vehículo")]
        [Column("NUMVEH")]
        [IsForeignKey(Tabla = "VEHICULOS", Campo = "NUMERO")]
        public short Numveh { get; set; }

    }
}
