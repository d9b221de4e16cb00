using EnumStringValues;

namespace Belsarel.VI.Core.Licensing
{
	/// <summary>
	/// Values that represent Types
	/// </summary>
	public enum Types
	{
		/// <summary>
		/// Time limited and Client limited usage.
		/// </summary>
		[StringValueAttribute("Trial")]
		Trial,
		/// <summary>
		/// Time limited and Client limited usage, with Production infrastructure.
		/// </summary>
		[StringValueAttribute("PoC")]
		PoC,
		/// <summary>
		/// Time limited and Client limited usage, with no threshold for Production infrastructure.
		/// </summary>
		[StringValueAttribute("Production")]
		Production,
		/// <summary>
		/// Time limited and Client limited usage, with no threshold for Partner infrastructure.
		/// </summary>
		[StringValueAttribute("Partner")]
		Partner,
		/// <summary>
		/// Time limited and Client limited usage, with no threshold for Partner infrastructure. License only available online.
		/// </summary>
		[StringValueAttribute("PartnerOnline")]
		PartnerOnline,
		/// <summary>
		/// For internal compiler usage.
		/// </summary>
		[StringValueAttribute("Dev")]
		Dev,
	}
	/// <summary>
	/// Values that represent Statuses
	/// </summary>
	public enum Statuses
	{
		/// <summary>
		/// First activation state of the contract. License file not available.
		/// </summary>
		[StringValueAttribute("Pending")] Pending,
		/// <summary>
		/// Second activation state of the contract. License file available.
		/// </summary>
		[StringValueAttribute("Enabled")] Enabled,
		/// <summary>
		/// Contract and license file activated.
		/// </summary>
		[StringValueAttribute("Activated")] Activated,
		/// <summary>
		/// Contract deactivated.
		/// </summary>
		[StringValueAttribute("Deactivated")] Deactivated,
		/// <summary>
		/// Final deactivation state of the contract.License file not available.
		/// </summary>
		[StringValueAttribute("Disabled")] Disabled
	}
	/// <summary>
	/// Values that represent Onlines
	/// </summary>
	public enum Onlines
	{
		/// <summary>
		/// Online licensing
		/// </summary>
		[StringValueAttribute("Online")] Online,
		/// <summary>
		/// Offline licensing
		/// </summary>
		[StringValueAttribute("Offline")] Offline
	}
	/// <summary>
	/// Values that represent Skus
	/// </summary>
	public enum Skus
	{
		/// <summary>
		/// Empty license not usable
		/// </summary>
		[StringValueAttribute("EMPTY")] Empty,
		/// <summary>
		/// Trial de Modeling for non Runtime projects
		/// </summary>
		[StringValueAttribute("BELSAREL-TE-WIN")] BelsarelTeWin,
		/// <summary>
		/// Trial or Production for SEP or LEP of Runtime projects, as a Userful service
		/// </summary>
		[StringValueAttribute("BELSAREL-RN-WIN")] BelsarelRnWin,
		/// <summary>
		/// Deprecated candidate
		/// </summary>
		[StringValueAttribute("BELSAREL-RN-WIN-OUTRIGHT")] BelsarelRnOutright,
		/// <summary>
		/// Trial or Production for SLES or LEP of Runtime projects, as a Linux service
		/// </summary>
		[StringValueAttribute("BELSAREL-RN-LINUX")] BelsarelRnLinux,
	}
	/// <summary>
	/// Values that represent type of license files
	/// </summary>
	public enum FileStatuses
	{
		/// <summary>
		/// Valid to use license file
		/// </summary>
		Valid,
		/// <summary>
		/// Expired license file
		/// </summary>
		Expired,
		/// <summary>
		/// Not usable license file
		/// </summary>
		Invalid
	}

}
