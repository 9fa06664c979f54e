using System;
using System.IO;

namespace Pelrenia.FileTools
{
	/// <summary>
	/// The text of a data file (x y [esd]), read again only when the file changes.
	/// </summary>
	public class DataFileReader
	{
		private string pathFile;
		private DateTime lastWriteTime;
		private long length = -1;

		/// <summary>The text of the file at the last <see cref="Process"/>.</summary>
		public string XYEText { get; private set; }

		/// <summary>True when the last <see cref="Process"/> read a new text.</summary>
		public bool XYEChanged { get; private set; } = true;

		public DataFileReader(string pathFile)
		{
			SetPathFile(pathFile);
		}

		/// <summary>
		/// Points the reader at a file; throws <see cref="DirectoryNotFoundException"/> or <see cref="FileNotFoundException"/>
		/// when it does not exist.
		/// </summary>
		public void SetPathFile(string pathFile)
		{
			if (!File.Exists(pathFile))
			{
				string directory = Path.GetDirectoryName(Path.GetFullPath(pathFile));
				if (!Directory.Exists(directory))
					throw new DirectoryNotFoundException(directory);
				throw new FileNotFoundException(pathFile, pathFile);
			}
			if (this.pathFile != pathFile)
			{
				this.pathFile = pathFile;
				length = -1;
			}
		}

		/// <summary>
		/// Reads the file when it changed since the last call; returns the error text, empty when it was read.
		/// </summary>
		public string Process()
		{
			try
			{
				FileInfo info = new FileInfo(pathFile);
				if (!info.Exists)
					return string.Format("File not found: {0}", pathFile);
				if (XYEText != null && info.Length == length && info.LastWriteTimeUtc == lastWriteTime)
				{
					XYEChanged = false;
					return string.Empty;
				}
				XYEText = File.ReadAllText(pathFile);
				length = info.Length;
				lastWriteTime = info.LastWriteTimeUtc;
				XYEChanged = true;
				return string.Empty;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return string.Format("The file {0} could not be read: {1}", pathFile, e.Message);
			}
		}
	}
}
