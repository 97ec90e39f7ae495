// Stand-in for the maker's LorneLor.FTP library (not served by any registry): only the members
// LoaderFTP calls, over the framework's FtpWebRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace LorneLor.FTP
{
	public class FileItem
	{
		public bool IsDirectory { get; set; }
		public string FileTitle { get; set; }
	}

	public class FtpConnection
	{
		// A unix listing line: permissions, links, owner, group, size, three date fields, name.
		private static readonly Regex oListLine = new Regex( @"^(\S)\S*(?:\s+\S+){7}\s(.+)$" );

		private string strHost;
		private NetworkCredential oCredential;
		private FileItem[] aoListing;

		// strHost may carry ":port".
		public FtpConnection( string strHost, string strUser, string strPassword )
		{
			this.strHost = strHost;
			this.oCredential = new NetworkCredential( strUser, strPassword );
		}

		public bool directoryExists( string strRemote )
		{
			try
			{
				Request( strRemote.TrimEnd( '/' ) + "/", WebRequestMethods.Ftp.ListDirectory ).Close( );
				return true;
			}
			catch ( WebException )
			{
				return false;
			}
		}

		// Creates each missing level of strRemote.
		public void createDirectory( string strRemote )
		{
			string strPath = "";
			foreach ( string strPart in strRemote.Split( new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				strPath += "/" + strPart;
				if ( !directoryExists( strPath ) )
				{
					Request( strPath, WebRequestMethods.Ftp.MakeDirectory ).Close( );
				}
			}
		}

		public void download( string strRemote, string strLocal )
		{
			using ( FtpWebResponse oResponse = Request( strRemote, WebRequestMethods.Ftp.DownloadFile ) )
			using ( FileStream oFile = File.Create( strLocal ) )
			{
				oResponse.GetResponseStream( ).CopyTo( oFile );
			}
		}

		public void upload( string strRemote, string strLocal )
		{
			using ( FileStream oFile = File.OpenRead( strLocal ) )
			{
				FtpWebRequest oRequest = NewRequest( strRemote, WebRequestMethods.Ftp.UploadFile );
				using ( Stream oStream = oRequest.GetRequestStream( ) )
				{
					oFile.CopyTo( oStream );
				}
				oRequest.GetResponse( ).Close( );
			}
		}

		// Lists strRemote for GetDirectoryListing; false when it can't be listed.
		public bool GetList( string strRemote )
		{
			try
			{
				List<FileItem> lstItems = new List<FileItem>( );
				using ( FtpWebResponse oResponse = Request( strRemote.TrimEnd( '/' ) + "/", WebRequestMethods.Ftp.ListDirectoryDetails ) )
				using ( StreamReader oReader = new StreamReader( oResponse.GetResponseStream( ) ) )
				{
					string strLine;
					while ( null != ( strLine = oReader.ReadLine( ) ) )
					{
						Match oMatch = oListLine.Match( strLine );
						if ( oMatch.Success && "." != oMatch.Groups[ 2 ].Value && ".." != oMatch.Groups[ 2 ].Value )
						{
							lstItems.Add( new FileItem { IsDirectory = "d" == oMatch.Groups[ 1 ].Value, FileTitle = oMatch.Groups[ 2 ].Value } );
						}
					}
				}
				aoListing = lstItems.ToArray( );
				return true;
			}
			catch ( WebException )
			{
				return false;
			}
		}

		public FileItem[] GetDirectoryListing( )
		{
			return aoListing;
		}

		private FtpWebRequest NewRequest( string strRemote, string strMethod )
		{
			FtpWebRequest oRequest = (FtpWebRequest)WebRequest.Create( "ftp://" + strHost + "/" + strRemote.TrimStart( '/' ) );
			oRequest.Method = strMethod;
			oRequest.Credentials = oCredential;
			oRequest.UseBinary = true;
			oRequest.KeepAlive = false;
			return oRequest;
		}

		private FtpWebResponse Request( string strRemote, string strMethod )
		{
			return (FtpWebResponse)NewRequest( strRemote, strMethod ).GetResponse( );
		}
	}
}
