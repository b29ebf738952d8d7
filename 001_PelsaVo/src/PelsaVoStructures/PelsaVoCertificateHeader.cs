/*
 * Certificate header text fields; the validity bounds are stored as strings, not dates.
 */
namespace PelsaVoStructures
{
	/// <summary>
	/// Defines certificate's header.
	/// </summary>
	public class PelsaVoCertificateHeader
	{
		public string Name;
		public string Publisher;
		public string Description;
		public string ValidateFrom;
		public string ValidateTo;
	}
}
