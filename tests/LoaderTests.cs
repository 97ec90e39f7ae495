using System.IO;
using LorneLor.ECUtilsMain;
using SMCServerLoader;
using Xunit;

public class LoaderTests
{
	/// <summary>
	/// Holds 0, 255 and CR LF, so the byte-for-byte comparisons after a transfer fail if any of
	/// those bytes is altered or dropped on the way.
	/// </summary>
	private static readonly byte[] abFirmware = { 0, 1, 2, 255, 13, 10 };

	public static Form1 NewForm( )
	{
		Form1 oForm = new Form1( );
		oForm.Show( );
		oForm.txtTargetIP.Text = "127.0.0.1";
		return oForm;
	}

	// Clicks one of the form's job buttons and returns what it showed.
	public static string Click( Form1 oForm, string strJob )
	{
		// Only the text added after this length is returned, so earlier jobs' messages cannot
		// satisfy an assertion; this holds only if the job's text is appended before PerformClick
		// returns.
		int iStart = oForm.txtMessages.Text.Length;
		// dictButtons is keyed by the job's caption, so a misspelt job name throws
		// KeyNotFoundException instead of clicking nothing.
		oForm.dictButtons[ strJob ].PerformClick( );
		return oForm.txtMessages.Text.Substring( iStart );
	}

	private static string ReadXml( string strFile, string strElement )
	{
		string strValue;
		new ECUtils( ).ReadFromXML( File.ReadAllText( strFile ), 0, strElement, null, out strValue );
		return strValue;
	}

	[Fact]
	public void SearchFindsBothControllers( )
	{
		using ( new StandIn( ) )
		using ( new StandIn( "--name SMC-2 --ec-port 8002 --no-shell" ) )
		using ( Form1 oForm = NewForm( ) )
		{
			// With the target box empty, Search must fill TargetIPAddress itself; the assertion
			// below shows it picks 127.0.0.1.
			oForm.txtTargetIP.Text = "";
			string strShown = Click( oForm, "Search" );

			Assert.Contains( "Search: 2 controller(s) found", strShown );
			Assert.Contains( "SMC-1  IP 127.0.0.1", strShown );
			Assert.Contains( "SMC-2  IP 127.0.0.1", strShown );
			Assert.Contains( "job status: Idle", strShown );
			Assert.Equal( "127.0.0.1", oForm.TargetIPAddress );
			oForm.Close( );
		}

		// The controller answers only the second of three interfaces.
		using ( new Interfaces( ) )
		using ( new StandIn( "--ip 10.99.0.2 --no-shell" ) )
		using ( Form1 oForm = NewForm( ) )
		{
			string strShown = Click( oForm, "Search" );

			Assert.Contains( "Search: 1 controller(s) found", strShown );
			Assert.Contains( "SMC-1  IP 10.99.0.2", strShown );
			Assert.Equal( "10.99.0.2", oForm.TargetIPAddress );
			oForm.Close( );
		}
	}

