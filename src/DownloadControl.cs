/*
 * Renders a link to download.aspx for one stored file, followed by that file's download count from
 * the downloads table. Render looks the file up by FileId when it is non-zero and by FileName
 * otherwise. It falls back to the DownloadControlConnectionString app setting when
 * ConnectionString was never set.
 */
namespace DownloadControlLibrary {
	using System.ComponentModel;
	using System.Configuration;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	using System.Data;
	using System.Data.SqlClient;

	[
	DefaultProperty("Text"),
	ToolboxData("<{0}:DownloadControl runat=server></{0}:DownloadControl>")
	]
	public class DownloadControl : WebControl {
		private const string cmdTextGetByFile="SELECT ndownloads from downloads where filename=@filename";
		private const string cmdTextGetById="SELECT ndownloads from downloads where id=@id";

		private string text;
		private string fileName;
		private int fileId;
		private string cnnString=null;

		[
		Bindable(true),
		Category("Appearance"),
		DefaultValue("")
		]
		public string Text {
			get {
				return text;
			}

			set {
				text=value;
			}
		}

		[
		Bindable(true),
		Category("Data"),
		DefaultValue(0)
		]
		public int FileId {
			get {
				return fileId;
			}

			set {
				fileId=value;
			}
		}

		[
		Bindable(true),
		Category("Data"),
		DefaultValue("")
		]
		public string FileName {
			get {
				return fileName;
			}

			set {
				fileName=value;
			}
		}

		[
		Bindable(true),
		Category("Data")
		]
		public string ConnectionString {
			get {
				return cnnString;
			}

			set {
				cnnString=value;
			}
		}

		protected override void Render(HtmlTextWriter output) {
			if(cnnString==null)
				cnnString=ConfigurationSettings.AppSettings["DownloadControlConnectionString"];

			using(SqlConnection cnn=new SqlConnection(cnnString)) {
				SqlCommand cmd=new SqlCommand();
				cmd.Connection=cnn;
				cnn.Open();

				// A FileId of 0, the default, means no id, so the name is used; the link carries
				// the same key, id or file, that the download page reads.
				if(fileId!=0) {
					cmd.CommandText=cmdTextGetById;
					cmd.Parameters.Add("@id",SqlDbType.Int).Value=fileId;
					output.Write("<a href=\"download.aspx?id={0}\">",fileId.ToString());
				} else {
					cmd.CommandText=cmdTextGetByFile;
					cmd.Parameters.Add("@filename",SqlDbType.NVarChar).Value=fileName;
					output.Write("<a href=\"download.aspx?file={0}\">",fileName);
				}

				output.Write(Text);
				output.Write("</a>");
				// The count is queried only after the link is written; with no matching row
				// ExecuteScalar returns null and the count appears empty.
				output.Write(" ({0} downloads)",cmd.ExecuteScalar());
			}
		}
	}
}
