using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PDFCNUnit.Solrivik.Pdfc.Data
{
	/// <summary>
	/// Serialised by name, not by number. These names are the wire protocol, so renaming a member
	/// breaks communication with the server.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public enum EventCommand
	{
		/// <summary>
		/// Not set in the first place
		/// </summary>
		NOT_SET = 0,
		
		/// <summary>
		/// Not recognized, new command
		/// </summary>
		UNKNOWN = 1,

		/// <summary>
		/// pdfEvent.comparefiles.expected/pdfEvent.comparefiles.actual - File names
		/// </summary>
		PDF_EXPECTED = 2,
		PDF_ACTUAL = 3,

		/// <summary>
		/// pdfEvent.comparefiles.expecteddata/actualdata - PDF data
		/// </summary>
		PDF_EXPECTED_DATA = 4,
		PDF_ACTUAL_DATA = 5,

		/// <summary>
		/// comparisonResultVerbosity
		/// </summary>
		RESULT_VERBOSITY = 6,

		/// <summary>
		/// pdfEvent.page.image - PDF page image data
		/// </summary>
		IMAGE = 7,
		
		/// <summary>
		/// pdfEvent.page.chunk - PDF page data as a text chung
		/// </summary>
		CHUNK = 8,

		/// <summary>
		/// pdfEvent. - Result data
		/// </summary>
		SEND_RESULT = 9,

		/// <summary>
		/// pdfEvent.comparefiles.error' - an error occured during comparison
		/// </summary>
		ERROR = 10,

		/// <summary>
		/// an authentication is required to authorize comparisons of PDF documents
		/// </summary>
		LOGIN_REQUIRED = 11,

		/// <summary>
		/// tell the server in to check the client version
		/// </summary>
		HANDSHAKE = 12,

		/// <summary>
		/// close down communication
		/// </summary>
		QUIT = 13,

		/// <summary>
		/// cancel current comparison
		/// </summary>
		CANCEL = 14,

		/// <summary>
		/// Properties for comparison
		/// </summary>
		COMPARE_CONFIG = 15,
		
		COMPARE_CONFIGURATION_NAME = 16,

		COMPARE_PROPERTIES = 17,
		
		/// <summary>
		/// This member's wire name differs from its identifier. Lookups go through
		/// EventCommandUtils, which honours this Description.
		/// </summary>
		[Description("notification.unreadcount")]
		NOTIFICATION_UNREADCOUNT = 18,
	}
}
