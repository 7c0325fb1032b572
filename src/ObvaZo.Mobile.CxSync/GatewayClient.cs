/*
 * Talks to a sync gateway over HTTP. Each public call builds a URL from the mandate
 * configuration's address plus slash-separated path segments, sends a GET or PUT with 45-second
 * timeouts, and parses the XML reply. Text replies arrive as a single "string" element, and binary
 * ones as a "base64Binary" element holding a password-protected zip archive. Uploads zip a file
 * with the same password before sending it. Transport and parse failures become
 * CxCommon.AbortException, which CheckConnection maps to false and the other public methods let
 * propagate.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.Xml;

using ObvaZo.Mobile.CxPool;
using ObvaZo.Mobile.CxSync.Properties;

namespace ObvaZo.Mobile.CxSync
{
	/*******************************************************************************/
	/* GatewayClient */
	/*******************************************************************************/
	public class GatewayClient
	{
		/*****************************/
		/* Properties */
		/*****************************/
		private MandatConfigData mandatConfigData;

		/// <summary>
		/// Server clock reported by the last successful CheckConnection. It stays DateTime.MinValue
		/// until a reply carries a time after the expected prefix.
		/// </summary>
		public DateTime GatewayUTCTime { get { return gatewayUTCTime; } }
		private DateTime gatewayUTCTime = DateTime.MinValue;

		/*****************************/
		/* Constructors & Init */
		/*****************************/
		public GatewayClient(MandatConfigData data)
		{
			// Kept by reference. Every method reads the address, IDs and zip password from this
			// object.
			mandatConfigData = data;
		}

		/*****************************/
		/* Public methods */
		/*****************************/
		public bool CheckConnection()
		{
			bool connected = false;

			// A missing credential returns false without any network call.
			if (string.IsNullOrEmpty(mandatConfigData.Mandat)
				|| string.IsNullOrEmpty(mandatConfigData.MyPartnerID)
				|| string.IsNullOrEmpty(mandatConfigData.ToPartnerID)
				|| string.IsNullOrEmpty(mandatConfigData.Password))
			{
				return false;
			}

			try
			{
				StringBuilder reqUrl = new StringBuilder(mandatConfigData.GetAdress());
				reqUrl.Append("checkconnection/");
				reqUrl.Append(mandatConfigData.Mandat);
				reqUrl.Append("/");
				reqUrl.Append(mandatConfigData.MyPartnerID);

				string reqUrlStr = reqUrl.ToString();
				string wResponse;
				// logOnException is false, so a failed probe is not logged. MakeWebRequest still
				// throws AbortException, which the catch below turns into false.
				this.MakeWebRequest(reqUrlStr, false, out wResponse);

				string expectedStrBegin = string.Format("CheckConnection OK for: {0} - {1}", mandatConfigData.Mandat, mandatConfigData.MyPartnerID);
				string srvString;
				if (!string.IsNullOrEmpty(wResponse) && this.ExtractStringData(wResponse, out srvString))
				{
					if (srvString.Length >= expectedStrBegin.Length)
					{
						// For Mandat "A" and partner "B" the prefix "CheckConnection OK for: A -
						// B" is 29 characters long, and the reply must start with exactly that
						// text.
						connected = 0 == srvString.Substring(0, expectedStrBegin.Length).CompareTo(expectedStrBegin);
						if (connected && srvString.Length > expectedStrBegin.Length + 3)
						{
							// Skips the prefix plus three more characters and parses the rest as
							// the gateway time, so with a 29-character prefix the time starts at
							// index 32. If the rest is not a parseable date, Convert.ToDateTime
							// throws, and that exception is rethrown rather than mapped to false.
							srvString = srvString.Substring(expectedStrBegin.Length + 3, srvString.Length - (expectedStrBegin.Length + 3));
							gatewayUTCTime = Convert.ToDateTime(srvString);
						}
					}
				}
			}
			catch (Exception e)
			{
				if (e is CxCommon.AbortException) // error is handled internally 
					return false;

				throw e;
			}

			return connected;
		}

		public bool CheckData(out string xmlData)
		{
			bool goodData = false;
			xmlData = string.Empty;

			try
			{
				StringBuilder reqUrl = new StringBuilder(mandatConfigData.GetAdress());
				reqUrl.Append("checkdata/");
				reqUrl.Append(mandatConfigData.Mandat);
				reqUrl.Append("/");
				reqUrl.Append(mandatConfigData.MyPartnerID);

				string reqUrlStr = reqUrl.ToString();
				string wResponse;
				// Unlike the connection probe, failures here are logged silently before becoming
				// AbortException.
				this.MakeWebRequest(reqUrlStr, true, out wResponse);

				if (!string.IsNullOrEmpty(wResponse))
				{
					goodData = this.ExtractStringData(wResponse, out xmlData);
				}
			}
			catch (Exception e)
			{
				goodData = false;
				throw e;
			}
			finally
			{
				// Ensures the caller gets no text when the reply was rejected, for example when it
				// was a gateway failure message.
				if (!goodData)
				{
					xmlData = string.Empty;
				}
			}

			return goodData;
		}

		public bool PutData(string xmlFile, string tableName, long fileIndex, Globals.ESyncType eSyncType)
		{
			bool goodData = false;
			// GetTempFileName creates an empty file. DoZip writes the archive into it, and the
			// finally block deletes it whether or not the upload succeeded.
			string zipFile = Path.GetTempFileName();

			try
			{
				// create the .zip file
				string[] xmlFiles = new string[] { xmlFile };
				CxZip.DoZip(zipFile, xmlFiles, mandatConfigData.Password);

				// send compressed payload
				StringBuilder reqUrl = new StringBuilder(mandatConfigData.GetAdress());
				reqUrl.Append("putdata/");
				reqUrl.Append(mandatConfigData.Mandat);
				reqUrl.Append("/");
				reqUrl.Append(mandatConfigData.MyPartnerID);
				reqUrl.Append("/");
				reqUrl.Append(mandatConfigData.ToPartnerID);
				reqUrl.Append("/");
				reqUrl.Append(tableName);
				reqUrl.Append("/");
				reqUrl.Append(fileIndex);
				reqUrl.Append("/");
				// The sync type is sent as its integer value, so an enum member with value 2 ends
				// the path with ".../table/fileIndex/2".
				reqUrl.Append((int)eSyncType);

				string reqUrlStr = reqUrl.ToString();

				// build the payload
				using (FileStream fStream = File.OpenRead(zipFile))
				{
					// The whole archive is loaded into memory and sent as one PUT body with an
					// explicit Content-Length.
					int iLen = (int)fStream.Length;
					byte[] zipData = new Byte[iLen];
					fStream.Read(zipData, 0, iLen);
					fStream.Close();

					// True only for an HTTP 200 reply; transport errors arrive as AbortException
					// instead.
					goodData = this.MakePutWebRequest(reqUrlStr, zipData, iLen);
				}
			}
			catch (Exception e)
			{
				goodData = false;
				throw e;
			}
			finally
			{
				File.Delete(zipFile);
			}

			return goodData;
		}

		/// <summary>
		/// Fetches by gateway key alone. The key is also used to label the bad-password message.
		/// </summary>
		public bool GetData(long lID, out string fileName)
		{
			StringBuilder reqUrl = new StringBuilder(mandatConfigData.GetAdress());
			reqUrl.Append("getdata/");
			reqUrl.Append(lID);

			string url = reqUrl.ToString();
			string errorInfo = string.Format("(gateway key: {0})", lID);
			return this.GetDataLowLevel(url, out fileName, errorInfo);
		}

		/// <summary>
		/// Fetches a table file addressed by mandate, both partner IDs, table and index, the same
		/// path PutData uses but without the sync type.
		/// </summary>
		public bool GetData(string tableName, long fileIndex, out string fileName)
		{
			StringBuilder reqUrl = new StringBuilder(mandatConfigData.GetAdress());
			reqUrl.Append("getdata/");
			reqUrl.Append(mandatConfigData.Mandat);
			reqUrl.Append("/");
			reqUrl.Append(mandatConfigData.MyPartnerID);
			reqUrl.Append("/");
			reqUrl.Append(mandatConfigData.ToPartnerID);
			reqUrl.Append("/");
			reqUrl.Append(tableName);
			reqUrl.Append("/");
			reqUrl.Append(fileIndex);

			string url = reqUrl.ToString();
			string errorInfo = string.Format("(table: '{0}' fileIndex: {1})", tableName, fileIndex);
			return this.GetDataLowLevel(url, out fileName, errorInfo);
		}

		/*****************************/
		/* Private internal methods */
		/*****************************/

		bool GetDataLowLevel(string url, out string fileName, string errorInfo)
		{
			// Downloads a base64 zip into a temp file and unpacks it with the mandate password.
			// Success requires exactly one extracted file, whose path is returned in fileName.
			bool goodData = false;
			fileName = string.Empty;

			string zipFile = Path.GetTempFileName();
			try
			{
				string wResponse;
				this.MakeWebRequest(url, true, out wResponse);

				MemoryStream msData;
				if (!string.IsNullOrEmpty(wResponse) && this.ExtractByteData(wResponse, out msData))
				{
					// dump the received data into a .zip file
					using (FileStream fStream = new FileStream(zipFile, FileMode.Create, FileAccess.Write))
					{
						msData.WriteTo(fStream);
					}
					msData.Close();

					List<string> fileList = new List<string>();
					// The unique temp file is deleted and its name reused as a directory, so each
					// download unpacks into its own empty folder. This method does not delete that
					// folder or the extracted file.
					string tmpPath = Path.GetTempFileName();
					File.Delete(tmpPath);
					Directory.CreateDirectory(tmpPath);
					CxZip.DoUnzip(zipFile, tmpPath, mandatConfigData.Password, out fileList);
					// An archive with zero entries or several entries yields false with an empty
					// fileName.
					if (1 == fileList.Count)
					{
						fileName = fileList.ElementAt(0);
						goodData = true;
					}
				}
			}
			catch (Exception e)
			{
				goodData = false;
				fileName = string.Empty;

				// The exception is matched by type name, not by type. A wrong password shows an
				// error naming the key, or the table and index, then aborts with
				// AbortException("zip").
				if ("BadPasswordException" == e.GetType().Name)
				{
					CxCommon.ShowError(Resources.BadPassword + "\n\n" + errorInfo);
					throw new CxCommon.AbortException("zip");
				}
				else
				{
					throw e;
				}
			}
			finally
			{
				File.Delete(zipFile);
			}

			return goodData;
		}


		/// <summary>
		/// Reads the whole body of an HTTP 200 reply as UTF-8 text. Any other status leaves
		/// webResponse empty. Any exception becomes AbortException and is logged only when
		/// logOnException is true.
		/// </summary>
		private void MakeWebRequest(string url, bool logOnException, out string webResponse)
		{
			webResponse = string.Empty;

			try
			{
				HttpWebRequest wRequest = (HttpWebRequest)WebRequest.Create(url);
				wRequest.Method = "GET";
				wRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows CE)";
				wRequest.Accept = "application/xml,*/*;q=0.8";
				wRequest.ReadWriteTimeout = 45000;
				wRequest.Timeout = 45000;
				wRequest.KeepAlive = false;

				using (HttpWebResponse wResponse = (HttpWebResponse)wRequest.GetResponse())
				{
					if (HttpStatusCode.OK == wResponse.StatusCode)
					{
						using (Stream stream = wResponse.GetResponseStream())
						{
							const int buffSize = 1000;
							byte[] bData = new byte[buffSize];
							// The decoder keeps the bytes of a multi-byte UTF-8 character that
							// spans two chunks until the rest arrives.
							Decoder decoder = Encoding.UTF8.GetDecoder();
							char[] cData = new char[Encoding.UTF8.GetMaxCharCount(buffSize)];

							int len = -1;
							do
							{
								// Reads up to 1000 bytes per pass; the loop ends when Read returns
								// 0 at the end of the stream.
								len = stream.Read(bData, 0, bData.Length);
								webResponse += new string(cData, 0, decoder.GetChars(bData, 0, len, cData, 0));
							}
							while (stream.CanRead && 0 != len);

							stream.Close();
						}
					}

					wResponse.Close();
				}

				wRequest = null;
			}
			catch (Exception e)
			{
				if (logOnException)
				{
					CxCommon.HandleErrorSilent(this, e);
				}

				throw new CxCommon.AbortException("web");
			}
		}

		private bool MakePutWebRequest(string url, byte[] dataBytes, int dataLen)
		{
			try
			{
				bool ret = false;
				HttpWebRequest wRequest = (HttpWebRequest)WebRequest.Create(url);
				wRequest.Method = "PUT";
				wRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows CE)";
				wRequest.ContentType = "application/octet-stream";
				wRequest.ReadWriteTimeout = 45000;
				wRequest.Timeout = 45000;
				wRequest.KeepAlive = false;
				// The body length must be set before GetRequestStream is called.
				wRequest.ContentLength = dataLen;
				using (Stream stream = wRequest.GetRequestStream())
				{
					stream.Write(dataBytes, 0, dataLen);
					stream.Close();
				}

				using (HttpWebResponse wResponse = (HttpWebResponse)wRequest.GetResponse())
				{
					ret = HttpStatusCode.OK == wResponse.StatusCode;
					wResponse.Close();
				}

				wRequest = null;
				return ret;
			}
			catch (Exception e)
			{
				// Unlike GET failures, PUT failures are always logged.
				CxCommon.HandleErrorSilent(this, e);
				throw new CxCommon.AbortException("web");
			}
		}

		private bool ExtractStringData(string webResponse, out string strData)
		{
			// Accepts only a reply whose first node is a "string" element holding non-empty text
			// that does not start with the gateway's CheckData failure message. A reply that
			// begins with an XML declaration fails the first-node checks.
			bool goodData = true;
			strData = string.Empty;

			try
			{
				// parse the SOAP response
				XmlReader xmlReader = XmlReader.Create(new StringReader(webResponse));
				goodData = goodData && xmlReader.Read();
				goodData = goodData && XmlNodeType.Element == xmlReader.NodeType;
				goodData = goodData && xmlReader.IsStartElement("string");

				if (goodData)
				{
					strData = xmlReader.ReadElementContentAsString();
					goodData = goodData && !strData.StartsWith("CxSyncGateway CheckData failed!", StringComparison.OrdinalIgnoreCase);
					goodData = goodData && 0 < strData.Length;
				}

				xmlReader.Close();
			}
			catch (Exception e)
			{
				strData = string.Empty;
				goodData = false;
				CxCommon.HandleErrorSilent(this, e);

				// Malformed XML is logged and surfaces as AbortException, not as a false result.
				throw new CxCommon.AbortException("xml");
			}
			finally
			{
				if (!goodData)
					strData = string.Empty;
			}

			return goodData;
		}

		private bool ExtractByteData(string webResponse, out MemoryStream msData)
		{
			// Decodes the base64Binary element into a memory stream. The stream is handed out only
			// when it is non-empty and does not start with the gateway's failure text.
			bool goodData = true;
			msData = null;

			try
			{
				// parse the SOAP response
				XmlReader xmlReader = XmlReader.Create(new StringReader(webResponse));
				goodData = goodData && xmlReader.Read();
				goodData = goodData && XmlNodeType.Element == xmlReader.NodeType;
				goodData = goodData && xmlReader.IsStartElement("base64Binary");

				if (goodData)
				{
					msData = new MemoryStream();
					byte[] buff = new byte[256];
					int nBytes;

					// ReadElementContentAsBase64 returns 0 once the element's content is
					// exhausted, which ends the loop.
					while (0 < (nBytes = xmlReader.ReadElementContentAsBase64(buff, 0, buff.Length)))
					{
						msData.Write(buff, 0, nBytes);
					}

					// check for errors
					int nLenCheckError = 2 * "CxSyncGateway GetData failed!".Length;
					if (msData.Length >= nLenCheckError)
					{
						string charData = System.Text.Encoding.Unicode.GetString(msData.GetBuffer(), 0, nLenCheckError);
						goodData = goodData && !charData.StartsWith("CxSyncGateway GetData failed!", StringComparison.OrdinalIgnoreCase);
					}

					goodData = goodData && 0 < msData.Length;
				}

				xmlReader.Close();
			}
			catch (Exception e)
			{
				goodData = false;
				msData = null;
				CxCommon.HandleErrorSilent(this, e);
				throw new CxCommon.AbortException("xml");
			}
			finally
			{
				if (!goodData)
					msData = null;
			}

			return goodData;
		}

	}
}
