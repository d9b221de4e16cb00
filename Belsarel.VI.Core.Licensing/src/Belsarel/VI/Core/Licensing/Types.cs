using System;
using EnumStringValues;

namespace Belsarel.VI.Core.Licensing
{
    /// <summary>License type: Trial, Proof of Concept or Production.</summary>
    public enum Types
    {
        /// <summary>Features sku in restricted mode, by default is unlimited.</summary>
        [StringValue("Trial")]
        Trial,

        /// <summary>Feature sku in unlimited mode.</summary>
        [StringValue("PoC")]
        PoC,

        /// <summary>Feature sku in unlimited mode.</summary>
        [StringValue("Production")]
        Production,

        /// <summary>Deprecated does not feature anything special.</summary>
        [StringValue("Partner")]
        [Obsolete]
        Partner,

        /// <summary>Deprecated does not feature anything special.</summary>
        [StringValue("PartnerOnline")]
        [Obsolete]
        PartnerOnline,

        /// <summary>Development with extra features</summary>
        [StringValue("Dev")]
        Dev,

        /// <summary>Deprecated does not feature anything special.</summary>
        [StringValue("Alliance")]
        [Obsolete]
        Alliance,

        /// <summary>Deprecated does not feature anything special.</summary>
        [StringValue("Academic")]
        [Obsolete]
        Academic,
    }
}
