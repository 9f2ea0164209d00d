/*
 * One item's import outcome: its id plus the response class and code strings.
 */
namespace Cyverex.Migrator.Ews
{
    public class EwsMailItemImportStatus
    {
        public EwsMailItemId ItemID { get; set; }

        public string ResponseClass { get; set; }

        public string ResponseCode { get; set; }
    }
}
