using System;

namespace SylaVel
{
    /// <summary>
    /// Nombres de los tipos de columna que las tablas pasan a Type.GetType al armar sus columnas, y claves de
    /// las marcas que dejan en las ExtendedProperties de algunas columnas (COMPROBANTES, COMPROXTAL,
    /// CONCEPTOS_CASH, CONFIGS_CODIGOSBARRA). Cada clave es el nombre de su miembro.
    /// </summary>
    public partial class Entorno
    {
        public string XSSTRING => typeof(string).FullName;
        public string XSINT32 => typeof(int).FullName;
        public string XSINT64 => typeof(long).FullName;
        public string XSBOOLEAN => typeof(bool).FullName;
        public string XSDATETIME => typeof(DateTime).FullName;

        public string KEYWIDTH => nameof(KEYWIDTH);
        public string TABREL => nameof(TABREL);
        public string TABLECOLUMN => nameof(TABLECOLUMN);
        public string COMBO => nameof(COMBO);
    }
}
