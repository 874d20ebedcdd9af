/*
 * Maps the ARTICULOS table onto ArticulosModel through Table and Column attributes. The class
 * itself declares the table's primary key, nine foreign keys and nine indexes as attribute data.
 * Each foreign key declared on the class is repeated by an IsForeignKey attribute on the matching
 * property, naming the same table and column, so a change to one must be mirrored in the other.
 * Properties carry validation limits (Required, MaxLength) and screen labels (Display). The class
 * holds data only: it has no methods and enforces no rule linking one property to another.
 */
using Comunes.Models;
using SabioDbContext;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace SabioDbContext
{
	/// <summary>
	/// The ClaveForanea arguments run constraint name, local column, referenced table and
	/// referenced column; for example, PRESEN goes to PRESENTACIONES.NUMERO, which the Presen
	/// property repeats. Every Indice lists one column except IDX_ARTICULOS_UPPER_CODIGO, which
	/// passes an empty column and an Expresion instead. An index on UPPER(CODIGO) serves lookups
	/// written against UPPER(CODIGO), so codes can be matched without regard to case. No index here
	/// is given a unique flag.
	/// </summary>
	[Descripcion("Es el maestro de articulos del sistema. Aca se definen los productos tangibles o servicios tanto para compra y/o venta.")]
	[Table("ARTICULOS")]
	
	[ClavePrimaria("PK_ARTICULOS")]
	[ClaveForanea("FK_ARTICULOS_PRESEN", "PRESEN", "PRESENTACIONES", "NUMERO")]
	[ClaveForanea("FK_ARTICULOS_UBICAC", "UBICAC", "UBICACIONES_ART", "NUMERO")]
	
	[ClaveForanea("FK_ARTICULO_REFERENCE_MODELO", "MODELO", "MODELO", "NUMERO")]
	[ClaveForanea("FK_ARTICULO_REFERENCE_MONEDAS", "MONEDA", "MONEDAS", "NUMERO")]
	[ClaveForanea("FK_ARTICULO_REFERENCE_PERFILES", "PERFIL", "PERFILES", "NUMERO")]
	[ClaveForanea("FK_ARTICULO_REFERENCE_SUBRUBRO", "SUBRUB", "SUBRUBROS_ART", "NUMERO")]
	[ClaveForanea("FK_ARTICULO_REFERENCE_TIPOMOV", "TIPMOV", "TIPOMOV", "NUMERO")]
	[ClaveForanea("FK_ARTICULO_REFERENCE_TIPO_PRO", "TIPPRO", "TIPO_PRODUCTO", "NUMERO")]
	[ClaveForanea("FK_ARTICULO_REFERENCE_UNIDADES", "UNIDAD", "UNIDADES", "NUMERO")]
	
	[Indice("ARTICULOS_IDX_CODPRO", "CODPRO")]
	[Indice("ARTICULOS_IDX_CONSER", "CONSER")]
	[Indice("ARTICULOS_IDX_MUESTK", "MUESTK")]
	[Indice("ARTICULOS_IDX_NIVEL", "NIVEL_DESTACADO")]
	[Indice("IDX_ARTICULOS_CODABR", "CODABR")]
	[Indice("IDX_ARTICULOS_CODBAR", "CODBAR")]
	[Indice("IDX_ARTICULOS_DESCRI", "DESCRI")]
	[Indice("IDX_ARTICULOS_UPPER_CODIGO", "", Expresion = "(UPPER(CODIGO))")]
	[Indice("IDX_ARTICULOS_VTAWEB", "VTAWEB")]
	
	public class ArticulosModel
	{
		/// <summary>
		/// The key is a string of up to 20 characters. Articulos_AplicacionesModel.Codart
		/// references it with the same 20-character limit, so widening one means widening the
		/// other.
		/// </summary>
		[IsPrimaryKey]
		[Required]
		[MaxLength(20)]
		[Display(Name = "Código")]
		[Column("CODIGO")]
		[Descripcion("DES:Es el codigo interno principal. Es la PK.")]
		public string? Codigo { get; set; }
		
		/// <summary>
		/// Codbar, Codabr and Codpro each have their own index, so searches on any of them can use
		/// it. None is declared unique, so two articles may share a value.
		/// </summary>
		[MaxLength(20)]
		[Display(Name = "Codbar")]
		[Column("CODBAR")]
		[Descripcion("DES:Es el codigo de barra por defecto para lectores de codigo de barra.")]
		public string? Codbar { get; set; }
		
		[MaxLength(20)]
		[Display(Name = "Codabr")]
		[Column("CODABR")]
		[Descripcion("DES:Es el codigo abreviado o alternativo, seria un alias o equivalente que se usa en las busquedas.")]
		public string? Codabr { get; set; }
		
		/// <summary>
		/// Required on a non-nullable short never sees null, so an article built in code without
		/// this value carries 0. The foreign key then rejects it unless SUBRUBROS_ART has a row
		/// numbered 0.
		/// </summary>
		[Required]
		[Display(Name = "Subrub")]
		[Column("SUBRUB")]
		[Descripcion("DES:Es el numero de subrubro, foranea a la tabla SUBRUBROS_ART. Luego el subrubro apunta al rubro.")]
		[IsForeignKey(Tabla = "SUBRUBROS_ART", Campo = "NUMERO")]
		public short Subrub { get; set; }
		
		/// <summary>
		/// Tippro, Modelo, Perfil, Unidad, Moneda and Ubicac are not marked Required. Their
		/// non-nullable types still hold 0 when left unset, and that 0 is what gets checked against
		/// the referenced table.
		/// </summary>
		[Display(Name = "Tippro")]
		[Column("TIPPRO")]
		[Descripcion("DES:Es el numero de tipo de producto, foranea a TIPO_PRODUCTO. Se utiliza para definir rasgos importantes como por ejemplo si es manofactura, compra/venta, liquido producto, servicios, etc.")]
		[IsForeignKey(Tabla = "TIPO_PRODUCTO", Campo = "NUMERO")]
		public short Tippro { get; set; }
		
		/// <summary>
		/// Required and capped at 250 characters. The DESCRI index helps equality and prefix
		/// searches, but not matches in the middle of the text.
		/// </summary>
		[Required]
		[MaxLength(250)]
		[Display(Name = "Descripción")]
		[Column("DESCRI")]
		[Descripcion("DES:Descripcion del articulo. 250 caracteres.")]
		public string? Descri { get; set; }
		
		/// <summary>
		/// The long text has no index, so filtering on it scans the table.
		/// </summary>
		[MaxLength(10240)]
		[Display(Name = "Observación")]
		[Column("OBSERV")]
		[Descripcion("DES:Es la descripcion larga del articulo. 10240 caracteres.")]
		public string? Observ { get; set; }
		
		/// <summary>
		/// Nullable bool: null is a third state besides true and false, so code reading these flags
		/// must choose how to treat a missing value. Muestk, Conser and Vtaweb are also indexed.
		/// </summary>
		[Display(Name = "Muestk")]
		[Column("MUESTK")]
		[Descripcion("TIP:BOOLEAN\nDES:Si mueve o no el stock. Es decir si lleva stock de este articulo.")]
		public bool? Muestk { get; set; }
		
		/// <summary>
		/// Typed int, like the Modelo key column in Articulos_AplicacionesModel. Ubicac is the only
		/// other int foreign key here; the rest are short.
		/// </summary>
		[Display(Name = "Modelo")]
		[Column("MODELO")]
		[Descripcion("DES:Es el numero de modelo de la tabla MODELO.")]
		[IsForeignKey(Tabla = "MODELO", Campo = "NUMERO")]
		public int Modelo { get; set; }
		
		/// <summary>
		/// Only the foreign key to PERFILES limits this value; the class accepts any short.
		/// </summary>
		[Display(Name = "Perfil")]
		[Column("PERFIL")]
		[Descripcion("DES:Es el numero de perfil: 1-Ventas,2-Compras,3-Ninguno,4-Ambos")]
		[IsForeignKey(Tabla = "PERFILES", Campo = "NUMERO")]
		public short Perfil { get; set; }
		
		[Display(Name = "Unidad")]
		[Column("UNIDAD")]
		[Descripcion("DES:Nro de Unidad de medida, foranea tabla UNIDADES.")]
		[IsForeignKey(Tabla = "UNIDADES", Campo = "NUMERO")]
		public short Unidad { get; set; }
		
		[Display(Name = "F.Alta")]
		[Column("FECALT")]
		[Descripcion("DES:Fecha de Alta.")]
		public DateTime? Fecalt { get; set; }
		
		/// <summary>
		/// Subrub, Tipmov and Presen are the only foreign-key properties marked Required.
		/// </summary>
		[Required]
		[Display(Name = "Tipmov")]
		[Column("TIPMOV")]
		[Descripcion("DES:Numero de Tipo de Movimiento Contable, es foranea a la tabla TIPOMOV. Alli se define como impacta contablemente este articulo en las operaciones de ingreso y egreso.")]
		[IsForeignKey(Tabla = "TIPOMOV", Campo = "NUMERO")]
		public short Tipmov { get; set; }
		
		/// <summary>
		/// Cosrep, Prelis, Poruti, Nivmin, Nivrep, Nivopt, Comisi, Cantid, Peso, Volumen and
		/// Cosrein are tagged MONTOS. Iva, Bonifi and Mermas are tagged PORCENTAJES, and Impint is
		/// tagged TASAS.
		/// </summary>
		[Display(Name = "Cosrep")]
		[Column("COSREP")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Es el costo de reposicion.")]
		public decimal? Cosrep { get; set; }
		
		/// <summary>
		/// Cost, list price and margin are stored separately, and nothing here derives one from
		/// another. Changing Cosrep does not change Prelis.
		/// </summary>
		[Display(Name = "Prelis")]
		[Column("PRELIS")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Es el precio de lista.")]
		public decimal? Prelis { get; set; }
		
		/// <summary>
		/// Nothing in this class keeps this decimal and the Struti expression in step, so code that
		/// edits one must update the other.
		/// </summary>
		[Display(Name = "Poruti")]
		[Column("PORUTI")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Es el porcentaje de utilidad.")]
		public decimal? Poruti { get; set; }
		
		/// <summary>
		/// A null rate is distinct from a rate of 0, so tax calculations must handle null
		/// explicitly.
		/// </summary>
		[Display(Name = "Iva")]
		[Column("IVA")]
		[Firebird("PORCENTAJES")]
		[Descripcion("DES:Es la alicuota de IVA.")]
		public decimal? Iva { get; set; }
		
		/// <summary>
		/// Unlike Presen, no Defecto is declared here, and a new instance holds 0.
		/// </summary>
		[Display(Name = "Moneda")]
		[Column("MONEDA")]
		[Descripcion("DES:Es el numero de la moneda, foranea tabla MONEDAS. Por defecto 1 es moneda local (Pesos).")]
		[IsForeignKey(Tabla = "MONEDAS", Campo = "NUMERO")]
		public short Moneda { get; set; }
		
		/// <summary>
		/// Nivmin, Nivrep and Nivopt are independent nullable values; this class enforces no order
		/// among them.
		/// </summary>
		[Display(Name = "Nivmin")]
		[Column("NIVMIN")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Es el nivel minimo deseado en el stock de este producto. Se utiliza para los informes de compras.")]
		public decimal? Nivmin { get; set; }
		
		[Display(Name = "Nivrep")]
		[Column("NIVREP")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Es el nivel de reposicion en el stock de este producto. Se utiliza para los informes de compras.")]
		public decimal? Nivrep { get; set; }
		
		[Display(Name = "Nivopt")]
		[Column("NIVOPT")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Es el nivel optimo deseado en el stock de este producto. Se utiliza para los informes de compras.")]
		public decimal? Nivopt { get; set; }
		
		/// <summary>
		/// The 20-character cap bounds the expression: "10+5+3" uses 6 characters, and longer
		/// chains must still fit in 20.
		/// </summary>
		[MaxLength(20)]
		[Display(Name = "Struti")]
		[Column("STRUTI")]
		[Descripcion("DES:Es el string del porcentaje de utilidad, es una expresion alfanumerica, por ejemplo 10+5 que matematicamente seria 14,5")]
		public string? Struti { get; set; }
		
		[Display(Name = "Ubicac")]
		[Column("UBICAC")]
		[Descripcion("DES:Es el numero de la ubicacion por defecto en el almacen. Foranea tabla UBICACIONES_ART.")]
		[IsForeignKey(Tabla = "UBICACIONES_ART", Campo = "NUMERO")]
		public int Ubicac { get; set; }
		
		[Display(Name = "Comisi")]
		[Column("COMISI")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Es una comision fija opcional para los vendedores.")]
		public decimal? Comisi { get; set; }
		
		/// <summary>
		/// Escomp and Tipcom are independent here; nothing ties a Tipcom value to Escomp being
		/// true.
		/// </summary>
		[Display(Name = "Escomp")]
		[Column("ESCOMP")]
		[Descripcion("TIP:BOOLEAN\nDES:Indica si es un articulo compuesto por otros articulos hijos. Caso de manofacturas.")]
		public bool? Escomp { get; set; }
		
		[Display(Name = "Tipcom")]
		[Column("TIPCOM")]
		[Descripcion("DES:Tipo de composicion, si el costo y precio de venta son independientes o sumarizados de los hijos.")]
		public short? Tipcom { get; set; }
		
		/// <summary>
		/// Conser and Conlote are separate flags, and this class allows both to be true at once.
		/// </summary>
		[Display(Name = "Conser")]
		[Column("CONSER")]
		[Descripcion("TIP:BOOLEAN\nDES:Si lleva stock detallado por numeros de serie. Se usa en productos trazables como la electronica o la farmacia.")]
		public bool? Conser { get; set; }
		
		/// <summary>
		/// Gtacom and Gtavta are nullable shorts, so null means no value is stored, not zero
		/// months.
		/// </summary>
		[Display(Name = "Gtacom")]
		[Column("GTACOM")]
		[Descripcion("DES:Meses de garantia que me da mi proveedor en la compra.")]
		public short? Gtacom { get; set; }
		
		[Display(Name = "Gtavta")]
		[Column("GTAVTA")]
		[Descripcion("DES:Meses de garantia que le doy a mi cliente en la venta.")]
		public short? Gtavta { get; set; }
		
		/// <summary>
		/// Defecto("1") is attribute data only. The C# property has no initializer, so an object
		/// built in code starts at 0, not 1.
		/// </summary>
		[Required]
		[Display(Name = "Presen")]
		[Column("PRESEN")]
		[Defecto("1")]
		[Descripcion("DES:Nro de presentacion , foranea tabla PRESENTACIONES. Ejemplo por unidad, kilo, litro, docena, etc.")]
		[IsForeignKey(Tabla = "PRESENTACIONES", Campo = "NUMERO")]
		public short Presen { get; set; }
		
		/// <summary>
		/// Read together with Presen. The value is nullable, so code that multiplies by it must
		/// handle null rather than assume 1.
		/// </summary>
		[Display(Name = "Cantidad")]
		[Column("CANTID")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Cantidad de productos que incluye la presentacion, por ejemplo si dice docena aca va un 12.")]
		public decimal? Cantid { get; set; }
		
		[Display(Name = "Impint")]
		[Column("IMPINT")]
		[Firebird("TASAS")]
		[Descripcion("DES:Porcentaje de impuestos internos si tiene. Caso de los cigarrillos.")]
		public decimal? Impint { get; set; }
		
		[Display(Name = "Calcan")]
		[Column("CALCAN")]
		[Descripcion("TIP:BOOLEAN\nDES:Esto deberia hacer un calculo de cantidades automaticas al momento de vender, todavia no fue implementado.")]
		public bool? Calcan { get; set; }
		
		[Display(Name = "Muelis")]
		[Column("MUELIS")]
		[Descripcion("TIP:BOOLEAN\nDES:Esto indica si se muestra en las listas de precios o no.")]
		public bool? Muelis { get; set; }
		
		/// <summary>
		/// Nothing in this class updates Fecmod on edit, so the code that saves a change must set
		/// it.
		/// </summary>
		[Display(Name = "Fecmod")]
		[Column("FECMOD")]
		[Descripcion("DES:Fecha de la ultima modificacion. Se utiliza para publicar novedades a sucursales.")]
		public DateTime? Fecmod { get; set; }
		
		/// <summary>
		/// Paired with Strbon the same way Poruti is paired with Struti; neither pair is kept in
		/// sync here.
		/// </summary>
		[Display(Name = "Bonifi")]
		[Column("BONIFI")]
		[Firebird("PORCENTAJES")]
		[Descripcion("DES:Porcentaje de bonificacion en la compra.")]
		public decimal? Bonifi { get; set; }
		
		[Display(Name = "Mermas")]
		[Column("MERMAS")]
		[Firebird("PORCENTAJES")]
		[Descripcion("DES:Porcentaje de merma para rubro carne.")]
		public decimal? Mermas { get; set; }
		
		[MaxLength(20)]
		[Display(Name = "Codmtx")]
		[Column("CODMTX")]
		[Descripcion("DES:Es el codigo que utiliza el web service mtx de ARCA.")]
		public string? Codmtx { get; set; }
		
		/// <summary>
		/// Codafi is capped at 11 characters, shorter than the 20 allowed for the other code
		/// columns.
		/// </summary>
		[MaxLength(11)]
		[Display(Name = "Codafi")]
		[Column("CODAFI")]
		[Descripcion("DES:Es el codigo que utiliza el webservice de liquidacion de ARCA")]
		public string? Codafi { get; set; }
		
		[Display(Name = "Fecweb")]
		[Column("FECWEB")]
		[Descripcion("DES:Fecha de publicacion en web de terceros, caso woocomerce.")]
		public DateTime? Fecweb { get; set; }
		
		[MaxLength(20)]
		[Display(Name = "Strbon")]
		[Column("STRBON")]
		[Descripcion("DES:Es el string del porcentaje de bonificacion en la compra, es una expresion alfanumerica, por ejemplo 10+5 que matematicamente seria 14,5")]
		public string? Strbon { get; set; }
		
		[MaxLength(20)]
		[Display(Name = "Remcar")]
		[Column("REMCAR")]
		[Descripcion("DES:Es el codigo del web service de remitos carnicos de ARCA.")]
		public string? Remcar { get; set; }
		
		[Display(Name = "Peso")]
		[Column("PESO")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Es el peso del articulo. Se usa para estimar el peso de un remito.")]
		public decimal? Peso { get; set; }
		
		/// <summary>
		/// Null when no external id is stored; Fecweb is likewise nullable.
		/// </summary>
		[Display(Name = "Wooid")]
		[Column("WOOID")]
		[Descripcion("DES:Es el id de la articulo en tiendas de terceros como woocomerce. Esto se usa para sincronizar datos.")]
		public int? Wooid { get; set; }
		
		/// <summary>
		/// With one-digit tax numbers, the first entry uses 1 character and each later one uses 2
		/// ("1,2,3" is 5 characters). That fits 15 entries in 29 of the 30 characters.
		/// </summary>
		[MaxLength(30)]
		[Display(Name = "Percep")]
		[Column("PERCEP")]
		[Descripcion("DES:Estos son, delimitados por coma, los numeros de impuestos que deseo tomar como base imponible para percibir al facturar.")]
		public string? Percep { get; set; }
		
		[Display(Name = "Sindto")]
		[Column("SINDTO")]
		[Descripcion("TIP:BOOLEAN\nDES:Indica si tiene descuentos especiales en la definicion de Descuentos X Ventas.")]
		public bool? Sindto { get; set; }
		
		[Display(Name = "Sinpre")]
		[Column("SINPRE")]
		[Descripcion("TIP:BOOLEAN\nDES:Articulo especial. Sin uso por ahora.")]
		public bool? Sinpre { get; set; }
		
		[Display(Name = "Siniva")]
		[Column("SINIVA")]
		[Descripcion("TIP:BOOLEAN\nDES:No imputa impuesto. Se usa para informes.")]
		public bool? Siniva { get; set; }
		
		[Display(Name = "Conaut")]
		[Column("CONAUT")]
		[Descripcion("TIP:BOOLEAN\nDES:Pide autorización. Sin uso por ahora.")]
		public bool? Conaut { get; set; }
		
		[Display(Name = "Conlote")]
		[Column("CONLOTE")]
		[Descripcion("TIP:Boolean\nDES:Si lleva stock detallado por numeros de lote. Se usa en productos de farmacia.")]
		public bool? Conlote { get; set; }
		
		[Display(Name = "Vtaweb")]
		[Column("VTAWEB")]
		[Descripcion("TIP:Boolean\nDES:Define si es un producto que se publicara en la tienda web B2B")]
		public bool? Vtaweb { get; set; }
		
		/// <summary>
		/// There are three fixed pack slots, each a barcode paired with its Cantxpack quantity. A
		/// barcode without a quantity, or the reverse, is not prevented here, and a fourth pack
		/// size would need new columns.
		/// </summary>
		[MaxLength(20)]
		[Display(Name = "Nropack1")]
		[Column("NROPACK1")]
		[Descripcion("DES:Codigo de barra de la primera opcion de empaquetado. Se usa para cuando llevan por cantidad en paquetes prearmados con su respectivo codigo de barra.")]
		public string? Nropack1 { get; set; }
		
		[Display(Name = "Cantxpack1")]
		[Column("CANTXPACK1")]
		[Descripcion("DES:Cantidad de la primera opcion de empaquetado.")]
		public int? Cantxpack1 { get; set; }
		
		[MaxLength(20)]
		[Display(Name = "Nropack2")]
		[Column("NROPACK2")]
		[Descripcion("DES:Codigo de barra de la segunda opcion de empaquetado. Se usa para cuando llevan por cantidad en paquetes prearmados con su respectivo codigo de barra.")]
		public string? Nropack2 { get; set; }
		
		[Display(Name = "Cantxpack2")]
		[Column("CANTXPACK2")]
		[Descripcion("DES:Cantidad de la segunda opcion de empaquetado.")]
		public int? Cantxpack2 { get; set; }
		
		[MaxLength(20)]
		[Display(Name = "Nropack3")]
		[Column("NROPACK3")]
		[Descripcion("DES:Codigo de barra de la tercera opcion de empaquetado. Se usa para cuando llevan por cantidad en paquetes prearmados con su respectivo codigo de barra.")]
		public string? Nropack3 { get; set; }
		
		[Display(Name = "Cantxpack3")]
		[Column("CANTXPACK3")]
		[Descripcion("DES:Cantidad de la tercera opcion de empaquetado.")]
		public int? Cantxpack3 { get; set; }
		
		[MaxLength(20)]
		[Display(Name = "Codpro")]
		[Column("CODPRO")]
		[Descripcion("DES:Codigo del producto segun el proveedor.")]
		public string? Codpro { get; set; }
		
		[Display(Name = "Conpic")]
		[Column("CONPIC")]
		[Descripcion("TIP:Boolean\nDES:Define si este producto al enviar a prepara debe buscar stock en otras ubicaciones ademas de la predeterminada en la regla.")]
		public bool? Conpic { get; set; }
		
		[Display(Name = "Esliqui")]
		[Column("ESLIQUI")]
		[Descripcion("TIP:Boolean\nDES:Define si esta en liquidacion para la tienda web.")]
		public bool? Esliqui { get; set; }
		
		/// <summary>
		/// Defecto("0") is attribute data. The property is an int? with no initializer, so an
		/// object built in code starts as null, not 0. The NIVEL_DESTACADO index supports ordering
		/// and filtering by this level.
		/// </summary>
		[Display(Name = "Nivel Destacado")]
		[Column("NIVEL_DESTACADO")]
		[Defecto("0")]
		[Descripcion("LBL:Nivel Destacado\nDES:Define el nivel de promocion en la web, para mostrar primero en las busquedas.")]
		public int? Nivel_Destacado { get; set; }
		
		[Display(Name = "Volumen")]
		[Column("VOLUMEN")]
		[Firebird("MONTOS")]
		[Descripcion("DES:Es el volumen en m3 que ocupa el producto para la cubicacion en vehiculos.")]
		public decimal? Volumen { get; set; }
		
		/// <summary>
		/// Read as a multiple, a value of 6 would allow quantities of 6, 12, 18 and so on. The
		/// value is nullable, and nothing in this class applies it.
		/// </summary>
		[Display(Name = "Unidad de Venta")]
		[Column("UNIVTA")]
		[Descripcion("LBL:Unidad de Venta\nDES:Multiplo de cantidad de venta permitida.")]
		public int? Univta { get; set; }

		// Costo que la ficha del ABM muestra en la fila de cabecera de la composición.
		[Display(Name = "Cosrein")]
		[Column("COSREIN")]
		[Firebird("MONTOS")]
		public decimal? Cosrein { get; set; }

		// Artículo en proceso: la hoja de atributos del ABM se lo indica al cliente.
		[Required]
		[Display(Name = "En proceso")]
		[Column("ARTENPROCES")]
		[Defecto("0")]
		public bool ArtEnProces { get; set; }
	}
}
