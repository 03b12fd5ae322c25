using Lorvevo.LibV.Data;

namespace Helpers
{
	/// <summary>
	/// Holds the identifiers and texts of a COM registration.
	/// </summary>
	internal sealed class ComRegistrationRecord
	{
		/// <summary>
		/// Plain public fields with no validation; any of them may be null.
		/// </summary>
		public string Title;
		public string Summary;
		public ComGuid ClassGuid;
		public ComGuid InterfaceGuid;
		public string Token;
		public ComGuid CategoryGuid;
		public ComGuid TypeLibGuid;
	}
}
