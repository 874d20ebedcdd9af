using System;
using System.Data;
using SylaVel;
using Comunes;
using d = SylaVel.TextosTablas;

// Clase programada para la tabla de base de datos:  [CRM_DOCUMENTOS]


/// <summary>
/// Documentos relacionados con cuentas de clientes
/// </summary>
public class CRM_DOCUMENTOS : SylaVel.Tabla
{
	public int NUMERO_ { get; set; }     //  Número de documento
	public int CUENTA_ { get; set; }

	public string NOMBRE_ { get; set; }  //  Nombre del archivo
	public int TIPOMEDIA_ { get; set; }   //  Número de la media 
	public byte[] DATA_ { get; set; }    //  Imágen o data binaria
	/// <summary>
	/// Per the column's own comment, 0 means public and 1 means private. This code does not check
	/// the range.
	/// </summary>
	public short INTERNO_ { get; set; }  //  0-Cuenta publica 1-Cuenta privada
	public DateTime FECHAHORA_ { get; set; } //  Fecha de creación del mov.
	/// <summary>
	/// Llena la tabla con los datos propios de la clase
	/// </summary>
	override public void SetTable()
	{
		// Single-row table: clearing keeps Rows[0] as this record.
		Rows.Clear();   // Vaciar la tabla 
		DataRow NewRow = this.NewRow();
		NewRow[d.crm_documentos.numero] = this.NUMERO_;
		NewRow[d.crm_documentos.cuenta] = this.CUENTA_;
		// 100 characters, matching the nombre column's MaxLength. A longer file name would throw
		// on assignment.
		NewRow[d.crm_documentos.nombre] = FuncionesComunes.Left(this.NOMBRE_, 100);
		NewRow[d.crm_documentos.tipomedia] = this.TIPOMEDIA_;
		NewRow[d.crm_documentos.data] = this.DATA_;
		NewRow[d.crm_documentos.interno] = this.INTERNO_;
		// FECHAHORA_ is always written. A DateTime never set arrives as DateTime.MinValue, not as
		// DBNull.
		NewRow[d.crm_documentos.fechahora] = this.FECHAHORA_;

		Rows.Add(NewRow);
	}
	/// <summary>
	/// Asignar desde una tabla los datos propios
	/// </summary>
	override public void SetProperty(DataRow r)
	{
		try
		{
			// With no row given, the first row is read. An empty table leaves the properties
			// unchanged.
			if (r == null) r = this.Rows[0];
			this.NUMERO_ = FuncionesComunes.NNInt32(r[d.crm_documentos.numero]);
			this.CUENTA_ = FuncionesComunes.NNInt32(r[d.crm_documentos.cuenta]);
			this.NOMBRE_ = FuncionesComunes.NNString(r[d.crm_documentos.nombre]);
			this.TIPOMEDIA_ = FuncionesComunes.NNInt32(r[d.crm_documentos.tipomedia]);
			this.DATA_ = FuncionesComunes.NNByte(r[d.crm_documentos.data]);
			this.INTERNO_ = FuncionesComunes.NNInt16(r[d.crm_documentos.interno]);
			this.FECHAHORA_ = FuncionesComunes.NNDateTime(r[d.crm_documentos.fechahora]);
		}
		catch (Exception Ex)
		{
		}
	}
	/// <summary>
	/// Clase para crear tablas en forma automática con opciones
	/// </summary>
	public CRM_DOCUMENTOS(Entorno ENr) : base(ENr)
	{
		this.Nueva();
	}
	private void Nueva()
	{
		this.TableName = d.crm_documentos.Name;
		DataColumn C_NUMERO_;
		C_NUMERO_ = this.Columns.Add(d.crm_documentos.numero, System.Type.GetType(d.crm_documentos.numerico));
		C_NUMERO_.Caption = d.crm_documentos.numero_description;
		C_NUMERO_.AllowDBNull = false;
		DataColumn C_CUENTA_;
		C_CUENTA_ = this.Columns.Add(d.crm_documentos.cuenta, System.Type.GetType(d.crm_documentos.numerico));
		C_CUENTA_.Caption = d.crm_documentos.cuenta_description;
		C_CUENTA_.AllowDBNull = false;
		DataColumn C_NOMBRE_;
		C_NOMBRE_ = this.Columns.Add(d.crm_documentos.nombre, System.Type.GetType(d.crm_documentos.alfa));
		C_NOMBRE_.Caption = d.crm_documentos.nombre_description;
		C_NOMBRE_.MaxLength = 100;
		this.NOMBRE_ = d.crm_documentos.cDefault;
		DataColumn C_TIPOMEDIA_;
		C_TIPOMEDIA_ = this.Columns.Add(d.crm_documentos.tipomedia, System.Type.GetType(d.crm_documentos.numerico));
		C_TIPOMEDIA_.Caption = d.crm_documentos.tipomedia_description;
		DataColumn C_DATA_;
		C_DATA_ = this.Columns.Add(d.crm_documentos.data, System.Type.GetType(d.crm_documentos.byts));
		C_DATA_.Caption = d.crm_documentos.data_description;
		DataColumn C_INTERNO_;
		// interno is Int16 to match the short property. Changing one type without the other breaks
		// SetProperty's NNInt16 read.
		C_INTERNO_ = this.Columns.Add(d.crm_documentos.interno, System.Type.GetType(d.crm_documentos.numerico16));
		C_INTERNO_.Caption = d.crm_documentos.interno_description;
		DataColumn C_FECHAHORA_;
		C_FECHAHORA_ = this.Columns.Add(d.crm_documentos.fechahora, System.Type.GetType(d.crm_documentos.fecha));
		C_FECHAHORA_.Caption = d.crm_documentos.fechahora_description;
		// numero alone is the key, so one account can own many documents.
		DataColumn[] key = new DataColumn[1];
		key[0] = this.Columns[d.crm_documentos.numero];
		this.PrimaryKey = key;
		// numero carries the incremental flag as the key column, and tipomedia is
		// tagged as a reference to CRM_TIPOS_MEDIAS.
		this.Columns[d.crm_documentos.numero].ExtendedProperties.Add(d.crm_documentos.jINCREMENTAL, d.crm_documentos.SIINCREMENTALTRUE);
		this.Columns[d.crm_documentos.tipomedia].ExtendedProperties.Add(d.crm_documentos.jREFERENCIA, d.crm_documentos.CRM_TIPOS_MEDIAS);
	}
}
