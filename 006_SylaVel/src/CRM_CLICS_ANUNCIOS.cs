/*
 * Maps one record of the CRM_CLICS_ANUNCIOS table between typed properties and a single-row
 * DataTable built on SylaVel.Tabla. The constructor runs Nueva, which defines the columns with
 * their captions, length limits and nullability, plus the primary key and column markers, and
 * gives each string property the cDefault value. SetTable then rebuilds the table as exactly one
 * row from the current properties, cutting each string to its column's length. SetProperty goes
 * the other way, reading a given row, or the first row when none is passed, back into the
 * properties. Nueva must have run before either method, because both look up columns by name.
 */
using System;
using System.Data;
using SylaVel;
using Comunes;
using d = SylaVel.TextosTablas;

// Clase programada para la tabla de base de datos:  [CRM_CLICS_ANUNCIOS]


/// <summary>
/// Mensajes recibidos por whatsapps
/// </summary>
public class CRM_CLICS_ANUNCIOS : SylaVel.Tabla
{
	/// <summary>
	/// NUMERO_ feeds the only primary key column. Since it is an int, an unset value is written as
	/// 0.
	/// </summary>
	public int NUMERO_ { get; set; }     //  Número incremental de control de registros
	/// <summary>
	/// FECHA_ is a DateTime, so if it is never set, SetTable writes DateTime.MinValue into a column
	/// that rejects DBNull.
	/// </summary>
	public DateTime FECHA_ { get; set; } //  Fecha de recepción
	public string CANAL_ { get; set; }   //  Identificador del canal de recepción (whatsapp, fb, insta, etc )
	public string CONTACTO_ { get; set; }   //  Identificacor del contacto 
	public string NOMBRE_ { get; set; }  //  Descripción del contacto
	public string CONVERSACION_ { get; set; }
	public string MENSAJE_ { get; set; } //  Mensaje recibido o enviado
	/// <summary>
	/// CUENTA_ and TICKET_ are plain ints, so an unset one is written as 0 rather than DBNull, even
	/// though their columns allow null.
	/// </summary>
	public int CUENTA_ { get; set; }
	public int TICKET_ { get; set; }     //  Número de ticket
	public string TIPO_ { get; set; }    //  Tipo de mensaje
	public string CTWACLID_ { get; set; }
	public string ANUNCIO_ { get; set; }
	public string ANUNCIONOMBRE_ { get; set; }
	public string TITULO_ { get; set; }
	public string CAMPANA_ { get; set; }
	public string CAMPANANOMBRE_ { get; set; }
	public string CONJUNTO_ { get; set; }
	public string CONJUNTONOMBRE_ { get; set; }
	public string CUENTAPUBLI_ { get; set; }

