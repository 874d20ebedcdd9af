namespace MelvaZa.Integraciones
{
    /// <summary>
    /// One pricing condition of an order item (type, value, currency and unit), as BEIntegracionesFriar
    /// fills it for the SAP order.
    /// </summary>
    public class OrdersConditionsInItem
    {
        public string NRO_PED_EXT { get; set; }
        public string ITM_NUMBER { get; set; }
        public int COND_ST_NO { get; set; }
        public int COND_COUNT { get; set; }
        public string COND_TYPE { get; set; }
        public decimal COND_VALUE { get; set; }
        public string CURRENCY { get; set; }
        public string COND_UNIT { get; set; }
        public string CD_UNT_ISO { get; set; }
        public int COND_P_UNT { get; set; }
    }
}
