namespace Belsarel.VI.Core.Licensing
{
    /// <summary>The current validity status to this license.</summary>
    public enum FileStatuses
    {
        /// <summary>The License is valid and ready to use.</summary>
        Valid,

        /// <summary>The License has expired and cannot be used anymore.</summary>
        Expired,

        /// <summary>The license is invalid and cannot be used, maybe damaged or invalid properties.</summary>
        Invalid,

        /// <summary>The product signature section is unknown.</summary>
        UnknownIdentity
    }
}
