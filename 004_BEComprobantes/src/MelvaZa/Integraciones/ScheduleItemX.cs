/*
 * Carries the SAP "X" flags for one schedule line, with every field, including the date and
 * quantity, held as a string.
 */
namespace MelvaZa.Integraciones
{
    /// <summary>The "X" counterpart of ScheduleItem.</summary>
    public class ScheduleItemX
    {
        public string UPDATEFLAG { get; set; }
        public string ITM_NUMBER { get; set; }
        public string SCHED_LINE { get; set; }
        public string REQ_DATE { get; set; }
        public string REQ_QTY { get; set; }
    }
}
