using Comunes;

namespace SylaVel
{
    /// <summary>
    /// Enumerados del stock.
    /// </summary>
    public static class Enumerados
    {
        /// <summary>
        /// Tipos de articulo compuesto (ARTICULOS.TIPCOM_) que BEStock.GetPrecioComp precia: los equipos
        /// llevan su propio precio (FuncionesComunes.ETipoComp de precio independiente) y los packs suman
        /// el de sus componentes (de precio sumado); clasico y optico, con costo independiente o sumado.
        /// </summary>
        public enum EnumTipcomEns : short
        {
            eEquClasico = (short)FuncionesComunes.ETipoComp.tcCosIndep_PreIndep,
            eEquOptico = (short)FuncionesComunes.ETipoComp.tcCosSumar_PreIndep,
            ePacClasico = (short)FuncionesComunes.ETipoComp.tcCosIndep_PreSumar,
            ePacOptico = (short)FuncionesComunes.ETipoComp.tcCosSumar_PreSumar
        }
    }
}
