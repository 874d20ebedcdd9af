using System.Linq;

namespace SabioDbContext
{
    public partial class SabioDbContext
    {
        /// <summary>
        /// Comprobantes contra vinculados en forma directa al asiento, leídos de la función
        /// V_COMPROBANTE_VINCU_DIRECTO (registrada en OnModelCreating).
        /// </summary>
        public IQueryable<V_Comprobante_Vincu_DirectoModel> V_Comprobante_Vincu_Directo(int asient)
            => FromExpression(() => V_Comprobante_Vincu_Directo(asient));
    }
}
