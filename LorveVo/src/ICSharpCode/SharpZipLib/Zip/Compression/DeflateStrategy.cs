namespace ICSharpCode.SharpZipLib.Zip.Compression
{
	/// <summary>
	/// This enumeration gives the deflating strategy.
	/// </summary>
	/// <remarks>
	/// The strategy can't be set for raw (no zip header) streams and is ignored in that case
	/// </remarks>
	internal enum DeflateStrategy : int 
	{
		/// <summary>
		/// The default strategy
		/// </summary>
		Default     = 0,
		
		/// <summary>
		/// The strategy suitable for filtered data.
		/// </summary>
		Filtered    = 1,
		
		/// <summary>
		/// Huffman strategy only
		/// </summary>
		HuffmanOnly = 2,
	}
}
