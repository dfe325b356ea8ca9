/*
 * Pairs an image Id with an error value; for example, ImageId 42 with Error 1.5 prints as "[    42
 * |     1.50]".
 */
using Microsoft.UltraCam.AtTypes.Managed;
using System.Text;

namespace Microsoft.UltraCam.Dfa.Managed
{
    public class DfaSkipData
    {
        public uint ImageId;
        public double Error;

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("[{0,6}  | {1,8:0.00}]", ImageId, Error);

            return builder.ToString();
        }
    }
}
