using System.Collections.Generic;

namespace MelvaZa.Integraciones
{
    /// <summary>
    /// The "X" counterpart of ORDER_CONDITIONS_IN: which condition fields of each order item are sent.
    /// </summary>
    public class ORDER_CONDITIONS_INX
    {
        public List<OrdersConditionsInXItem> item { get; set; }
    }
}
