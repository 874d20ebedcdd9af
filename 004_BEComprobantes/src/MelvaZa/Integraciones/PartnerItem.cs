namespace MelvaZa.Integraciones
{
    /// <summary>A partner of the SAP order (role, partner number, item and, for the ship-to, the branch address).</summary>
    public class PartnerItem
    {
        public string PARTN_ROLE { get; set; }
        public string PARTN_NUMB { get; set; }
        public string ITM_NUMBER { get; set; }
        public string ADDRESS { get; set; }
    }
}
