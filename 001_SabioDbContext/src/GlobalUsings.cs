// The Crm_* models write their mapping attributes as [Schema.Table(...)] and [Schema.Column(...)],
// naming the System.ComponentModel.DataAnnotations.Schema namespace by its last segment.
global using Schema = System.ComponentModel.DataAnnotations.Schema;
