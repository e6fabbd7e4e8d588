// Stand-in for the e-filing web service's DataProviderField, which the maker's server defines and can't be had here.
namespace Syvetix.EFP.EFPCommon.EFPWebServiceSpace
{
	/// <summary>
	/// A field of the e-filing data: the XML node it goes under, and whether it is a key (written as an attribute) or a value.
	/// </summary>
	public class DataProviderField
	{
		public string Name { get; set; }
		public string XmlDataProviderParentNode { get; set; }
		public bool IsKey { get; set; }
		public bool IsValue { get; set; }
	}
}