	/// <summary>
	/// URL_ gets the widest limit, 1000 characters, both in SetTable and in Nueva.
	/// </summary>
	public string URL_ { get; set; }     //  Ruta o dirección de url
	/// <summary>
	/// Llena la tabla con los datos propios de la clase
	/// </summary>
	override public void SetTable()
	{
		// Clearing first keeps the table at one row, so Rows.Add cannot collide with a numero left
		// over from an earlier call.
		Rows.Clear();   // Vaciar la tabla 
		DataRow NewRow = this.NewRow();
		NewRow[d.crm_clics_anuncios.numero] = this.NUMERO_;
		NewRow[d.crm_clics_anuncios.fecha] = this.FECHA_;
		// Each Left length matches the MaxLength that Nueva sets for that column. A DataColumn
		// throws when assigned a longer string, so a limit changed in one place must also be
		// changed in the other. For example, a 25-character channel id is stored as its first 20
		// characters.
		NewRow[d.crm_clics_anuncios.canal] = FuncionesComunes.Left(this.CANAL_, 20);
		NewRow[d.crm_clics_anuncios.contacto] = FuncionesComunes.Left(this.CONTACTO_, 80);
		NewRow[d.crm_clics_anuncios.nombre] = FuncionesComunes.Left(this.NOMBRE_, 120);
		NewRow[d.crm_clics_anuncios.conversacion] = FuncionesComunes.Left(this.CONVERSACION_, 80);
		NewRow[d.crm_clics_anuncios.mensaje] = FuncionesComunes.Left(this.MENSAJE_, 120);
		NewRow[d.crm_clics_anuncios.cuenta] = this.CUENTA_;
		NewRow[d.crm_clics_anuncios.ticket] = this.TICKET_;
		NewRow[d.crm_clics_anuncios.tipo] = FuncionesComunes.Left(this.TIPO_, 10);
		NewRow[d.crm_clics_anuncios.ctwaclid] = FuncionesComunes.Left(this.CTWACLID_, 300);
		NewRow[d.crm_clics_anuncios.anuncio] = FuncionesComunes.Left(this.ANUNCIO_, 40);
		// ANUNCIONOMBRE_ is stored in the column named anunciotextonombre, not in one named after
		// the property; SetProperty reads it back from the same column.
		NewRow[d.crm_clics_anuncios.anunciotextonombre] = FuncionesComunes.Left(this.ANUNCIONOMBRE_, 200);
		NewRow[d.crm_clics_anuncios.titulo] = FuncionesComunes.Left(this.TITULO_, 200);
		NewRow[d.crm_clics_anuncios.campana] = FuncionesComunes.Left(this.CAMPANA_, 40);
		NewRow[d.crm_clics_anuncios.campananombre] = FuncionesComunes.Left(this.CAMPANANOMBRE_, 200);
		NewRow[d.crm_clics_anuncios.conjunto] = FuncionesComunes.Left(this.CONJUNTO_, 40);
		NewRow[d.crm_clics_anuncios.conjuntonombre] = FuncionesComunes.Left(this.CONJUNTONOMBRE_, 200);
		NewRow[d.crm_clics_anuncios.cuentapubli] = FuncionesComunes.Left(this.CUENTAPUBLI_, 40);
		NewRow[d.crm_clics_anuncios.url] = FuncionesComunes.Left(this.URL_, 1000);
		Rows.Add(NewRow);
	}
	/// <summary>
	/// Asignar desde una tabla los datos propios
	/// </summary>
	override public void SetProperty(DataRow r)
	{
		// Any failure inside is swallowed, including an empty table when r is null. Properties
		// assigned before the failing line keep their new values, the rest keep their old ones,
		// and the caller gets no signal.
		try
		{
			// A null r reads the first row, normally the one SetTable wrote. Rows[0] on an empty
			// table throws, and control lands in the catch.
			if (r == null) r = this.Rows[0];
			// The NN helpers turn each raw cell into the property's type. The order of these
			// assignments decides which properties are already updated if one of them throws.
			this.NUMERO_ = FuncionesComunes.NNInt32(r[d.crm_clics_anuncios.numero]);
			this.FECHA_ = FuncionesComunes.NNDateTime(r[d.crm_clics_anuncios.fecha]);
			this.CANAL_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.canal]);
			this.CONTACTO_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.contacto]);
			this.NOMBRE_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.nombre]);
			this.CONVERSACION_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.conversacion]);
			this.MENSAJE_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.mensaje]);
			this.CUENTA_ = FuncionesComunes.NNInt32(r[d.crm_clics_anuncios.cuenta]);
			this.TICKET_ = FuncionesComunes.NNInt32(r[d.crm_clics_anuncios.ticket]);
			this.TIPO_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.tipo]);
			this.CTWACLID_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.ctwaclid]);
			this.ANUNCIO_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.anuncio]);
			this.ANUNCIONOMBRE_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.anunciotextonombre]);
			this.TITULO_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.titulo]);
			this.CAMPANA_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.campana]);
			this.CAMPANANOMBRE_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.campananombre]);
			this.CONJUNTO_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.conjunto]);
			this.CONJUNTONOMBRE_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.conjuntonombre]);
			this.CUENTAPUBLI_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.cuentapubli]);
			this.URL_ = FuncionesComunes.NNString(r[d.crm_clics_anuncios.url]);
		}
		catch (Exception Ex)
		{
		}
	}
	/// <summary>
	/// Clase para crear tablas en forma automática con opciones
	/// </summary>
	public CRM_CLICS_ANUNCIOS(Entorno ENr) : base(ENr)
	{
		// Nueva runs right after the base constructor, so the schema exists before any SetTable or
		// SetProperty call.
		this.Nueva();
	}
	/// <summary>
	/// Builds the schema in the same order as the properties; column names, captions and type names
	/// all come from the d.crm_clics_anuncios constants.
	/// </summary>
	private void Nueva()
	{
		this.TableName = d.crm_clics_anuncios.Name;
		DataColumn C_NUMERO_;
		C_NUMERO_ = this.Columns.Add(d.crm_clics_anuncios.numero, System.Type.GetType(d.crm_clics_anuncios.numerico));
		C_NUMERO_.Caption = d.crm_clics_anuncios.numero_description;
		// Only numero, fecha and canal set AllowDBNull to false; every other column accepts
		// DBNull.
		C_NUMERO_.AllowDBNull = false;
		DataColumn C_FECHA_;
		C_FECHA_ = this.Columns.Add(d.crm_clics_anuncios.fecha, System.Type.GetType(d.pais.fecha));
		C_FECHA_.Caption = d.crm_clics_anuncios.fecha_description;
		C_FECHA_.AllowDBNull = false;
		DataColumn C_CANAL_;
		C_CANAL_ = this.Columns.Add(d.crm_clics_anuncios.canal, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_CANAL_.Caption = d.crm_clics_anuncios.canal_description;
		C_CANAL_.MaxLength = 20;
		// Each string property starts at cDefault here, so a SetTable call before any assignment
		// writes cDefault rather than a null string.
		this.CANAL_ = d.crm_clics_anuncios.cDefault;
		C_CANAL_.AllowDBNull = false;
		DataColumn C_CONTACTO_;
		C_CONTACTO_ = this.Columns.Add(d.crm_clics_anuncios.contacto, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_CONTACTO_.Caption = d.crm_clics_anuncios.contacto_description;
		C_CONTACTO_.MaxLength = 80;
		this.CONTACTO_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_NOMBRE_;
		C_NOMBRE_ = this.Columns.Add(d.crm_clics_anuncios.nombre, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_NOMBRE_.Caption = d.crm_clics_anuncios.nombre_description;
		C_NOMBRE_.MaxLength = 120;
		this.NOMBRE_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_CONVERSACION_;
		C_CONVERSACION_ = this.Columns.Add(d.crm_clics_anuncios.conversacion, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_CONVERSACION_.Caption = d.crm_clics_anuncios.conversacion_description;
		C_CONVERSACION_.MaxLength = 80;
		this.CONVERSACION_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_MENSAJE_;
		C_MENSAJE_ = this.Columns.Add(d.crm_clics_anuncios.mensaje, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_MENSAJE_.Caption = d.crm_clics_anuncios.mensaje_description;
		C_MENSAJE_.MaxLength = 120;
		this.MENSAJE_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_CUENTA_;
		C_CUENTA_ = this.Columns.Add(d.crm_clics_anuncios.cuenta, System.Type.GetType(d.crm_clics_anuncios.numerico));
		C_CUENTA_.Caption = d.crm_clics_anuncios.cuenta_description;
		// Neither cuenta nor ticket gets a MaxLength. Ticket's link to another table is recorded
		// only as a marker at the end of Nueva.
		DataColumn C_TICKET_;
		C_TICKET_ = this.Columns.Add(d.crm_clics_anuncios.ticket, System.Type.GetType(d.crm_clics_anuncios.numerico));
		C_TICKET_.Caption = d.crm_clics_anuncios.ticket_description;
		DataColumn C_TIPO_;
		C_TIPO_ = this.Columns.Add(d.crm_clics_anuncios.tipo, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_TIPO_.Caption = d.crm_clics_anuncios.tipo_description;
		C_TIPO_.MaxLength = 10;
		this.TIPO_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_CTWACLID_;
		C_CTWACLID_ = this.Columns.Add(d.crm_clics_anuncios.ctwaclid, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_CTWACLID_.Caption = d.crm_clics_anuncios.ctwaclid_description;
		C_CTWACLID_.MaxLength = 300;
		this.CTWACLID_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_ANUNCIO_;
		C_ANUNCIO_ = this.Columns.Add(d.crm_clics_anuncios.anuncio, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_ANUNCIO_.Caption = d.crm_clics_anuncios.anuncio_description;
		C_ANUNCIO_.MaxLength = 40;
		this.ANUNCIO_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_ANUNCIONOMBRE_;
		C_ANUNCIONOMBRE_ = this.Columns.Add(d.crm_clics_anuncios.anunciotextonombre, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_ANUNCIONOMBRE_.Caption = d.crm_clics_anuncios.anunciotextonombre_description;
		C_ANUNCIONOMBRE_.MaxLength = 200;
		this.ANUNCIONOMBRE_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_TITULO_;
		C_TITULO_ = this.Columns.Add(d.crm_clics_anuncios.titulo, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_TITULO_.Caption = d.crm_clics_anuncios.titulo_description;
		C_TITULO_.MaxLength = 200;
		this.TITULO_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_CAMPANA_;
		C_CAMPANA_ = this.Columns.Add(d.crm_clics_anuncios.campana, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_CAMPANA_.Caption = d.crm_clics_anuncios.campana_description;
		C_CAMPANA_.MaxLength = 40;
		this.CAMPANA_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_CAMPANANOMBRE_;
		C_CAMPANANOMBRE_ = this.Columns.Add(d.crm_clics_anuncios.campananombre, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_CAMPANANOMBRE_.Caption = d.crm_clics_anuncios.campananombre_description;
		C_CAMPANANOMBRE_.MaxLength = 200;
		this.CAMPANANOMBRE_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_CONJUNTO_;
		C_CONJUNTO_ = this.Columns.Add(d.crm_clics_anuncios.conjunto, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_CONJUNTO_.Caption = d.crm_clics_anuncios.conjunto_description;
		C_CONJUNTO_.MaxLength = 40;
		this.CONJUNTO_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_CONJUNTONOMBRE_;
		C_CONJUNTONOMBRE_ = this.Columns.Add(d.crm_clics_anuncios.conjuntonombre, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_CONJUNTONOMBRE_.Caption = d.crm_clics_anuncios.conjuntonombre_description;
		C_CONJUNTONOMBRE_.MaxLength = 200;
		this.CONJUNTONOMBRE_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_CUENTAPUBLI_;
		C_CUENTAPUBLI_ = this.Columns.Add(d.crm_clics_anuncios.cuentapubli, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_CUENTAPUBLI_.Caption = d.crm_clics_anuncios.cuentapubli_description;
		C_CUENTAPUBLI_.MaxLength = 40;
		this.CUENTAPUBLI_ = d.crm_clics_anuncios.cDefault;
		DataColumn C_URL_;
		C_URL_ = this.Columns.Add(d.crm_clics_anuncios.url, System.Type.GetType(d.crm_clics_anuncios.alfa));
		C_URL_.Caption = d.crm_clics_anuncios.url_description;
		C_URL_.MaxLength = 1000;
		this.URL_ = d.crm_clics_anuncios.cDefault;
		// The key has one column, numero, so two rows with the same number cannot coexist in this
		// table.
		DataColumn[] key = new DataColumn[1];
		key[0] = this.Columns[d.crm_clics_anuncios.numero];
		this.PrimaryKey = key;
		// These ExtendedProperties pairs are plain metadata on the DataColumn objects, and the
		// DataTable does not enforce them. Cuenta's RNoRequerido marker and ticket's CRM_TICKETS
		// reference therefore constrain nothing at this level.
		this.Columns[d.crm_clics_anuncios.cuenta].ExtendedProperties.Add(d.crm_clics_anuncios.jREQUERIDO, d.crm_clics_anuncios.RNoRequerido);
		this.Columns[d.crm_clics_anuncios.ticket].ExtendedProperties.Add(d.crm_clics_anuncios.jREFERENCIA, d.crm_clics_anuncios.CRM_TICKETS);
	}
}
