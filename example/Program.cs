using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using oz.framework.db;
using oz.framework.log;
using oz.udr;

namespace example
{
	/// <summary>
	/// Does the report server's part: opens the connection, builds the report's OZUDRInfo from the
	/// command line, hands both to the plug-in and prints what it gives back.
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				using (SqlConnection conn = new SqlConnection(args[0]))
				{
					conn.Open();
					OZUDRResult result = Sync(new OZConnection(conn), args[1..]);
					Console.WriteLine("update: " + result.IsUpdate);
					Console.WriteLine("languages: " + string.Join(",", result.Info.Language));
					foreach (Resource res in result.Info.Resource)
					{
						Console.WriteLine(res.Name + "=" + string.Join(",", res.Value));
					}
				}
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}

		/// <summary>
		/// args: CATEGORY REPORT LANGUAGES RESOURCE..., where LANGUAGES is a comma list, NAME=TEXT,TEXT
		/// a resource with one text for each language, and NAME.KEY=TEXT an entry of its DescHash.
		/// </summary>
		public static OZUDRResult Sync(OZConnection ozconn, params string[] args)
		{
			OZUDRInfo info = new OZUDRInfo();
			info.Category = args[0];
			info.ReportName = args[1];
			info.Language = args[2].Split(',');
			List<Resource> resources = new List<Resource>();
			foreach (string arg in args[3..])
			{
				string[] pair = arg.Split('=', 2);
				string[] key = pair[0].Split('.', 2);
				if (key.Length == 2)
				{
					resources.Find(r => r.Name == key[0]).DescHash[key[1]] = pair[1];
				}
				else
				{
					resources.Add(new Resource { Name = pair[0], Value = pair[1].Split(',') });
				}
			}
			info.Resource = resources.ToArray();
			IOZUserDefinedResource udr = new OZUserDefinedResourceImpl();
			return udr.syncResource(ozconn, new OZLog(), info);
		}
	}
}