	[Fact]
	public void FileGoesBothWaysAndFolderIsCreated( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		using ( Form1 oForm = NewForm( ) )
		{
			string strLocal = Path.Combine( StandIn.NewTempFolder( ), "firmware.bin" );
			File.WriteAllBytes( strLocal, abFirmware );
			oForm.txtLocalPath.Text = strLocal;
			oForm.txtRemotePath.Text = "firmware.bin";
			oForm.txtLocation.Text = "7";

			// The first send succeeds and stores the exact bytes under /mnt/SMC; a second send of
			// the same name without overwrite reports 26, and with chkOverwrite checked it reports
			// 0 again.
			Assert.Contains( "Send file: 0", Click( oForm, "Send file" ) );
			Assert.Equal( abFirmware, File.ReadAllBytes( oStandIn.DevicePath( "/mnt/SMC/firmware.bin" ) ) );
			Assert.Contains( "Send file: 26", Click( oForm, "Send file" ) );
			oForm.chkOverwrite.Checked = true;
			Assert.Contains( "Send file: 0", Click( oForm, "Send file" ) );
			// Get file writes to a new local name, so the comparison below proves the bytes came
			// back from the device and not from the original file.
			oForm.txtLocalPath.Text = strLocal + ".back";
			Assert.Contains( "Get file: 0", Click( oForm, "Get file" ) );
			Assert.Equal( abFirmware, File.ReadAllBytes( strLocal + ".back" ) );

			oForm.txtLocation.Text = "11";
			Assert.Contains( "Create folder: 0", Click( oForm, "Create folder" ) );
			Assert.True( Directory.Exists( oStandIn.DevicePath( "/var/volatile/tmp/SMC_FW_new" ) ) );

			oForm.txtLocation.Text = "99";
			// Location 99 makes Send file report 12, and an empty target address makes it report
			// 2.
			Assert.Contains( "Send file: 12", Click( oForm, "Send file" ) );
			oForm.txtTargetIP.Text = "";
			Assert.Contains( "Send file: 2", Click( oForm, "Send file" ) );
		}
	}

	[Fact]
	public void FolderIsFetchedAndNotSentBackWithoutOverwrite( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		using ( Form1 oForm = NewForm( ) )
		{
			foreach ( string strName in new string[] { "A.xml", "B.xml", "C.xml" } )
			{
				// These files exist before the job runs, so Get folder fetches from
				// /mnt/SMC/Config, location 5.
				File.WriteAllText( oStandIn.DevicePath( "/mnt/SMC/Config/" + strName ), strName );
			}
			string strLocal = StandIn.NewTempFolder( );
			oForm.txtLocalPath.Text = strLocal;
			oForm.txtLocation.Text = "5";

			Assert.Contains( "Get folder: 0", Click( oForm, "Get folder" ) );
			Assert.Equal( "B.xml", File.ReadAllText( Path.Combine( strLocal, "B.xml" ) ) );
			Assert.Equal( 3, Directory.GetFiles( strLocal ).Length );
			// The progress bar is sized to the three fetched files and ends full.
			Assert.Equal( 3, oForm.progressBar1.Maximum );
			Assert.Equal( oForm.progressBar1.Maximum, oForm.progressBar1.Value );
			// Sending the folder back without overwrite reports 26 because its files already
			// exist; after D.xml is added and overwrite is checked, it reports 0 and D.xml reaches
			// the device.
			Assert.Contains( "Send folder: 26", Click( oForm, "Send folder" ) );
			File.WriteAllText( Path.Combine( strLocal, "D.xml" ), "D.xml" );
			oForm.chkOverwrite.Checked = true;
			Assert.Contains( "Send folder: 0", Click( oForm, "Send folder" ) );
			Assert.Equal( "D.xml", File.ReadAllText( oStandIn.DevicePath( "/mnt/SMC/Config/D.xml" ) ) );

			oForm.txtLocation.Text = "9";
			// Location 9 makes Get folder report 11, and location 11 makes Send folder report 12.
			Assert.Contains( "Get folder: 11", Click( oForm, "Get folder" ) );
			oForm.txtLocation.Text = "11";
			Assert.Contains( "Send folder: 12", Click( oForm, "Send folder" ) );
		}
	}

	[Fact]
	public void FirmwareLocationIsUnderMediaOnlyWhenMediaHoldsAnEntry( )
	{
		using ( StandIn oStandIn = new StandIn( ) )
		using ( Form1 oForm = NewForm( ) )
		{
			string strLocal = Path.Combine( StandIn.NewTempFolder( ), "fw.bin" );
			File.WriteAllText( oStandIn.DevicePath( "/mnt/fw.bin" ), "old" );
			oForm.txtLocalPath.Text = strLocal;
			oForm.txtRemotePath.Text = "fw.bin";
			oForm.txtLocation.Text = "8";

			// While /media is empty, location 8 reads /mnt/fw.bin; once /media holds fw.bin, the
			// same job returns "new" from /media.
			Assert.Contains( "Get file: 0", Click( oForm, "Get file" ) );
			Assert.Equal( "old", File.ReadAllText( strLocal ) );
			File.WriteAllText( oStandIn.DevicePath( "/media/fw.bin" ), "new" );
			Assert.Contains( "Get file: 0", Click( oForm, "Get file" ) );
			Assert.Equal( "new", File.ReadAllText( strLocal ) );
		}
	}

