using System;
using System.Diagnostics;
using System.IO;
using LorneLor.ECUtilsMain;
using Xunit;

public class TesterTests
{
	[Fact]
	public void J1_TesterFindsTheControllerAndRunsTheSessionTest( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		{
			string strWorkDir = StandIn.NewTempFolder( );
			ProcessStartInfo oStart = new ProcessStartInfo( "mono",
				"\"" + Path.Combine( StandIn.strRepoRoot, "002_part/bin/Debug/net48/AppTester.exe" ) + "\"" )
				{ UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = strWorkDir };
			Process oTester = Process.Start( oStart );
			string strConsole = oTester.StandardOutput.ReadToEnd( );
			Assert.True( oTester.WaitForExit( 60000 ) );

			Assert.Equal( 0, oTester.ExitCode );
			Assert.Contains( "Server count: 1", strConsole );
			string strLog = File.ReadAllText( Path.Combine( strWorkDir, "Loader.log" ) );
			Assert.Contains( "Poll found 1 target(s)", strLog );
			Assert.Contains( "SessionTest data type 1: <SysInfo>", strLog );
			Assert.Contains( "SessionTest data type 7: <StatInfo>", strLog );
		}
	}

	[Fact]
	public void SearchWithNoControllerReturnsOneWithItsText( )
	{
		ECBroadcast oECBroadcast = new ECBroadcast( new ECUtils( ) );   // the loader's copy
		int iCount;
		string strList;

		Assert.Equal( 1u, oECBroadcast.SearchSMCs( out iCount, out strList, 2 ) );
		Assert.Equal( 0, iCount );
		Assert.Equal( "No controller answered the request", oECBroadcast.GetErrorCodeDescription( 1 ) );
		oECBroadcast.Detach( );
	}
}
