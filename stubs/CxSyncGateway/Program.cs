// Stand-in for the CxSyncGateway web service (http://<Url>:<Port>/cxsyncapi/), which cannot be had
// here. It relays the zipped files that the partners of a mandate put, lists them to the partner
// they are addressed to, and offers each .cab of a folder as a software package (type 4).
// Usage: mono CxSyncGateway.exe [--port 9443] [--data DIR] [--cabs DIR --cab-partner ID --cab-password PW]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using Ionic.Zip;

namespace ObvaZo.Mobile.CxSyncGateway
{
	/// <summary>
	/// Runs an HttpListener loop that serves one request at a time. It splits the path after
	/// /cxsyncapi/ into slash-separated parts and picks the call by the first part and the number
	/// of parts; an unmatched path gets 404, and any exception is logged and answered with 500.
	/// Each put file is stored as &lt;id&gt;.zip in the data folder and appended as a tab-separated
	/// line to index.txt. Main reads that index back at start, so after a restart new ids go on
	/// from the last id plus one. Each .cab is listed with id CabIDBase plus its place in ordinal
	/// name order, so adding or renaming a .cab shifts the ids of those sorted after it.
	/// </summary>
	class StoredFile
	{
		public long ID;
		public string Mandat, From, To, Table, Type;
		public long FileIndex;
		public DateTime Inserted;
	}

	static class Program
	{
		const long CabIDBase = 1000000000;
		const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
		static readonly List<StoredFile> files = new List<StoredFile>();
		static string dataDir = "gateway-data", cabDir, cabPartner = string.Empty, cabPassword = string.Empty;

