/*
 * Pairs an item id with that item's MAPI bytes, which are set after construction.
 */
namespace Cyverex.Migrator.Ews
{
    public class EwsMailItem
    {
        public EwsMailItem(EwsMailItemId itemID)
        {
            this.ID = itemID;
        }
        
        public EwsMailItemId ID { get; private set; }

        public byte[] MapiData { get; set; }
    }
}
