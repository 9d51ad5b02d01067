/*
 * Serves a stored file as a download, looking up its row in the downloads table by the file or id
 * request value. Page_Load, hooked up by OnInit through InitializeComponent, reads the row, sends
 * the file from its mapped server path with the row's MIME type, then raises the row's download
 * counter on the same connection. At certain counter values a serial from appSettings is checked,
 * and if that check fails a notice page is sent instead of the file.
 */
namespace DownloadControlLibrary {
	using System;
	using System.Configuration;
	using System.Text.RegularExpressions;

	using System.Data;
	using System.Data.SqlClient;

	using System.IO;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	public class Download : Page {
		private string cmdTextGetByFile="SELECT id,filename,mimetype,ndownloads from downloads where filename=@filename";
		private string cmdTextGetById="SELECT id,filename,mimetype,ndownloads from downloads where id=@id";
		private string cmdTextIncDownloads="update downloads set ndownloads=ndownloads+1 where id=@id";

		/// <summary>
		/// Returns true only when DownloadControlSerial exists, contains five four-digit groups
		/// with optional dashes, the groups are not all equal, and the arithmetic check yields a
		/// multiple of 113; ^ is exclusive-or and binds looser than minus.
		/// </summary>
		private bool CheckSerial() {
			string serial=ConfigurationSettings.AppSettings["DownloadControlSerial"];
			if(serial==null)
				return false;

			Match m=Regex.Match(serial,@"(\d{4})-?(\d{4})-?(\d{4})-?(\d{4})-?(\d{4})");
			if(!m.Success)
				return false;

			int a=Convert.ToInt32(m.Groups[1].Value);
			int b=Convert.ToInt32(m.Groups[2].Value);
			int c=Convert.ToInt32(m.Groups[3].Value);
			int d=Convert.ToInt32(m.Groups[4].Value);
			int e=Convert.ToInt32(m.Groups[5].Value);

			if(a==b && b==c && c==d && d==e)
				return false;

			return( ((a*c-d^e)+b)%113 == 0 );
		}

		private void UnregistredUse() {
			Response.Write("<html><h2>Unregistred Download Control software is used on the server!</h2>");
			Response.Write("<p>You must buy the <a href=\"url\">serial</a> and add a string into \"configuration\\appSettings\" section in web.config:<br />");
			Response.Write("&lt;add key=\"DownloadControlSerial\" value=\"xxxxxxxxxxxxxxxxxxxx\" /&gt;<br />");
			Response.Write("Where \"xxxxxxxxxxxxxxxxxxxx\" is a serial you've given</p></html>");
		}

		private void Page_Load(System.Object sender, System.EventArgs e) {
			SqlCommand cmd=new SqlCommand();

			// The file value wins when both are given; a non-numeric id makes Convert.ToInt32
			// throw before any database work.
			if(Request["file"] != null) {
				cmd.CommandText=cmdTextGetByFile;
				cmd.Parameters.Add("@filename",SqlDbType.NVarChar).Value=Request["file"];
			} else if(Request["id"] != null) {
				cmd.CommandText=cmdTextGetById;
				cmd.Parameters.Add("@id",SqlDbType.Int).Value=Convert.ToInt32(Request["id"]);
			} else {
				Response.Write("<html><p>No file is selected for download</p></html>");
				return;
			}

			using(SqlConnection cnn=new SqlConnection(ConfigurationSettings.AppSettings["DownloadControlConnectionString"])) {
				cmd.Connection=cnn;
				cnn.Open();

				using(SqlDataReader dr=cmd.ExecuteReader()) {
					try {
						// A missing row becomes FileNotFoundException, so it takes the same 404
						// path as a file missing from disk, whose Length throws that exception.
						if(!dr.Read())
							throw new FileNotFoundException();

						int ndownloads=Convert.ToInt32(dr["ndownloads"]);
						// The serial is consulted only when the stored count is 38 to 41 or above
						// 113; at any other count the file is sent unchecked.
						if(((ndownloads>37 && ndownloads<42) || ndownloads>113) && !CheckSerial()) {
							UnregistredUse();
						} else {
							FileInfo fi=new FileInfo(Server.MapPath(dr["filename"].ToString()));
							Response.ClearContent();
							Response.ClearHeaders();
							Response.AddHeader("Content-Disposition","attachement; filename=\""+fi.Name+"\"");
							Response.AddHeader("Content-Length",fi.Length.ToString());
							Response.ContentType=dr["mimetype"].ToString();
							Response.WriteFile(fi.FullName);
						}

						// The id is read before dr.Close because the reader must be closed before
						// another command runs on this connection; the counter is raised whether
						// the file or the notice was sent.
						SqlCommand cmdIncDownload=new SqlCommand(cmdTextIncDownloads,cnn);
						cmdIncDownload.Parameters.Add("@id",SqlDbType.Int).Value=Convert.ToInt32(dr["id"]);

						dr.Close();
						cmdIncDownload.ExecuteNonQuery();
					} catch(FileNotFoundException) {
						Response.Write("file not found");
						Response.StatusCode=404;
					} catch(IOException) {
						Response.StatusCode=403;
					}
				}
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {  
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
