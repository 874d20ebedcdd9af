using System;
using System.Data;
using SylaVel;
using Comunes;
using d = SylaVel.TextosTablas;

// Clase programada para la tabla de base de datos:  [CRM_AGENTES]


/// <summary>
/// Agentes de empresas de seguimiento
/// </summary>
public class CRM_AGENTES : SylaVel.Tabla
{
	public int NUMERO_ { get; set; }     //  Número de agente
	public string NOMBRE_ { get; set; }  //  Descripción del agente

	public short USUARIO_ { get; set; }  //  Usuario en sistema
	/// <summary>
	/// Llena la tabla con los datos propios de la clase
	/// </summary>
	override public void SetTable()
	{
		// Keeps a single row so Rows[0] is always this record.
		Rows.Clear();   // Vaciar la tabla 
		DataRow NewRow = this.NewRow();
		NewRow[d.crm_agentes.numero] = this.NUMERO_;
		// Truncated to 40 characters to match MaxLength on the nombre column; an overlong value
		// would throw on assignment.
		NewRow[d.crm_agentes.nombre] = FuncionesComunes.Left(this.NOMBRE_, 40);
		NewRow[d.crm_agentes.usuario] = this.USUARIO_;
		Rows.Add(NewRow);
	}
	/// <summary>
	/// Asignar desde una tabla los datos propios
	/// </summary>
	override public void SetProperty(DataRow r)
	{
		try
		{
			// A null row reads the table's own first row. If the table is empty, the properties
			// stay unchanged.
			if (r == null) r = this.Rows[0];
			this.NUMERO_ = FuncionesComunes.NNInt32(r[d.crm_agentes.numero]);
			this.NOMBRE_ = FuncionesComunes.NNString(r[d.crm_agentes.nombre]);
			this.USUARIO_ = FuncionesComunes.NNInt16(r[d.crm_agentes.usuario]);
		}
		catch (Exception Ex)
		{
		}
	}
	/// <summary>
	/// Clase para crear tablas en forma automática con opciones
	/// </summary>
	public CRM_AGENTES(Entorno ENr) : base(ENr)
	{
		this.Nueva();
	}
	private void Nueva()
	{
		this.TableName = d.crm_agentes.Name;
		DataColumn C_NUMERO_;
		C_NUMERO_ = this.Columns.Add(d.crm_agentes.numero, System.Type.GetType(d.crm_agentes.numerico));
		C_NUMERO_.Caption = d.crm_agentes.numero_description;
		C_NUMERO_.AllowDBNull = false;
		DataColumn C_NOMBRE_;
		C_NOMBRE_ = this.Columns.Add(d.crm_agentes.nombre, System.Type.GetType(d.crm_agentes.alfa));
		C_NOMBRE_.Caption = d.crm_agentes.nombre_description;
		C_NOMBRE_.MaxLength = 40;
		// This default is set before AllowDBNull is turned off. Both steps must precede the first
		// SetTable call.
		this.NOMBRE_ = d.crm_agentes.cDefault;
		C_NOMBRE_.AllowDBNull = false;
		DataColumn C_USUARIO_;
		C_USUARIO_ = this.Columns.Add(d.crm_agentes.usuario, System.Type.GetType(d.crm_agentes.numerico16));
		C_USUARIO_.Caption = d.crm_agentes.usuario_description;
		C_USUARIO_.AllowDBNull = false;
		DataColumn[] key = new DataColumn[1];
		key[0] = this.Columns[d.crm_agentes.numero];
		this.PrimaryKey = key;
		// usuario carries a reference tag naming the table or resource its values point to.
		this.Columns[d.crm_agentes.usuario].ExtendedProperties.Add(d.crm_agentes.jREFERENCIA, d.crm_agentes.RecursoNumero);
	}
}
