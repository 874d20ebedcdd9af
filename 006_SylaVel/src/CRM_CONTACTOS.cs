using System;
using System.Data;
using SylaVel;
using Comunes;
using d = SylaVel.TextosTablas;

// Clase programada para la tabla de base de datos:  [CRM_CONTACTOS]


/// <summary>
/// Contactos de relacionados con cuentas
/// </summary>
public class CRM_CONTACTOS : SylaVel.Tabla
{
	public int CUENTA_ { get; set; }     //  Número de cuenta
	public int CONTACTO_ { get; set; }

	public int ROL_ { get; set; }        //  Tipo de rol del contacto. Dueño, Admin, etc.
	/// <summary>
	/// Llena la tabla con los datos propios de la clase
	/// </summary>
	override public void SetTable()
	{
		// Single-row table: clearing keeps Rows[0] as the current record.
		Rows.Clear();   // Vaciar la tabla 
		DataRow NewRow = this.NewRow();
		NewRow[d.crm_contactos.cuenta] = this.CUENTA_;
		NewRow[d.crm_contactos.contacto] = this.CONTACTO_;
		NewRow[d.crm_contactos.rol] = this.ROL_;
		Rows.Add(NewRow);
	}
	/// <summary>
	/// Asignar desde una tabla los datos propios
	/// </summary>
	override public void SetProperty(DataRow r)
	{
		try
		{
			// With no row given, the first row of this table is read; an empty table leaves the
			// properties as they were.
			if (r == null) r = this.Rows[0];
			this.CUENTA_ = FuncionesComunes.NNInt32(r[d.crm_contactos.cuenta]);
			this.CONTACTO_ = FuncionesComunes.NNInt32(r[d.crm_contactos.contacto]);
			this.ROL_ = FuncionesComunes.NNInt32(r[d.crm_contactos.rol]);
		}
		catch (Exception Ex)
		{
		}
	}
	/// <summary>
	/// Clase para crear tablas en forma automática con opciones
	/// </summary>
	public CRM_CONTACTOS(Entorno ENr) : base(ENr)
	{
		this.Nueva();
	}
	private void Nueva()
	{
		this.TableName = d.crm_contactos.Name;
		DataColumn C_CUENTA_;
		C_CUENTA_ = this.Columns.Add(d.crm_contactos.cuenta, System.Type.GetType(d.crm_contactos.numerico));
		C_CUENTA_.Caption = d.crm_contactos.cuenta_description;
		C_CUENTA_.AllowDBNull = false;
		DataColumn C_CONTACTO_;
		C_CONTACTO_ = this.Columns.Add(d.crm_contactos.contacto, System.Type.GetType(d.crm_contactos.numerico));
		C_CONTACTO_.Caption = d.crm_contactos.contacto_description;
		C_CONTACTO_.AllowDBNull = false;
		DataColumn C_ROL_;
		// rol accepts DBNull, unlike the key columns, yet SetTable always writes ROL_, so 0 stands
		// for "no role".
		C_ROL_ = this.Columns.Add(d.crm_contactos.rol, System.Type.GetType(d.crm_contactos.numerico));
		C_ROL_.Caption = d.crm_contactos.rol_description;
		// A contact is identified by account plus contact number. The same contact number may
		// appear under different accounts.
		DataColumn[] key = new DataColumn[2];
		key[0] = this.Columns[d.crm_contactos.cuenta];
		key[1] = this.Columns[d.crm_contactos.contacto];
		this.PrimaryKey = key;
		// Both key columns carry the incremental flag, while rol is tagged with a relation to
		// CRM_ROLES.
		this.Columns[d.crm_contactos.contacto].ExtendedProperties.Add(d.crm_contactos.jINCREMENTAL, d.crm_contactos.SIINCREMENTALTRUE);
		this.Columns[d.crm_contactos.cuenta].ExtendedProperties.Add(d.crm_contactos.jINCREMENTAL, d.crm_contactos.SIINCREMENTALTRUE);
		this.Columns[d.crm_contactos.rol].ExtendedProperties.Add(d.crm_contactos.jRELACION, d.crm_contactos.CRM_ROLES);
	}
}
