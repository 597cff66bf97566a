/*
 * Drives the plug-in through example.Program.Sync and checks three things: the OZUDRResult it
 * returns, its IsUpdate flag, and the DD_REPORT rows it leaves behind. Seed writes rows into
 * DD_REPORT or DD_REPORT_SITE before a call, and Row reads a DD_REPORT row back afterwards. Row
 * returns columns by position, so the assertions depend on that table's column order.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using oz.framework.db;
using oz.udr;
using Xunit;

namespace tests
{
	/// <summary>
	/// Each test gets a new database behind its own SQL Server stand-in, and calls the plug-in as the
	/// example, playing the report server, does.
	/// </summary>
	public class SyncResourceTests : IDisposable
	{
		private readonly SqlConnection conn;

		public SyncResourceTests()
		{
			SqlServer.SqlServer server = new SqlServer.SqlServer(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"), "DD_REPORT.sql");
			conn = new SqlConnection("Server=127.0.0.1," + server.Port + ";User Id=sa;Password=sa");
			conn.Open();
		}

		public void Dispose()
		{
			conn.Dispose();
		}

		private OZUDRResult Sync(params string[] args)
		{
			return example.Program.Sync(new OZConnection(conn), args);
		}

		private void Seed(string table, string objectID, string ko, string en, string cn, string jp, string vn)
		{
			string[] values = { "/sales/Daily", objectID, "Single", ko, en, cn, jp, vn };
			using (SqlCommand command = new SqlCommand("insert into " + table + " (ProgramID, ObjectID, GridID, DD_KO, DD_EN, DD_CN, DD_JP, DD_VN) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", conn))
			{
				for (int i = 0; i < values.Length; i++)
				{
					// SqlClient sends no value for a parameter whose value is null, so null
					// columns go as DBNull instead; the object cast gives the ?? operator a single
					// type.
					command.Parameters.AddWithValue("@p" + i, (object)values[i] ?? DBNull.Value);
				}
				command.ExecuteNonQuery();
			}
		}

		/// <summary>The DD_REPORT row of a label, every column as text, or null.</summary>
		private string[] Row(string objectID)
		{
			using (SqlCommand command = new SqlCommand("select * from DD_REPORT where ObjectID = @ObjectID", conn))
			{
				command.Parameters.AddWithValue("@ObjectID", objectID);
				using (SqlDataReader rs = command.ExecuteReader())
				{
					if (!rs.Read())
					{
						return null;
					}
					string[] row = new string[rs.FieldCount];
					for (int i = 0; i < row.Length; i++)
					{
						row[i] = rs[i] as string;
					}
					return row;
				}
			}
		}

		[Fact]
		public void LookupGivesTheNonNullLanguagesAndFlagsAnyDifference()
		{
			Seed("DD_REPORT", "Title", "매출", null, "销售", null, "Doanh thu");

			// The seeded row has no English text, so the passed Sales is kept, while ko/kr takes
			// the stored 매출. That stored text differs from the passed 매출액, which is why IsUpdate
			// is expected to be true.
			OZUDRResult result = Sync("/sales/", "Daily.ozr", "en/us,ko/kr", "Title=Sales,매출액", "Sum=Sum,총계");

			Assert.True(result.IsUpdate);
			Assert.Equal(new[] { "en/us", "ko/kr" }, result.Info.Language);
			Assert.Equal(new[] { "Sales", "매출" }, result.Info.Resource[0].Value);
			// Sum has no row, so it is expected to be inserted, with the Korean text in the first
			// two positions of this slice.
			Assert.Equal(new[] { "총계", "총계", "Sum" }, Row("Sum")[3..6]);
			Assert.False(Sync("/sales/", "Daily.ozr", "ko/kr,zh/cn,vi/vn", "Title=매출,销售,Doanh thu").IsUpdate);
			Assert.True(Sync("/sales/", "Daily.ozr", "ko/kr,zh/cn,vi/vn", "Title=매출,销售,Sales").IsUpdate);
		}

		[Fact]
		public void SiteRowReplacesTheDictionaryWholesaleButOverridesNothingAlone()
		{
			Seed("DD_REPORT", "Title", "매출액", "Sales", null, null, null);
			Seed("DD_REPORT_SITE", "Title", null, "Revenue", null, "Uriage", null);
			Seed("DD_REPORT_SITE", "Total", "총계", "Sum", null, null, null);

			// Title's site row replaces the DD_REPORT row as a whole: its null Korean keeps the
			// passed 매출 instead of 매출액, and its English gives Revenue. Total has only a site row,
			// so its passed texts stay and it is inserted into DD_REPORT.
			OZUDRResult result = Sync("/sales/", "Daily.ozr", "ko/kr,en/us", "Total=합계,Total", "Title=매출,Sales");

			Assert.Equal(new[] { "합계", "Total" }, result.Info.Resource[0].Value);
			Assert.Equal("Total", Row("Total")[5]);
			Assert.Equal(new[] { "ko/kr", "en/us" }, result.Info.Language);
			Assert.Equal(new[] { "매출", "Revenue" }, result.Info.Resource[1].Value);
		}

		[Fact]
		public void UnknownLabelIsInsertedWithTheKoreanTextForMissingLanguages()
		{
			OZUDRResult result = Sync("/sales/", "Daily.OZR", "ko/kr,en/us", "Title=매출,Sales", "Title.BandName=Header", "Title.ParentName=Page", "Total=합계,Total");

			Assert.False(result.IsUpdate);
			string[] row = Row("Title");
			// The upper-case .OZR still yields ProgramID /sales/Daily. The last expected column
			// joins DescHash's BandName and ParentName with a dot, which is why Total, with no
			// entries, gets a bare dot.
			Assert.Equal(new[] { "/sales/Daily", "Title", "Single", "매출", "매출", "Sales", "Sales", "매출", "매출", "매출", "매출", "매출", "매출", "S", "Header.Page" }, row[..15]);
			Assert.NotNull(row[15]);
			Assert.Equal(row[15], row[16]);
			Assert.Equal(".", Row("Total")[14]);

			Sync("/sales/", "Daily.ozr", "en/us", "Memo=Note");
			// With only en/us given, the positions that other rows fill from the Korean text get
			// empty strings.
			Assert.Equal(new[] { "", "", "Note", "Note", "" }, Row("Memo")[3..8]);
		}

		[Fact]
		public void LabelWithAnEmptyNameIsNeitherLookedUpNorInserted()
		{
			// An empty name is neither inserted nor matched, even against a seeded row with an
			// empty ObjectID: the passed texts come back unchanged and IsUpdate stays false.
			Assert.Equal(new[] { "매출", "Sales" }, Sync("/sales/", "Daily.ozr", "ko/kr,en/us", "=매출,Sales").Info.Resource[0].Value);
			Assert.Null(Row(""));

			Seed("DD_REPORT", "", "총계", "Sum", null, null, null);
			OZUDRResult result = Sync("/sales/", "Daily.ozr", "ko/kr,en/us", "=매출,Sales");
			Assert.False(result.IsUpdate);
			Assert.Equal(new[] { "매출", "Sales" }, result.Info.Resource[0].Value);
		}

		[Fact]
		public void ErrorsReachTheCaller()
		{
			// Assert.Throws demands exactly Exception, not a subclass of it.
			Exception e = Assert.Throws<Exception>(() => example.Program.Sync(null, "/sales/", "Daily.ozr", "ko/kr", "Title=매출"));
			Assert.Equal("Connection is null.", e.Message);

			new SqlCommand("drop table DD_REPORT_SITE", conn).ExecuteNonQuery();
			Seed("DD_REPORT", "Title", "매출", null, null, null, null);
			Assert.Throws<SqlException>(() => Sync("/sales/", "Daily.ozr", "ko/kr", "Title=매출"));
		}
	}
}
