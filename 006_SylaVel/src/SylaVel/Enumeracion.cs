/*
 * Holds a flat set of shared string values in one static class that other table classes read, so
 * they all use the same values instead of each keeping its own. Each member is static readonly. It
 * can be assigned only while the class is being initialized, and after that every reader sees one
 * fixed value for the life of the process. The class has no methods, no instances and no state
 * besides these fields, so there is no call order to follow beyond the runtime initializing the
 * class on first access.
 */
namespace SylaVel
{
    /// <summary>
    /// Textos ocultos de las tablas (nombres de tabla y columna, títulos, tipos, valores por defecto), que leen con
    /// el alias d: SylaVel/MOVPRECIOS.cs, SylaVel/MOVPRECIOS_ARC.cs, SylaVel/MOVPROYECTOSCONTABLES.cs, SylaVel/MOVSERIALESART.cs, SylaVel/MOVSERIALESCONTABLES.cs, SylaVel/MOVSERIALESNOCON.cs, SylaVel/MOVTRANSPORTE.cs, SylaVel/MOVVENTAS.cs.
    /// Se declaran sin su texto: sus valores no forman parte del código, así que estas tablas no arman sus columnas
    /// hasta que se carguen.
    /// </summary>
    public static class Enumeracion
    {
        /// <summary>
        /// Names are kept in ordinal order, with every uppercase form ahead of any lowercase one.
        /// For example, ASIENT_ comes before AccionMensaje and XNumeric_12_2 before byteArray. A
        /// new field goes at its ordinal place in that sequence.
        /// </summary>
        public static readonly string ACCION_;
        public static readonly string ASIENT_;
        public static readonly string AccionMensaje;
        public static readonly string Asiento;
        public static readonly string BORRADOR_;
        public static readonly string Borrador;
        public static readonly string CAMPO_;
        public static readonly string CANTID_;
        public static readonly string CHOFERCHOFERNUMERO;
        /// <summary>
        /// Campo and CAMPO_ are two distinct fields because C# identifiers are case-sensitive. The
        /// same holds for Nombre/NOMBRE_, Numero/NUMERO_, Orden/ORDEN_, Origen/ORIGEN_,
        /// Revertido/REVERTIDO_ and Rubro/RUBRO_. Renaming one of a pair to the other's casing
        /// would be a duplicate member and fail to compile.
        /// </summary>
        public static readonly string Campo;
        public static readonly string Cantidad;
        public static readonly string ClaveAuto;
        public static readonly string ClaveAutoTransporte;
        public static readonly string ClaveForanea;
        public static readonly string ClaveForaneaChofer;
        public static readonly string ClaveForaneaMovimiento;
        public static readonly string ClaveForaneaProyecto;
        public static readonly string ClaveForaneaTransporte;
        public static readonly string ClaveForaneaVehiculo;
        public static readonly string ClaveForaneaVendedor;
        public static readonly string CodigoProyec;
        public static readonly string DATA_;
        public static readonly string Data;
        public static readonly string DateTimeGMT;
        /// <summary>
        /// Empty is a member of this class, not string.Empty. Code that reads Enumeracion.Empty
        /// gets this field's value, and nothing here ties that value to an empty string.
        /// </summary>
        public static readonly string Empty;
        public static readonly string FECHA_;
        public static readonly string FechaMensagge;
        public static readonly string HORACALIBRADO;
        public static readonly string HORA_;
        public static readonly string HORCAR_;
        public static readonly string HoraMensaje;
        public static readonly string MOVARTNUMERO;
        public static readonly string MOVART_;
        public static readonly string MOVIMIENTOSNUMERODIRECT;
        /// <summary>
        /// MOVPRECIOS, MOVPRECIOS_ARC, MOVPROYECTOSCONTABLES, MOVSERIALESART, MOVSERIALESCONTABLES,
        /// MOVSERIALESNOCON, MOVTRANSPORTE and MOVVENTAS share their identifiers with table
        /// classes. Here, though, they are plain string fields with no link to those types, so
        /// renaming a class leaves its field here untouched.
        /// </summary>
        public static readonly string MOVPRECIOS;
        public static readonly string MOVPRECIOS_ARC;
        public static readonly string MOVPROYECTOSCONTABLES;
        public static readonly string MOVSERIALESART;
        public static readonly string MOVSERIALESCONTABLES;
        public static readonly string MOVSERIALESNOCON;
        public static readonly string MOVTRANSPORTE;
        public static readonly string MOVTRANSPORTENUMERO;
        public static readonly string MOVVEHICULOSNUMERO;
        public static readonly string MOVVENTAS;
        public static readonly string MovimientoMOVIMIENTONUMERO;
        public static readonly string NOCONT_;
        public static readonly string NOMBRE_;
        public static readonly string NROSER_;
        public static readonly string NUMCHO_;
        public static readonly string NUMEROMOV;
        public static readonly string NUMERONOCONT;
        public static readonly string NUMEROSERIE;
        public static readonly string NUMERO_;
        public static readonly string NUMIMP_;
        public static readonly string NUMINTAUTO;
        public static readonly string NUMINT_;
        public static readonly string NUMMOV_;
        public static readonly string NUMTRA_;
        public static readonly string NUMVEH_;
        public static readonly string Nombre;
        public static readonly string Numero;
        public static readonly string Numimp;
        public static readonly string NumintNumero;
        public static readonly string ORDEN_;
        public static readonly string ORIGEN_;
        public static readonly string Orden;
        public static readonly string Origen;
        public static readonly string PEDIDONUMERO;
        public static readonly string PEDIDO_;
        public static readonly string PROVEED_;
        public static readonly string PROYEC_;
        public static readonly string Proveed;
        public static readonly string REGLON_;
        public static readonly string RENGLON;
        public static readonly string REVERTIDO_;
        public static readonly string REVIERTE_;
        public static readonly string RUBRO_;
        public static readonly string RenglonAuto;
        public static readonly string Revertido;
        public static readonly string Revierte;
        public static readonly string Rubro;
        public static readonly string System_DateTime;
        public static readonly string System_Int16;
        public static readonly string System_Int32;
        public static readonly string System_String;
        public static readonly string TIPO_;
        public static readonly string TablaAssoc;
        public static readonly string TablaDetJoin;
        public static readonly string TablaMaestro;
        public static readonly string TablaMaestroNoCon;
        public static readonly string TipoMensaje;
        public static readonly string USUARI_;
        public static readonly string Usuario;
        public static readonly string VENDEDORNUMERO;
        public static readonly string VENDED_;
        public static readonly string XNumeric_12_2;
        public static readonly string byteArray;
    }
}
