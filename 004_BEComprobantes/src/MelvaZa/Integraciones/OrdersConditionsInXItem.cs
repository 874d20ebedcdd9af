namespace MelvaZa.Integraciones
{
    /// <summary>
    /// The "X" counterpart of OrdersConditionsInItem, with the update flag of the condition.
    /// </summary>
    public class OrdersConditionsInXItem
    {
        public string NRO_PED_EXT { get; set; }
        public string UPDATEFLAG { get; set; }
        public string ITM_NUMBER { get; set; }
        public string COND_TYPE { get; set; }
        public decimal COND_VALUE { get; set; }
        public string CURRENCY { get; set; }
        public string COND_UNIT { get; set; }
        public int COND_P_UNT { get; set; }
    }
}
