// Stand-in for the maker's LorneLor.BroadcastMain.Broadcast library (not served by any registry):
// only the members the project calls. Plain text over UDP multicast, answered by stubs/SMCDevice:
// "PROBE" -> "DEVICE name ip"; "DATA name type" -> "DATA name type xml".
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LorneLor.BroadcastMain
{
	public class Broadcast
	{
		public const uint SUCCESS = 0;
		public const uint NO_REPLY = 1;
		public const uint UNKNOWN_CLIENT = 2;
		public const uint ATTACH_FAILED = 3;
		public const uint SEND_FAILED = 4;

		private static readonly string[] astrErrorTexts = {
			"Success",
			"No controller answered the request",
			"Unknown broadcast client id",
			"Could not attach to the broadcast group on that local address",
			"Could not send the broadcast request"
		};

		private static readonly string[] astrJobStatusTexts = {
			"Idle",
			"Job running",
			"Job paused",
			"Job stopped",
			"Job error"
		};

		private class Client
		{
			public UdpClient oSocket;
			public IPEndPoint oGroup;
			// name -> ip, in the order the controllers answered
			public List<KeyValuePair<string, string>> lstServers = new List<KeyValuePair<string, string>>( );
			// "name type" -> xml
			public Dictionary<string, string> dictData = new Dictionary<string, string>( );
		}

		private static readonly Broadcast oInstance = new Broadcast( );
		private readonly Dictionary<int, Client> dictClients = new Dictionary<int, Client>( );
		private int iNextClientId = 1;
		private bool bDbgEnabled = false;
		private int iDbgLevel = 0;

		public static Broadcast Instance
		{
			get { return oInstance; }
		}

		public uint clientAttachBroadcast( string strGroup, string strLocalIP, int iPort, ref int iClientId )
		{
			iClientId = -1;
			try
			{
				IPAddress oLocal = IPAddress.Parse( strLocalIP );
				Client oClient = new Client( );
				oClient.oGroup = new IPEndPoint( IPAddress.Parse( strGroup ), iPort );
				oClient.oSocket = new UdpClient( new IPEndPoint( oLocal, 0 ) );
				oClient.oSocket.Client.SetSocketOption( SocketOptionLevel.IP, SocketOptionName.MulticastInterface, oLocal.GetAddressBytes( ) );
				oClient.oSocket.MulticastLoopback = true;
				Thread oThread = new Thread( ( ) => ReceiveLoop( oClient ) );
				oThread.IsBackground = true;
				oThread.Start( );
				lock ( dictClients )
				{
					iClientId = iNextClientId++;
					dictClients[ iClientId ] = oClient;
				}
				return SUCCESS;
			}
			catch ( Exception ex )
			{
				DbgWrite( 0, "clientAttachBroadcast(" + strLocalIP + "): " + ex.Message );
				return ATTACH_FAILED;
			}
		}

		public uint clientDetachBroadcast( int iClientId )
		{
			Client oClient = GetClient( iClientId );
			if ( null == oClient )
			{
				return UNKNOWN_CLIENT;
			}
			lock ( dictClients )
			{
				dictClients.Remove( iClientId );
			}
			oClient.oSocket.Close( );
			return SUCCESS;
		}

		public uint ClearBroadcastList( int iClientId )
		{
			Client oClient = GetClient( iClientId );
			if ( null == oClient )
			{
				return UNKNOWN_CLIENT;
			}
			lock ( oClient )
			{
				oClient.lstServers.Clear( );
			}
			return SUCCESS;
		}

		// Sends a probe and returns the controllers that have answered this client so far.
		public uint getServerList( int iClientId, ref int iCount, ref string strList )
		{
			Client oClient = GetClient( iClientId );
			if ( null == oClient )
			{
				return UNKNOWN_CLIENT;
			}
			uint iStatus = Send( oClient, "PROBE" );

			StringBuilder sbList = new StringBuilder( "<EMD_BROADCAST>" );
			lock ( oClient )
			{
				foreach ( KeyValuePair<string, string> oServer in oClient.lstServers )
				{
					sbList.Append( "<Device name=\"" + System.Security.SecurityElement.Escape( oServer.Key ) + "\" localip=\"" + oServer.Value + "\"/>" );
				}
				iCount = oClient.lstServers.Count;
			}
			strList = sbList.Append( "</EMD_BROADCAST>" ).ToString( );
			return iStatus;
		}

		// Asks controller strECName for one kind of data and waits about 2 s for its answer.
		public uint getBroadcastData( int iClientId, string strECName, int iDataType, ref string strXml )
		{
			Client oClient = GetClient( iClientId );
			if ( null == oClient )
			{
				return UNKNOWN_CLIENT;
			}
			string strKey = strECName + " " + iDataType;
			lock ( oClient )
			{
				oClient.dictData.Remove( strKey );
			}
			uint iStatus = Send( oClient, "DATA " + strKey );
			for ( int i = 0; SUCCESS == iStatus && i < 20; i++ )
			{
				Thread.Sleep( 100 );
				lock ( oClient )
				{
					if ( oClient.dictData.TryGetValue( strKey, out strXml ) )
					{
						return SUCCESS;
					}
				}
			}
			return ( SUCCESS == iStatus ) ? NO_REPLY : iStatus;
		}

		public void DbgEnable( bool bFlag, int iLevel )
		{
			bDbgEnabled = bFlag;
			iDbgLevel = iLevel;
		}

		public void DbgWrite( int iLevel, string str )
		{
			if ( bDbgEnabled && iLevel <= iDbgLevel )
			{
				Console.WriteLine( str );
			}
		}

		public string GetErrorCodeDescription( uint iCode )
		{
			return ( iCode < astrErrorTexts.Length ) ? astrErrorTexts[ iCode ] : "Unknown error code " + iCode;
		}

		public string GetJobStatusDescription( uint iCode )
		{
			return ( iCode < astrJobStatusTexts.Length ) ? astrJobStatusTexts[ iCode ] : "Unknown job status " + iCode;
		}

		private Client GetClient( int iClientId )
		{
			lock ( dictClients )
			{
				Client oClient;
				return dictClients.TryGetValue( iClientId, out oClient ) ? oClient : null;
			}
		}

		private uint Send( Client oClient, string strMessage )
		{
			try
			{
				byte[] abData = Encoding.UTF8.GetBytes( strMessage );
				oClient.oSocket.Send( abData, abData.Length, oClient.oGroup );
				return SUCCESS;
			}
			catch ( Exception ex )
			{
				DbgWrite( 0, "Broadcast send: " + ex.Message );
				return SEND_FAILED;
			}
		}

		private void ReceiveLoop( Client oClient )
		{
			IPEndPoint oFrom = null;
			try
			{
				while ( true )
				{
					string[] astrParts = Encoding.UTF8.GetString( oClient.oSocket.Receive( ref oFrom ) ).Split( new char[] { ' ' }, 4 );
					lock ( oClient )
					{
						if ( 3 == astrParts.Length && "DEVICE" == astrParts[ 0 ] )
						{
							if ( !oClient.lstServers.Exists( oServer => oServer.Key == astrParts[ 1 ] ) )
							{
								oClient.lstServers.Add( new KeyValuePair<string, string>( astrParts[ 1 ], astrParts[ 2 ] ) );
							}
						}
						else if ( 4 == astrParts.Length && "DATA" == astrParts[ 0 ] )
						{
							oClient.dictData[ astrParts[ 1 ] + " " + astrParts[ 2 ] ] = astrParts[ 3 ];
						}
					}
				}
			}
			catch ( Exception )
			{
				// the socket was closed by clientDetachBroadcast
			}
		}

	}
}
