using System;
using System.Data;
using SylaVel;
using Comunes;
using d = SylaVel.TextosTablas;

// Clase programada para la tabla de base de datos:  [COTIZACIONES]


/// <summary>
/// cotizaciones de de moenda
/// </summary>
public class COTIZACIONES : SylaVel.Tabla
{
	public short MONEDA_ { get; set; }   //  Moenda
	public DateTime FECHA_ { get; set; } //  Fecha de la cotización
	public decimal TASA_ { get; set; }   //  Importe de la cotización

	public short RESPEC_ { get; set; }   //  Respecto
	/// <summary>
	/// Llena la tabla con los datos propios de la clase
	/// </summary>
	override public void SetTable()
	{
		// One row per instance; see SetProperty, which reads Rows[0] when given no row.
		Rows.Clear();   // Vaciar la tabla 
		DataRow NewRow = this.NewRow();
		NewRow[d.cotizaciones.moneda] = this.MONEDA_;
		NewRow[d.cotizaciones.fecha] = this.FECHA_;
		NewRow[d.cotizaciones.tasa] = this.TASA_;
		NewRow[d.cotizaciones.respecto] = this.RESPEC_;
		Rows.Add(NewRow);
	}
	/// <summary>
	/// Asignar desde una tabla los datos propios
	/// </summary>
	override public void SetProperty(DataRow r)
	{
		try
		{
			// On an empty table Rows[0] throws and the catch leaves every property unchanged.
			if (r == null) r = this.Rows[0];
			this.MONEDA_ = FuncionesComunes.NNInt16(r[d.cotizaciones.moneda]);
			this.FECHA_ = FuncionesComunes.NNDateTime(r[d.cotizaciones.fecha]);
			this.TASA_ = FuncionesComunes.NNDecimal(r[d.cotizaciones.tasa]);
			this.RESPEC_ = FuncionesComunes.NNInt16(r[d.cotizaciones.respecto]);
		}
		catch (Exception Ex)
		{
		}
	}
	/// <summary>
	/// Clase para crear tablas en forma automática con opciones
	/// </summary>
	public COTIZACIONES(Entorno ENr) : base(ENr)
	{
		this.Nueva();
	}
	private void Nueva()
	{
		this.TableName = d.cotizaciones.Name;
		DataColumn C_MONEDA_;
		C_MONEDA_ = this.Columns.Add(d.cotizaciones.moneda, System.Type.GetType(d.cotizaciones.numerico16));
		C_MONEDA_.Caption = d.cotizaciones.moneda_description;
		C_MONEDA_.AllowDBNull = false;
		DataColumn C_FECHA_;
		C_FECHA_ = this.Columns.Add(d.cotizaciones.fecha, System.Type.GetType(d.pais.fecha));
		C_FECHA_.Caption = d.cotizaciones.fecha_description;
		C_FECHA_.AllowDBNull = false;
		DataColumn C_TASA_;
		C_TASA_ = this.Columns.Add(d.cotizaciones.tasa, System.Type.GetType(d.cotizaciones.MoNeDa));
		C_TASA_.Caption = d.cotizaciones.tasa_description;
		C_TASA_.AllowDBNull = false;
		DataColumn C_RESPEC_;
		// Unlike the other three columns, respecto accepts DBNull. SetTable still always writes a
		// short, so rows built here never carry a null.
		C_RESPEC_ = this.Columns.Add(d.cotizaciones.respecto, System.Type.GetType(d.cotizaciones.numerico16));
		C_RESPEC_.Caption = d.cotizaciones.respecto_description;
		// One rate per currency and date. A second row with the same pair would break the key, but
		// SetTable clears the table before adding.
		DataColumn[] key = new DataColumn[2];
		key[0] = this.Columns[d.cotizaciones.moneda];
		key[1] = this.Columns[d.cotizaciones.fecha];
		this.PrimaryKey = key;
		// Both numeric columns are flagged as not incremental, so their values must come from the
		// caller.
		this.Columns[d.cotizaciones.moneda].ExtendedProperties.Add(d.cotizaciones.eINCREMENTAL, d.cotizaciones.NOINCREMENTALSHORT);
		this.Columns[d.cotizaciones.respecto].ExtendedProperties.Add(d.cotizaciones.eINCREMENTAL, d.cotizaciones.NOINCREMENTALSHORT);
	}
}
