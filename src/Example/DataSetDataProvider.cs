/*
 * Answers every IDataProvider query from one DataSet that the caller supplies. Each public member
 * hands its arguments to Rows, and the compiler fills in that member's own name as the table to
 * read. Rows keeps the rows whose key columns match the non-null arguments and turns each row into
 * a dictionary of its non-null cells. The work is deferred, so the DataSet is only read when a
 * caller enumerates the result. A missing table yields an empty sequence rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

using Syvetix.EFP.EFPCommon;

namespace Syvetix.EFP.Example
{
	/// <summary>
	/// The rows of a DataSet, a table for each member of IDataProvider, named like the member.
	/// </summary>
	public class DataSetDataProvider : IDataProvider
	{
		/// <summary>
		/// The DataSet is kept by reference and is not copied. Rows added or changed before a
		/// result is enumerated are therefore seen by that result.
		/// </summary>
		private readonly DataSet dataSet;

		public DataSetDataProvider(DataSet dataSet)
		{
			this.dataSet = dataSet;
		}

		// The rows of the table named like the calling member whose CompanyID, EmployeeID, Jurisdiction and Type
		// columns, where the table has them, equal the arguments given; DBNull columns are left out.
		private IEnumerable<Dictionary<string, object>> Rows(string companyID = null, string employeeID = null, string jurisdiction = null, string type = null, [CallerMemberName] string tableName = null)
		{
			// tableName is the calling member's name, for example "Employees" or, for a property
			// getter, "Submitter". A DataSet without that table gives an empty sequence, so a
			// provider can omit tables it has no data for.
			if (!dataSet.Tables.Contains(tableName))
			{
				return Enumerable.Empty<Dictionary<string, object>>();
			}
			var table = dataSet.Tables[tableName];
			// Only arguments that are non-null and that name a column present in this table become
			// filters. For example, Liabilities("C1", null, "X") on a table with CompanyID and
			// Type but no Jurisdiction filters on CompanyID and Type only. A table lacking
			// CompanyID returns every row whatever company is asked for. ToList fixes the filter
			// set when Rows is called.
			var filters = new Dictionary<string, string> { { "CompanyID", companyID }, { "EmployeeID", employeeID }, { "Jurisdiction", jurisdiction }, { "Type", type } }
				.Where(f => f.Value != null && table.Columns.Contains(f.Key)).ToList();
			// Cells are compared as text through ToString, so a numeric CompanyID of 7 matches the
			// argument "7". Each row becomes a fresh dictionary that holds only non-DBNull cells,
			// so a null column is an absent key rather than a DBNull value. The query is lazy and
			// runs again on each enumeration.
			return table.Rows.Cast<DataRow>()
				.Where(row => filters.All(f => row[f.Key].ToString() == f.Value))
				.Select(row => table.Columns.Cast<DataColumn>().Where(c => row[c] != DBNull.Value).ToDictionary(c => c.ColumnName, c => row[c]));
		}

		/// <summary>
		/// The property getter passes no arguments, so Rows reads the table named after the
		/// property, unfiltered.
		/// </summary>
		public IEnumerable<Dictionary<string, object>> Submitter
		{
			get
			{
				return Rows();
			}
		}

		public IEnumerable<Dictionary<string, object>> Companies
		{
			get
			{
				return Rows();
			}
		}

		public IEnumerable<Dictionary<string, object>> EncryptedFields
		{
			get
			{
				return Rows();
			}
		}

		public IEnumerable<Dictionary<string, object>> EParameters
		{
			get
			{
				return Rows();
			}
		}

		/// <summary>
		/// With no arguments, the whole table named like the method is returned.
		/// </summary>
		public IEnumerable<Dictionary<string, object>> CompaniesForState()
		{
			return Rows();
		}

		public IEnumerable<Dictionary<string, object>> CompaniesForLocal()
		{
			return Rows();
		}

		/// <summary>
		/// Filters on CompanyID only. A null companyID, or a table without that column, returns all
		/// rows.
		/// </summary>
		public IEnumerable<Dictionary<string, object>> Company940StateCreditReductions(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Company1094COtherALEMembers(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> OverrideTotals(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Worksites(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Employees(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> FederalEmployees(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendors(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1099Miscs(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1099Divs(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1099Ints(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1099Oids(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1099Patrs(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1099Ks(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1099Rs(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1099Bs(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> VendorW2Gs(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1099Ss(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1098s(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1098Cs(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1098Es(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1098Ts(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Vendor1042Ss(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> Recipients(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> RecipientT4s(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> RecipientT4As(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> RecipientT5s(string companyID)
		{
			return Rows(companyID);
		}

		public IEnumerable<Dictionary<string, object>> RecipientRL1s(string companyID)
		{
			return Rows(companyID);
		}

		/// <summary>
		/// companyID goes in positionally and jurisdiction and type go in by name. employeeID stays
		/// null and so never filters these tables.
		/// </summary>
		public IEnumerable<Dictionary<string, object>> Liabilities(string companyID, string jurisdiction, string type)
		{
			return Rows(companyID, jurisdiction: jurisdiction, type: type);
		}

		public IEnumerable<Dictionary<string, object>> Payments(string companyID, string jurisdiction, string type)
		{
			return Rows(companyID, jurisdiction: jurisdiction, type: type);
		}

		public IEnumerable<Dictionary<string, object>> PaymentHistories(string companyID, string jurisdiction, string type)
		{
			return Rows(companyID, jurisdiction: jurisdiction, type: type);
		}

		/// <summary>
		/// employeeID is the second positional parameter of Rows, so rows must match both CompanyID
		/// and EmployeeID where the table has those columns.
		/// </summary>
		public IEnumerable<Dictionary<string, object>> EmployeeForState(string companyID, string employeeID)
		{
			return Rows(companyID, employeeID);
		}

		public IEnumerable<Dictionary<string, object>> EmployeeForLocal(string companyID, string employeeID)
		{
			return Rows(companyID, employeeID);
		}

		public IEnumerable<Dictionary<string, object>> EmployeeForLocalOther(string companyID, string employeeID)
		{
			return Rows(companyID, employeeID);
		}

		public IEnumerable<Dictionary<string, object>> Dependents(string companyID, string employeeID)
		{
			// Same pair of filters as the employee queries above. The table read is "Dependents".
			return Rows(companyID, employeeID);
		}
	}
}
