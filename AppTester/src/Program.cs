/*
 * Runs one test pass against a controller found by broadcast search. An ECBroadcast polls six
 * rounds for controllers, and the status and system info of each controller found are read by
 * name. The user then picks one through Yes/No dialogs, and an ECSession is opened to it, logged
 * in, tested and logged out. The broadcast clients are detached after a failed search, at the
 * normal end, and in the catch block.
 */
using System;
using System.Windows.Forms;

using Cti.Session;
using LorneLor.ECUtilsMain;
using LorneLor.BroadcastMain;

class MainClass
{
    public static bool Exists(ECBroadcast poObj)
    {
    	return (null != poObj);
    }

    public static bool Exists(ECSession poObj)
    {
    	return (null != poObj);
    }

    public static bool Query( string question, string title )
    {
        return DialogResult.Yes == MessageBox.Show(question, title,
    			MessageBoxButtons.YesNo, MessageBoxIcon.Question,
    			MessageBoxDefaultButton.Button2);
    }

    public static void Main(string[] args)
    {
		ECBroadcast oECBroadcast = null;
		ECUtils     oECUtils = new ECUtils( );

		try
		{
			oECBroadcast = new ECBroadcast( oECUtils );
			oECBroadcast.DbgEnable( true, 0 );

			if ( MainClass.Exists( oECBroadcast ) )
			{
				// Broadcast a Search for Smart client
				int    iActualSMCCount = 0, i;
				string strBroadcastRespList = "";
				int    iPollCnt = 6;

				// A nonzero result means either no controller was found (1) or the last list
				// request returned an error code; either way the program detaches and exits.
				if ( UInt32.MinValue !=
					oECBroadcast.SearchSMCs( out iActualSMCCount,
					                         out strBroadcastRespList, iPollCnt ) )
				{
					MessageBox.Show( "ERROR: Search did not find any controllers",
						"AppTester", MessageBoxButtons.OK );
					oECBroadcast.Detach();
    				return;
    			}

				// Index i in these arrays matches the i-th Device element of the joined search
				// list.
				string[] astrServerAddresses   = new string[ iActualSMCCount ];
				string[] astrServerLocalIPs    = new string[ iActualSMCCount ];
				int[]    aiServerPortNumbers   = new int[ iActualSMCCount ];

				// Pick from a list of SMC'a if more than 1 found.
				// Otherwise connect to singular SMC responder.
				int iPreferedSMCIndex = 0;

				string strStatInfoXML;
				string strName, strSysInfoXML, strTemp;

				for ( i = 0; i < iActualSMCCount; i++ )
				{
					// Add SMC ECName to list
					oECUtils.ReadFromXML( strBroadcastRespList, i, "Device", "name", out strName );
					// The local IP a controller was seen on is later the session host, while the
					// IP from its system info is passed to Login.
					oECUtils.ReadFromXML( strBroadcastRespList, i, "Device", "localip", out astrServerLocalIPs[i] );

			        // Both reads go through the client id that listed this name in the last
			        // search.
			        oECBroadcast.ReadStatInfo( strName, out strStatInfoXML );
			        oECBroadcast.DbgWrite( 0, strStatInfoXML + "\n" );

					// Read Ip sys info
					oECBroadcast.ReadSysInfo( strName, out strSysInfoXML );
					oECUtils.ReadFromXML( strSysInfoXML, 0, "IP", null, out astrServerAddresses[ i ] );
					oECUtils.ReadFromXML( strSysInfoXML, 0, "Port", null, out strTemp );
					// A non-numeric port text makes Convert throw, which ends the run in the catch
					// below.
					aiServerPortNumbers[ i ] = Convert.ToInt32( strTemp );
			        oECBroadcast.DbgWrite( 0, strSysInfoXML + "\n" );
				}

				// Ask user to pick controller
				if ( iActualSMCCount > 1)
				{
					// The first Yes wins; if every answer is No, the index stays 0. With three
					// controllers, answering No then Yes selects index 1.
					for ( i = 0; i < iActualSMCCount; i++ )
					{
						// Ask user to pick controller
						if ( true == Query( "Want to connect to controller: " + astrServerAddresses[ i ] + " ?", "API Tester program" ) )
						{
							iPreferedSMCIndex = i;
							break;
						}
					}  // end for every SMC found
				}
				else if ( 1 == iActualSMCCount )
				{
					iPreferedSMCIndex = 0;
				}

				//////////////////////////////////////////////////////////////////////////////
				// Setup Login ECSession class connection to the EC server
				//////////////////////////////////////////////////////////////////////////////
				ECSession poECSession;

				// Create SMC Config Manager ECSession connection
				poECSession = new ECSession( astrServerLocalIPs[ iPreferedSMCIndex ],
				                             aiServerPortNumbers[ iPreferedSMCIndex ], oECUtils );

				// login and run Main Functional Test
				if ( true == MainClass.Exists( poECSession ) )
				{
					if ( true == poECSession.Login( astrServerAddresses[ iPreferedSMCIndex ] ) )
					{
						poECSession.SessionTest( );
					}

					poECSession.Logout( );
				}

				oECBroadcast.DbgWrite( 0, "\n\niBroadcast.Detach\n" );
				oECBroadcast.Detach();
			}
		}
		catch (Exception ex)
		{
			// Detaches only when the broadcast object was created before the exception.
			if (null != oECBroadcast)
			{
				oECBroadcast.DbgWrite( 0, "\nUnexpected SMCBroadcast Client exception: " + ex.Message + "\n");
				oECBroadcast.Detach();
			}

			MessageBox.Show( "Unexpected SMCBroadcast server exception:", "LecTester",
				MessageBoxButtons.OK );
   		}
    }
}
