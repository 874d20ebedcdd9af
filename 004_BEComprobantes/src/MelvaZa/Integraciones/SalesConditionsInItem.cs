namespace MelvaZa.Integraciones
{
    /// <summary>A pricing condition of the SAP order (type, value, currency and unit) for an item or, with item 0, the header.</summary>
    public class SalesConditionsInItem
    {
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
