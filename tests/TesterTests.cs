using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using LorneLor.ECUtilsMain;
using Xunit;

public class TesterTests
{
	// Runs the tester in a fresh folder, ends it after a minute (a dialog waits for a click) and
	// returns its Loader.log; strConsole gets what it printed.
	private static string RunTester( out string strConsole )
	{
		string strWorkDir = StandIn.NewTempFolder( );
		ProcessStartInfo oStart = new ProcessStartInfo( "mono",
			"\"" + Path.Combine( StandIn.strRepoRoot, "AppTester/bin/Debug/net48/AppTester.exe" ) + "\"" )
			{ UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = strWorkDir };
		Process oTester = Process.Start( oStart );
		Task<string> oConsole = oTester.StandardOutput.ReadToEndAsync( );
		if ( !oTester.WaitForExit( 60000 ) )
		{
			oTester.Kill( );
		}
		oTester.WaitForExit( );
		strConsole = oConsole.Result;
		Assert.Equal( 0, oTester.ExitCode );
		return File.ReadAllText( Path.Combine( strWorkDir, "Loader.log" ) );
	}

	[Fact]
	public void TesterFindsTheControllerAndRunsTheSessionTest( )
	{
		string strConsole, strLog;
		using ( StandIn oStandIn = new StandIn( ) )
		{
			strLog = RunTester( out strConsole );

			Assert.Contains( "Server count: 1", strConsole );
			Assert.Contains( "Poll found 1 target(s)", strLog );
			Assert.Contains( "SessionTest data type 1: <SysInfo>", strLog );
			Assert.Contains( "SessionTest data type 7: <StatInfo>", strLog );
		}

		// The controller answers only the second of three interfaces: neither the last one's empty
		// answer nor the first one's reads may lose it.
		using ( new Interfaces( ) )
		using ( new StandIn( "--ip 10.99.0.2 --no-shell" ) )
		{
			strLog = RunTester( out strConsole );

			Assert.Contains( "Poll found 1 target(s)", strLog );
			Assert.Contains( "ECSession.Login(10.99.0.2): OK", strLog );
			Assert.Contains( "SessionTest data type 1: <SysInfo>", strLog );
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
