namespace Options
{
	/// <summary>
	/// Level and source of a log entry or debug message.
	/// </summary>
	public enum OptionState
	{
		None,
		Error,
		Info,
		Warn,
		LicenseTab,
		DataLinkAccess,
		Internal,
		GUILayer,
		Main
	}
}
