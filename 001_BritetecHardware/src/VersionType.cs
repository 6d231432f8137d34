namespace Britetec.Hardware
{
	/// <summary>Which version the server is asked about.</summary>
	public enum VersionType
	{
		Application,
		Firmware,
		Bootloader
	}
}
