using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SMCServerLoader;
using Xunit;

public class TelnetTests
{
	private static Form1 NewRootForm( )
	{
		Form1 oForm = LoaderTests.NewForm( );
		oForm.txtUser.Text = "root";
		oForm.txtPassword.Text = "PASSWORD_PLACEHOLDER";
		return oForm;
	}

	[Fact]
	public void StopServerThenRebootStartsBothAgain( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		using ( Form1 oForm = NewRootForm( ) )
		{
			Assert.Contains( "Stop server: True", LoaderTests.Click( oForm, "Stop server" ) );
			string strPs = oStandIn.Shell( "ps" );
			// After Stop server, ps lists neither server, and after Reboot both run again from
			// /mnt/SMC.
			Assert.DoesNotContain( "SMCServer.elf", strPs );
			Assert.DoesNotContain( "LxServer.elf", strPs );

			Assert.Contains( "Reboot: True", LoaderTests.Click( oForm, "Reboot" ) );
			strPs = oStandIn.Shell( "ps" );
			Assert.Contains( "/mnt/SMC/SMCServer.elf", strPs );
			Assert.Contains( "/mnt/SMC/LxServer.elf", strPs );

			// A device with a banner and a prompt of its own, then one that sends nothing after
			// the password.
			oForm.txtTargetIP.Text = "127.0.0.2";
			TcpListener oDevice = OtherDevice( "\r\nWelcome to the box\r\nroot@box:~# " );
			// A different banner and the prompt "root@box:~# " still count as a login, so Stop
			// server reports True.
			Assert.Contains( "Stop server: True", LoaderTests.Click( oForm, "Stop server" ) );
			oDevice.Stop( );
			oDevice = OtherDevice( null );
			// The silent device gives no reply after the password, so the job fails with this
			// login error instead of hanging.
			Assert.Contains( "Stop server: ERROR TelnetStopOldServer() exception:  TelnetStopOldServer(): Could not login", LoaderTests.Click( oForm, "Stop server" ) );
			oDevice.Stop( );
		}
	}

	// Plays another device's telnet on 127.0.0.2:23 for one session: any login, then strAfterLogin
	// and an echo of each line with the prompt "root@box:~# "; null keeps silent after the password.
	private static TcpListener OtherDevice( string strAfterLogin )
	{
		TcpListener oListener = new TcpListener( IPAddress.Parse( "127.0.0.2" ), 23 );
		oListener.Start( );
		new Thread( ( ) =>
		{
			using ( TcpClient oClient = oListener.AcceptTcpClient( ) )
			{
				NetworkStream oStream = oClient.GetStream( );
				// ASCII gives one byte per character, so strText.Length is also the byte count.
				Action<string> Write = strText => oStream.Write( Encoding.ASCII.GetBytes( strText ), 0, strText.Length );
				string strLine = "";
				int iLines = 0, iByte;
				Write( "login: " );
				// Serves a single session: the loop ends when the client closes and ReadByte
				// returns -1.
				while ( -1 != ( iByte = oStream.ReadByte( ) ) )
				{
					if ( '\r' != iByte )
					{
						strLine += (char)iByte;
						continue;
					}
					iLines++;
					// Lines end at each CR. With a banner, "root\r" gets "Password: ", the second
					// line gets the banner and prompt, and a later "ps\r" gets "ps\r\nroot@box:~#
					// ". With strAfterLogin null, every reply after "Password: " is null and
					// nothing is written.
					string strReply = ( 1 == iLines ) ? "Password: " : ( 2 == iLines || null == strAfterLogin ) ? strAfterLogin : strLine + "\r\nroot@box:~# ";
					strLine = "";
					if ( null != strReply )
					{
						Write( strReply );
					}
				}
			}
		} ) { IsBackground = true }.Start( );
		return oListener;
	}

	[Fact]
	public void RemountMakesMediaWritableAndPlatformIsPetaLinux2018( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		using ( Form1 oForm = NewRootForm( ) )
		{
			Assert.Contains( "Remount RW: True", LoaderTests.Click( oForm, "Remount RW" ) );
			Assert.Contains( "/dev/mmcblk0p1 on /media type vfat (rw,relatime)", oStandIn.Shell( "mount" ) );
			Assert.Contains( "Platform: PetaLinux2018", LoaderTests.Click( oForm, "Platform" ) );
		}
	}

