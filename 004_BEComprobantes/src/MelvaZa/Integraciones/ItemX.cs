namespace MelvaZa.Integraciones
{
    /// <summary>The "X" counterpart of Item: which fields of the item are sent.</summary>
    public class ItemX
    {
        public string ITM_NUMBER { get; set; }
        public string UPDATEFLAG { get; set; }
        public string MATERIAL { get; set; }
        public string PLANT { get; set; }
        public string TARGET_QTY { get; set; }
        public string TARGET_QU { get; set; }
        public string ITEM_CATEG { get; set; }
    }
}
