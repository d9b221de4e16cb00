using EnumStringValues;

namespace Belsarel.VI.Core.Licensing
{
    /// <summary>Current License status</summary>
    public enum Statuses
    {
        /// <summary>License is not used, is newly created and waiting for end user to be validated.</summary>
        [StringValue("Pending")] Pending,

        /// <summary>License is waiting for backend validation.</summary>
        [StringValue("Enabled")] Enabled,

        /// <summary>License had its online seat configuration successfully validated from the backend.</summary>
        [StringValue("Activated")] Activated,

        /// <summary>License had its online seat configuration deactivated,
        /// which lets the user take the license to a different machine.</summary>
        [StringValue("Deactivated")]
        Deactivated,

        /// <summary>License had its online seat disabled by admin, while not used offline.</summary>
        [StringValue("Disabled")]
        Disabled
    }
}
