namespace MelvaZa.Integraciones
{
    /// <summary>An item of the SAP order: material, plant, quantity and unit, category and, for settlements, the remitos it covers.</summary>
    public class Item
    {
        public string ITM_NUMBER { get; set; }
        public string MATERIAL { get; set; }
        public string PLANT { get; set; }
        public decimal TARGET_QTY { get; set; }
        public string TARGET_QU { get; set; }
        public string ITEM_CATEG { get; set; }
        public string REMITOS { get; set; }
    }
}
