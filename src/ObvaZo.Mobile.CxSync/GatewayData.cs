/*
 * Fetches the gateway's list of sync files for one partner and hands them out one at a time, as
 * table import files or as CAB packages to install. Fill must run first: it asks the client for an
 * XML listing, keeps the entries whose fromPartner matches, and sorts them. Table items are
 * ordered by name, fileIndex and id, and CAB items by id. GetNextImportFile walks one table's
 * chain: the newest full file first, then deltas by consecutive fileIndex, downloading the chosen
 * id through the client. GetNextCabFile steps through CAB ids above a given one, checks each
 * against the registry, installed version and downloadedCabNames, and downloads the first needed
 * one.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ObvaZo.Mobile.CxSync
{
	public class GatewayData
	{
		/// <summary>
		/// One CxSyncTable entry. tableName holds the element's text, not an attribute. Equality
		/// looks only at lID, so entries with the same id are equal whatever their table or type.
		/// </summary>
		class TableItem : IEquatable< TableItem >
		{
			public String tableName;
			public String fromPartner;
			public Int64 lID;
			public Int64 fileIndex;
			public Globals.ESyncType eSyncType;
			public String hint;
			public DateTime inserted;
			public bool Equals( TableItem obj )
			{
				return this.lID.Equals( obj.lID );
			}
		}
		/// <summary>
		/// Groups each table's files together, comparing names without regard to case, then orders
		/// them by fileIndex and then by id. GetLastFullID depends on this order to end on the
		/// newest full file, and the delta lookups depend on it to stop once fileIndex passes the
		/// wanted one.
		/// </summary>
		class TableItemComparer : IComparer<TableItem>
		{
			public Int32 Compare( TableItem a, TableItem b )
			{
				Int32 i = String.Compare(a.tableName, b.tableName, true );
				if (0 == i)
				{
					if (a.fileIndex < b.fileIndex)
					{
						return -1;
					}
					else if (a.fileIndex > b.fileIndex)
					{
						return 1;
					}
					else
					{
						if (a.lID < b.lID)
						{
							return -1;
						}
						else if (a.lID > b.lID)
						{
							return 1;
						}
						else
						{
							return 0;
						}
					}
				}
				else
				{
					return i;	
				}
			}
		}
		/// <summary>
		/// Sorts CAB entries by id alone, ascending, so GetNextCabFile can step forward using lID
		/// &lt; item.lID.
		/// </summary>
		class FileItemComparer : IComparer<TableItem>
		{
			public Int32 Compare( TableItem a, TableItem b )
			{
				if (a.lID < b.lID)
				{
					return -1;
				}
				else if (a.lID > b.lID)
				{
					return 1;
				}
				else
				{
					return 0;
				}
			}
		}
        private GatewayClient gatewayClient = null;
        /// <summary>
        /// Names of CABs the caller has already downloaded in this run. They are only read here,
        /// and compared without regard to case in CheckCabFileNeeded.
        /// </summary>
        private ArrayList downloadedCabNames = null;
		/// <summary>
		/// Non-CAB entries for the selected partner, in TableItemComparer order after Fill.
		/// </summary>
		private List<TableItem> tableItems;
		/// <summary>
		/// CAB entries for the selected partner, in ascending id order after Fill.
		/// </summary>
		private List<TableItem> fileItems;
        public GatewayData(GatewayClient client, ArrayList arrayList)
		{
            this.gatewayClient = client;
            this.downloadedCabNames = arrayList;

			this.tableItems = new List<TableItem>(0);
			this.fileItems = new List<TableItem>(0);
		}
		public void Fill(String fromPartner)
		{
			// Both lists are cleared before anything is read, so a failed CheckData leaves them
			// empty rather than holding the previous listing.
			this.tableItems.RemoveRange(0, this.tableItems.Count);
			this.fileItems.RemoveRange(0, this.fileItems.Count);

			String xml;
			bool ok;
			ok = this.gatewayClient.CheckData(out xml);
			if (ok)
			{
				XmlReaderSettings readerSettings = new XmlReaderSettings();
				{
					readerSettings.IgnoreComments = true;
					readerSettings.IgnoreProcessingInstructions = true;
					readerSettings.IgnoreWhitespace = true;
				}
				using (XmlReader reader = XmlReader.Create(new StringReader(xml), readerSettings))
				{
					reader.MoveToContent();
					// Only a document whose root is CxSyncData is read; any other root leaves both
					// lists empty.
					if( reader.IsStartElement( "CxSyncData" ) )
					{
						Boolean bMore = true;
						while( bMore && reader.Read() )
						{
							if (XmlNodeType.Element == reader.NodeType)
							{
								if ("CxSyncTable" == reader.Name)
								{
									String _fromPartner;

									_fromPartner = reader.GetAttribute("fromPartner");
									// The partner match ignores case; entries for other partners
									// are skipped entirely.
									if (fromPartner.ToLower().CompareTo(_fromPartner.ToLower()) == 0)
									{
										TableItem item = new TableItem();
										item.fromPartner = _fromPartner;
										item.lID = Convert.ToInt64( reader.GetAttribute( "id" ) );
										item.fileIndex = Convert.ToInt64( reader.GetAttribute( "fileIndex" ) );
										item.eSyncType = (Globals.ESyncType)Convert.ToUInt32( reader.GetAttribute( "type" ) );
										item.inserted = Convert.ToDateTime( reader.GetAttribute( "inserted" ) );
										item.hint = reader.GetAttribute( "hint" );
										// Moves onto the element's text node, whose Value becomes
										// tableName; for a CAB entry that text is the CAB name. If
										// no node follows, bMore ends the outer loop.
										bMore = bMore && reader.Read();	// <-- next
										item.tableName = reader.Value;
										// Only CABFile entries go to fileItems; every other type,
										// Undef included, goes to tableItems.
										if (Globals.ESyncType.CABFile == item.eSyncType)
										{
											this.fileItems.Add(item);
										}
										else
										{
											this.tableItems.Add(item);
										}
									}
								}
							}
						}
					}
				}
			}
			
			{
				// Sorting runs even when CheckData failed; on the empty lists it does nothing.
				IComparer<TableItem> myComparer = new TableItemComparer();
				this.tableItems.Sort(myComparer);
			}
			{
				IComparer<TableItem> myComparer = new FileItemComparer();
				this.fileItems.Sort(myComparer);
			}
		}
		/// <summary>
		/// Keeps the last full file of the table in sorted order, which is the one with the highest
		/// fileIndex. Example: full files at index 1 and 4 give the id at index 4 and set fileIndex
		/// to 4. If none exists it returns 0, leaves fileIndex unchanged and sets eSyncType to
		/// Undef. The name comparison here is case-sensitive.
		/// </summary>
		private Int64 GetLastFullID(String tableName, ref Int64 fileIndex, out Globals.ESyncType eSyncType )
		{
			eSyncType = Globals.ESyncType.Undef;
			Int64 lID = 0;

			foreach (TableItem item in this.tableItems)
			{
				if (Globals.ESyncType.FullFile_Mandatory == item.eSyncType || Globals.ESyncType.FullFile_Optional == item.eSyncType)
				{
					if (item.tableName.CompareTo(tableName) == 0)
					{
						lID = item.lID;
						eSyncType = item.eSyncType;
						fileIndex = item.fileIndex;
					}
				}
			}

			return lID;
		}
		/// <summary>
		/// Finds the next mandatory delta of the table after fileIndex, looking only at items whose
		/// id is at least lID. Optional files at the expected index raise nextIndexInc so the one
		/// after them can match. Example: with fileIndex 4, an optional delta at 5 and a DeltaFile
		/// at 6, the first raises the step to 2 and the second matches 4+2, so its id is returned
		/// and fileIndex becomes 6. It returns -1 when an item lies past the expected index or
		/// nothing matches. It returns 0 when the item at the current index was seen and nothing
		/// later decided.
		/// </summary>
		private Int64 GetNextDeltaID(Int64 lID, String tableName, ref Int64 fileIndex)
		{
			Int64 nextID = -1;
			Int64 nextIndexInc = 1;

			foreach (TableItem item in this.tableItems)
			{
				if (item.tableName.CompareTo(tableName) == 0 && lID <= item.lID)
				{
					if (item.fileIndex == (fileIndex + nextIndexInc) && Globals.ESyncType.DeltaFile == item.eSyncType)
					{
						nextID = item.lID;
						fileIndex = item.fileIndex;
						break;
					}
					else if (item.fileIndex == (fileIndex + nextIndexInc) && (Globals.ESyncType.FullFile_Optional == item.eSyncType || Globals.ESyncType.DeltaFile_Optional == item.eSyncType))
					{
						// skipping optional type should be allowed, so inc. check index and continue
						++nextIndexInc;
						continue;
					}
					else if( item.fileIndex == fileIndex )
					{
						// this is the full (optional) file we had
						nextID = 0;
					}
					else if( item.fileIndex > (fileIndex + nextIndexInc) )
					{
						// no need to continue
						nextID = -1;
						break;
					}
				}
			}
			return nextID;
		}
		/// <summary>
		/// Accepts only a DeltaFile_Optional at exactly fileIndex+1 and skips nothing. Any other
		/// type at that index lets the scan go on until an item beyond fileIndex+1 ends it with -1.
		/// </summary>
		private Int64 GetNextDeltaOptionalID(Int64 lID, String tableName, ref Int64 fileIndex)
		{
			Int64 nextID = -1;
			Int64 nextIndexInc = 1;

			foreach (TableItem item in this.tableItems)
			{
				if (item.tableName.CompareTo(tableName) == 0 && lID <= item.lID)
				{
					if (item.fileIndex == (fileIndex + nextIndexInc) && Globals.ESyncType.DeltaFile_Optional == item.eSyncType)
					{
						nextID = item.lID;
						fileIndex = item.fileIndex;
						break;
					}
					else if( item.fileIndex > (fileIndex + nextIndexInc) )
					{
						// no need to continue
						nextID = -1;
						break;
					}
				}
			}
			return nextID;
		}
		/// <summary>
		/// The caller passes the previous file's index, type and id and gets the next ones back; a
		/// fileIndex of 0 starts the chain at the newest full file. After an optional file, the
		/// order of preference is an optional delta right after it, then a mandatory delta, then
		/// the newest full file again. Otherwise it is a mandatory delta, then the newest full
		/// file. The client downloads the chosen id into fileName.
		/// </summary>
		public void GetNextImportFile(String tableName, ref Int64 fileIndex, ref Globals.ESyncType eSyncType, out String fileName, ref Int64 lID)
		{
			// This is read before eSyncType is reset below, because the incoming value describes
			// the previous file.
			Boolean mayBeOptional = false;
			if (Globals.ESyncType.FullFile_Optional == eSyncType || Globals.ESyncType.DeltaFile_Optional == eSyncType)
			{
				mayBeOptional = true;
			}

			fileName = String.Empty;
			eSyncType = Globals.ESyncType.Undef;
			if (0 == fileIndex)
			{
				lID = GetLastFullID(tableName, ref fileIndex, out eSyncType );
			}
			else if (mayBeOptional)
			{
				// [FullFile_Mandatory, FullFile_Optional, DeltaFile]
				eSyncType = Globals.ESyncType.DeltaFile_Optional;
				lID = GetNextDeltaOptionalID(lID, tableName, ref fileIndex );
				if (-1 == lID)
				{
					eSyncType = Globals.ESyncType.DeltaFile;
					// lID is already -1 from the optional lookup, so GetNextDeltaID's id filter
					// admits every item of the table.
					lID = GetNextDeltaID(lID, tableName, ref fileIndex);
					if (-1 == lID)
					{
						lID = GetLastFullID(tableName, ref fileIndex, out eSyncType);
					}
				}
			}
			else
			{
				// [FullFile_Mandatory, DeltaFile]
				eSyncType = Globals.ESyncType.DeltaFile;
				lID = GetNextDeltaID(lID, tableName, ref fileIndex);
				if (-1 == lID)
				{
					lID = GetLastFullID(tableName, ref fileIndex, out eSyncType);
				}
			}

			// Every branch replaces a -1 with GetLastFullID's result, so lID here is 0 when
			// nothing was found and is otherwise an item id.
			if (0 != lID)
			{
				Boolean ok = this.gatewayClient.GetData(lID, out fileName);
				if (!ok)
				{
					// When GetData reports failure, no file name is handed back.
					if (!String.IsNullOrEmpty(fileName))
					{
						fileName = String.Empty;
					}
				}
			}
		}
		/// <summary>
		/// Returns the [app]_[vendor]_[index] name when the CAB should be installed, or an empty
		/// string when not. For names that SplitCabName accepts, it compares the CAB's version with
		/// that of the executable registered under the machine's AppInstall key. Other names are
		/// handled as HASP CABs, which count as needed unless the installer recorded a CabPath for
		/// them. Either way, a name already in downloadedCabNames is dropped.
		/// </summary>
		private String CheckCabFileNeeded(String cabName)
		{
			String retVal = String.Empty;

			// CabName sample:
			// ApplicationElements_ObvaZo6_ (2)_200_2_1_2000
			// [appname]_[vendorname]_[vendorindex]_[major]_[minor]_[buildnr]_[revision]
			{
				String appName;
				String vendorName;
				String vendorIndex;
				Int32 major;
				Int32 minor;
				Int32 build;
				Int32 revision;

				Boolean ok = Helper.SplitCabName(cabName, out appName, out vendorName, out vendorIndex, out major, out minor, out build, out revision);
				if (ok)
				{
					// from here on we handle .NET CABs
                    String key = String.Format("Security\\AppInstall\\{0} {1}\\ExecutableFiles", appName, vendorName );
                    RegistryKey rk = Registry.LocalMachine.OpenSubKey( key );
                    if( null == rk )
                    {
                        // Without an install record for this app and vendor, the CAB counts as
                        // needed.
                        retVal = String.Format("{0}_{1}_{2}", appName, vendorName, vendorIndex);
                    }
                    else
                    {
                        // Only the first value name is used, and it is taken as the executable's
                        // path.
                        String[] files = rk.GetValueNames();
                        rk.Close();
                        if (0 < files.Length )
                        {
                            if (System.IO.File.Exists(files[0]))
                            {
                                Assembly assembly = Assembly.LoadFrom(files[0]);
                                if (null != assembly)
                                {
                                    System.Version runningVersion = assembly.GetName().Version;
                                    // The comparison runs from major down to revision, so a CAB is
                                    // needed only if its version is strictly higher. Example: CAB
                                    // 2.1.2000.0 against an installed 2.1.1999.5 has equal major
                                    // and minor and build 2000 > 1999, so it is needed; an equal
                                    // version is not.
                                    if (major > runningVersion.Major
                                                    || (major == runningVersion.Major && minor > runningVersion.Minor)
                                                    || (major == runningVersion.Major && minor == runningVersion.Minor && build > runningVersion.Build)
                                                    || (major == runningVersion.Major && minor == runningVersion.Minor && build == runningVersion.Build && revision > runningVersion.Revision)
                                        )
                                    {
                                        retVal = String.Format("{0}_{1}_{2}", appName,vendorName, vendorIndex);
                                    }
                                }
                            }
                            else
                            {
                                // installed executable is missing - reinstall if configured
                                if (Convert.ToBoolean(ObvaZo.Mobile.CxPool.CxAppConfig.GetSettingAsInt("CabReInstall", 1)))
                                {
                                    retVal = String.Format("{0}_{1}_{2}", appName, vendorName, vendorIndex);
                                }
                            }
                        }
                        else
                        {
                            // An install key with no value names throws, and the exception reaches
                            // GetNextCabFile's caller.
                            throw new Exception("<ExecutableFiles>not available in Registry");
                        }
                    }
				}
				else
				{
					// from here on we handle HASP CABs
					retVal = appName;
                    object o = Registry.GetValue("HKEY_CURRENT_USER\\Software\\ObvaZo.Mobile.CxCabInstaller\\Installed\\" + retVal, "CabPath", String.Empty);     // CabPath is used by installer programmatically
                    if (null != o && !String.IsNullOrEmpty(o.ToString()))
                    {
                        retVal = String.Empty;
                    }
				}
			}

            // last check involved with patches - only allow one download per run - install next patch on next run...
            if( retVal != String.Empty )
            {
                foreach(Object o in this.downloadedCabNames )
                {
                    // Already downloaded names are matched without regard to case.
                    if( String.Compare( retVal, o.ToString(), true ) == 0 )
                    {
                        retVal = String.Empty;
                        break;
                    }
                }
            }

			return retVal;
		}
		/// <summary>
		/// The caller passes the last CAB id handled, 0 to start, and gets the next one back. lID
		/// moves to each item above it before that item is checked, so CABs found unneeded are not
		/// checked again on the next call. The loop stops at the first needed CAB and downloads it.
		/// If none is needed, cabName and fileName stay empty and lID ends on the last item's id.
		/// </summary>
		public void GetNextCabFile( ref Int64 lID, out String cabName, out String fileName)
		{
			fileName = String.Empty;
			cabName = String.Empty;

			foreach (TableItem item in this.fileItems)
			{
				if (Globals.ESyncType.CABFile == item.eSyncType && lID < item.lID)
				{
					lID = item.lID;
					cabName = this.CheckCabFileNeeded(item.tableName);
					if (!String.IsNullOrEmpty(cabName))
					{
						break;
					}
				}
			}

			
			if (0 != lID && !String.IsNullOrEmpty(cabName))
			{
				this.gatewayClient.GetData(lID, out fileName);
			}
		}
	}
}
