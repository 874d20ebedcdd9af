using System;
using System.Data;
using SylaVel;
using Comunes;
using d = SylaVel.TextosTablas;

// Clase programada para la tabla de base de datos:  [CONVENIO_PROVEEDOR]


/// <summary>
/// Convenios de proveedores por laboratorio
/// </summary>
public class CONVENIO_PROVEEDOR : SylaVel.Tabla
{
	public int CONVEN_ { get; set; }     //  Número de convenio
	public int CODLAB_ { get; set; }     //  Código del laboratorio de Alfabeta

	public int PROVEE_ { get; set; }     //  Código de proveedor del laboratorio
	public string LABORA_ { get; set; }  //  Nombre de laboratorio que devuelve Alfabeta
	/// <summary>
	/// Llena la tabla con los datos propios de la clase
	/// </summary>
	override public void SetTable()
	{
		// The table holds at most one row, the current record. Clearing first keeps Rows[0], which
		// SetProperty reads by default, pointing at the values just written.
		Rows.Clear();   // Vaciar la tabla 
		DataRow NewRow = this.NewRow();
		NewRow[d.convenio_proveedor.convenio] = this.CONVEN_;
		NewRow[d.convenio_proveedor.codigo_laboratorio] = this.CODLAB_;
		NewRow[d.convenio_proveedor.proveedor] = this.PROVEE_;
		// The cut to 40 characters matches the column's MaxLength. A longer string would make the
		// row assignment throw.
		NewRow[d.convenio_proveedor.laboratorio] = FuncionesComunes.Left(this.LABORA_, 40);
		Rows.Add(NewRow);
	}
	/// <summary>
	/// Asignar desde una tabla los datos propios
	/// </summary>
	override public void SetProperty(DataRow r)
	{
		try
		{
			// A null row means "read the table's own row". On an empty table Rows[0] throws, the
			// catch ends the method, and the properties keep their previous values.
			if (r == null) r = this.Rows[0];
			this.CONVEN_ = FuncionesComunes.NNInt32(r[d.convenio_proveedor.convenio]);
			this.CODLAB_ = FuncionesComunes.NNInt32(r[d.convenio_proveedor.codigo_laboratorio]);
			this.PROVEE_ = FuncionesComunes.NNInt32(r[d.convenio_proveedor.proveedor]);
			this.LABORA_ = FuncionesComunes.NNString(r[d.convenio_proveedor.laboratorio]);
		}
		catch (Exception Ex)
		{
		}
	}
	/// <summary>
	/// Clase para crear tablas en forma automática con opciones
	/// </summary>
	public CONVENIO_PROVEEDOR(Entorno ENr) : base(ENr)
	{
		// This runs in the constructor, so the columns, key and string default exist before any
		// SetTable or SetProperty call.
		this.Nueva();
	}
	private void Nueva()
	{
		this.TableName = d.convenio_proveedor.Name;
		DataColumn C_CONVEN_;
		C_CONVEN_ = this.Columns.Add(d.convenio_proveedor.convenio, System.Type.GetType(d.pais.numerico));
		C_CONVEN_.Caption = d.convenio_proveedor.convenio_description;
		C_CONVEN_.AllowDBNull = false;
		DataColumn C_CODLAB_;
		C_CODLAB_ = this.Columns.Add(d.convenio_proveedor.codigo_laboratorio, System.Type.GetType(d.pais.numerico));
		C_CODLAB_.Caption = d.convenio_proveedor.codigo_laboratorio_description;
		C_CODLAB_.AllowDBNull = false;
		DataColumn C_PROVEE_;
		C_PROVEE_ = this.Columns.Add(d.convenio_proveedor.proveedor, System.Type.GetType(d.pais.numerico));
		C_PROVEE_.Caption = d.convenio_proveedor.proveedor_description;
		C_PROVEE_.AllowDBNull = false;
		DataColumn C_LABORA_;
		C_LABORA_ = this.Columns.Add(d.convenio_proveedor.laboratorio, System.Type.GetType(d.pais.alfa));
		C_LABORA_.Caption = d.convenio_proveedor.laboratorio_description;
		// Keep this in step with the Left(..., 40) in SetTable.
		C_LABORA_.MaxLength = 40;
		this.LABORA_ = d.pais.cDefault;
		// The key is convenio plus codigo_laboratorio, so one convenio number can repeat across
		// laboratories. The columns must already be added, because Columns[name] returns null for
		// an unknown name.
		DataColumn[] key = new DataColumn[2];
		key[0] = this.Columns[d.convenio_proveedor.convenio];
		key[1] = this.Columns[d.convenio_proveedor.codigo_laboratorio];
		this.PrimaryKey = key;
		this.Columns[d.convenio_proveedor.convenio].ExtendedProperties.Add(d.pais.jINCREMENTAL, d.pais.SIINCREMENTALTRUE);
		// This marks proveedor as not required, even though its column refuses DBNull.
		this.Columns[d.convenio_proveedor.proveedor].ExtendedProperties.Add(d.pais.jREQUERIDO, d.pais.RNoRequerido);
	}
}
