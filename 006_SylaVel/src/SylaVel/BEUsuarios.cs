using System.Data;
using Comunes;

namespace SylaVel
{
    /// <summary>
    /// BusinessEntity de Usuarios (helper del Entorno): la sucursal y los permisos del usuario logueado.
    /// </summary>
    public class BEUsuarios
    {
        public Entorno EN { get; set; }

        public BEUsuarios(Entorno en)
        {
            EN = en;
        }

        /// <summary>
        /// La sucursal del usuario logueado: su unidad de negocio.
        /// </summary>
        public short GetNumSucursal()
        {
            return EN.Usuario.UNINEG_;
        }

        /// <summary>
        /// Si el usuario logueado puede usar el caso de uso: el root siempre; un caso bloqueado
        /// (USECASE.BLOQUE) nunca; si no, su fila en PERUSUARIOS (HABILI) y, sin ella, que se lo de
        /// alguno de sus grupos (PERGRUPO).
        /// </summary>
        public bool TienePermiso(string casoUso)
        {
            if (EN.Usuario.ESROOT_)
                return true;
            DataTable dt = Consultar("SELECT BLOQUE FROM USECASE WHERE CODIGO = @CASOUS", casoUso);
            if (dt != null && dt.Rows.Count > 0 && FuncionesComunes.NNBoolean(dt.Rows[0][0]))
                return false;
            dt = Consultar("SELECT HABILI FROM PERUSUARIOS WHERE NUMERO = @USUARIO AND CASOUS = @CASOUS", casoUso);
            if (dt != null && dt.Rows.Count > 0)
                return FuncionesComunes.NNBoolean(dt.Rows[0][0]);
            dt = Consultar("SELECT COUNT(*) FROM PERGRUPO PG INNER JOIN USUXGRU UG ON UG.GRUPO = PG.GRUPO WHERE UG.USUARI = @USUARIO AND PG.CASOUS = @CASOUS", casoUso);
            return dt != null && dt.Rows.Count > 0 && FuncionesComunes.NNInt32(dt.Rows[0][0]) > 0;
        }

        private DataTable Consultar(string sql, string casoUso)
        {
            EN.DB.ClearAllParameters();
            EN.DB.AddParameter("@USUARIO", EN.Usuario.NUMERO_);
            EN.DB.AddParameter("@CASOUS", casoUso);
            return EN.Query(sql);
        }
    }
}
