/*
 * Maps the TIPOCUENTA lookup table of account types, described as clients, suppliers, holders,
 * miscellaneous expenses, miscellaneous income, web clients and more. Each type can carry a debtor
 * flag and a ledger account code.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SabioDbContext
{
    /// <summary>
    /// Cuenta is declared a foreign key to PLANCUENTAS.CUENTA, and ClaveForanea gives CASCADE as
    /// the update action. Its Defecto value has twelve characters, exactly filling MaxLength(12).
    /// Esdeud and Cuenta are both nullable, so a type may have neither.
    /// </summary>
    [Table(@"TIPOCUENTA")]
    [Descripcion("Maestro de Tipos de Cuenta:\n1    Clientes\n2    Proveedores\n3    Titulares\n4    Egresos Varios\n5    Ingresos Varios\n6    Clientes Web..etc...")]
    [ClavePrimaria("PK_TIPOCUENTA")]
    [ClaveForanea("FK_TIPOCUENTA_CUENTA", "CUENTA", "PLANCUENTAS", "CUENTA", AlActualizar = "CASCADE")]

    public class TipocuentaModel
    {
        /// <summary>
        /// Número
        /// PK
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Nombre
        /// </summary>
        [Required]
        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        /// <summary>
        /// Es Deudor.
        /// </summary>
        [Display(Name = "Es Deudor.")]
        [Column("ESDEUD")]
        [Descripcion("TIP:Boolean\nLBL:Es Deudor.")]
        public bool? Esdeud { get; set; }

        /// <summary>
        /// Cuenta
        /// </summary>
        [MaxLength(12)]
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        [Defecto("100000000000")]
        [IsForeignKey(Tabla = "PLANCUENTAS", Campo = "CUENTA")]
        public string? Cuenta { get; set; }
    }
}
