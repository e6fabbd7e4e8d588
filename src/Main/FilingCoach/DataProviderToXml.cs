/*
 * Turns the records an IDataProvider exposes into one indented UTF-8 XML document, returned as
 * bytes, with a NewDataSet root holding one Company element per written company. GetXmlFile walks
 * the submitter rows and the other companies and hands each one to WriteCompany. WriteCompany
 * nests company groups, 940 and 1094-C info, liabilities, payments, totals, worksites, state and
 * local info, employees, vendors with their forms, and recipients with Canadian slips. Which
 * dictionary keys become which child elements is decided by the cached AllDataProviderFields list,
 * matched on each field's parent-node name. All helpers share one XmlTextWriter, so elements must
 * close in order and attributes must precede children. Several steps change the caller's
 * dictionaries in place: IsSubmitter is set, CountryCode is renamed and TransmitterControlCode may
 * be replaced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Diagnostics;

using Syvetix.EFP.EFPCommon;
using Syvetix.EFP.EFPCommon.EFPWebServiceSpace;

namespace Syvetix.EFP
{
	/// <summary>
	/// The only static state is the cached field list, so each GetXmlFile call builds its document
	/// solely from the provider it is given.
	/// </summary>
	public static class DataProviderToXml
	{
		/// <summary>
		/// Backing store for the field list; null means it has not been fetched yet.
		/// </summary>
		private static DataProviderField[] _allDataProviderFields = null;
		/// <summary>
		/// Fetches the field definitions from the web service on first use and reuses them on later
		/// calls; if the service returns null, the next access asks again. Every group writer
		/// filters this list by XmlDataProviderParentNode, so a column whose field is not listed
		/// here is silently left out of the XML.
		/// </summary>
		public static DataProviderField[] AllDataProviderFields
		{
			get
			{
				if (_allDataProviderFields == null)
				{
					_allDataProviderFields =
						EFPCommon.EFPWebService.Client.GetAllDataProviderFields();
				}
				return _allDataProviderFields;
			}
		}

		/// <summary>
		/// Builds the whole document in memory. For each submitter row, the submitter's company is
		/// written first and marked IsSubmitter=1, followed by every company in
		/// dataProvider.Companies whose CompanyID differs from the submitter's. With no submitter
		/// rows the result is an empty NewDataSet element. With two submitter rows, the other
		/// companies are written once after each submitter. jurisdiction and type are only passed
		/// through to WriteCompany.
		/// </summary>
		public static byte[] GetXmlFile(IDataProvider dataProvider, string jurisdiction, string type)
		{
			using (var mem = new MemoryStream())
			{
				using (var writer = new XmlTextWriter(mem, Encoding.UTF8))
				{
					writer.Indentation = 2;
					writer.Formatting = Formatting.Indented;
					writer.WriteStartDocument();
					writer.WriteStartElement("NewDataSet");
					foreach (var submitter in dataProvider.Submitter)
					{
						// Marks the row in place so WriteCompany emits the IsSubmitter attribute
						// and the submitter-only sections; the caller's dictionary keeps the flag
						// afterwards.
						if (!submitter.ContainsKey("IsSubmitter"))
						{
							submitter.Add("IsSubmitter", "1");
						}
						else
						{
							submitter["IsSubmitter"] = "1";
						}
						WriteCompany(writer, dataProvider, jurisdiction, type, submitter);
						// The full company list is walked again for every submitter row.
						foreach (var company in dataProvider.Companies)
						{
							// Compared as text, so an ID held as the number 5 in one row and the
							// string "5" in the other still matches; the submitter was already
							// written above and is skipped here.
							if (company["CompanyID"].ToString() == submitter["CompanyID"].ToString())
							{
								continue;
							}
							WriteCompany(writer, dataProvider, jurisdiction, type, company);
						}
					}
					writer.WriteEndElement();
					// Flush pushes the writer's buffered text into the MemoryStream, so ToArray
					// sees the complete document.
					writer.Flush();
					return mem.ToArray();
				}
			}
		}

		/// <summary>
		/// Writes an element shaped as name with a Value attribute taken from data[name]. Nothing
		/// is written when the key is absent or when the value formats to null, so null values and
		/// empty strings leave no element at all.
		/// </summary>
		private static void WriteValueNode(XmlTextWriter writer, string name, Dictionary<string, object> data)
		{
			if (data.ContainsKey(name))
			{
				string formattedString = GetFormattedString(data[name]);
				if (formattedString == null)
				{
					return;
				}
				writer.WriteStartElement(name);
				writer.WriteAttributeString("Value", formattedString);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Same element shape as the overload above, but for a value already in hand; a name for
		/// which IsNullOrWhiteSpace is true writes nothing.
		/// </summary>
		private static void WriteValueNode(XmlTextWriter writer, string name, object value)
		{
			if (!name.IsNullOrWhiteSpace())
			{
				string formattedString = GetFormattedString(value);
				if (formattedString == null)
				{
					return;
				}
				writer.WriteStartElement(name);
				writer.WriteAttributeString("Value", formattedString);
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Converts a value into the text used in every attribute and Value node, returning null to
		/// mean write nothing. DateTime values whose hour, minute and second are all zero are
		/// written as yyyy-MM-dd; other DateTime values are written as yyyy-MM-dd HH:mm:ss in
		/// 24-hour form. Decimals with at most two decimal places are padded to two. Other types
		/// use ToString, and an empty result becomes null.
		/// </summary>
		private static string GetFormattedString(object value)
		{
			if (value == null)
			{
				return null;
			}
			string result = value.ToString();
			if (value is DateTime)
			{
				DateTime valueAsDate = (DateTime)value;
				// Only the hour, minute and second are checked, so a time with milliseconds but no
				// whole seconds still prints as a bare date.
				if (valueAsDate.Hour == 0 && valueAsDate.Minute == 0 && valueAsDate.Second == 0)
				{
					result = valueAsDate.ToString("yyyy-MM-dd");
				}
				else
				{
					result = valueAsDate.ToString("yyyy-MM-dd HH:mm:ss");
				}
			}
			else if (value is decimal)
			{
				decimal valueAsDecimal = (decimal)value;
				// True when nothing lies beyond the hundredths. 12.5m * 100 = 1250 has no
				// remainder, so it prints as 12.50. 12.345m * 100 = 1234.5 leaves a remainder, so
				// the plain ToString result 12.345 is kept.
				if (((valueAsDecimal * 100) % 1) == 0)
				{
					result = valueAsDecimal.ToString("f2");
				}
			}
			// Empty text from any type, such as an empty string column, is treated like null so
			// callers skip it.
			if (result.Length == 0)
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Renames applied to each company row before its fields are written: a CountryCode column
		/// goes out under the name cCountryCode.
		/// </summary>
		private static Dictionary<string, string> companyConversionMapping = new Dictionary<string, string>
		{
			{ "CountryCode", "cCountryCode" }
		};
		/// <summary>
		/// Writes data[name] as an attribute of the element currently open. With writeIfNull the
		/// attribute is written even when the value formats to null, so key attributes appear with
		/// no text; otherwise null values are dropped. A missing key writes nothing in either case.
		/// </summary>
		private static void WriteAttribute(XmlTextWriter writer, string name, Dictionary<string, object> data, bool writeIfNull = false)
		{
			if (data.ContainsKey(name))
			{
				string formattedString = GetFormattedString(data[name]);
				if (formattedString == null && !writeIfNull)
				{
					return;
				}
				writer.WriteAttributeString(name, formattedString);
			}
		}

		/// <summary>
		/// Writes one optional child element named nodeName for a record. The field list splits the
		/// group's fields into key fields, written as attributes, and non-key value fields, written
		/// as Value children. The element appears only when the record holds at least one
		/// value-field key, so key fields alone never create it. keysNotToWrite only suppresses
		/// attributes, such as the CompanyID already on the parent.
		/// </summary>
		private static void WriteGroupNode(XmlTextWriter writer, string nodeName, Dictionary<string, object> data, List<string> keysNotToWrite)
		{
			// Example: if the list gives Worksite the key field WorksiteID and the value field
			// City, a row holding CompanyID, WorksiteID and City becomes a Worksite element with a
			// WorksiteID attribute and a City child. A field marked neither key nor value is never
			// written.
			var keys = AllDataProviderFields.Where(f => f.XmlDataProviderParentNode == nodeName && f.IsKey).Select(f => f.Name).ToList();
			var nodesToInclude = AllDataProviderFields.Where(f => f.XmlDataProviderParentNode == nodeName && !f.IsKey && f.IsValue).Select(f => f.Name).ToList();
			// Presence of a key is enough, so a record whose value fields are all null still
			// produces an element, just with no children.
			if (data.Any(k => nodesToInclude.Contains(k.Key)))
			{
				writer.WriteStartElement(nodeName);
				// All attributes are written before any child element because the writer cannot
				// add attributes once content has started. Both passes follow the record's own key
				// order.
				foreach (var key in data.Keys)
				{
					if (!(keysNotToWrite.Contains(key)) && keys.Contains(key))
					{
						WriteAttribute(writer, key, data, true);
					}
				}
				foreach (var key in data.Keys)
				{
					if (nodesToInclude.Contains(key))
					{
						WriteValueNode(writer, key, data);
					}
				}
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Renames keys in place following companyConversionMapping, moving the value to the new
		/// key and deleting the old one; if the row already holds the target key, that value is
		/// overwritten. The keys are copied to a list first because changing a dictionary while
		/// enumerating it throws.
		/// </summary>
		private static void ConvertCompanyFields(Dictionary<string, object> data)
		{
			foreach (string checkKey in data.Keys.ToList())
			{
				if (companyConversionMapping.ContainsKey(checkKey))
				{
					data[companyConversionMapping[checkKey]] = data[checkKey];
					data.Remove(checkKey);
				}
			}
		}

		/// <summary>
		/// A new array is returned on every read, so changing one copy does not affect later reads.
		/// </summary>
		private static string[] EmployeeFederalColumns
		{
			get
			{
				return new string[]
				{
					"FederalWages", "FederalTaxWithheld", "SocialSecurityWages", "SocialSecurityTaxWithheld",
					"MedicareWages", "MedicareTaxWithheld", "SocialSecurityTips", "AllocatedTips",
					"DependentCareBenefits", "NonQualifiedPlan457", "NonQualifiedPlanNot457",
					"StatutoryEmployeeIndicator", "RetirementPlanIndicator", "ThirdPartySickPayIndicator"
				};
			}
		}

		/// <summary>
		/// Writes nodeName with the listed keys as attributes and the remaining record entries as
		/// Value children, subject to filters. onlyIncludeIfColumns, when given, requires at least
		/// one of those columns to format to non-null. excludeColumns drops the named entries.
		/// onlyIfColumnContains keeps only entries whose key contains one of the given substrings.
		/// additionalInfo pairs are appended last as extra Value children.
		/// </summary>
		private static void WriteNodesWithData(XmlTextWriter writer, Dictionary<string, object> data, string nodeName, List<string> keys, string[] onlyIncludeIfColumns = null, List<string> excludeColumns = null, List<string> onlyIfColumnContains = null, List<KeyValuePair<string, object>> additionalInfo = null)
		{
			bool hasData = false;
			if (onlyIncludeIfColumns == null)
			{
				hasData = true;
			}
			else
			{
				// Example: with the columns FederalWages and MedicareWages, a record with
				// FederalWages null and MedicareWages 0m qualifies, because 0m formats to 0.00
				// rather than null.
				foreach (string column in onlyIncludeIfColumns)
				{
					if (data.ContainsKey(column) && GetFormattedString(data[column]) != null)
					{
						hasData = true;
						break;
					}
				}
			}
			if (hasData)
			{
				writer.WriteStartElement(nodeName);
				// CompanyID is never written as an attribute here, even when it is listed in keys.
				foreach (string key in keys)
				{
					if (key != "CompanyID")
					{
						WriteAttribute(writer, key, data, false);
					}
				}
				// Entries listed in keys are not repeated as children, so a CompanyID listed in
				// keys is written nowhere.
				foreach (string key in data.Keys)
				{
					if (!keys.Contains(key))
					{
						if (excludeColumns == null || !excludeColumns.Contains(key))
						{
							if (onlyIfColumnContains == null)
							{
								WriteValueNode(writer, key, data);
							}
							else
							{
								// The break ensures a key is written at most once, even when
								// several substrings match it.
								foreach (string part in onlyIfColumnContains)
								{
									if (key.Contains(part))
									{
										WriteValueNode(writer, key, data);
										break;
									}
								}
							}
						}
					}
				}
				if (additionalInfo != null)
				{
					foreach (var info in additionalInfo)
					{
						WriteValueNode(writer, info.Key, info.Value);
					}
				}
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Writes one complete Company element in a fixed order. First come the ID attributes and
		/// plain company fields, then the company groups, 940 and 1094-C info, liabilities,
		/// payments, payment histories and totals. Next come the submitter-only encrypted fields
		/// and parameters, then worksites, state and local info, employees, vendors and recipients.
		/// Each collection section appears only when the provider returns rows for it. data must
		/// contain CompanyID, and jurisdiction must not be null because StartsWith is called on it.
		/// </summary>
		private static void WriteCompany(XmlTextWriter writer, IDataProvider dataProvider, string jurisdiction, string type, Dictionary<string, object> data)
		{
			writer.WriteStartElement("Company");
			// The ID is taken as text and reused for every per-company provider query below.
			string companyID = data["CompanyID"].ToString();
			writer.WriteAttributeString("CompanyID", companyID);
			string isSubmitter = null;
			// isSubmitter stays null for ordinary companies, which later keeps EncryptedFields and
			// EParameters out of their elements.
			if (data.ContainsKey("IsSubmitter") && data["IsSubmitter"].ToString() == "1")
			{
				writer.WriteAttributeString("IsSubmitter", "1");
				isSubmitter = "1";
			}
			// These two columns already went out as attributes, so the plain field loop skips
			// them.
			var companySpecificColumns = new List<string>() { "CompanyID", "IsSubmitter" };
			var nodesForCompany = AllDataProviderFields.Where(f => f.XmlDataProviderParentNode == "Company").Select(f => f.Name).ToList();
			// Runs after the attributes but before the field loop, so the loop sees cCountryCode;
			// the rename stays in the caller's row.
			ConvertCompanyFields(data);
			foreach (string key in data.Keys)
			{
				if (!companySpecificColumns.Contains(key) && nodesForCompany.Contains(key))
				{
					WriteValueNode(writer, key, data);
				}
			}
			var keysNotToWrite = new List<string> { "CompanyID" };
			// keysNotToWrite holds CompanyID so group elements nested in a Company do not repeat
			// the parent's ID as an attribute.
			WriteGroupNode(writer, "CompanyStateW2Info", data, keysNotToWrite);

			WriteGroupNode(writer, "CompanySutaInfo", data, keysNotToWrite);

			WriteGroupNode(writer, "CompanyNewHireInfo", data, keysNotToWrite);
			WriteGroupNode(writer, "CompanyFederalW2Info", data, keysNotToWrite);
			if (type != null)
			{
				if (data.ContainsKey("TransmitterControlCode"))
				{
					// For types beginning with 10, and for W-2G, an existing
					// TransmitterControlCode is replaced by the code the web service returns for
					// that type. This happens before the remaining groups are written, so they
					// carry the new value, and the caller's row keeps it. A row without the key
					// never gains one.
					if (type.StartsWith("10") || type == "W-2G")
					{
						data["TransmitterControlCode"] = EFP.EFPCommon.EFPWebService.Client.GetTransmitterControlCode(type);
					}
				}
			}
			WriteGroupNode(writer, "Company1099Info", data, keysNotToWrite);
			WriteGroupNode(writer, "CompanyCanadaInfo", data, keysNotToWrite);
			WriteGroupNode(writer, "Contact", data, keysNotToWrite);
			WriteGroupNode(writer, "PaidPreparer", data, keysNotToWrite);
			WriteGroupNode(writer, "ReturnSigner", data, keysNotToWrite);
			WriteGroupNode(writer, "PaymentInfo", data, keysNotToWrite);
			WriteGroupNode(writer, "Company941Info", data, keysNotToWrite);
			WriteGroupNode(writer, "Company945Info", data, keysNotToWrite);
			// Company940Info is built here rather than through WriteGroupNode because it also
			// nests the state credit reduction list. It is written when the row has any 940 field
			// or the company has reduction rows. CompanyID is removed from the field list so it is
			// not repeated as a child.
			var nodesFor940 = AllDataProviderFields.Where(f => f.XmlDataProviderParentNode == "Company940Info" && f.Name != "CompanyID").Select(f => f.Name).ToList();
			// The provider is asked once here to decide whether the block is needed, and again
			// below to enumerate the rows.
			bool anyCompanyStateCreditReductions = dataProvider.Company940StateCreditReductions(companyID).Any();
			if (data.Any(k => nodesFor940.Contains(k.Key)) || anyCompanyStateCreditReductions)
			{
				writer.WriteStartElement("Company940Info");
				foreach (var key in data.Keys)
				{
					if (nodesFor940.Contains(key))
					{
						WriteValueNode(writer, key, data);
					}
				}
				if (anyCompanyStateCreditReductions)
				{
					writer.WriteStartElement("Company940StateCreditReductions");
					foreach (var stateReduction in dataProvider.Company940StateCreditReductions(companyID))
					{
						WriteGroupNode(writer, "Company940StateCreditReduction", stateReduction, keysNotToWrite);
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			// The 1094-C block requires jurisdiction US, US-NJ or US-DC and type exactly 1095-C;
			// the same rule gates dependents further down.
			if (jurisdiction == "US" || jurisdiction == "US-NJ" || jurisdiction == "US-DC")
			{
				if (type == "1095-C")
				{
					var nodesFor1094C = AllDataProviderFields.Where(f => f.XmlDataProviderParentNode == "Company1094CInfo" && f.Name != "CompanyID").Select(f => f.Name).ToList();
					bool anyCompanyOtherMembers = dataProvider.Company1094COtherALEMembers(companyID).Any();
					if (data.Any(k => nodesFor1094C.Contains(k.Key)) || anyCompanyOtherMembers)
					{
						writer.WriteStartElement("Company1094CInfo");
						foreach (var key in data.Keys)
						{
							if (nodesFor1094C.Contains(key))
							{
								WriteValueNode(writer, key, data);
							}
						}
						if (anyCompanyOtherMembers)
						{
							writer.WriteStartElement("Company1094COtherALEMembers");
							foreach (var member in dataProvider.Company1094COtherALEMembers(companyID))
							{
								WriteGroupNode(writer, "Company1094COtherALEMember", member, keysNotToWrite);
							}
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
				}
			}
			// Splits type on hyphens and queries each part separately. 941 gives one query, 1095-C
			// queries 1095 and C, and W-2G queries W and 2G. A null type leaves the list empty, so
			// no liabilities, payments or payment histories are written.
			var allTypes = new List<string>();
			if (type != null)
			{
				if (type.Contains("-"))
				{
					foreach (var t in type.Split('-'))
					{
						allTypes.Add(t);
					}
				}
				else
				{
					allTypes.Add(type);
				}
			}

			bool anyLiabilities = false;
			// The || short-circuits, so once one part has rows the provider is not queried for the
			// rest; this loop only decides whether the wrapper element is needed.
			foreach (var specType in allTypes)
			{
				anyLiabilities = anyLiabilities || dataProvider.Liabilities(companyID: companyID, jurisdiction: jurisdiction, type: specType).Any();
			}
			if (anyLiabilities)
			{
				writer.WriteStartElement("Liabilities");
				// Rows for all type parts go under a single Liabilities element, in type-part
				// order; payments and payment histories below follow the same pattern.
				foreach (var specType in allTypes)
				{
					foreach (var liability in dataProvider.Liabilities(companyID: companyID, jurisdiction: jurisdiction, type: specType))
					{
						WriteGroupNode(writer, "Liability", liability, keysNotToWrite);
					}
				}
				writer.WriteEndElement();
			}
			bool anyPayments = false;
			foreach (var specType in allTypes)
			{
				anyPayments = anyPayments || dataProvider.Payments(companyID: companyID, jurisdiction: jurisdiction, type: specType).Any();
			}
			if (anyPayments)
			{
				writer.WriteStartElement("Payments");
				foreach (var specType in allTypes)
				{
					foreach (var payment in dataProvider.Payments(companyID: companyID, jurisdiction: jurisdiction, type: specType))
					{
						WriteGroupNode(writer, "Payment", payment, keysNotToWrite);
					}
				}
				writer.WriteEndElement();
			}
			bool anyPaymentHistories = false;
			foreach (var specType in allTypes)
			{
				anyPaymentHistories = anyPaymentHistories || dataProvider.PaymentHistories(companyID: companyID, jurisdiction: jurisdiction, type: specType).Any();
			}
			if (anyPaymentHistories)
			{
				writer.WriteStartElement("PaymentHistories");
				foreach (var specType in allTypes)
				{
					foreach (var paymentHistory in dataProvider.PaymentHistories(companyID: companyID, jurisdiction: jurisdiction, type: specType))
					{
						WriteGroupNode(writer, "PaymentHistory", paymentHistory, keysNotToWrite);
					}
				}
				writer.WriteEndElement();
			}
			// Override totals depend only on the company, not on jurisdiction or type.
			if (dataProvider.OverrideTotals(companyID).Any())
			{
				writer.WriteStartElement("Totals");
				foreach (var total in dataProvider.OverrideTotals(companyID))
				{
					WriteGroupNode(writer, "Total", total, keysNotToWrite);
				}
				writer.WriteEndElement();
			}
			// Encrypted fields and EParameters come from the provider as a whole, so they are
			// written only inside the submitter's Company element.
			if (isSubmitter != null)
			{
				if (dataProvider.EncryptedFields.Any())
				{
					writer.WriteStartElement("EncryptedFields");
					foreach (var field in dataProvider.EncryptedFields)
					{
						WriteGroupNode(writer, "EncryptedField", field, keysNotToWrite);
					}
					writer.WriteEndElement();
				}
				if (dataProvider.EParameters.Any())
				{
					writer.WriteStartElement("EParameters");
					foreach (var eParameter in dataProvider.EParameters)
					{
						writer.WriteStartElement("EParameter");
						writer.WriteAttributeString("Name", eParameter["Name"].ToString());
						writer.WriteAttributeString("DataType", eParameter["DataType"].ToString());
						// A missing Value key passes a null attribute value, while a present key
						// holding null is written as an empty string. Name and DataType must
						// exist, or the indexer throws.
						writer.WriteAttributeString("Value", eParameter.ContainsKey("Value") ? (eParameter["Value"] ?? "").ToString() : null);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
			}
			// Worksites depend only on the company, not on jurisdiction or type.
			if (dataProvider.Worksites(companyID).Any())
			{
				writer.WriteStartElement("Worksites");
				foreach (var worksite in dataProvider.Worksites(companyID))
				{
					WriteGroupNode(writer, "Worksite", worksite, keysNotToWrite);
				}
				writer.WriteEndElement();
			}
			// Any jurisdiction beginning with US, including US-NJ, gets the company's matching
			// state and local rows. These groups are appended after the company-level groups of
			// the same name, so a Company can hold CompanySutaInfo or CompanyStateW2Info more than
			// once.
			if (jurisdiction.StartsWith("US"))
			{
				foreach (var companyForState in dataProvider.CompaniesForState())
				{
					if (companyForState["CompanyID"].ToString() == companyID)
					{
						WriteGroupNode(writer, "CompanySutaInfo", companyForState, keysNotToWrite);
						WriteGroupNode(writer, "CompanyStateW2Info", companyForState, keysNotToWrite);
					}
				}
				foreach (var companyForLocal in dataProvider.CompaniesForLocal())
				{
					if (companyForLocal["CompanyID"].ToString() == companyID)
					{
						WriteGroupNode(writer, "CompanyLocalW2Info", companyForLocal, keysNotToWrite);
					}
				}
			}

			// Collects per-employee counts and elapsed times for the state and local sections;
			// these values do not affect the XML.
			List<EmployeeTimingInfo> employeeTimingInfo = new List<EmployeeTimingInfo>();
			if (dataProvider.Employees(companyID).Any())
			{
				writer.WriteStartElement("Employees");
				var nodesForEmployee = AllDataProviderFields.Where(f => f.XmlDataProviderParentNode == "Employee").Select(f => f.Name).ToList();
				// Federal rows are fetched once per company and matched to each employee below,
				// instead of being queried per employee.
				var federalEmployees = dataProvider.FederalEmployees(companyID).ToList();
				foreach (var employee in dataProvider.Employees(companyID))
				{
					var employeeTimer = new Stopwatch();
					employeeTimer.Start();
					writer.WriteStartElement("Employee");
					string empID = employee["EmployeeID"].ToString();
					writer.WriteAttributeString("EmployeeID", empID);
					keysNotToWrite = new List<string> { "CompanyID", "EmployeeID" };
					// Only columns that the field list assigns to the Employee node are written
					// directly; the employee row's other columns are not written.
					foreach (var key in employee.Keys)
					{
						if (!(keysNotToWrite.Contains(key)) && nodesForEmployee.Contains(key))
						{
							WriteValueNode(writer, key, employee);
						}
					}
					keysNotToWrite = new List<string> { "CompanyID", "EmployeeID" };

					var nodesForFederalW2 = AllDataProviderFields.Where(f => f.XmlDataProviderParentNode == "FederalW2" && f.Name != "CompanyID" && f.Name != "EmployeeID").Select(f => f.Name).ToList();
					var nodesForEmployee1095C = AllDataProviderFields.Where(f => f.XmlDataProviderParentNode == "Employee1095C" && f.Name != "CompanyID" && f.Name != "EmployeeID").Select(f => f.Name).ToList();
					// Matching uses as string, so a federal row whose EmployeeID is held as a
					// non-string type never matches, and that employee gets no FederalW2 or
					// Employee1095C element. An employee with several federal rows gets elements
					// for each row.
					foreach (var emFed in federalEmployees.Where(fedEmployee => fedEmployee["EmployeeID"] as string == empID))
					{
						if (emFed.Any(k => nodesForFederalW2.Contains(k.Key)))
						{
							// Box12 columns are gathered here rather than written inline, so they
							// can be emitted together as coded Amount entries after the other
							// FederalW2 fields.
							var box12Node = new Dictionary<string, string>();
							writer.WriteStartElement("FederalW2");
							foreach (var key in emFed.Keys)
							{
								if (nodesForFederalW2.Contains(key))
								{
									if (key.StartsWith("Box12"))
									{
										// The code is whatever follows the Box12 prefix. For
										// example, the key Box12DD holding 1500m becomes an Amount
										// element with Code DD and Value 1500.00. Null or empty
										// amounts are dropped.
										string curCode = key.Substring("Box12".Length);
										string curValue = GetFormattedString(emFed[key]);
										if (curValue != null)
										{
											box12Node.Add(curCode, curValue);
										}
									}
									else
									{
										WriteValueNode(writer, key, emFed);
									}
								}
							}
							// The Box12 element is written even when no amounts were collected,
							// leaving it empty.
							writer.WriteStartElement("Box12");
							foreach (string amountCode in box12Node.Keys)
							{
								writer.WriteStartElement("Amount");
								writer.WriteAttributeString("Code", amountCode);
								writer.WriteAttributeString("Value", box12Node[amountCode]);
								writer.WriteEndElement();
							}
							writer.WriteEndElement();
							writer.WriteEndElement();
						}
						// One federal row can feed both FederalW2 and Employee1095C; each is
						// written only if the row has a field of that group.
						if (emFed.Any(k => nodesForEmployee1095C.Contains(k.Key)))
						{
							WriteGroupNode(writer, "Employee1095C", emFed, keysNotToWrite);
						}
					}

					int stateCount = 0;
					Stopwatch stateTimer = new Stopwatch();
					stateTimer.Start();
					// Each state row can produce a Suta, a StateW2 and a StateOther element, each
					// only when the row has fields of that group, so one row yields zero to three
					// elements.
					foreach (var state in dataProvider.EmployeeForState(companyID, empID))
					{
						WriteGroupNode(writer, "Suta", state, keysNotToWrite);
						WriteGroupNode(writer, "StateW2", state, keysNotToWrite);
						WriteGroupNode(writer, "StateOther", state, keysNotToWrite);
						stateCount++;
					}
					stateTimer.Stop();

					int localCount = 0;
					Stopwatch localTimer = new Stopwatch();
					localTimer.Start();
					foreach (var local in dataProvider.EmployeeForLocal(companyID, empID))
					{
						WriteGroupNode(writer, "LocalW2", local, keysNotToWrite);
						localCount++;
					}
					localTimer.Stop();

					//for Local other
					int localOtherCount = 0;
					Stopwatch localOtherTimer = new Stopwatch();
					localOtherTimer.Start();
					foreach (var local in dataProvider.EmployeeForLocalOther(companyID, empID))
					{
						WriteGroupNode(writer, "LocalOther", local, keysNotToWrite);
						localOtherCount++;
					}
					localOtherTimer.Stop();
					// Dependents nest inside the Employee element under the same jurisdiction and
					// 1095-C rule as the company 1094-C block; each dependent row must have a
					// DependentID.
					if ((jurisdiction == "US") || (jurisdiction == "US-NJ") || jurisdiction == "US-DC")
					{
						if (type == "1095-C")
						{
							var nodesForDependent = AllDataProviderFields.Where(f => f.XmlDataProviderParentNode == "Dependent").Select(f => f.Name).ToList();
							foreach (var dependent in dataProvider.Dependents(companyID, empID))
							{
								writer.WriteStartElement("Dependent");
								string depID = dependent["DependentID"].ToString();
								writer.WriteAttributeString("DependentID", depID);
								keysNotToWrite = new List<string> { "CompanyID", "EmployeeID", "DependentID" };
								foreach (var key in dependent.Keys)
								{
									if (!(keysNotToWrite.Contains(key)) && nodesForDependent.Contains(key))
									{
										WriteValueNode(writer, key, dependent);
									}
								}
								keysNotToWrite = new List<string> { "CompanyID", "EmployeeID", "DependentID" };
								// Dependent1095C is written as a child of Dependent, and its
								// attribute list also leaves out the three ID columns.
								WriteGroupNode(writer, "Dependent1095C", dependent, keysNotToWrite);
								writer.WriteEndElement();
							}
						}
					}
					writer.WriteEndElement();
					employeeTimer.Stop();
					// Timing is recorded after the Employee element is closed, so the employee
					// time covers all of its nested sections.
					employeeTimingInfo.Add(new EmployeeTimingInfo { EmployeeID = empID, StateCount = stateCount, LocalCount = localCount, TotalEmployeeWriteTime = employeeTimer.Elapsed, TotalStateWriteTime = stateTimer.Elapsed, TotalLocalWriteTime = localTimer.Elapsed });
				}
				writer.WriteEndElement();
			}
			// Vendors differ from employees: every vendor column except CompanyID and VendorID
			// becomes a Value child without consulting the field list. Each form collection is
			// fetched for the whole company and filtered by VendorID once per vendor.
			if (dataProvider.Vendors(companyID).Any())
			{
				writer.WriteStartElement("Vendors");
				foreach (var vendor in dataProvider.Vendors(companyID))
				{
					writer.WriteStartElement("Vendor");
					string vendorID = vendor["VendorID"].ToString();
					writer.WriteAttributeString("VendorID", vendorID);
					keysNotToWrite = new List<string> { "CompanyID", "VendorID" };
					// checkFields ends up holding the two IDs plus every vendor column seen,
					// whether or not it was written. Form rows skip these keys, so a column
					// present on both the vendor and a form, VendorID included, appears only once,
					// at vendor level.
					var checkFields = new List<string> { "CompanyID", "VendorID" };
					foreach (var key in vendor.Keys)
					{
						if (!(keysNotToWrite.Contains(key)))
						{
							checkFields.Add(key);
							WriteValueNode(writer, key, vendor);
						}
					}
					// From here on, keysNotToWrite lists the form columns emitted as attributes
					// instead of children, which for these forms is State.
					keysNotToWrite = new List<string> { "State" };
					foreach (var form1099Misc in dataProvider.Vendor1099Miscs(companyID))
					{
						if (form1099Misc["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1099Misc");
							foreach (var key in keysNotToWrite)
							{
								// State is written before any child because attributes must
								// precede content. Every row needs a State key or the indexer
								// throws, and a null or empty State passes a null attribute value.
								writer.WriteAttributeString(key, GetFormattedString(form1099Misc[key]));
							}
							// The value is formatted here and then handed to the value overload,
							// which formats the string again; that second pass only turns an empty
							// string into null.
							foreach (var key in form1099Misc.Keys)
							{
								string curVal = GetFormattedString(form1099Misc[key]);
								if (!(keysNotToWrite.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curVal);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1099Div
					foreach (var form1099Div in dataProvider.Vendor1099Divs(companyID))
					{
						if (form1099Div["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1099Div");
							keysNotToWrite = new List<string> { "State" };
							foreach (var key in keysNotToWrite)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1099Div[key]));
							}
							foreach (var key in form1099Div.Keys)
							{
								string curVal = GetFormattedString(form1099Div[key]);
								if (!(keysNotToWrite.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curVal);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1099Int
					foreach (var form1099Int in dataProvider.Vendor1099Ints(companyID))
					{
						if (form1099Int["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1099Int");
							keysNotToWrite = new List<string> { "State" };
							foreach (var key in keysNotToWrite)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1099Int[key]));
							}
							foreach (var key in form1099Int.Keys)
							{
								string curValInt = GetFormattedString(form1099Int[key]);
								if (!(keysNotToWrite.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curValInt);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1099Oid
					foreach (var form1099Oid in dataProvider.Vendor1099Oids(companyID))
					{
						if (form1099Oid["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1099Oid");
							keysNotToWrite = new List<string> { "State" };
							foreach (var key in keysNotToWrite)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1099Oid[key]));
							}
							foreach (var key in form1099Oid.Keys)
							{
								string curValOid = GetFormattedString(form1099Oid[key]);
								if (!(keysNotToWrite.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curValOid);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1099Patr
					foreach (var form1099Patr in dataProvider.Vendor1099Patrs(companyID))
					{
						if (form1099Patr["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1099Patr");
							keysNotToWrite = new List<string> { "State" };
							foreach (var key in keysNotToWrite)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1099Patr[key]));
							}
							foreach (var key in form1099Patr.Keys)
							{
								string curValPatr = GetFormattedString(form1099Patr[key]);
								if (!(keysNotToWrite.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curValPatr);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1099K
					foreach (var form1099K in dataProvider.Vendor1099Ks(companyID))
					{
						if (form1099K["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1099K");
							keysNotToWrite = new List<string> { "State" };
							foreach (var key in keysNotToWrite)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1099K[key]));
							}
							foreach (var key in form1099K.Keys)
							{
								string curVal = GetFormattedString(form1099K[key]);
								if (!(keysNotToWrite.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curVal);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1099R
					foreach (var form1099R in dataProvider.Vendor1099Rs(companyID))
					{
						if (form1099R["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1099R");
							keysNotToWrite = new List<string> { "State" };
							foreach (var key in keysNotToWrite)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1099R[key]));
							}
							foreach (var key in form1099R.Keys)
							{
								string curVal = GetFormattedString(form1099R[key]);
								if (!(keysNotToWrite.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curVal);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1099B
					foreach (var form1099B in dataProvider.Vendor1099Bs(companyID))
					{
						if (form1099B["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1099B");
							keysNotToWrite = new List<string> { "State" };
							foreach (var key in keysNotToWrite)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1099B[key]));
							}
							foreach (var key in form1099B.Keys)
							{
								string curVal = GetFormattedString(form1099B[key]);
								if (!(keysNotToWrite.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curVal);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//FormW2G
					foreach (var formW2G in dataProvider.VendorW2Gs(companyID))
					{
						if (formW2G["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("FormW2G");
							// W-2G rows use a local omit list with the same effect as the State
							// handling above.
							var omitKeys = new List<string> { "State" };
							foreach (var key in omitKeys)
							{
								writer.WriteAttributeString(key, GetFormattedString(formW2G[key]));
							}
							foreach (var key in formW2G.Keys)
							{
								string curValW2G = GetFormattedString(formW2G[key]);
								if (!(omitKeys.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curValW2G);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1099S
					foreach (var form1099S in dataProvider.Vendor1099Ss(companyID))
					{
						if (form1099S["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1099S");
							// This list is empty, so for the 1099-S, 1098, 1098-C, 1098-E, 1098-T
							// and 1042-S rows no attribute is written. Every column not already on
							// the vendor becomes a Value child, including any State column.
							var omitKeys = new List<string> { };
							foreach (var key in omitKeys)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1099S[key]));
							}
							foreach (var key in form1099S.Keys)
							{
								string curVal = GetFormattedString(form1099S[key]);
								if (!(omitKeys.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curVal);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1098
					foreach (var form1098 in dataProvider.Vendor1098s(companyID))
					{
						if (form1098["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1098");
							var omitKeys = new List<string> { };
							foreach (var key in omitKeys)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1098[key]));
							}
							foreach (var key in form1098.Keys)
							{
								string curVal = GetFormattedString(form1098[key]);
								if (!(omitKeys.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curVal);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1098C
					foreach (var form1098C in dataProvider.Vendor1098Cs(companyID))
					{
						if (form1098C["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1098C");
							var omitKeys = new List<string> { };
							foreach (var key in omitKeys)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1098C[key]));
							}
							foreach (var key in form1098C.Keys)
							{
								string curValC = GetFormattedString(form1098C[key]);
								if (!(omitKeys.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curValC);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1098E
					foreach (var form1098E in dataProvider.Vendor1098Es(companyID))
					{
						if (form1098E["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1098E");
							var omitKeys = new List<string> { };
							foreach (var key in omitKeys)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1098E[key]));
							}
							foreach (var key in form1098E.Keys)
							{
								string curValE = GetFormattedString(form1098E[key]);
								if (!(omitKeys.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curValE);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//form1098T
					foreach (var form1098T in dataProvider.Vendor1098Ts(companyID))
					{
						if (form1098T["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1098T");
							var omitKeys = new List<string> { };
							foreach (var key in omitKeys)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1098T[key]));
							}
							foreach (var key in form1098T.Keys)
							{
								string curValT = GetFormattedString(form1098T[key]);
								if (!(omitKeys.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curValT);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					//Form1042S
					foreach (var form1042S in dataProvider.Vendor1042Ss(companyID))
					{
						if (form1042S["VendorID"].ToString() == vendorID)
						{
							writer.WriteStartElement("Form1042S");
							var omitKeys = new List<string> { };
							foreach (var key in omitKeys)
							{
								writer.WriteAttributeString(key, GetFormattedString(form1042S[key]));
							}
							foreach (var key in form1042S.Keys)
							{
								string curValS = GetFormattedString(form1042S[key]);
								if (!(omitKeys.Contains(key)))
								{
									if (checkFields == null || !checkFields.Contains(key))
									{
										WriteValueNode(writer, key, curValS);
									}
								}
							}
							writer.WriteEndElement();
						}
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			// Recipients follow the vendor pattern: every recipient column except CompanyID and
			// RecipientID becomes a Value child. Each slip collection is fetched per company and
			// filtered by RecipientID for each recipient.
			if (dataProvider.Recipients(companyID).Any())
			{
				writer.WriteStartElement("Recipients");
				foreach (var recipient in dataProvider.Recipients(companyID))
				{
					writer.WriteStartElement("Recipient");
					string recipientID = recipient["RecipientID"].ToString();
					writer.WriteAttributeString("RecipientID", recipientID);
					keysNotToWrite = new List<string> { "CompanyID", "RecipientID" };
					// writtenKeys plays the role checkFields plays for vendors: slip columns
					// already seen on the recipient are skipped.
					var writtenKeys = new List<string> { "CompanyID", "RecipientID" };
					foreach (var key in recipient.Keys)
					{
						if (!(keysNotToWrite.Contains(key)))
						{
							writtenKeys.Add(key);
							WriteValueNode(writer, key, recipient);
						}
					}
					//T4
					var t4KeysNotToWrite = new List<string> { "SlipNumber" };
					foreach (var t4 in dataProvider.RecipientT4s(companyID))
					{
						if (t4["RecipientID"].ToString() == recipientID)
						{
							writer.WriteStartElement("CanadaT4");
							// SlipNumber is written as an attribute inside the key loop. It must
							// therefore precede, in the row's key order, every key that produces a
							// child element, or the writer rejects the attribute once content has
							// started.
							keysNotToWrite = new List<string> { "SlipNumber" };
							var customNodes = new Dictionary<string, string>();
							foreach (var key in t4.Keys)
							{
								string curVal = GetFormattedString(t4[key]);
								if (keysNotToWrite.Contains(key))
								{
									writer.WriteAttributeString(key, curVal);
								}
								else if (!writtenKeys.Contains(key))
								{
									// InfoAmountT4 columns are collected as code and value pairs.
									// For example, the key InfoAmountT4XY holding 250m becomes an
									// InfoAmountT4 element with Code XY and Value 250.00 under
									// OtherInformationT4. Other columns are written only when they
									// format to non-null.
									if (key.StartsWith("InfoAmountT4"))
									{
										string curCode = key.Substring("InfoAmountT4".Length);
										if (curVal != null)
										{
											customNodes.Add(curCode, curVal);
										}
									}
									else
									{
										if (curVal != null)
										{
											t4KeysNotToWrite.Add(key);
											WriteValueNode(writer, key, t4);
										}
									}
								}
							}
							// OtherInformationT4 is written for every T4 slip, left empty when no
							// info amounts were collected; the T4A and T5 blocks below follow the
							// same shape with their own prefixes.
							writer.WriteStartElement("OtherInformationT4");
							foreach (string infoCode in customNodes.Keys)
							{
								writer.WriteStartElement("InfoAmountT4");
								t4KeysNotToWrite.Add("InfoAmountT4" + infoCode);
								writer.WriteAttributeString("Code", infoCode);
								writer.WriteAttributeString("Value", customNodes[infoCode]);
								writer.WriteEndElement();
							}
							writer.WriteEndElement();
							writer.WriteEndElement();
						}
					}
					//T4a
					foreach (var t4A in dataProvider.RecipientT4As(companyID))
					{
						if (t4A["RecipientID"].ToString() == recipientID)
						{
							writer.WriteStartElement("CanadaT4A");
							keysNotToWrite = new List<string> { "SlipNumber" };
							var customNodes = new Dictionary<string, string>();
							foreach (var key in t4A.Keys)
							{
								string curVal = GetFormattedString(t4A[key]);
								if (keysNotToWrite.Contains(key))
								{
									writer.WriteAttributeString(key, curVal);
								}
								else if (!writtenKeys.Contains(key))
								{
									if (key.StartsWith("InfoAmountT4A"))
									{
										string curCode = key.Substring("InfoAmountT4A".Length);
										if (curVal != null)
										{
											customNodes.Add(curCode, curVal);
										}
									}
									else
									{
										if (curVal != null)
										{
											WriteValueNode(writer, key, t4A);
										}
									}
								}
							}
							writer.WriteStartElement("OtherInformationT4A");
							foreach (string infoCode in customNodes.Keys)
							{
								writer.WriteStartElement("InfoAmountT4A");
								writer.WriteAttributeString("Code", infoCode);
								writer.WriteAttributeString("Value", customNodes[infoCode]);
								writer.WriteEndElement();
							}
							writer.WriteEndElement();
							writer.WriteEndElement();
						}
					}
					//T5
					foreach (var t5 in dataProvider.RecipientT5s(companyID))
					{
						if (t5["RecipientID"].ToString() == recipientID)
						{
							writer.WriteStartElement("CanadaT5");
							keysNotToWrite = new List<string> { "SlipNumber" };
							var customNodes = new Dictionary<string, string>();
							foreach (var key in t5.Keys)
							{
								string curVal = GetFormattedString(t5[key]);
								if (keysNotToWrite.Contains(key))
								{
									writer.WriteAttributeString(key, curVal);
								}
								else if (!writtenKeys.Contains(key))
								{
									if (key.StartsWith("InfoAmountT5"))
									{
										string curCode = key.Substring("InfoAmountT5".Length);
										if (curVal != null)
										{
											customNodes.Add(curCode, curVal);
										}
									}
									else
									{
										if (curVal != null)
										{
											WriteValueNode(writer, key, t5);
										}
									}
								}
							}
							writer.WriteStartElement("OtherInformationT5");
							foreach (string infoCode in customNodes.Keys)
							{
								writer.WriteStartElement("InfoAmountT5");
								writer.WriteAttributeString("Code", infoCode);
								writer.WriteAttributeString("Value", customNodes[infoCode]);
								writer.WriteEndElement();
							}
							writer.WriteEndElement();
							writer.WriteEndElement();
						}
					}
					//RL1
					if (jurisdiction == "CA-QC")
					{
						// RL1 slips are written only for jurisdiction CA-QC, and only rows that
						// carry an rl1SlipNumber key are used.
						foreach (var rl1 in dataProvider.RecipientRL1s(companyID))
						{
							if (rl1["RecipientID"].ToString() == recipientID && rl1.ContainsKey("rl1SlipNumber"))
							{
								writer.WriteStartElement("RL1Slip");

								// A first pass writes rl1SlipNumber and rl1IsPrimary as
								// attributes, so they precede every child wherever they sit in the
								// row's key order.
								var omitKeys1 = new List<string> { "rl1SlipNumber", "rl1IsPrimary" };
								foreach (var key in rl1.Keys)
								{
									string curVal = GetFormattedString(rl1[key]);
									if (omitKeys1.Contains(key))
									{
										writer.WriteAttributeString(key, curVal);
									}
								}
								var customNodes = new List<KeyValuePair<string, string>>();
								var customNotes = new List<KeyValuePair<string, string>>();
								// Columns starting with rl1BoxO or rl1AdditionalInfo that do not
								// contain Total are treated as pairs. The key containing Code
								// supplies the code, and the same key with Code removed supplies
								// the amount, for example rl1BoxO1Code with rl1BoxO1. The amount
								// keys match the same prefix, so they are not written on their
								// own. Every other column becomes a Value child when non-null.
								foreach (var key in rl1.Keys)
								{
									string curVal = GetFormattedString(rl1[key]);
									if (!omitKeys1.Contains(key) && !writtenKeys.Contains(key))
									{
										if (key.StartsWith("rl1BoxO") && !key.Contains("Total"))
										{
											if (key.Contains("Code"))
											{
												string curCode = GetFormattedString(rl1[key]);
												// The amount key must exist in the row or the
												// indexer throws, and a null or empty amount drops
												// the pair; Replace removes every occurrence of Code
												// in the key.
												string curValue = GetFormattedString(rl1[key.Replace("Code", "")]);
												if (curValue != null)
												{
													customNodes.Add(new KeyValuePair<string, string>(curCode, curValue));
												}
											}
										}
										else if (key.StartsWith("rl1AdditionalInfo") && !key.Contains("Total"))
										{
											if (key.Contains("Code"))
											{
												string curCode = GetFormattedString(rl1[key]);
												string curValue = GetFormattedString(rl1[key.Replace("Code", "")]);
												if (curValue != null)
												{
													customNotes.Add(new KeyValuePair<string, string>(curCode, curValue));
												}
											}
										}
										else
										{
											if (curVal != null)
											{
												WriteValueNode(writer, key, rl1);
											}
										}
									}
								}
								// Box O entries all go out under the single element name rl1BoxO
								// in collected order. The additional-info entries below take
								// numbered names from counter, giving rl1AdditionalInfo1,
								// rl1AdditionalInfo2 and so on.
								int counter = 1;
								foreach (var info in customNodes)
								{
									writer.WriteStartElement("rl1BoxO");
									writer.WriteAttributeString("Code", info.Key);
									writer.WriteAttributeString("Value", info.Value);
									writer.WriteEndElement();
								}
								counter = 1;
								foreach (var info in customNotes)
								{
									writer.WriteStartElement(string.Format("rl1AdditionalInfo{0}", counter++));
									writer.WriteAttributeString("Code", info.Key);
									writer.WriteAttributeString("Value", info.Value);
									writer.WriteEndElement();
								}
								writer.WriteEndElement();
							}
						}
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Per-employee diagnostics gathered by WriteCompany: the employee's ID, how many state and
		/// local rows were written, and the elapsed time for the whole employee and for its state
		/// and local sections.
		/// </summary>
		private class EmployeeTimingInfo
		{
			public string EmployeeID { get; set; }
			public int StateCount { get; set; }
			public int LocalCount { get; set; }
			public TimeSpan TotalEmployeeWriteTime { get; set; }
			public TimeSpan TotalStateWriteTime { get; set; }
			public TimeSpan TotalLocalWriteTime { get; set; }

			/// <summary>
			/// Produces a compact one-line summary with short labels, such as e:E1 s:2 l:1 followed
			/// by the three elapsed times in TimeSpan's default format.
			/// </summary>
			public override string ToString()
			{
				return string.Format("e:{0} s:{1} l:{2} et:{3} st:{4} lt:{5}", EmployeeID, StateCount, LocalCount, TotalEmployeeWriteTime, TotalStateWriteTime, TotalLocalWriteTime);
			}
		}
	}
}
