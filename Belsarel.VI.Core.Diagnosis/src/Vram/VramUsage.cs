/*
 * Holds dedicated, shared and total VRAM byte counts as data-contract fields serialized under
 * camelCase names, and lets two readings be summed field by field.
 */
using System.Runtime.Serialization;

namespace Belsarel.VI.Core.Diagnosis.Vram
{
    [DataContract]
    public class VramUsage
    {
        [DataMember(Name = "dedicatedBytes")]
        public float DedicatedBytes;

        [DataMember(Name = "sharedBytes")]
        public float SharedBytes;

        [DataMember(Name = "totalBytes")]
        public float TotalBytes;

        /// <summary>
        /// Both operands must be non-null; the sum is a new instance, so for example dedicated
        /// values 1.5e9 and 0.5e9 give 2e9.
        /// </summary>
        public static VramUsage operator +(VramUsage left, VramUsage right)
        {
            return new VramUsage()
            {
                DedicatedBytes = left.DedicatedBytes + right.DedicatedBytes,
                SharedBytes = left.SharedBytes + right.SharedBytes,
                TotalBytes = left.TotalBytes + right.TotalBytes,
            };
        }
    }
}
