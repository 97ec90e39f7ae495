// Stand-in for the telnet library Net.Graphite.Telnet / De.Mud.Telnet (not served by any
// registry): only the members RenbetixTelnet calls. A plain TCP telnet client that refuses every
// option the server asks for and hands on the text it receives.
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using De.Mud.Telnet;

namespace De.Mud.Telnet
{
	public class DataAvailableEventArgs : EventArgs
	{
		public DataAvailableEventArgs( string strData )
		{
			Data = strData;
		}

		public string Data { get; private set; }
	}

	public delegate void DataAvailableEventHandler( object sender, DataAvailableEventArgs e );
	public delegate void DisconnectedEventHandler( object sender, EventArgs e );
}

namespace Net.Graphite.Telnet
{
	public class TelnetWrapper
	{
		private const byte IAC = 255, DONT = 254, DO = 253, WONT = 252, WILL = 251, SB = 250, SE = 240;

		private TcpClient oClient;
		private NetworkStream oStream;
		private readonly object oLock = new object( );

		public event DataAvailableEventHandler DataAvailable;
		public event DisconnectedEventHandler Disconnected;

		public string Hostname { get; set; }
		public int Port { get; set; }
		public string TerminalType { get; set; }

		public string CR
		{
			get { return "\r"; }
		}

		public string CRLF
		{
			get { return "\r\n"; }
		}

		public bool Connected
		{
			get { TcpClient oCurrent = oClient; return null != oCurrent && oCurrent.Connected; }
		}

		public void Connect( )
		{
			oClient = new TcpClient( Hostname, Port );
			oStream = oClient.GetStream( );
		}

		// Reads in the background and raises DataAvailable with the text, option requests
		// stripped and refused; raises Disconnected when the server closes.
		public void Receive( )
		{
			NetworkStream oReadStream = oStream;
			Thread oThread = new Thread( ( ) =>
			{
				byte[] abBuffer = new byte[ 4096 ];
				byte bCommand = 0;              // IAC: a command byte comes next; DO..WONT: an option byte
				bool bInSubNegotiation = false;
				try
				{
					int iRead;
					while ( 0 < ( iRead = oReadStream.Read( abBuffer, 0, abBuffer.Length ) ) )
					{
						StringBuilder sbText = new StringBuilder( );
						for ( int i = 0; i < iRead; i++ )
						{
							byte b = abBuffer[ i ];
							if ( 0 == bCommand )
							{
								if ( IAC == b )
								{
									bCommand = IAC;
								}
								else if ( !bInSubNegotiation )
								{
									sbText.Append( (char)b );
								}
							}
							else if ( IAC == bCommand )
							{
								bInSubNegotiation = ( SB == b ) || ( bInSubNegotiation && SE != b );
								if ( IAC == b && !bInSubNegotiation )
								{
									sbText.Append( (char)b );
								}
								bCommand = ( WILL <= b && DONT >= b ) ? b : (byte)0;
							}
							else
							{
								// Refuses what the server asks for: DO -> WONT, WILL -> DONT.
								if ( DO == bCommand || WILL == bCommand )
								{
									Write( new byte[] { IAC, DO == bCommand ? WONT : DONT, b } );
								}
								bCommand = 0;
							}
						}
						if ( 0 < sbText.Length && null != DataAvailable )
						{
							DataAvailable( this, new DataAvailableEventArgs( sbText.ToString( ) ) );
						}
					}
				}
				catch ( Exception )
				{
					// the connection was closed by Disconnect
				}
				Disconnect( );
			} );
			oThread.IsBackground = true;
			oThread.Start( );
		}

		public void Send( string strText )
		{
			Write( Encoding.ASCII.GetBytes( strText ) );
		}

		// Closes the connection; raises Disconnected once. Safe when closed or never connected.
		public void Disconnect( )
		{
			TcpClient oClosing;
			lock ( oLock )
			{
				oClosing = oClient;
				oClient = null;
			}
			if ( null != oClosing )
			{
				oClosing.Close( );
				if ( null != Disconnected )
				{
					Disconnected( this, EventArgs.Empty );
				}
			}
		}

		private void Write( byte[] abData )
		{
			oStream.Write( abData, 0, abData.Length );
		}
	}
}
