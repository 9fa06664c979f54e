namespace Pelrenia.Agent.Plotting
{
	/// <summary>Encodes Rgb24 pixel buffers as PNG images.</summary>
	public interface IPngEncoder
	{
		/// <summary>Encodes the canvas pixels as a PNG image.</summary>
		/// <param name="canvas">The canvas to encode.</param>
		/// <returns>The PNG-encoded bytes of the canvas image.</returns>
		byte[] Encode(Rgb24Canvas canvas);
	}
}
