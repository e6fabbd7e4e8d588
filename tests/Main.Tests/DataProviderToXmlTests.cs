/*
 * Checks DataProviderToXml.GetXmlFile end to end: each test fills an in-memory DataSet, wraps it
 * in DataSetDataProvider, runs it for a jurisdiction and return type, and parses the returned
 * bytes back into an XML tree to inspect. The helpers hold no shared state, so every test builds
 * its own data. Companies seeds each DataSet with submitter "1" and companies "1" and "2". Run
 * does the round trip, and Submitter and Value pick out nodes. Together the tests pin down the
 * layout: key columns become attributes, value columns become child elements with a Value
 * attribute, and some nodes appear only for certain jurisdictions or types.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Syvetix.EFP.Example;
using Xunit;

namespace Syvetix.EFP.Tests
{
	public class DataProviderToXmlTests
	{
		// A table named like the IDataProvider member that gives it; a column is typed by its first value, null is DBNull.
		private static void AddTable(DataSet dataSet, string name, string columns, params object[][] rows)
		{
			var table = dataSet.Tables.Add(name);
			string[] names = columns.Split(',');
			// Each row must have at least as many entries as there are column names, or r[i]
			// throws.
			for (int i = 0; i < names.Length; i++)
			{
				// For example, FederalWages with 52000m becomes a decimal column. A column that is
				// null in every row falls back to string.
				var first = rows.Select(r => r[i]).FirstOrDefault(v => v != null);
				table.Columns.Add(names[i], first == null ? typeof(string) : first.GetType());
			}
			foreach (var row in rows)
			{
				// Values are matched to columns by position, in the order given in the columns
				// string.
				table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
			}
		}

		// A submitter company "1" with the given columns, if any, and the companies "1" and "2".
		private static DataSet Companies(string submitterColumns = null, params object[] submitterValues)
		{
			var dataSet = new DataSet();
			// Companies("TransmitterControlCode", "OWN01") gives Submitter the columns
			// CompanyID,TransmitterControlCode and the single row {"1", "OWN01"}. With no
			// arguments, the row is just {"1"}.
			AddTable(dataSet, "Submitter", submitterColumns == null ? "CompanyID" : "CompanyID," + submitterColumns, new object[] { "1" }.Concat(submitterValues).ToArray());
			// Company "2" has no submitter row, so tests can check which data lands only under the
			// submitter.
			AddTable(dataSet, "Companies", "CompanyID,CompanyName", new object[] { "1", "Harbor Lane Bakery" }, new object[] { "2", "Orchard Street Cafe" });
			return dataSet;
		}

		private static XElement Run(DataSet dataSet, string jurisdiction, string type)
		{
			// GetXmlFile returns bytes, and loading them through a stream lets XDocument read the
			// encoding from the bytes themselves.
			return XDocument.Load(new MemoryStream(DataProviderToXml.GetXmlFile(new DataSetDataProvider(dataSet), jurisdiction, type))).Root;
		}

		private static XElement Submitter(XElement root)
		{
			// The submitter is the first Company element, as CompaniesStartWithTheSubmitter
			// asserts.
			return root.Elements("Company").First();
		}

		private static string Value(XElement node, string name)
		{
			// Returns null instead of throwing when either the element or its Value attribute is
			// missing.
			return node.Element(name)?.Attribute("Value")?.Value;
		}

		[Fact]
		public void FieldCatalogHoldsTheServiceFieldsFetchedOnce()
		{
			// A key field is written as an attribute and is not also a value.
			Assert.Contains(DataProviderToXml.AllDataProviderFields, f => f.XmlDataProviderParentNode == "StateW2" && f.Name == "State" && f.IsKey && !f.IsValue);
			Assert.Contains(DataProviderToXml.AllDataProviderFields, f => f.XmlDataProviderParentNode == "Company" && f.Name == "cCountryCode");
			// Two reads must give the same array instance, so the catalog is fetched from the
			// service once and then reused.
			Assert.Same(DataProviderToXml.AllDataProviderFields, DataProviderToXml.AllDataProviderFields);
		}

		[Fact]
		public void CompaniesStartWithTheSubmitter()
		{
			var dataSet = Companies("CompanyName,CountryCode,ContactName", "Harbor Lane Bakery", "US", "Ruth Alvarez");
			AddTable(dataSet, "Worksites", "CompanyID,WorksiteID,WorksiteName", new object[] { "1", "W1", "Main plant" }, new object[] { "2", "W2", "Kiosk" });
			AddTable(dataSet, "EncryptedFields", "FieldName,EncryptedValue", new object[] { "SSN", "x9f3" });
			AddTable(dataSet, "EParameters", "Name,DataType,Value", new object[] { "TestFile", "bool", "1" });
			// Each company gets its own state row, matched by CompanyID.
			AddTable(dataSet, "CompaniesForState", "CompanyID,State,StateEmployerID", new object[] { "1", "NY", "45-67890" }, new object[] { "2", "NJ", "99-11111" });

			var companies = Run(dataSet, "US", "W-2").Elements("Company").ToList();

			Assert.Equal(new[] { "1", "2" }, companies.Select(c => c.Attribute("CompanyID").Value));
			Assert.Equal("1", companies[0].Attribute("IsSubmitter").Value);
			Assert.Null(companies[1].Attribute("IsSubmitter"));
			Assert.Equal("Harbor Lane Bakery", Value(companies[0], "CompanyName"));
			// The submitter's CountryCode column is written under the catalog name cCountryCode,
			// and no CountryCode element is left behind.
			Assert.Equal("US", Value(companies[0], "cCountryCode"));
			Assert.Null(companies[0].Element("CountryCode"));
			Assert.Equal("Ruth Alvarez", Value(companies[0].Element("Contact"), "ContactName"));
			var worksite = companies[0].Element("Worksites").Element("Worksite");
			Assert.Equal("W1", worksite.Attribute("WorksiteID").Value);
			Assert.Equal("Main plant", Value(worksite, "WorksiteName"));
			Assert.Equal("SSN", companies[0].Element("EncryptedFields").Element("EncryptedField").Attribute("FieldName").Value);
			var eParameter = companies[0].Element("EParameters").Element("EParameter");
			// Every EParameter column becomes an attribute; none becomes a child element.
			Assert.Equal(new[] { "TestFile", "bool", "1" }, new[] { "Name", "DataType", "Value" }.Select(a => eParameter.Attribute(a).Value));
			Assert.Equal("W2", companies[1].Element("Worksites").Element("Worksite").Attribute("WorksiteID").Value);
			Assert.Null(companies[1].Element("EncryptedFields"));
			Assert.Null(companies[1].Element("EParameters"));
			// Single() requires exactly one CompanyStateW2Info per company, holding only that
			// company's state.
			Assert.Equal(new[] { "NY", "NJ" }, companies.Select(c => c.Descendants("CompanyStateW2Info").Single().Attribute("State").Value));
			Assert.Equal("99-11111", Value(companies[1].Element("CompanyStateW2Info"), "StateEmployerID"));
		}

		[Fact]
		public void W2EmployeesHaveFederalStateAndLocalW2()
		{
			var dataSet = Companies();
			AddTable(dataSet, "Employees", "CompanyID,EmployeeID,FirstName", new object[] { "1", "E1", "Maria" });
			// The Box12DD column is split into a Box12/Amount element, with Code "DD" taken from
			// the part of the name after Box12. No Box12DD element is written.
			AddTable(dataSet, "FederalEmployees", "CompanyID,EmployeeID,FederalWages,Box12DD", new object[] { "1", "E1", 52000m, 7200m });
			AddTable(dataSet, "EmployeeForState", "CompanyID,EmployeeID,State,StateWages", new object[] { "1", "E1", "NY", 52000m });
			AddTable(dataSet, "EmployeeForLocal", "CompanyID,EmployeeID,Locality,LocalWages", new object[] { "1", "E1", "NYC", 51000m });

			var employee = Submitter(Run(dataSet, "US", "W-2")).Element("Employees").Element("Employee");

			Assert.Equal("E1", employee.Attribute("EmployeeID").Value);
			Assert.Equal("Maria", Value(employee, "FirstName"));
			var federal = employee.Element("FederalW2");
			// Decimals get two places: 52000m is written as "52000.00".
			Assert.Equal("52000.00", Value(federal, "FederalWages"));
			Assert.Null(federal.Element("Box12DD"));
			var amount = federal.Element("Box12").Element("Amount");
			Assert.Equal(new[] { "DD", "7200.00" }, new[] { amount.Attribute("Code").Value, amount.Attribute("Value").Value });
			Assert.Equal("NY", employee.Element("StateW2").Attribute("State").Value);
			Assert.Equal("52000.00", Value(employee.Element("StateW2"), "StateWages"));
			Assert.Equal("NYC", employee.Element("LocalW2").Attribute("Locality").Value);
			Assert.Equal("51000.00", Value(employee.Element("LocalW2"), "LocalWages"));
		}

		[Fact]
		public void Returns941And940HaveTheirInfoLiabilitiesAndPayments()
		{
			// These submitter columns feed both Company941Info and Company940Info, depending on
			// the type run.
			var dataSet = Companies("NumberOfEmployees,TotalPayments", "12", 90500m);
			// Liabilities are filtered by Type, so the 941 run keeps only the 941 row and the 940
			// run only the 940 row.
			AddTable(dataSet, "Liabilities", "CompanyID,Jurisdiction,Type,Amount", new object[] { "1", "US", "941", 1500m }, new object[] { "1", "US", "940", 420m });
			AddTable(dataSet, "Payments", "CompanyID,Jurisdiction,Type,Amount", new object[] { "1", "US", "941", 1500m });
			AddTable(dataSet, "Company940StateCreditReductions", "CompanyID,State,CreditReduction", new object[] { "1", "CA", 120m });

			var company941 = Submitter(Run(dataSet, "US", "941"));
			var company940 = Submitter(Run(dataSet, "US", "940"));

			Assert.Equal("12", Value(company941.Element("Company941Info"), "NumberOfEmployees"));
			Assert.Equal(new[] { "941" }, company941.Element("Liabilities").Elements("Liability").Select(l => l.Attribute("Type").Value));
			Assert.Equal("1500.00", Value(company941.Element("Payments").Element("Payment"), "Amount"));
			var info940 = company940.Element("Company940Info");
			Assert.Equal("90500.00", Value(info940, "TotalPayments"));
			var reduction = info940.Element("Company940StateCreditReductions").Element("Company940StateCreditReduction");
			Assert.Equal("CA", reduction.Attribute("State").Value);
			Assert.Equal("120.00", Value(reduction, "CreditReduction"));
			Assert.Equal(new[] { "940" }, company940.Element("Liabilities").Elements("Liability").Select(l => l.Attribute("Type").Value));
			// The only payment is of type 941, so the 940 run writes no Payments element at all
			// rather than an empty one.
			Assert.Null(company940.Element("Payments"));
		}

		/// <summary>
		/// Shared by the 1095-C tests: one employee with one dependent, plus a 1094-C other-member
		/// row for the submitter.
		/// </summary>
		private static DataSet Form1095CDataSet()
		{
			var dataSet = Companies("TotalForms1095C", "25");
			AddTable(dataSet, "Company1094COtherALEMembers", "CompanyID,MemberEIN,MemberName", new object[] { "1", "987654321", "Orchard Street Cafe" });
			AddTable(dataSet, "Employees", "CompanyID,EmployeeID,FirstName", new object[] { "1", "E1", "Maria" });
			AddTable(dataSet, "FederalEmployees", "CompanyID,EmployeeID,Line14All12Months", new object[] { "1", "E1", "1E" });
			AddTable(dataSet, "Dependents", "CompanyID,EmployeeID,DependentID,FirstName,CoveredAll12Months", new object[] { "1", "E1", "D1", "Lily", "X" });
			return dataSet;
		}

		[Fact]
		public void Form1095CHasTheCompany1094CEmployeeAndDependents()
		{
			var company = Submitter(Run(Form1095CDataSet(), "US", "1095-C"));

			var info = company.Element("Company1094CInfo");
			Assert.Equal("25", Value(info, "TotalForms1095C"));
			var member = info.Element("Company1094COtherALEMembers").Element("Company1094COtherALEMember");
			Assert.Equal("987654321", member.Attribute("MemberEIN").Value);
			Assert.Equal("Orchard Street Cafe", Value(member, "MemberName"));
			var employee = company.Element("Employees").Element("Employee");
			Assert.Equal("1E", Value(employee.Element("Employee1095C"), "Line14All12Months"));
			var dependent = employee.Element("Dependent");
			Assert.Equal("D1", dependent.Attribute("DependentID").Value);
			Assert.Equal("Lily", Value(dependent, "FirstName"));
			Assert.Equal("X", Value(dependent.Element("Dependent1095C"), "CoveredAll12Months"));
		}

		/// <summary>
		/// With the plain "US" jurisdiction the Fact above also expects these nodes. US-NY with
		/// 1095-C, and W-2 in any jurisdiction, leave them out.
		/// </summary>
		[Theory]
		[InlineData("US-NJ", "1095-C", true)]
		[InlineData("US-DC", "1095-C", true)]
		[InlineData("US-NY", "1095-C", false)]
		[InlineData("US", "W-2", false)]
		public void Form1094CAndDependentsOnlyFor1095CInUSNJAndDC(string jurisdiction, string type, bool written)
		{
			var company = Submitter(Run(Form1095CDataSet(), jurisdiction, type));

			Assert.Equal(written, company.Element("Company1094CInfo") != null);
			// The Employee element is written in all four cases; only its Dependent child depends
			// on the jurisdiction and type.
			Assert.Equal(written, company.Element("Employees").Element("Employee").Element("Dependent") != null);
		}

		[Fact]
		public void Form1099MiscIsWrittenUnderItsVendor()
		{
			var dataSet = Companies("TransmitterControlCode", "OWN01");
			AddTable(dataSet, "Vendors", "CompanyID,VendorID,VendorName", new object[] { "1", "V1", "Acme Rentals" });
			AddTable(dataSet, "Vendor1099Miscs", "CompanyID,VendorID,VendorName,State,Rents", new object[] { "1", "V1", "Acme Rentals", "NY", 1200m });

			var company = Submitter(Run(dataSet, "US", "1099-MISC"));

			var vendor = company.Element("Vendors").Element("Vendor");
			Assert.Equal("V1", vendor.Attribute("VendorID").Value);
			Assert.Equal("Acme Rentals", Value(vendor, "VendorName"));
			var form = vendor.Element("Form1099Misc");
			Assert.Equal("NY", form.Attribute("State").Value);
			// The form repeats neither the key columns nor VendorName, which stays on the Vendor.
			// State becomes an attribute, so Rents is the form's only child.
			Assert.Equal(new[] { "Rents" }, form.Elements().Select(e => e.Name.LocalName));
			Assert.Equal("1200.00", Value(form, "Rents"));
			// For 1099-MISC, the submitter's own "OWN01" is replaced by the code the service
			// returns for that type.
			Assert.Equal("39B12", Value(company.Element("Company1099Info"), "TransmitterControlCode"));
		}

		/// <summary>
		/// The service code replaces the submitter's column for W-2G. For W-2, the submitter's
		/// value is kept.
		/// </summary>
		[Theory]
		[InlineData("W-2G", "39B12")]
		[InlineData("W-2", "OWN01")]
		public void TransmitterControlCodeComesFromTheServiceFor10xxAndW2G(string type, string expected)
		{
			var company = Submitter(Run(Companies("TransmitterControlCode", "OWN01"), "US", type));

			Assert.Equal(expected, Value(company.Element("Company1099Info"), "TransmitterControlCode"));
		}

		[Fact]
		public void CanadianT4SlipIsWrittenUnderItsRecipient()
		{
			var dataSet = Companies();
			AddTable(dataSet, "Recipients", "CompanyID,RecipientID,LastName", new object[] { "1", "R1", "Tremblay" });
			// InfoAmountT440 is split into an InfoAmountT4 element with Code "40", the digits
			// after the field name, under OtherInformationT4.
			AddTable(dataSet, "RecipientT4s", "CompanyID,RecipientID,SlipNumber,EmploymentIncome,InfoAmountT440", new object[] { "1", "R1", "101", 45000m, 300m });

			var recipient = Submitter(Run(dataSet, "CA", "T4")).Element("Recipients").Element("Recipient");

			Assert.Equal("R1", recipient.Attribute("RecipientID").Value);
			Assert.Equal("Tremblay", Value(recipient, "LastName"));
			var slip = recipient.Element("CanadaT4");
			Assert.Equal("101", slip.Attribute("SlipNumber").Value);
			Assert.Equal("45000.00", Value(slip, "EmploymentIncome"));
			var info = slip.Element("OtherInformationT4").Element("InfoAmountT4");
			Assert.Equal(new[] { "40", "300.00" }, new[] { info.Attribute("Code").Value, info.Attribute("Value").Value });
		}

		[Fact]
		public void QuebecRL1SlipOnlyInCAQC()
		{
			var dataSet = Companies();
			AddTable(dataSet, "Recipients", "CompanyID,RecipientID,LastName", new object[] { "1", "R1", "Tremblay" });
			// Each ...Code column pairs with the column it prefixes. rl1BoxOCode becomes the Code
			// attribute on the rl1BoxO element, not a node of its own.
			AddTable(dataSet, "RecipientRL1s", "CompanyID,RecipientID,rl1SlipNumber,rl1IsPrimary,rl1BoxA,rl1BoxOCode,rl1BoxO,rl1AdditionalInfo1Code,rl1AdditionalInfo1,rl1AdditionalInfo2Code,rl1AdditionalInfo2",
				new object[] { "1", "R1", "5001", "1", 45000m, "RZ", 700m, "L-8", 250m, "L-8", 100m });

			var slip = Submitter(Run(dataSet, "CA-QC", "RL-1")).Element("Recipients").Element("Recipient").Element("RL1Slip");

			Assert.Equal("5001", slip.Attribute("rl1SlipNumber").Value);
			Assert.Equal("1", slip.Attribute("rl1IsPrimary").Value);
			Assert.Equal("45000.00", Value(slip, "rl1BoxA"));
			Assert.Equal(new[] { "RZ", "700.00" }, new[] { slip.Element("rl1BoxO").Attribute("Code").Value, Value(slip, "rl1BoxO") });
			Assert.Equal(new[] { "L-8:250.00", "L-8:100.00" }, new[] { "rl1AdditionalInfo1", "rl1AdditionalInfo2" }.Select(n => slip.Element(n).Attribute("Code").Value + ":" + Value(slip, n)));
			// The same data run for "CA" writes no RL1Slip, so the slip needs the CA-QC
			// jurisdiction.
			Assert.Null(Submitter(Run(dataSet, "CA", "RL-1")).Element("Recipients").Element("Recipient").Element("RL1Slip"));
		}

		[Fact]
		public void EmptyValueAndGroupWithOnlyItsKeyWriteNoNode()
		{
			// CompanyName is an empty string and must write no element. State still goes out as a
			// Company value.
			var dataSet = Companies("CompanyName,State", "", "NY");
			// This row has only key columns, so the state group has nothing to write and is
			// dropped.
			AddTable(dataSet, "CompaniesForState", "CompanyID,State", new object[] { "1", "NY" });

			var company = Submitter(Run(dataSet, "US", "W-2"));

			Assert.Null(company.Element("CompanyName"));
			Assert.Equal("NY", Value(company, "State"));
			Assert.DoesNotContain(company.Descendants("CompanyStateW2Info"), e => e.Attribute("State") != null);
			// No CompanySutaInfo with a State attribute is written either, although no SUTA table
			// is given.
			Assert.DoesNotContain(company.Descendants("CompanySutaInfo"), e => e.Attribute("State") != null);
		}

		[Fact]
		public void DatesAndDecimalsAreFormatted()
		{
			var dataSet = Companies();
			AddTable(dataSet, "Employees", "CompanyID,EmployeeID,BirthDate",
				new object[] { "1", "E1", new DateTime(1990, 5, 17) }, new object[] { "1", "E2", new DateTime(1990, 5, 17, 8, 30, 5) });
			AddTable(dataSet, "FederalEmployees", "CompanyID,EmployeeID,FederalWages,FederalTaxWithheld",
				new object[] { "1", "E1", 1234.5m, 10.125m });

			var employees = Submitter(Run(dataSet, "US", "W-2")).Element("Employees").Elements("Employee").ToList();

			Assert.Equal("1990-05-17", Value(employees[0], "BirthDate"));
			Assert.Equal("1990-05-17 08:30:05", Value(employees[1], "BirthDate"));
			Assert.Equal("1234.50", Value(employees[0].Element("FederalW2"), "FederalWages"));
			// Decimals are padded to at least two places but not rounded: 1234.5 becomes
			// "1234.50", while 10.125 stays "10.125".
			Assert.Equal("10.125", Value(employees[0].Element("FederalW2"), "FederalTaxWithheld"));
		}
	}
}