	[Fact]
	public void MergeConfigKeepsCurrentValuesUnderTheBackupsOnes( )
	{
		string strCurrent = StandIn.NewTempFolder( ), strBackup = StandIn.NewTempFolder( );
		string strCurrentConfig = Path.Combine( strCurrent, "SMC/Config" ), strBackupConfig = Path.Combine( strBackup, "SMC/Config" );
		Directory.CreateDirectory( strCurrentConfig );
		Directory.CreateDirectory( strBackupConfig );
		File.WriteAllText( Path.Combine( strCurrentConfig, "ControlConfig.xml" ), "<Data type=\"Control\"><Speed>1</Speed><Flag>on</Flag></Data>" );
		File.WriteAllText( Path.Combine( strCurrentConfig, "LensGeneric.xml" ), "<Data type=\"Lens\"><Focus>10</Focus><Zoom>2</Zoom></Data>" );
		File.WriteAllText( Path.Combine( strCurrentConfig, "ServoParams.xml" ), "<Data type=\"ServoConfigData\"><Gain>1</Gain></Data>" );
		File.WriteAllText( Path.Combine( strBackupConfig, "ControlConfig.xml" ), "<Data type=\"Control\"><Speed>5</Speed></Data>" );
		File.WriteAllText( Path.Combine( strBackupConfig, "MyLens.xml" ), "<Data type=\"Lens\"><Focus>20</Focus></Data>" );
		File.WriteAllText( Path.Combine( strBackupConfig, "ServoParams.xml" ), "<Data type=\"ServoConfigData\"> <Gain>7</Gain></Data>" );
		string strMerge = Path.Combine( strBackup, "SMC/ConfigMerge" );

		using ( Form1 oForm = NewForm( ) )
		{
			oForm.txtLocalPath.Text = strCurrent;
			oForm.txtBackupFolder.Text = strBackup;

			// The merge writes into SMC/ConfigMerge under the backup folder: Speed 5 comes from
			// the backup, Flag "on" exists only in the current file and is kept, and MyLens.xml
			// gets Zoom 2, which only the current LensGeneric.xml holds.
			Assert.Contains( "Merge config: True", Click( oForm, "Merge config" ) );
			Assert.Equal( "5", ReadXml( Path.Combine( strMerge, "ControlConfig.xml" ), "Speed" ) );
			Assert.Equal( "on", ReadXml( Path.Combine( strMerge, "ControlConfig.xml" ), "Flag" ) );
			Assert.Equal( "20", ReadXml( Path.Combine( strMerge, "MyLens.xml" ), "Focus" ) );
			Assert.Equal( "2", ReadXml( Path.Combine( strMerge, "MyLens.xml" ), "Zoom" ) );
			// ServoParams.xml comes out identical to the backup's text, leading space and Gain 7
			// included, so this file is taken as it stands rather than merged.
			Assert.Equal( File.ReadAllText( Path.Combine( strBackupConfig, "ServoParams.xml" ) ), File.ReadAllText( Path.Combine( strMerge, "ServoParams.xml" ) ) );

			// One unparsable file in the backup makes the whole merge report False and print the
			// missing-files warning.
			File.WriteAllText( Path.Combine( strBackupConfig, "Broken.xml" ), "not xml" );
			string strShown = Click( oForm, "Merge config" );
			Assert.Contains( "Merge config: False", strShown );
			Assert.Contains( "WARNING: Some of the Config files are missing", strShown );
		}
	}
}