	[Fact]
	public void SentFileIsRemovedAndFilesAreCopied( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		using ( Form1 oForm = NewRootForm( ) )
		{
			string strLocal = Path.Combine( StandIn.NewTempFolder( ), "old.cfg" );
			File.WriteAllText( strLocal, "old" );
			oForm.txtLocalPath.Text = strLocal;
			oForm.txtRemotePath.Text = "old.cfg";
			oForm.txtLocation.Text = "7";
			// Location 7 puts old.cfg under /mnt/SMC, where the Remove files job below looks for
			// it.
			Assert.Contains( "Send file: 0", LoaderTests.Click( oForm, "Send file" ) );

			oForm.txtRemotePath.Text = "/mnt/SMC";
			// For Remove files, txtRemotePath holds the folder and txtRemotePath2 the pattern; for
			// Copy files below, they hold the source and destination folders.
			oForm.txtRemotePath2.Text = "*.cfg";
			Assert.Contains( "Remove files: True", LoaderTests.Click( oForm, "Remove files" ) );
			Assert.False( File.Exists( oStandIn.DevicePath( "/mnt/SMC/old.cfg" ) ) );

			File.WriteAllText( oStandIn.DevicePath( "/mnt/SMC/Config/A.xml" ), "a" );
			File.WriteAllText( oStandIn.DevicePath( "/mnt/SMC/Config/B.xml" ), "b" );
			oForm.txtRemotePath.Text = "/mnt/SMC/Config";
			oForm.txtRemotePath2.Text = "/var/volatile/tmp";
			Assert.Contains( "Copy files: True", LoaderTests.Click( oForm, "Copy files" ) );
			Assert.Equal( "b", File.ReadAllText( oStandIn.DevicePath( "/var/volatile/tmp/B.xml" ) ) );
			Assert.True( File.Exists( oStandIn.DevicePath( "/var/volatile/tmp/A.xml" ) ) );
			Assert.Contains( "Sync: True", LoaderTests.Click( oForm, "Sync" ) );
		}
	}

	[Fact]
	public void LicenceLinkIsCreatedCheckedAndRemoved( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		using ( Form1 oForm = NewRootForm( ) )
		{
			File.WriteAllText( oStandIn.DevicePath( "/QSPIflash/SMC.lic" ), "licence" );
			oForm.txtRemotePath.Text = "/mnt/SMC/SMC.lic";
			oForm.txtRemotePath2.Text = "/QSPIflash/SMC.lic";

			// The link is made at txtRemotePath for the existing file named in txtRemotePath2;
			// Check link is False once the link is removed, and also when the file it would point
			// to is missing.
			Assert.Contains( "Create link: True", LoaderTests.Click( oForm, "Create link" ) );
			Assert.Contains( "Check link: True", LoaderTests.Click( oForm, "Check link" ) );
			Assert.Contains( "Remove link: True", LoaderTests.Click( oForm, "Remove link" ) );
			Assert.Contains( "Check link: False", LoaderTests.Click( oForm, "Check link" ) );

			oForm.txtRemotePath2.Text = "/QSPIflash/Missing.lic";
			Assert.Contains( "Create link: False", LoaderTests.Click( oForm, "Create link" ) );
			Assert.Contains( "Check link: False", LoaderTests.Click( oForm, "Check link" ) );
		}
	}

	[Fact]
	public void QSPIIsMountedAndEraseEmptiesIt( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		using ( Form1 oForm = NewRootForm( ) )
		{
			File.WriteAllText( oStandIn.DevicePath( "/QSPIflash/SMC.lic" ), "licence" );

			Assert.Contains( "QSPI mounted: True", LoaderTests.Click( oForm, "QSPI mounted" ) );
			Assert.Contains( "Erase QSPI: True", LoaderTests.Click( oForm, "Erase QSPI" ) );
			// Erase QSPI leaves /QSPIflash with no entries at all, not only without the licence
			// file.
			Assert.Empty( Directory.GetFileSystemEntries( oStandIn.DevicePath( "/QSPIflash" ) ) );
		}
	}

	[Fact]
	public void WrongPasswordMakesTheJobReportFailure( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		using ( Form1 oForm = NewRootForm( ) )
		{
			oForm.txtPassword.Text = "wrong";

			// A failed login turns into the job's error text, and ps shows the server still
			// running, so nothing was stopped.
			Assert.Contains( "Stop server: ERROR TelnetStopOldServer() exception", LoaderTests.Click( oForm, "Stop server" ) );
			Assert.Contains( "/mnt/SMC/SMCServer.elf", oStandIn.Shell( "ps" ) );
		}
	}
}
