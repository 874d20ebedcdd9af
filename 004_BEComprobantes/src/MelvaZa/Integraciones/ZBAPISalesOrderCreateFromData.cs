/*
 * Models the sales-order payload as plain properties, with no logic of its own. Every list goes
 * through Lista<TItem>, so its entries sit under a member named item, and each data block such as
 * the header has a parallel "X" block of string flags. A new block or list is added as another
 * property alongside these, keeping the same pairing where an "X" block is needed.
 */
using System;
using System.Collections.Generic;

namespace MelvaZa.Integraciones
{
    /// <summary>
    /// The SAP sales order BEIntegracionesFriar posts (as BAPI_SALESORDER_CREATEFROMDAT2) for an order
    /// or a settlement: header with its "X" flags, totals, partners, texts, items, schedules and
    /// conditions, each list wrapped in an object with an item member as SAP expects.
    /// </summary>
    public class ZBAPISalesOrderCreateFromData
    {
        public HeaderIn ORDER_HEADER_IN { get; set; }
        public HeaderInX ORDER_HEADER_INX { get; set; }
        public Totales TOTALES { get; set; }
        public Lista<PartnerItem> ORDER_PARTNERS { get; set; }
        public Lista<OrderTextItem> ORDER_TEXT { get; set; }
        public Lista<Item> ORDER_ITEMS_IN { get; set; }
        public Lista<ItemX> ORDER_ITEMS_INX { get; set; }
        public Lista<ScheduleItem> ORDER_SCHEDULES_IN { get; set; }
        public Lista<ScheduleItemX> ORDER_SCHEDULES_INX { get; set; }
        public Lista<SalesConditionsInItem> ORDER_CONDITIONS_IN { get; set; }
        public Lista<SalesConditionsInXItem> ORDER_CONDITIONS_INX { get; set; }

        /// <summary>
        /// Nothing here creates the item list, so an unset Lista or item is null and callers must
        /// create both before adding entries.
        /// </summary>
        public class Lista<TItem>
        {
            public List<TItem> item { get; set; }
        }

        public class HeaderIn
        {
            public string DOC_TYPE { get; set; }
            public string SALES_ORG { get; set; }
            public string DISTR_CHAN { get; set; }
            public string DIVISION { get; set; }
            /// <summary>
            /// PURCH_DATE is a DateTime here but a string in HeaderInX, since every member of the
            /// flag block is a string.
            /// </summary>
            public DateTime PURCH_DATE { get; set; }
            public string PURCH_NO_C { get; set; }
        }

        public class HeaderInX
        {
            /// <summary>
            /// UPDATEFLAG appears only in the "X" block and has no counterpart in HeaderIn.
            /// </summary>
            public string UPDATEFLAG { get; set; }
            public string DOC_TYPE { get; set; }
            public string SALES_ORG { get; set; }
            public string DISTR_CHAN { get; set; }
            public string DIVISION { get; set; }
            public string PURCH_DATE { get; set; }
            public string PURCH_NO_C { get; set; }
        }

        public class Totales
        {
            /// <summary>
            /// Amounts are decimal, so cents add without binary rounding drift; IND_IVA is the only
            /// string in this block.
            /// </summary>
            public decimal COMISION { get; set; }
            public decimal RET_IIBB { get; set; }
            public string IND_IVA { get; set; }
            public decimal VALOR_IVA { get; set; }
            public decimal PERC_MUNI { get; set; }
            public decimal PERC_DRG { get; set; }
            public decimal TOTAL { get; set; }
        }
    }
}
