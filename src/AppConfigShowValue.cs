/*
 * Renders, as a web control, the value stored in the appconfig table under a configured key name.
 * Render opens a connection with ConnectionString, looks the row up by KeyName and writes its
 * keyvalue straight into the page; Text is stored but never written.
 */
namespace DownloadControlLibrary {
	using System.ComponentModel;
	using System.Data;
	using System.Data.SqlClient;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	[
	DefaultProperty("Text"),
	ToolboxData("<{0}:AppConfigShowValue runat=server></{0}:AppConfigShowValue>")
	]
	public class AppConfigShowValue : WebControl {
		private const string cmdText="SELECT keyvalue from appconfig where keyname=@keyname";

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
				text = value;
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
				cnnString = value;
			}
		}

		[
		Bindable(true),
		Category("Data"),
		]
		public string KeyName {
			get {
				return keyName;
			}

			set {
				keyName = value;
			}
		}

		/// <summary>
		/// Writes nothing when no row matches, because a null scalar gives a null string, and also
		/// when opening or querying throws a SqlException, which is swallowed before the connection
		/// is closed.
		/// </summary>
		protected override void Render(HtmlTextWriter output) {
			SqlConnection cnn=new SqlConnection(cnnString);
			SqlCommand cmd=new SqlCommand(cmdText,cnn);
			try {
				cnn.Open();
				cmd.Parameters.Add("@keyname",SqlDbType.NVarChar).Value=keyName;
				output.Write(cmd.ExecuteScalar()?.ToString());
			} catch(SqlException) {}
			cnn.Close();
		}

		// Private Instance Fields
		private string text;
		private string cnnString;
		private string keyName;
	}
}
