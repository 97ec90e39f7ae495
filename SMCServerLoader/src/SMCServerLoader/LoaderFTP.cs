/*
 * Moves files and folders between this PC and a target device over FTP, choosing each remote
 * folder by an integer code that GetRemoteLocation turns into a path. CreateTargetDirectory,
 * MoveFile and MoveDir each first call isMultiPartition, which sets the shared FirmwarePath to
 * /media when that folder lists non-empty and to /mnt otherwise. Each then opens a new connection
 * with the Username/Password pair, resolves the path and does its work. Results come back as
 * numeric codes: 0 success, 2 an exception from setup or the probe, 12 an unknown target, failed
 * single-file transfer or unlistable upload folder, 26 an existing remote file without overwrite,
 * 11 nothing to download and 13 a partial folder move.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using LorneLor.FTP;


namespace SMCServerLoader
{
	public class LoaderFTP 
	{
		// jobAction constants for updating the target
		public const int jaDELETE = 0;
		public const int jaRENAME = 1;
		public const int jaDELETEDIR = 2;

		/// <summary>
		/// Supplies the target IP address for every connection and receives error messages,
		/// progress bar updates and refreshes.
		/// </summary>
		Form1 oForm1;
		LorneLor.ECUtilsMain.ECUtils oECUtils;

		// drive or mount path
		private string FirmwarePath_Old = "/mnt";
		private string FirmwarePath_New = "/media";
		/// <summary>
		/// Set by each transfer method from the partition probe; until one of them runs,
		/// GetRemoteLocation returns the constructor's /mnt value for code 8.
		/// </summary>
		private string FirmwarePath;
		private string Firmware2Path = "/var/volatile/tmp/SMC_FW_new";

		private string SMCPath = "/mnt/SMC";
        private string ConfigFilesPath = "/mnt/SMC/Config";
        private string Config2FilesPath = "/var/volatile/tmp/SMC_Config_new";

        private string ConfigBackupFilesPath;
        private string ConfigBackup2FilesPath = "/var/volatile/tmp/SMC_ConfigBackup_new";

        private string JobRemoteInternalPath;
		private string JobLowerCaseRemoteInternalPath;
		private string JobRemoteExternalPath;
		private string FontPath;
		private string LogPath;
        private string DataPath;
        private string LicensePath;
		private string QSPIPath;

		private readonly string JobDefaultInternalPath = "/SMC/Jobs";
		private readonly string JobLowerCaseDefaultInternalPath = "/SMC/jobs";
		private readonly string JobDefaultExternalPath = "/SMC/Jobs";
		private readonly string FontDefaultPath     = "/SMC/Fonts";


		// authentication
		private string strUsername = "anonymous";
		private string strPassword = "anonymous";

		public string Username
		{
			get{ return strUsername; }
			set{ strUsername = value; }
		}
		
		public string Password
		{
			get{ return strPassword; }
			set{ strPassword = value; }
		}

		public LoaderFTP(Form1 poForm1,  LorneLor.ECUtilsMain.ECUtils poECUtils)
		{
			oForm1 = poForm1;
			oECUtils = poECUtils;

			FirmwarePath = FirmwarePath_Old;
			SMCPath = "/mnt/SMC";
			ConfigFilesPath = "/mnt/SMC/Config";
			// Built from FirmwarePath_New here, so code 6 resolves to /media/ConfigBackup whatever
			// the partition probe later finds.
			ConfigBackupFilesPath = FirmwarePath_New + "/ConfigBackup";

			Firmware2Path = "/var/volatile/tmp/SMC_FW_new";
			Config2FilesPath = "/var/volatile/tmp/SMC_Config_new";
			ConfigBackup2FilesPath = "/var/volatile/tmp/SMC_ConfigBackup_new";

			LogPath = "/mnt/SMC/Log";
			DataPath = "/mnt/SMC/Data";
			LicensePath = "/mnt/SMC";
			QSPIPath="/QSPIflash";

			FontPath = "/mnt" + FontDefaultPath;
			JobRemoteInternalPath = "/mnt" + JobDefaultInternalPath;
			JobLowerCaseRemoteInternalPath = "/mnt" + JobLowerCaseDefaultInternalPath;
			JobRemoteExternalPath = "/opt" + JobDefaultExternalPath;
		}


		/// <summary>
		/// Replaces the anonymous/anonymous defaults used by every later connection in
		/// CreateTargetDirectory, MoveFile and MoveDir.
		/// </summary>
		public void Authenticate(string pstrUsername, string pstrPassword)
		{
			Username = pstrUsername;
			Password = pstrPassword;
		}


		/// <summary>
		/// Every path has backslashes turned into forward slashes; for example code 8 gives /media
		/// after a positive partition probe and /mnt otherwise. Any code outside 1 to 15 shows an
		/// error and returns an empty string, which each caller here turns into code 12.
		/// </summary>
		public string GetRemoteLocation(int targetLocation)
		{
            switch (targetLocation)
			{
                case 8:	
					return FirmwarePath.Replace("\\", "/");
				case 11:
					return Firmware2Path.Replace("\\", "/");
				case 7:
					return SMCPath.Replace("\\", "/");
				case 5:
					return ConfigFilesPath.Replace("\\", "/");
				case 13:
					return Config2FilesPath.Replace("\\", "/");
				case 6:
					return ConfigBackupFilesPath.Replace("\\", "/");
				case 12:
                    return ConfigBackup2FilesPath.Replace("\\", "/");
				case 4:
					return FontPath.Replace("\\", "/");
				case 1:
					return JobRemoteInternalPath.Replace("\\", "/");
				case 2:
					return JobLowerCaseRemoteInternalPath.Replace("\\", "/");
				case 3:
					return JobRemoteExternalPath.Replace("\\", "/");
				case 9:
					return LogPath.Replace("\\", "/");
				case 10:
					return DataPath.Replace("\\", "/");
				case 14:
					return LicensePath.Replace("\\", "/");
				case 15:
					return QSPIPath.Replace("\\", "/");
				default:
				{
					oForm1.DisplayMsg("\nERROR: FTP invalid target location.");
					return "";
				}
			}
		}



		/// <summary>
		/// Called via FTP send-file targetLocation options
		/// </summary>
		public uint CreateTargetDirectory(int targetLocation)
		{
		
			LorneLor.FTP.FtpConnection oFTP;
			
			try
			{
				// The probe runs before GetRemoteLocation so that code 8 matches the current
				// partition layout; an exception from the probe lands in the catch below as code
				// 2.
				if(isMultiPartition())
				{
						FirmwarePath = FirmwarePath_New;
				}
				else
				{
					FirmwarePath = FirmwarePath_Old;
				}

				oFTP = new LorneLor.FTP.FtpConnection(oForm1.TargetIPAddress, Username, Password);
				string strRemote = GetRemoteLocation(targetLocation);

				if(strRemote.Length == 0)
				{
					// no action required for the targets,   ex: FC
					oFTP = null;
					return 12;
				}

				// if the strRemote does not exist, create it
				if(!oFTP.directoryExists(strRemote))
				{
					oFTP.createDirectory(strRemote);
				}

			}
			catch (System.Exception ex)  // catches UriFormatException among others
			{
				oFTP = null;
				oForm1.DisplayMsg("\nERROR: CreateTargetDirectory() exception:  " + ex.Message);
				return 2;
			}
			oFTP = null;
			return 0;
		}


		public uint MoveFile(string pstrLocal, string pstrRemote, int targetLocation, bool pbDownload, bool pbOverwrite)
		{
			LorneLor.FTP.FtpConnection oFTP;
			
			try
			{
				if(isMultiPartition())
				{
						FirmwarePath = FirmwarePath_New;
				}
				else		
				{
					FirmwarePath = FirmwarePath_Old;
				}

				oFTP = new LorneLor.FTP.FtpConnection(oForm1.TargetIPAddress, Username, Password);

				string strRemote = GetRemoteLocation(targetLocation);
				if(strRemote.Length == 0)
				{
					// no action required for the targets,   ex: FC
					oFTP = null;
					return 12;
				}

				// do the transfer
				try
				{
					// pstrRemote is a name inside the resolved folder; for example target 9 with
					// "app.log" downloads /mnt/SMC/Log/app.log to pstrLocal.
					if(pbDownload)
					{
						oFTP.download(strRemote + "/" + pstrRemote, pstrLocal);
					}
					else
					{
						// The existence check runs only without overwrite. If the folder cannot be
						// listed, GetList is false and the upload goes ahead; a listed FileTitle
						// equal to pstrRemote returns 26 before anything is sent.
						if(!pbOverwrite && oFTP.GetList(strRemote) && Array.Exists(oFTP.GetDirectoryListing(), o => o.FileTitle == pstrRemote))
						{
							oFTP = null;
							oForm1.DisplayMsg("\nERROR: FTP Overwrite for existing target files not selected.");
							return 26;
						}
						oFTP.upload(strRemote + "/" + pstrRemote, pstrLocal);
					}
				}
				catch(Exception)
				{
					// Any exception in the transfer step, including the listing for the overwrite
					// check, ends here with 12. The outer catch with code 2 only sees failures
					// from the probe or the connection setup.
					if(pbDownload)
					{
							oECUtils.LogWrite(0, "ERROR: FTP failed to move: " + strRemote + " to: " + pstrLocal);
					}
					else
					{
							oECUtils.LogWrite(0, "ERROR: FTP failed to move: " + pstrLocal + " to: " + strRemote);
					}
					oFTP = null;
					return 12;
				}
			}
			catch (System.Exception ex)  // catches UriFormatException among others
			{
				oFTP = null;
				oForm1.DisplayMsg("\nERROR: MoveFile() exception:  " + ex.Message);
				return 2;
			}
			oFTP = null;
			return 0;
		}


        //   the error number is also used in the script to set te software result.
        //   Only 0, 11,13,14 are reported as success to MSS/CSM, all other errors are failures

        public uint MoveDir(string pstrLocalPath, int targetLocation, bool pbDownload, bool pbOverwrite)
		{
			LorneLor.FTP.FtpConnection oFTP;
			bool bAllMoved = true;

			try
			{
				if(isMultiPartition())
				{
						FirmwarePath = FirmwarePath_New;
				}
				else
				{
					FirmwarePath = FirmwarePath_Old;
				}

				oFTP = new LorneLor.FTP.FtpConnection(oForm1.TargetIPAddress, Username, Password);
				string strRemote = GetRemoteLocation(targetLocation);
				if(strRemote.Length == 0)
				{
					// no action required for the targets,   ex: FC
					oFTP = null;
					return 12;
				}

				// The remote folder is listed in both directions: the listing is the file set for
				// downloads and the collision list for uploads.
				if(oFTP.GetList(strRemote))
				{
					LorneLor.FTP.FileItem[] oFolderContents = oFTP.GetDirectoryListing();
					// Kept aside because on upload the file set below is replaced by local names,
					// while the overwrite check must still compare against the remote listing.
					LorneLor.FTP.FileItem[] oRemoteContents = oFolderContents;
					if(!pbDownload)
					{
						// on upload, the files to send are the local ones
						oFolderContents = Array.ConvertAll(System.IO.Directory.GetFiles(pstrLocalPath), strFile => new LorneLor.FTP.FileItem { FileTitle = System.IO.Path.GetFileName(strFile) });
					}

					// An empty file set returns 11 on download; on upload it skips the loop and
					// ends with 0.
					if(oFolderContents != null && oFolderContents.Length > 0)
					{
						// update the progress bar on the form
						oForm1.progressBar1.Maximum = oFolderContents.Length;
						oForm1.progressBar1.Value = 0;

						foreach(LorneLor.FTP.FileItem oFileItem in oFolderContents)
						{
							if(!oFileItem.IsDirectory)
							{
								// The check is made per file, so files earlier in the local
								// directory order may already be uploaded when a later name
								// collides and 26 is returned.
								if(!pbDownload)
								{
									// A local file that the remote folder already holds is sent
									// only with overwrite.
									if(!pbOverwrite && Array.Exists(oRemoteContents, o => o.FileTitle == oFileItem.FileTitle))
									{
										// pbOverwrite can be set by the user is SMC GUI dialog!!
											oFTP = null;
										    oForm1.DisplayMsg("\nERROR: FTP Overwrite for existing target files not selected.");
											return 26;
									}
								}
								if(pbDownload)
								{
									try
									{
										// LocalFileName throws for names such as "..", "sub/x" or
										// an empty title; this catch records that as a failed file
										// and the loop goes on with the next one.
										oFTP.download(strRemote + "/" + oFileItem.FileTitle, pstrLocalPath + "\\" + LocalFileName(oFileItem.FileTitle));
										oECUtils.LogWrite(0, "SUCCESS Downloading file: " + strRemote + "/" + oFileItem.FileTitle);
									}
									catch(Exception)
									{
										// log the failures
										bAllMoved = false;
										oECUtils.LogWrite(0, "\nERROR Downloading file: " + strRemote + "/" + oFileItem.FileTitle);

										// Setting the flag back to true also overrides a failure
										// recorded for an earlier file. For example, if a.cfg
										// fails and then b.lic fails, the run returns 0. If a
										// non-.lic file fails after that, the flag is cleared
										// again.
										if(oFileItem.FileTitle.EndsWith(".lic"))
										{
											// on NG, we cannot download the license file. Return success.
											bAllMoved = true;
										}
									}
									oForm1.progressBar1.PerformStep();
									oForm1.Refresh();
								}
								else
								{
									try
									{
										// The local source is pstrLocalPath joined with a Windows
										// separator, while the remote side uses "/".
										oFTP.upload(strRemote + "/" + oFileItem.FileTitle, pstrLocalPath + "\\" + LocalFileName(oFileItem.FileTitle));
										oECUtils.LogWrite(0, "SUCCESS UpLoading file: " + strRemote + "/" + oFileItem.FileTitle);
									}
									catch(Exception)
									{
										bAllMoved = false;
                                        
										oECUtils.LogWrite(0, "ERROR UpLoading file: " + strRemote + "/" + oFileItem.FileTitle);
									}
								}
							}
						}
					}
					else if(pbDownload)
					{
						oFTP = null;

						return 11;
					}
				}
				else
				{
					// A folder that cannot be listed is only a warning with 11 for a download, but
					// an error with 12 for an upload.
					if(pbDownload)
					{
						oFTP = null;
						oForm1.DisplayMsg("WARNING: No files in "+ strRemote + " to download from the target.");

                        return 11;
					}
					oFTP = null;
					oForm1.DisplayMsg("\nERROR: FTP failed to list " + strRemote + " to upload into.");
					return 12;
				}
			}
			catch (System.Exception ex)  // catches UriFormatException among others
			{
				oFTP = null;
				oForm1.DisplayMsg("\nERROR: MoveDir() exception:  " + ex.Message);
				return 2;
			}
			oFTP = null;
			// bAllMoved is cleared by a failed upload as well as a failed download, so 13 means at
			// least one file failed in either direction while the loop still went on with the
			// rest.
			if(bAllMoved)
                return 0;
			else
                return 13;
		}


		/// <summary>
		/// Accepts a listing name only if it is a bare file name, and returns it unchanged.
		/// "cfg.xml" passes. "", "." and ".." throw ArgumentException, and so does "sub/cfg.xml",
		/// because its GetFileName is "cfg.xml".
		/// </summary>
		private static string LocalFileName(string name)
		{
			if(string.IsNullOrEmpty(name) || name == "." || name == ".." || System.IO.Path.GetFileName(name) != name)
			{
				throw new ArgumentException("Invalid file name in listing: " + name);
			}
			return name;
		}


		/// <summary>
		/// Returns true only when the root lists and /media lists with at least one entry. A failed
		/// root listing, a failed /media listing, or a null or empty result gives false, and
		/// callers then use /mnt.
		/// </summary>
		public bool isMultiPartition()
		{
			// This probe logs in with its own account from the loader's settings
			// (SMCServerLoader.exe.config), not with the one set through Authenticate.
			KeyValueConfigurationCollection oSettings = ConfigurationManager.OpenExeConfiguration(typeof(LoaderFTP).Assembly.Location).AppSettings.Settings;
			string strUsername = oSettings["PartitionProbeUser"].Value;
			string strPassword = oSettings["PartitionProbePassword"].Value;
			LorneLor.FTP.FtpConnection oFTP = new LorneLor.FTP.FtpConnection(oForm1.TargetIPAddress, strUsername, strPassword);
			// This root listing is also outside the try, so an exception from it reaches the
			// caller without the isMultiPartition prefix.
			if(!oFTP.GetList("/"))
			{
					oFTP = null;
					return false;
			}
			try
			{
				if(oFTP.GetList(FirmwarePath_New))
				{
					LorneLor.FTP.FileItem[] oFolderContents = oFTP.GetDirectoryListing();
					if(oFolderContents != null)
					{
						if(oFolderContents.Length > 0)
						{
								oFTP = null;
								return true;
						}
						else
						{
								oFTP = null;
								return false;
						}
					}
					else
					{
						oFTP = null;
						return false;
					}
				}
				else
				{
						oFTP = null;
						return false;
				}
			}
			catch (System.Exception ex)  // catches UriFormatException among others
			{
				oFTP = null;
				// Failures after the root listing are rethrown; MoveFile, MoveDir and
				// CreateTargetDirectory call this inside their try blocks and return code 2.
				throw new System.Exception("isMultiPartition() exception:  " + ex.Message);
			}
		}
	}
}
