using System;
using System.Data;
using SylaVel;
using Comunes;
using d = SylaVel.TextosTablas;

// Clase programada para la tabla de base de datos:  [CRM_DET_MOV_RELACIONES]


/// <summary>
/// Detalles de movimientos de los clientes (turnos, encuestas, etc)
/// </summary>
public class CRM_DET_MOV_RELACIONES : SylaVel.Tabla
{
	public int NUMERO_ { get; set; }     //  Número de detalle
	public int MOVRELACION_ { get; set; }   //  Número de movimiento
	public int TIPOMEDIA_ { get; set; }   //  Número de la media 
	public string TEXTO_ { get; set; }   //  Texto del detalle
	public byte[] DATA_ { get; set; }    //  Imágen o data binaria
	public string ARCHIVO_ { get; set; } //  Nombre de archivo si existe.
	/// <summary>
	/// Llena la tabla con los datos propios de la clase
	/// </summary>
	override public void SetTable()
	{
		// Keeps exactly one row so Rows[0] matches the properties just written.
		Rows.Clear();   // Vaciar la tabla 
		DataRow NewRow = this.NewRow();
		NewRow[d.crm_det_mov_relaciones.numero] = this.NUMERO_;
		NewRow[d.crm_det_mov_relaciones.movrelacion] = this.MOVRELACION_;
		NewRow[d.crm_det_mov_relaciones.tipomedia] = this.TIPOMEDIA_;
		// With Int32.MaxValue as the limit, Left never shortens the text. It stays only to match
		// the column's MaxLength.
		NewRow[d.crm_det_mov_relaciones.texto] = FuncionesComunes.Left(this.TEXTO_, Int32.MaxValue);
		// DATA_ goes in as given, with no length limit. The data column is the only one here
		// without MaxLength or a default.
		NewRow[d.crm_det_mov_relaciones.data] = this.DATA_;
		NewRow[d.crm_det_mov_relaciones.archivo] = FuncionesComunes.Left(this.ARCHIVO_, 200);
		Rows.Add(NewRow);
	}
	/// <summary>
	/// Asignar desde una tabla los datos propios
	/// </summary>
	override public void SetProperty(DataRow r)
	{
		try
		{
			// A null row reads Rows[0]. On an empty table the properties keep their values.
			if (r == null) r = this.Rows[0];
			this.NUMERO_ = FuncionesComunes.NNInt32(r[d.crm_det_mov_relaciones.numero]);
			this.MOVRELACION_ = FuncionesComunes.NNInt32(r[d.crm_det_mov_relaciones.movrelacion]);
			this.TIPOMEDIA_ = FuncionesComunes.NNInt32(r[d.crm_det_mov_relaciones.tipomedia]);
			this.TEXTO_ = FuncionesComunes.NNString(r[d.crm_det_mov_relaciones.texto]);
			// NNByte turns the stored value back into the byte array.
			this.DATA_ = FuncionesComunes.NNByte(r[d.crm_det_mov_relaciones.data]);
			this.ARCHIVO_ = FuncionesComunes.NNString(r[d.crm_det_mov_relaciones.archivo]);
		}
		catch (Exception Ex)
		{
		}
	}
	/// <summary>
	/// Clase para crear tablas en forma automática con opciones
	/// </summary>
	public CRM_DET_MOV_RELACIONES(Entorno ENr) : base(ENr)
	{
		this.Nueva();
	}
	private void Nueva()
	{
		this.TableName = d.crm_det_mov_relaciones.Name;
		DataColumn C_NUMERO_;
		C_NUMERO_ = this.Columns.Add(d.crm_det_mov_relaciones.numero, System.Type.GetType(d.crm_det_mov_relaciones.numerico));
		C_NUMERO_.Caption = d.crm_det_mov_relaciones.numero_description;
		C_NUMERO_.AllowDBNull = false;
		DataColumn C_MOVRELACION_;
		C_MOVRELACION_ = this.Columns.Add(d.crm_det_mov_relaciones.movrelacion, System.Type.GetType(d.crm_det_mov_relaciones.numerico));
		C_MOVRELACION_.Caption = d.crm_det_mov_relaciones.movrelacion_description;
		C_MOVRELACION_.AllowDBNull = false;
		DataColumn C_TIPOMEDIA_;
		C_TIPOMEDIA_ = this.Columns.Add(d.crm_det_mov_relaciones.tipomedia, System.Type.GetType(d.crm_det_mov_relaciones.numerico));
		C_TIPOMEDIA_.Caption = d.crm_det_mov_relaciones.tipomedia_description;
		C_TIPOMEDIA_.AllowDBNull = false;
		DataColumn C_TEXTO_;
		C_TEXTO_ = this.Columns.Add(d.crm_det_mov_relaciones.texto, System.Type.GetType(d.crm_det_mov_relaciones.alfa));
		C_TEXTO_.Caption = d.crm_det_mov_relaciones.texto_description;
		// MaxLength is set to Int32.MaxValue, which in effect puts no limit on the text.
		C_TEXTO_.MaxLength = Int32.MaxValue;
		this.TEXTO_ = d.crm_det_mov_relaciones.cDefault;
		DataColumn C_DATA_;
		C_DATA_ = this.Columns.Add(d.crm_det_mov_relaciones.data, System.Type.GetType(d.crm_det_mov_relaciones.byts));
		C_DATA_.Caption = d.crm_det_mov_relaciones.data_description;
		DataColumn C_ARCHIVO_;
		C_ARCHIVO_ = this.Columns.Add(d.crm_det_mov_relaciones.archivo, System.Type.GetType(d.crm_det_mov_relaciones.alfa));
		C_ARCHIVO_.Caption = d.crm_det_mov_relaciones.archivo_description;
		C_ARCHIVO_.MaxLength = 200;
		this.ARCHIVO_ = d.crm_det_mov_relaciones.cDefault;
		DataColumn[] key = new DataColumn[1];
		key[0] = this.Columns[d.crm_det_mov_relaciones.numero];
		// numero alone is the key; movrelacion is not part of it, so many details can share one
		// movement.
		this.PrimaryKey = key;
		// movrelacion is tagged as a reference to CRM_TICKETS, and tipomedia as a reference to
		// CRM_TIPOS_MEDIAS.
		this.Columns[d.crm_det_mov_relaciones.movrelacion].ExtendedProperties.Add(d.crm_det_mov_relaciones.jREFERENCIA, d.crm_det_mov_relaciones.CRM_TICKETS);
		this.Columns[d.crm_det_mov_relaciones.tipomedia].ExtendedProperties.Add(d.crm_det_mov_relaciones.jREFERENCIA, d.crm_det_mov_relaciones.CRM_TIPOS_MEDIAS);
	}
}
