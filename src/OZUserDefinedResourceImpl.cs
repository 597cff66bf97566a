/*
 * Synchronizes report label texts with two SQL Server tables for each named resource of an
 * OZUDRInfo, rewriting the request's texts in place and inserting labels that are not yet stored.
 * syncResource builds a program ID from the category and report name, then calls condition once
 * per resource with that resource's index. condition reads the DD_REPORT row for the label, lets a
 * DD_REPORT_SITE row replace it, copies the stored texts into the request and raises the shared
 * isUpdate flag on any difference. When DD_REPORT has no row, insert writes one.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using oz.framework.db;
using oz.framework.log;
using oz.util;

namespace oz.udr
{
	/// <summary>
	/// Per-call state sits in instance fields, so one instance should serve one syncResource call
	/// at a time.
	/// </summary>
	public class OZUserDefinedResourceImpl : IOZUserDefinedResource
	{
		private OZLog log;
		private int languageLength = 0;
		/// <summary>
		/// Only ever set to true in this class, never cleared, so it carries over to later
		/// syncResource calls on the same instance.
		/// </summary>
		private bool isUpdate = false;
		/// <summary>
		/// Holds the joined request language list that condition compares each stored language list
		/// against.
		/// </summary>
		private string languges = string.Empty;
		public OZUserDefinedResourceImpl()
		{
		}

		/// <summary>
		/// Resources are handled in order, and each may rewrite its values in info.Language's order.
		/// The result carries the mutated info plus whether any language list or text differed.
		/// </summary>
		public OZUDRResult syncResource(OZConnection ozconn, OZLog log, OZUDRInfo info)
		{
			this.log = log;
			log.Info("OZUserDefinedResourceImpl sync begin...");
			
			if (ozconn == null)
			{
				throw new Exception("Connection is null.");
			}
			
			// The program ID, grid ID and object ID together are the key of both tables.
			string programID = getProgramID(info);
			languageLength = info.Language.Length;
			
			// The request's language list is joined once, and every resource is compared against it.
			languges = OZTokenizer.join("#%$oz*&^", info.Language);

			for (int i = 0, ii = info.Resource.Length; i < ii; i++)
			{
				Resource res = info.Resource[i];
				string objectID = res.Name;
				string gridID = getGridID(res);

				// Resources with a null or empty name are skipped, so they are never read,
				// compared or inserted.
				if (objectID != null && !"".Equals(objectID)) 
				{
					condition(ozconn.Connection, programID, objectID, gridID, info, i);
				}
			}
			OZUDRResult result = new OZUDRResult(isUpdate, info);
			log.Info("OZUserDefinedResourceImpl sync end...");
			return result;
		}

		/// <summary>
		/// Cuts the name at the last ".ozr", matched case-insensitively, and prefixes the category.
		/// For example, category "HR/" and "Pay.OZR" give index 3 and the result "HR/Pay". Any text
		/// after the cut is also dropped, so "a.ozr.bak" becomes "a".
		/// </summary>
		private string getProgramID(OZUDRInfo info)
		{
			string reportName = info.ReportName;
			int index = reportName.ToLower().LastIndexOf(".ozr");
			if (index>=0) 
			{
				reportName = reportName.Substring(0, index);
			}
			return info.Category + reportName;
		}

		private string getGridID(Resource resource)
		{
			return "Single";
		}
		
		/// <summary>
		/// Key names are matched case-insensitively. If several keys match, the last one enumerated
		/// wins, and Hashtable order is unspecified. With neither key present the result is ".",
		/// never null.
		/// </summary>
		private string getBandName(Resource resource)
		{
			string bandName = string.Empty;
			string parentName = string.Empty;
			log.Debug("================================================");
			foreach (string o in resource.DescHash.Keys)
			{
				log.Debug(o + "=" + resource.DescHash[o]);
				
				if (OZString.EqualsIgnoreCase("BandName", o))
				{
					bandName = (string)resource.DescHash[o];
				}

				if(OZString.EqualsIgnoreCase("ParentName", o))
				{
					parentName = (string)resource.DescHash[o];
				}
			}
			return bandName + "." + parentName;
		}

		public void condition(IDbConnection conn, string programID, string objectID, string gridID, OZUDRInfo info, int index)
		{
			SqlDataReader rs = null;
			SqlCommand pstmt = null;
			SqlDataReader rs2 = null;
			SqlCommand pstmt2 = null;
			
			bool isInsert = false;
			try
			{
				string query = "select * from DD_REPORT where ";
				query += "ProgramID = @ProgramID and ";
				query += "ObjectID = @ObjectID and ";
				query += "GridID = @GridID";
				
				string query2 = "select * from DD_REPORT_SITE where ";
				query2 += "ProgramID = @ProgramID and ";
				query2 += "ObjectID = @ObjectID and ";
				query2 += "GridID = @GridID";
				
				// The cast requires the connection to be a SqlConnection.
				pstmt = (SqlCommand)conn.CreateCommand();
				pstmt.CommandType = CommandType.Text;
				pstmt.CommandText = query;
				pstmt.Prepare();

				
				AddParameter(pstmt, "@ProgramID", programID, DbType.String);
				AddParameter(pstmt, "@ObjectID", objectID, DbType.String);
				AddParameter(pstmt, "@GridID", gridID, DbType.String);

				rs = pstmt.ExecuteReader();
				
				ArrayList languages = null;
				ArrayList values = null;
				ArrayList languages2 = null;
				ArrayList values2 = null;
				string[] tmpLanguages = null;
				string[] tmpValues = null;
				string temp = null;
				string temp2 = null;
				
				// Columns are read in the fixed order ko, en, cn, jp, vi. A column that is not a
				// string, DBNull included, is left out of both lists, which keeps them
				// index-aligned.
				if (rs.Read())
				{
					languages = new ArrayList();
					values = new ArrayList();
					
					temp = rs["DD_KO"] as string;
					if (temp != null)
					{
						languages.Add("ko/kr");
						values.Add(temp);
					}

					temp = rs["DD_EN"] as string;
					if (temp != null)
					{
						languages.Add("en/us");
						values.Add(temp);
					}

					temp = rs["DD_CN"] as string;
					if (temp != null)
					{
						languages.Add("zh/cn");
						values.Add(temp);
					}
					
					temp = rs["DD_JP"] as string;
					if (temp != null)
					{
						languages.Add("ja/jp");
						values.Add(temp);
					}
					
					temp = rs["DD_VN"] as string;
					if (temp != null)
					{
						languages.Add("vi/vn");
						values.Add(temp);
					}

					// The first reader is closed before the second query runs, because a
					// SqlConnection without multiple active result sets allows only one open
					// reader.
					if (rs != null)
						rs.Close();

					if (pstmt != null)
						pstmt.Dispose();

					pstmt2 = (SqlCommand)conn.CreateCommand();
					pstmt2.CommandType = CommandType.Text;
					pstmt2.CommandText = query2;
					pstmt2.Prepare();

					
					AddParameter(pstmt2, "@ProgramID", programID, DbType.String);
					AddParameter(pstmt2, "@ObjectID", objectID, DbType.String);
					AddParameter(pstmt2, "@GridID", gridID, DbType.String);

					rs2 = pstmt2.ExecuteReader();
					
					if (rs2.Read())
					{
						languages2 = new ArrayList();
						values2 = new ArrayList();
						
						temp2 = rs2["DD_KO"] as string;
						if (temp2 != null)
						{
							languages2.Add("ko/kr");
							values2.Add(temp2);

						}

						temp2 = rs2["DD_EN"] as string;
						if (temp2 != null)
						{
							languages2.Add("en/us");
							values2.Add(temp2);
						}
							
						temp2 = rs2["DD_CN"] as string;
						if (temp2 != null)
						{
							languages2.Add("zh/cn");
							values2.Add(temp2);
						}

						temp2 = rs2["DD_JP"] as string;
						if (temp2 != null)
						{
							languages2.Add("ja/jp");
							values2.Add(temp2);
						}
						
						temp2 = rs2["DD_VN"] as string;
						if (temp2 != null)
						{
							languages2.Add("vi/vn");
							values2.Add(temp2);
						}

						// A site row replaces the dictionary lists wholesale rather than merging.
						// A language that is null in the site row keeps the text sent even when
						// the dictionary has it.
						languages = languages2;
						values = values2;
					}
					
					if (rs2 != null)
						rs2.Close();

					if (pstmt2 != null)
						pstmt2.Dispose();
					
					tmpLanguages = new string[languages.Count];
					tmpValues = new string[languages.Count];
					
					languages.CopyTo (tmpLanguages);
					values.CopyTo (tmpValues);
					

					// The comparison is order-sensitive. A request of ["en/us","ko/kr"] against a
					// row holding both texts joins differently from the row's ko-first order, so
					// isUpdate becomes true even when the texts match.
					string temp1 = OZTokenizer.join("#%$oz*&^", tmpLanguages);
					if (!isUpdate && !temp1.Equals(languges))
					{
						isUpdate = true;
					}
					
					temp1 = OZTokenizer.join("#%$oz*&^", tmpValues);
					// Value comparison uses the request texts before the copy below, so any
					// difference in count, order or text marks an update.
					string temp3 = OZTokenizer.join("#%$oz*&^", info.Resource[index].Value);
					if (!isUpdate && !temp1.Equals(temp3))
					{
						isUpdate = true;
					}
					
					// The values are put in the order of info.Language, which stays the caller's list
					// for later resources and insert. A language the row lacks keeps the text sent.
					for (int j = 0; j < info.Language.Length; j++)
					{
						// The request code is lowercased because the stored list holds lowercase
						// codes. Codes outside the five known ones never match.
						int k = languages.IndexOf(info.Language[j].ToLower());
						if (k >= 0)
						{
							info.Resource[index].Value[j] = tmpValues[k];
						}
					}
				}
				else
				{
					// No dictionary row means the label is unknown. Insertion is deferred to the
					// finally block, after the readers are closed.
					isInsert = true;
				}
				
			}
			catch(Exception e)
			{
				log.Error(e.Message, e);
				throw e;
			}
			finally
			{
				// Cleanup errors are swallowed so that the pending insert still runs. Closing or
				// disposing again is harmless for readers and commands closed earlier.
				try
				{
					if (rs != null)
						rs.Close();
					if (pstmt != null)
						pstmt.Dispose();
					if (rs2 != null)
						rs2.Close();
					if (pstmt2 != null)
						pstmt2.Dispose();
				}
				catch(Exception)
				{
				}
				finally
				{
					if (isInsert)
					{
						// Runs only when the select succeeded and found no row. An exception
						// before that leaves isInsert false.
						insert(conn, programID, objectID, gridID, info, index);
					}
				}
			}
		}
		
		/// <summary>
		/// Every parameter is typed explicitly and marked input-only.
		/// </summary>
		private void AddParameter(SqlCommand comm, string paramName, object paramValue, DbType type)
		{
			SqlParameter param = comm.CreateParameter();
			
			param.DbType = type;
			param.Direction = ParameterDirection.Input;
			param.ParameterName = paramName;
			param.Value = paramValue;
			
			comm.Parameters.Add(param);
		}

		/// <summary>
		/// Adds an unknown label to DD_REPORT, using the info.Language order to map values to
		/// columns.
		/// </summary>
		public void insert(IDbConnection conn, string programID, string objectID, string gridID, OZUDRInfo info, int index)
		{
			SqlCommand ppstmt = null;
			try
			{
				ppstmt = (SqlCommand)conn.CreateCommand();
				// INSERT_DT and UPDATE_DT are both bound to the single @INSERT_DT value, so a new
				// row starts with equal timestamps. The ControlType column receives the band
				// description.
				string insert = "insert into DD_REPORT (ProgramID,ObjectID,DD_KO,DD_KO_FULL_NM,DD_EN,DD_EN_FULL_NM,DD_CN,DD_CN_FULL_NM,DD_JP,Type,GridID,ControlType, INSERT_DT,UPDATE_DT,DD_JP_FULL_NM,DD_VN,DD_VN_FULL_NM) " + 
												" values(@ProgramID,@ObjectID,@DD_KO,@DD_KO_FULL_NM,@DD_EN,@DD_EN_FULL_NM,@DD_CN,@DD_CN_FULL_NM,@DD_JP,@Type,@GridID,@Bandname,"+ 
												" @INSERT_DT,@INSERT_DT,@DD_JP_FULL_NM,@DD_VN,@DD_VN_FULL_NM)";
				

				ppstmt.CommandType = CommandType.Text;
				ppstmt.CommandText = insert;
				ppstmt.Prepare();
				ppstmt.Parameters.Clear();

				AddParameter(ppstmt, "@ProgramID", programID, DbType.String);
				AddParameter(ppstmt, "@ObjectID", objectID, DbType.String);
				AddParameter(ppstmt, "@GridID", gridID, DbType.String);
				// New rows are always stored with Type "S".
				AddParameter(ppstmt, "@Type", "S", DbType.String);
				AddParameter(ppstmt, "@INSERT_DT", DateTime.Now, DbType.DateTime);

				// The slots mark ko, en, cn, jp and vi in that order, so that a column can be
				// filled after the loop when its language was not sent.
				bool[] checkVector = new bool[5];
				string tempValue = string.Empty;
				// Example: languages ["en/us","ko/kr"] with values ["Name","K"] set DD_EN to
				// "Name" and DD_KO to "K". The CN, JP and VN columns are then filled with "K"
				// below. The fill-ins run after the loop, so the position of ko/kr in the list
				// does not matter.
				for (int i = 0; i < info.Language.Length; i++)
				{
					// Only the Korean branch saves its text into tempValue, which later fills the
					// other languages' columns.
					if (info.Language[i].ToLower().Equals("ko/kr"))
					{
						tempValue = info.Resource[index].Value[i];
						
						AddParameter(ppstmt, "@DD_KO", tempValue, DbType.String);
						AddParameter(ppstmt, "@DD_KO_FULL_NM", tempValue, DbType.String);

						checkVector[0] = true;
						continue;
					}
					else if (info.Language[i].ToLower().Equals("en/us"))
					{
						AddParameter(ppstmt, "@DD_EN", info.Resource[index].Value[i], DbType.String);
						AddParameter(ppstmt, "@DD_EN_FULL_NM", info.Resource[index].Value[i], DbType.String);

						checkVector[1] = true;
						continue;
					}
					else if (info.Language[i].ToLower().Equals("zh/cn"))
					{
						AddParameter(ppstmt, "@DD_CN", info.Resource[index].Value[i], DbType.String);
						AddParameter(ppstmt, "@DD_CN_FULL_NM", info.Resource[index].Value[i], DbType.String);

						checkVector[2] = true;
						continue;
					}
					else if (info.Language[i].ToLower().Equals("ja/jp"))
					{
						AddParameter(ppstmt, "@DD_JP", info.Resource[index].Value[i], DbType.String);
						AddParameter(ppstmt, "@DD_JP_FULL_NM", info.Resource[index].Value[i], DbType.String);

						checkVector[3] = true;
						continue;
					}	
					else if (info.Language[i].ToLower().Equals("vi/vn"))
					{
						AddParameter(ppstmt, "@DD_VN", info.Resource[index].Value[i], DbType.String);
						AddParameter(ppstmt, "@DD_VN_FULL_NM", info.Resource[index].Value[i], DbType.String);

						checkVector[4] = true;
					}	
				}
				
				// Each missing language is filled with the Korean text. If no ko/kr entry was
				// sent, tempValue stays empty and the missing columns, Korean too, get an empty string.
				if (!checkVector[0])
				{
					AddParameter(ppstmt, "@DD_KO", tempValue, DbType.String);
					AddParameter(ppstmt, "@DD_KO_FULL_NM", tempValue, DbType.String);
				}
				
				if (!checkVector[1])
				{
					AddParameter(ppstmt, "@DD_EN", tempValue, DbType.String);
					AddParameter(ppstmt, "@DD_EN_FULL_NM", tempValue, DbType.String);
				}
				
				if (!checkVector[2])
				{
					AddParameter(ppstmt, "@DD_CN", tempValue, DbType.String);
					AddParameter(ppstmt, "@DD_CN_FULL_NM", tempValue, DbType.String);
				}
				
				if (!checkVector[3])
				{
					AddParameter(ppstmt, "@DD_JP", tempValue, DbType.String);
					AddParameter(ppstmt, "@DD_JP_FULL_NM", tempValue, DbType.String);
				}

				if (!checkVector[4])
				{
					AddParameter(ppstmt, "@DD_VN", tempValue, DbType.String);
					AddParameter(ppstmt, "@DD_VN_FULL_NM", tempValue, DbType.String);
				}
				
				// The band value is "BandName.ParentName" from the resource description.
				string desc = getBandName(info.Resource[index]);
				if(desc == null) 
				{
					AddParameter(ppstmt, "@BandName", "", DbType.String);
				} 
				else 
				{
					AddParameter(ppstmt, "@BandName", desc, DbType.String);
				}
				
				// Any failure is logged and rethrown, and the command is disposed either way.
				ppstmt.ExecuteNonQuery();
				log.Info("[DD_REPORT] table successed insert.");
			}
			catch(Exception e)
			{
				log.Error("UDR Error : " + e.Message, e);
				throw e;
			}
			finally
			{
				ppstmt.Dispose();
			}
		}

	}
}
