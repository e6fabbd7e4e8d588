/*
 * Declares the set of row queries a data source must answer. Each member yields a sequence of
 * rows, each row a dictionary from column name to value. The members fall into four groups by the
 * keys they take: none, a company, a company with jurisdiction and type, or a company with an
 * employee. DataSetDataProvider implements every member by reading a DataSet table named after it.
 */
using System.Collections.Generic;

namespace Syvetix.EFP.EFPCommon
{
	/// <summary>
	/// The rows that DataProviderToXml writes, a dictionary of column name and value each; the caller hands it in.
	/// </summary>
	public interface IDataProvider
	{
		/// <summary>
		/// These four are properties rather than methods and take no key, so each answers with its
		/// full set of rows.
		/// </summary>
		IEnumerable<Dictionary<string, object>> Submitter { get; }
		IEnumerable<Dictionary<string, object>> Companies { get; }
		IEnumerable<Dictionary<string, object>> EncryptedFields { get; }
		IEnumerable<Dictionary<string, object>> EParameters { get; }

		/// <summary>
		/// Parameterless methods that, like the properties above, select nothing by key.
		/// </summary>
		IEnumerable<Dictionary<string, object>> CompaniesForState();
		IEnumerable<Dictionary<string, object>> CompaniesForLocal();

		/// <summary>
		/// Each member from here to RecipientRL1s is scoped by a single company identifier passed
		/// as a string.
		/// </summary>
		IEnumerable<Dictionary<string, object>> Company940StateCreditReductions(string companyID);
		IEnumerable<Dictionary<string, object>> Company1094COtherALEMembers(string companyID);
		IEnumerable<Dictionary<string, object>> OverrideTotals(string companyID);
		IEnumerable<Dictionary<string, object>> Worksites(string companyID);
		IEnumerable<Dictionary<string, object>> Employees(string companyID);
		IEnumerable<Dictionary<string, object>> FederalEmployees(string companyID);
		IEnumerable<Dictionary<string, object>> Vendors(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1099Miscs(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1099Divs(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1099Ints(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1099Oids(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1099Patrs(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1099Ks(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1099Rs(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1099Bs(string companyID);
		IEnumerable<Dictionary<string, object>> VendorW2Gs(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1099Ss(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1098s(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1098Cs(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1098Es(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1098Ts(string companyID);
		IEnumerable<Dictionary<string, object>> Vendor1042Ss(string companyID);
		IEnumerable<Dictionary<string, object>> Recipients(string companyID);
		IEnumerable<Dictionary<string, object>> RecipientT4s(string companyID);
		IEnumerable<Dictionary<string, object>> RecipientT4As(string companyID);
		IEnumerable<Dictionary<string, object>> RecipientT5s(string companyID);
		IEnumerable<Dictionary<string, object>> RecipientRL1s(string companyID);

		/// <summary>
		/// These three narrow a company's rows further by jurisdiction and type, both passed as
		/// strings.
		/// </summary>
		IEnumerable<Dictionary<string, object>> Liabilities(string companyID, string jurisdiction, string type);
		IEnumerable<Dictionary<string, object>> Payments(string companyID, string jurisdiction, string type);
		IEnumerable<Dictionary<string, object>> PaymentHistories(string companyID, string jurisdiction, string type);

		/// <summary>
		/// These four select a company's rows for one employee, identified by both keys as strings.
		/// </summary>
		IEnumerable<Dictionary<string, object>> EmployeeForState(string companyID, string employeeID);
		IEnumerable<Dictionary<string, object>> EmployeeForLocal(string companyID, string employeeID);
		IEnumerable<Dictionary<string, object>> EmployeeForLocalOther(string companyID, string employeeID);
		IEnumerable<Dictionary<string, object>> Dependents(string companyID, string employeeID);
	}
}
