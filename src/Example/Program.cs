using System;
using System.Data;

namespace Syvetix.EFP.Example
{
	public static class Program
	{
		// Example <DataSet XML file> <jurisdiction> <type>: writes the e-filing XML of the DataSet's rows to standard output.
		public static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: Example <DataSet XML file> <jurisdiction> <type>");
				return 2;
			}
			var dataSet = new DataSet();
			dataSet.ReadXml(args[0]);
			byte[] xml = DataProviderToXml.GetXmlFile(new DataSetDataProvider(dataSet), args[1], args[2]);
			using (var output = Console.OpenStandardOutput())
			{
				output.Write(xml, 0, xml.Length);
			}
			return 0;
		}
	}
}
