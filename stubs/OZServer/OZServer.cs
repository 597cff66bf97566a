// Stands in for the report server's plug-in API: the types that the server hands to the plug-in it loads.
using System;
using System.Collections;
using System.Data;
using oz.framework.db;
using oz.framework.log;

namespace oz.udr
{
	public interface IOZUserDefinedResource
	{
		OZUDRResult syncResource(OZConnection ozconn, OZLog log, OZUDRInfo info);
	}

	public class OZUDRInfo
	{
		public string Category { get; set; }
		public string ReportName { get; set; }
		public string[] Language { get; set; }
		public Resource[] Resource { get; set; }
	}

	public class Resource
	{
		public string Name { get; set; }
		public string[] Value { get; set; }
		public Hashtable DescHash { get; set; } = new Hashtable();
	}

	public class OZUDRResult
	{
		public OZUDRResult(bool isUpdate, OZUDRInfo info)
		{
			IsUpdate = isUpdate;
			Info = info;
		}

		public bool IsUpdate { get; }
		public OZUDRInfo Info { get; }
	}
}

namespace oz.framework.db
{
	public class OZConnection
	{
		public OZConnection(IDbConnection connection)
		{
			Connection = connection;
		}

		public IDbConnection Connection { get; }
	}
}

namespace oz.framework.log
{
	public class OZLog
	{
		public void Info(string message)
		{
			Console.Error.WriteLine("INFO " + message);
		}

		public void Debug(string message)
		{
			Console.Error.WriteLine("DEBUG " + message);
		}

		public void Error(string message, Exception e)
		{
			Console.Error.WriteLine("ERROR " + message + " (" + e.GetType().Name + ")");
		}
	}
}

namespace oz.util
{
	public static class OZTokenizer
	{
		public static string join(string delimiter, string[] tokens)
		{
			return string.Join(delimiter, tokens);
		}
	}

	public static class OZString
	{
		public static bool EqualsIgnoreCase(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}
	}
}
