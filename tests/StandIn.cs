// Test helper: starts the controller stand-in (stubs/SMCDevice) on a fresh temporary root and
// stops it again. Its ports are fixed, so the tests run one at a time.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class StandIn : IDisposable
{
	public static readonly string strRepoRoot = FindRepoRoot( );
	public readonly string strRoot = NewTempFolder( );
	private readonly Process oProcess;

	public StandIn( ) : this( "" )
	{
	}

	public StandIn( string strArgs )
	{
		oProcess = Process.Start( new ProcessStartInfo( "dotnet",
			"\"" + Path.Combine( strRepoRoot, "stubs/SMCDevice/bin/Debug/net10.0/SMCDevice.dll" ) + "\" --root \"" + strRoot + "\" " + strArgs )
			{ UseShellExecute = false, RedirectStandardOutput = true } );
		string strLine = oProcess.StandardOutput.ReadLine( );
		Assert.Contains( "ready", strLine );
		new System.Threading.Thread( ( ) => oProcess.StandardOutput.ReadToEnd( ) ).Start( );
	}

	public string DevicePath( string strDevicePath )
	{
		return Path.Combine( strRoot, strDevicePath.TrimStart( '/' ) );
	}

	// Runs one shell command on the stand-in over telnet, as root, and returns what it printed.
	public string Shell( string strCommand )
	{
		using ( TcpClient oClient = new TcpClient( "127.0.0.1", 23 ) )
		{
			NetworkStream oStream = oClient.GetStream( );
			string strReply = "";
			foreach ( string strLine in new string[] { "root", "PASSWORD_PLACEHOLDER", strCommand, null } )
			{
				strReply = "";
				while ( !strReply.EndsWith( ": " ) && !strReply.EndsWith( "SMC:~# " ) )
				{
					strReply += (char)oStream.ReadByte( );
				}
				byte[] abLine = Encoding.ASCII.GetBytes( strLine + "\r" );
				oStream.Write( abLine, 0, abLine.Length );
			}
			return strReply;
		}
	}

	public static string NewTempFolder( )
	{
		string strPath = Path.Combine( Path.GetTempPath( ), "smc-test-" + Guid.NewGuid( ).ToString( "N" ) );
		Directory.CreateDirectory( strPath );
		return strPath;
	}

	public void Dispose( )
	{
		oProcess.Kill( );
		oProcess.WaitForExit( );
	}

	private static string FindRepoRoot( )
	{
		string strDir = AppDomain.CurrentDomain.BaseDirectory;
		while ( !File.Exists( Path.Combine( strDir, "SMC.slnx" ) ) )
		{
			strDir = Path.GetDirectoryName( strDir.TrimEnd( '/' ) );
		}
		return strDir;
	}
}

// Two more interfaces in the private network (veth pairs): a1 (10.99.0.2), where a stand-in started
// with "--ip 10.99.0.2" plays, and b0 (10.98.0.1), the last one, which reaches no controller.
// Loopback, the first, then reaches none either.
public sealed class Interfaces : IDisposable
{
	public Interfaces( )
	{
		Ip( "link add a0 type veth peer name a1", "link add b0 type veth peer name b1", "addr add 10.99.0.2/24 dev a1",
			"addr add 10.98.0.1/24 dev b0", "link set a0 up", "link set a1 up", "link set b0 up", "link set b1 up" );
	}

	public void Dispose( )
	{
		Ip( "link del a0", "link del b0" );
	}

	private static void Ip( params string[] astrArgs )
	{
		foreach ( string strArgs in astrArgs )
		{
			Process oIp = Process.Start( new ProcessStartInfo( "ip", strArgs ) { UseShellExecute = false } );
			oIp.WaitForExit( );
			Assert.Equal( 0, oIp.ExitCode );
		}
	}
}
