namespace CalleVia
{
	/// <summary>
	/// Names and markers shared by the diagnostic test steps.
	/// </summary>
	internal static class Definitions
	{
		/// <summary>Joined onto the secondary data root: the folder of the EDM data copies.</summary>
		internal const string EDMName = "\\";

		/// <summary>Extension of the analysis result file written beside the EDM data copy.</summary>
		internal const string ResultExtension = ".txt";

		/// <summary>First line of a result file when the analysis found no script.</summary>
		internal const string ScriptFilesNotFound = "Not found";

		/// <summary>First line of a result file when the analysis finished without a result code.</summary>
		internal const string ScriptFilesFinished = "finished";

		/// <summary>ECM parameter holding the engine data ID.</summary>
		internal const string EngineDataID = "Engine Data ID";

		/// <summary>Placeholder in the EDM output file prefix that the engine data ID replaces.</summary>
		internal const string PacnId = "PACNID";

		/// <summary>Prefix of an analysis argument whose value is read from the ECM.</summary>
		internal const string OperationOptionLoad = "LOAD:";

		internal const string DoubleSpace = "  ";
	}
}
