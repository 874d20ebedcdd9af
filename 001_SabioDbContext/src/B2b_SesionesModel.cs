/*
 * Maps B2B_SESIONES, one row per B2B store visit. A row records who entered, from what device and
 * from where, plus running counters that summarise the visit. Keys come from GEN_B2B_SESIONES. A
 * check constraint limits TIPUSU to 0, 1 or 2, and that value decides whether Usuari refers to a
 * client account or a salesperson. Events in B2B_EVENTOS point back here by their Sesion number,
 * with no declared foreign key.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("B2B_SESIONES")]
    [Descripcion("Una visita a la tienda B2B. Se abre al entrar y se cierra sola a los 30 minutos sin movimiento. Los contadores arman el resumen sin recorrer los eventos.\nGEN: GEN_B2B_SESIONES")]
    [ClavePrimaria("PK_B2B_SESIONES")]
    [Indice("IDX_B2B_SESIONES_CTACTE", "CTACTE,INICIO")]
    [Indice("IDX_B2B_SESIONES_INICIO", "INICIO")]
    [Indice("IDX_B2B_SESIONES_VENDED", "VENDED,INICIO")]
    [Chequeo("CK_B2B_SESIONES_TIPUSU", "CHECK (TIPUSU IN (0, 1, 2))")]
    [SabioPkGenerator("GEN_B2B_SESIONES")]

    public  class B2b_SesionesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [Descripcion("DES: Numero de la visita. Lo asigna GEN_B2B_SESIONES.")]
        public int Numero { get; set; }
        
        /// <summary>
        /// Inicio and Ultimo are both required timestamps. The visit length is their difference:
        /// for example, 10:00 to 10:25 gives 25 minutes. Per the table description, 30 minutes
        /// without activity closes the visit.
        /// </summary>
        [Required]
        [Display(Name = "Inicio")]
        [Column("INICIO")]
        [Firebird("TIMESTAMP")]
        [Descripcion("DES: Primer movimiento de la visita.\nLBL: Inicio")]
        public DateTime Inicio { get; set; }
        
        [Required]
        [Display(Name = "Ultimo")]
        [Column("ULTIMO")]
        [Firebird("TIMESTAMP")]
        [Descripcion("DES: Ultimo movimiento de la visita. Con INICIO da la duracion.")]
        public DateTime Ultimo { get; set; }
        
        /// <summary>
        /// The check constraint rejects any value other than 0, 1 or 2; 0 stands for a catalogue
        /// visitor without login, whose Usuari stays null.
        /// </summary>
        [Required]
        [Display(Name = "Tipusu")]
        [Column("TIPUSU")]
        [Descripcion("DES: 1 cliente, 2 vendedor (el TipoUsuario del token). 0 visitante del catalogo sin login, si se decide registrarlo.")]
        public short Tipusu { get; set; }
        
        [Display(Name = "Usuario")]
        [Column("USUARI")]
        [Descripcion("DES: UserId del token: CUENTAS.NUMINT del cliente o VENDEDORES.NUMERO del vendedor, segun TIPUSU. Vacio en el visitante sin login.\nLBL: Usuario")]
        public int? Usuari { get; set; }
        
        /// <summary>
        /// For a salesperson this is only the first account chosen, so filtering visits by this
        /// column misses accounts the salesperson switched to later in the same visit.
        /// </summary>
        [Display(Name = "Cuenta")]
        [Column("CTACTE")]
        [Descripcion("DES: Cuenta del cliente, CUENTAS.NUMINT. Para el vendedor, la primera que eligio; cada evento lleva la suya. No es foreign key para que frmGenerar lo deje nullable.\nLBL: Cuenta")]
        public int? Ctacte { get; set; }
        
        [Display(Name = "Vendedor")]
        [Column("VENDED")]
        [Descripcion("DES: Vendedor de la cuenta, o el vendedor que entro, VENDEDORES.NUMERO. No es foreign key para que frmGenerar lo deje nullable.\nLBL: Vendedor")]
        public short? Vended { get; set; }
        
        [MaxLength(3)]
        [Display(Name = "Dispositivo")]
        [Column("DISPOS")]
        [Descripcion("DES: PC, TEL o TAB. APP si es la app instalada.\nLBL: Dispositivo")]
        public string? Dispos { get; set; }
        
        [MaxLength(60)]
        [Display(Name = "Navegador")]
        [Column("NAVEGA")]
        [Descripcion("DES: Navegador y sistema, por ejemplo Chrome 130 / Android 14.\nLBL: Navegador")]
        public string? Navega { get; set; }
        
        /// <summary>
        /// 45 characters fits the longest textual IPv6 form, including one with an embedded IPv4
        /// tail.
        /// </summary>
        [MaxLength(45)]
        [Display(Name = "IP")]
        [Column("IP")]
        [Descripcion("DES: Direccion desde la que entro.\nLBL: IP")]
        public string? Ip { get; set; }

        [MaxLength(80)]
        [Display(Name = "Origen")]
        [Column("ORIGEN")]
        [Descripcion("DES: Como llego: directo, link con etiqueta, link de busqueda, anuncio o mail.\nLBL: Origen")]
        public string? Origen { get; set; }

        /// <summary>
        /// The counters are shorts with a declared default of 0, so each one can reach at most
        /// 32767 per visit. An unchecked C# increment past that limit wraps to a negative number.
        /// </summary>
        [Required]
        [Display(Name = "Pantallas")]
        [Column("PANTAL")]
        [Defecto("0")]
        [Descripcion("DES: Pantallas que abrio en la visita.\nLBL: Pantallas")]
        public short Pantal { get; set; }
        
        [Required]
        [Display(Name = "Busque")]
        [Column("BUSQUE")]
        [Defecto("0")]
        [Descripcion("DES: Busquedas que hizo en la visita.")]
        public short Busque { get; set; }
        
        [Required]
        [Display(Name = "Vistos")]
        [Column("VISTOS")]
        [Defecto("0")]
        [Descripcion("DES: Fichas de articulo que abrio en la visita.\nLBL: Vistos")]
        public short Vistos { get; set; }
        
        [Required]
        [Display(Name = "Agregados")]
        [Column("AGREGA")]
        [Defecto("0")]
        [Descripcion("DES: Renglones que agrego al carrito en la visita.\nLBL: Agregados")]
        public short Agrega { get; set; }
        
        [Required]
        [Display(Name = "Pedidos")]
        [Column("PEDIDOS")]
        [Defecto("0")]
        [Descripcion("DES: Pedidos confirmados en la visita.\nLBL: Pedidos")]
        public short Pedidos { get; set; } 
        
        /// <summary>
        /// Total is NUMERIC(15,2) and sums the confirmed orders, the same amounts that PEDIDO
        /// events record in Import; it defaults to 0 for a visit without orders.
        /// </summary>
        [Required]
        [Display(Name = "Total")]
        [Column("TOTAL")]
        [Firebird("NUMERIC(15,2)")] 
        [Defecto("0")]
        [Descripcion("DES: Suma de los pedidos confirmados en la visita.\nLBL: Total")]
        public decimal Total { get; set; }
        
    }
}
