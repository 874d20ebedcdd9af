namespace MelvaZa.Integraciones
{
    /// <summary>A text line of the SAP order, by text id (with item and language where the order gives them).</summary>
    public class OrderTextItem
    {
        public string ITM_NUMBER { get; set; }
        public string TEXT_ID { get; set; }
        public string LANGU { get; set; }
        public string TEXT_LINE { get; set; }
    }
}
