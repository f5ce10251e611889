namespace CalleVia.DataLinkAccess
{
	/// <summary>
	/// Mode of the open device connection; reset to Undefined on every open attempt.
	/// </summary>
	internal enum ConnectionMode
	{
		Undefined
	}
}
