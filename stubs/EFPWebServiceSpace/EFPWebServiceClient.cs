// Stand-in for the client of the maker's e-filing web service, which can't be had here.
// It serves the field catalog and the transmitter control codes from DataProviderFields.csv and
// TransmitterControlCodes.csv beside it, embedded in the library.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syvetix.EFP.EFPCommon.EFPWebServiceSpace
{
	public class EFPWebServiceClient
	{
		public DataProviderField[] GetAllDataProviderFields()
		{
			return ReadResource("DataProviderFields.csv").Select(fields => new DataProviderField
			{
				XmlDataProviderParentNode = fields[0],
				Name = fields[1],
				IsKey = bool.Parse(fields[2]),
				IsValue = bool.Parse(fields[3])
			}).ToArray();
		}

		public string GetTransmitterControlCode(string type)
		{
			return ReadResource("TransmitterControlCodes.csv").Where(fields => fields[0] == type).Select(fields => fields[1]).FirstOrDefault();
		}

		// The lines of a CSV resource after its header, split at the commas.
		private static List<string[]> ReadResource(string name)
		{
			using (var reader = new StreamReader(typeof(EFPWebServiceClient).Assembly.GetManifestResourceStream(name)))
			{
				return reader.ReadToEnd().Split('\n').Skip(1).Select(line => line.Trim()).Where(line => line.Length > 0).Select(line => line.Split(',')).ToList();
			}
		}
	}
}
