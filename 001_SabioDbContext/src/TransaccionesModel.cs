/*
 * Maps the TRANSACCIONES table, which records transactions that send branch documents to head
 * office, together with their state. Each row links to a plan in PLANTRAN and to a state in
 * ESTADOS_TRAN. It also carries branch, source and destination numbers, an event, a date, a
 * separate time and a long note. Class attributes name the key generator, the key and foreign-key
 * constraints, and the indexes on PKNUME and PKDEST.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Descripcion("Es el registro de las transacciones y su estado. Son las que envian comprobantes de sucursal a casa central.")]
    [Table("TRANSACCIONES")]
    [SabioPkGenerator("GEN_TRANSACCIONES")]
    [ClavePrimaria("PK_TRANSACCIONES")]
    [ClaveForanea("FK_TRANSACCIONES_ESTADO", "ESTADO", "ESTADOS_TRAN", "NUMERO")]
    [ClaveForanea("FK_TRANSACCIONES_PLAN", "NUMPLA", "PLANTRAN", "NUMERO")]
    [Indice("IDX_TRANSACCIONES_PKDEST", "PKDEST")]
    [Indice("IDX_TRANSACCIONES_PKNUME", "PKNUME")]
    public class TransaccionesModel
    {
        /// <summary>
        /// An int key, giving a range up to 2,147,483,647 against 32,767 for the short keys of the
        /// type tables.
        /// </summary>
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Non-nullable short without Required, so an unset value reaches the database as 0 rather
        /// than null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Numpla")]
        [Column("NUMPLA")]
        [IsForeignKeyAttribute(Tabla = "PLANTRAN", Campo = "NUMERO")]
        public short Numpla { get; set; }

        [System.ComponentModel.DataAnnotations.MaxLength(10)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Accion")]
        [Column("ACCION")]
        public string? Accion { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Sucurs")]
        [Column("SUCURS")]
        public short? Sucurs { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Nro.Interno")]
        [Column("PKNUME")]
        public int? Pknume { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Estado")]
        [Column("ESTADO")]
        [IsForeignKeyAttribute(Tabla = "ESTADOS_TRAN", Campo = "NUMERO")]
        public short Estado { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Pkdest")]
        [Column("PKDEST")]
        public int? Pkdest { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Evento")]
        [Column("EVENTO")]
        public int? Evento { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        /// <summary>
        /// Held apart from Fecha, so a full moment in time is Fecha's date plus this TimeSpan.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Hora")]
        [Column("HORA")]
        public TimeSpan? Hora { get; set; }

        [System.ComponentModel.DataAnnotations.MaxLength(10240)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Observación")]
        [Column("OBSERV")]
        public string? Observ { get; set; }
    }
}
