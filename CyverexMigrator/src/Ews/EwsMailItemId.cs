/*
 * Wraps a base64 item id and decodes it once in the constructor. Text that is not base64 throws
 * FormatException there; ToString returns the original text.
 */
using System;

namespace Cyverex.Migrator.Ews
{
    public class EwsMailItemId
    {
        private byte[] id;
        private string base64id;

        public EwsMailItemId(string base64id)
        {
            this.base64id = base64id;
            this.id = Convert.FromBase64String(base64id);
        }

        public byte[] Value
        {
            get
            {
                return id;
            }
        }

        public override string ToString()
        {
            return base64id;
        }
    }
}
