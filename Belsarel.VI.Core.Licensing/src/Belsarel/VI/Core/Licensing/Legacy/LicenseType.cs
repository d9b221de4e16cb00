namespace Belsarel.VI.Core.Licensing.Legacy
{
    /// <summary>Licensing Legacy Modeling Types</summary>
    public enum LicenseType
    {
        /// <summary>Product type is modeling ready.</summary>
        Modeling,

        /// <summary>Product type is not modeling ready, it's kind of a limited runtime version.</summary>
        Runtime
    }
}
