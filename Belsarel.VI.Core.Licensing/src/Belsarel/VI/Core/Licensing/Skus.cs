using EnumStringValues;

namespace Belsarel.VI.Core.Licensing
{
    /// <summary>Product Stock Keeping Units</summary>
    public enum Skus
    {
        /// <summary>Will be thrown if the file is damaged it's not actually a valid License file.</summary>
        [StringValue("EMPTY")]
        Empty,

        /// <summary>Belsarel TE product for Windows</summary>
        [StringValue("BELSAREL-TE-WIN")]
        BelsarelTeWin,

        /// <summary>Belsarel RN product for Windows</summary>
        [StringValue("BELSAREL-RN-WIN")]
        BelsarelRnWin,

        /// <summary>Belsarel RN outright perpetual product for Windows</summary>
        [StringValue("BELSAREL-RN-WIN-OUTRIGHT")]
        BelsarelRnOutright,

        /// <summary>Belsarel RN product for Linux</summary>
        [StringValue("BELSAREL-RN-LINUX")]
        BelsarelRnLinux,

        /// <summary>Belsarel QC product for Windows</summary>
        [StringValue("BELSAREL-QC-WIN")]
        BelsarelQcWin
    }
}
