using EnumStringValues;

namespace Belsarel.VI.Core.Licensing
{
    /// <summary>Product offline or online.</summary>
    public enum Onlines
    {
        /// <summary>Product is online.</summary>
        [StringValue("Online")]
        Online,

        /// <summary>Product run offline.</summary>
        [StringValue("Offline")]
        Offline,

    }
}
