namespace ObriNoService.Contracts.Command.Reports
{
	/// <summary>
	/// A generated report file.
	/// </summary>
    public class ReportFile
    {
		/// <summary>Gets or sets the name that should be used for the file and is shown to the user.</summary>
		public string Name { get; set; }

		/// <summary>Gets or sets the sub-folder that the file should be stored in the export data store, when prompting the user for a storage location.</summary>
		public string SubFolder { get; set; }

		/// <summary>Gets or sets the file path if the file was generated to a local file.</summary>
		public string LocalFilePath { get; set; }

		/// <summary>Gets or sets a flag indicating whether the file is a temp file.</summary>
		/// <remarks>Set to true if you don't want the file preserved.</remarks>
		public bool IsTempFile { get; set; }

		/// <summary>Gets or sets the actual file data.</summary>
		/// <remarks>
		/// The implementor is only required to populate this when the client has requested the data is not stored on the local
		/// machine and the export is a PDF file.
		/// </remarks>
		public byte[] Data { get; set; }
	}
}
