namespace Pelrenia.Results.Microstructure
{
	/// <summary>Renders microstructure plot data as a PNG image.</summary>
	public interface IMicrostructurePlotRenderer
	{
		/// <summary>
		/// Pixel size of every image that RenderPng returns.
		/// </summary>
		int Width { get; }
		int Height { get; }

		/// <summary>Renders the plot data at <see cref="Width"/> x <see cref="Height"/>.</summary>
		byte[] RenderPng(MicrostructurePlotData data);
	}
}
