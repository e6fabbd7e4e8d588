using Syvetix.EFP.EFPCommon.EFPWebServiceSpace;

namespace Syvetix.EFP.EFPCommon
{
	/// <summary>
	/// The e-filing web service: one client, created on first use.
	/// </summary>
	public static class EFPWebService
	{
		private static EFPWebServiceClient _client = null;
		public static EFPWebServiceClient Client
		{
			get
			{
				if (_client == null)
				{
					_client = new EFPWebServiceClient();
				}
				return _client;
			}
		}
	}
}
