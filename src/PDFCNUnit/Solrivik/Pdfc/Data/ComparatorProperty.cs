using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PDFCNUnit.Solrivik.Pdfc.Data
{
	/// <summary>
	/// Keys of the comparator properties
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	internal enum ComparatorProperty
	{
		/// <summary>
		/// The numeric values matter: values below 3 are validated as booleans in
		/// ComparatorProperties.
		/// </summary>
		createImages = 0,
		createTextSelectionData = 1,
		createHighlightData = 2,
	}
}