		static void Main(string[] args)
		{
			int port = 9443;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--data": dataDir = args[i + 1]; break;
					case "--cabs": cabDir = args[i + 1]; break;
					case "--cab-partner": cabPartner = args[i + 1]; break;
					case "--cab-password": cabPassword = args[i + 1]; break;
				}
			}
			Directory.CreateDirectory(dataDir);
			// the index keeps the stored files across restarts: id, mandat, from, to, table, fileIndex, type, inserted
			if (File.Exists(IndexFile))
				foreach (string line in File.ReadAllLines(IndexFile))
				{
					string[] f = line.Split('\t');
					files.Add(new StoredFile { ID = long.Parse(f[0]), Mandat = f[1], From = f[2], To = f[3], Table = f[4],
						FileIndex = long.Parse(f[5]), Type = f[6], Inserted = DateTime.ParseExact(f[7], TimeFormat, CultureInfo.InvariantCulture) });
				}

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/cxsyncapi/", port));
			listener.Prefixes.Add(string.Format("http://localhost:{0}/cxsyncapi/", port));
			listener.Start();
			Console.WriteLine("CxSyncGateway stand-in listening on 127.0.0.1:{0}, files in {1}", port, Path.GetFullPath(dataDir));
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Handle(context);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex);
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}

		static string IndexFile { get { return Path.Combine(dataDir, "index.txt"); } }

		static void Handle(HttpListenerContext context)
		{
			string path = context.Request.Url.AbsolutePath;
			string[] p = Uri.UnescapeDataString(path.Substring(path.IndexOf("/cxsyncapi/") + 11)).Split('/');
			Console.WriteLine("{0} {1}", context.Request.HttpMethod, path);
			string reply;
			if (p[0] == "checkconnection" && p.Length == 3)
			{
				reply = Element("string", string.Format("CheckConnection OK for: {0} - {1} - {2}", p[1], p[2], DateTime.UtcNow.ToString(TimeFormat, CultureInfo.InvariantCulture)));
			}
			else if (p[0] == "putdata" && p.Length == 7 && context.Request.HttpMethod == "PUT")
			{
				StoredFile file;
				lock (files)
				{
					file = new StoredFile { ID = files.Count == 0 ? 1 : files[files.Count - 1].ID + 1, Mandat = p[1], From = p[2], To = p[3],
						Table = p[4], FileIndex = long.Parse(p[5]), Type = p[6], Inserted = DateTime.UtcNow };
					using (FileStream fs = File.Create(Path.Combine(dataDir, file.ID + ".zip")))
						context.Request.InputStream.CopyTo(fs);
					files.Add(file);
					File.AppendAllText(IndexFile, string.Join("\t", new string[] { file.ID.ToString(), file.Mandat, file.From, file.To, file.Table,
						file.FileIndex.ToString(), file.Type, file.Inserted.ToString(TimeFormat, CultureInfo.InvariantCulture) }) + "\n");
				}
				reply = Element("boolean", "true");
			}
			else if (p[0] == "checkdata" && p.Length == 3)
			{
				StringBuilder list = new StringBuilder("<CxSyncData>");
				lock (files)
					foreach (StoredFile f in files)
						if (f.Mandat == p[1] && string.Equals(f.To, p[2], StringComparison.OrdinalIgnoreCase))
							list.Append(TableElement(f.ID, f.From, f.FileIndex, f.Type, f.Inserted, f.Table));
				string[] cabs = Cabs();
				for (int i = 0; i < cabs.Length; i++)
					list.Append(TableElement(CabIDBase + i, cabPartner, 0, "4", File.GetLastWriteTimeUtc(cabs[i]), "syncCabFile_" + Path.GetFileNameWithoutExtension(cabs[i])));
				reply = Element("string", list.Append("</CxSyncData>").ToString());
			}
			else if (p[0] == "getdata" && (p.Length == 2 || p.Length == 6))
			{
				byte[] data = null;
				long id = p.Length == 2 ? long.Parse(p[1]) : -1;
				string[] cabs = Cabs();
				if (id >= CabIDBase && id - CabIDBase < cabs.Length)
					data = CabZip(cabs[id - CabIDBase]);
				lock (files)
					foreach (StoredFile f in files)
						if (p.Length == 2 ? f.ID == id : (f.Mandat == p[1] && f.To == p[2] && f.From == p[3] && f.Table == p[4] && f.FileIndex.ToString() == p[5]))
							data = File.ReadAllBytes(Path.Combine(dataDir, f.ID + ".zip"));
				// an unknown file gives the failure text that the client checks for (UTF-16)
				reply = Element("base64Binary", Convert.ToBase64String(data ?? Encoding.Unicode.GetBytes("CxSyncGateway GetData failed! unknown file " + string.Join("/", p))));
			}
			else
			{
				context.Response.StatusCode = 404;
				return;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(reply);
			context.Response.ContentType = "application/xml; charset=utf-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		static string Element(string name, string text)
		{
			return string.Format("<{0}>{1}</{0}>", name, SecurityElement.Escape(text));
		}

		static string TableElement(long id, string from, long fileIndex, string type, DateTime inserted, string name)
		{
			return string.Format("<CxSyncTable id=\"{0}\" fromPartner=\"{1}\" fileIndex=\"{2}\" type=\"{3}\" inserted=\"{4}\" hint=\"\">{5}</CxSyncTable>",
				id, SecurityElement.Escape(from), fileIndex, type, inserted.ToString(TimeFormat, CultureInfo.InvariantCulture), SecurityElement.Escape(name));
		}

		static string[] Cabs()
		{
			if (string.IsNullOrEmpty(cabDir) || !Directory.Exists(cabDir))
				return new string[0];
			string[] cabs = Directory.GetFiles(cabDir, "*.cab");
			Array.Sort(cabs, StringComparer.Ordinal);
			return cabs;
		}

		/// <summary>The package as the client imports it: one XML file, zipped with the mandate password.</summary>
		static byte[] CabZip(string cab)
		{
			string name = Path.GetFileNameWithoutExtension(cab);
			string xml = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><CxSyncCabFile><File Filename=\"{0}\" Extension=\".cab\">{1}</File></CxSyncCabFile>",
				SecurityElement.Escape(name), Convert.ToBase64String(File.ReadAllBytes(cab)));
			using (ZipFile zip = new ZipFile())
			using (MemoryStream ms = new MemoryStream())
			{
				zip.Password = cabPassword;
				zip.Encryption = EncryptionAlgorithm.PkzipWeak;
				zip.AddEntry(name + ".xml", Encoding.UTF8.GetBytes(xml));
				zip.Save(ms);
				return ms.ToArray();
			}
		}
	}
}
