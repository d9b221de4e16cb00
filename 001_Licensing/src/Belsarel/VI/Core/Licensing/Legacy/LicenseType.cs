namespace Belsarel.VI.Core.Licensing.Legacy
{
	public enum LicenseType
	{
		Modeling,
		Runtime
	}
}
