// Stand-in for the maker's Cti.Session.ECSession library (not served by any registry): only the
// members the project calls. Plain text lines over TCP, served by stubs/SMCDevice:
// "LOGIN address" -> "OK" or "REFUSED"; "GET type" -> xml; "LOGOUT" -> "BYE".
using System;
using System.IO;
using System.Net.Sockets;

using LorneLor.ECUtilsMain;

namespace Cti.Session
{
	public class ECSession
	{
		private string strIP;
		private int iPort;
		private ECUtils oECUtils;
		private TcpClient oClient;
		private StreamReader oReader;
		private StreamWriter oWriter;

		public ECSession( string strIP, int iPort, ECUtils poECUtils )
		{
			this.strIP = strIP;
			this.iPort = iPort;
			this.oECUtils = poECUtils;
		}

		// Connects and logs in naming strECAddress; the controller accepts only its own address.
		public bool Login( string strECAddress )
		{
			try
			{
				oClient = new TcpClient( strIP, iPort );
				oReader = new StreamReader( oClient.GetStream( ) );
				oWriter = new StreamWriter( oClient.GetStream( ) );
				oWriter.AutoFlush = true;
				string strReply = Request( "LOGIN " + strECAddress );
				oECUtils.LogWrite( 0, "ECSession.Login(" + strECAddress + "): " + strReply );
				return "OK" == strReply;
			}
			catch ( Exception ex )
			{
				oECUtils.LogWrite( 0, "ECSession.Login(" + strECAddress + ") exception: " + ex.Message );
				return false;
			}
		}

		// Reads system info (1) and status info (7) through the session and logs each reply.
		public void SessionTest( )
		{
			foreach ( int iDataType in new int[] { 1, 7 } )
			{
				oECUtils.LogWrite( 0, "ECSession.SessionTest data type " + iDataType + ": " + Request( "GET " + iDataType ) );
			}
		}

		public void Logout( )
		{
			if ( null == oClient )
			{
				return;
			}
			try
			{
				oECUtils.LogWrite( 0, "ECSession.Logout: " + Request( "LOGOUT" ) );
			}
			catch ( Exception ex )
			{
				oECUtils.LogWrite( 0, "ECSession.Logout exception: " + ex.Message );
			}
			oClient.Close( );
			oClient = null;
		}

		private string Request( string strLine )
		{
			oWriter.WriteLine( strLine );
			return oReader.ReadLine( );
		}
	}
}
