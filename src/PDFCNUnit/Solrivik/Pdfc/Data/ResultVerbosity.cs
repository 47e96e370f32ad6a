/*
 * Defines result verbosity levels that are written to JSON as their member-name strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PDFCNUnit.Solrivik.Pdfc.Data;

[JsonConverter( typeof( StringEnumConverter ) )]
internal enum ResultVerbosity
{
	differenceCount,
	differencesList,
	finalModel,
	progressiveModel
}
