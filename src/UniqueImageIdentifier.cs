/*
 * Identifies an image by record GUID, number and camera; ToString shows only camera and number,
 * for example "3:117".
 */
using System;

namespace Microsoft.UltraCam.Dfa.Managed
{
    public class UniqueImageIdentifier
    {
        public System.Guid RecordGuid;
        public uint Number;
        public uint Camera;

        public override string ToString()
        {
            return string.Format("{0}:{1}", Camera, Number);
        }
    }
    
}
