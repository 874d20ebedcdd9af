using System;

namespace MelvaZa.Integraciones
{
    /// <summary>A schedule line of an item of the SAP order: requested date and quantity.</summary>
    public class ScheduleItem
    {
        public string ITM_NUMBER { get; set; }
        public string SCHED_LINE { get; set; }
        public DateTime REQ_DATE { get; set; }
        public decimal REQ_QTY { get; set; }
    }
}
