using System;
using System.Threading;
using System.Collections;
using System.Xml;

using LorneLor.BroadcastMain;
using LorneLor.ECUtilsMain;

public class ECBroadcast
{
	// Internal variabes
	private ECUtils oECUtils;
	private Broadcast  cA;
	/// <summary>
	/// Holds the id of the last attach attempt until AttachAllLocalIPAddresses resets it to the
	/// first id in ClientIDs; -1 means no client.
	/// </summary>
	private int    piClientId = -1;

	// Return values, set for last request only
	public string strCurrServerVer;
	public string strCurrFpgaVer;
	public string strCurrObjExtVer;

	public string strCurrECAddress;
	public string strCurrNetMask;
	public string strCurrMSN;

	public int    iCurrECPortNumber;
	public int    iCurrStateCode;
	public int    iCurrFreePermStorage;

	/// <summary>
	/// Holds one client id per entry of lstLocalIPAddresses, added in the same order.
	/// </summary>
	private System.Collections.ArrayList ClientIDs = new System.Collections.ArrayList(  );

	/// <summary>
	/// The client id that reached each controller of the last search, by controller name.
	/// </summary>
	private System.Collections.Hashtable ServerClientIDs = new System.Collections.Hashtable( );

	private System.Collections.ArrayList lstLocalIPAddresses = new System.Collections.ArrayList( );
	private string                       strBroadcastAddress = "224.168.100.2";
	private int                          iBroadcastPortNumber = 11000;


	// Constants
	public enum BroadcastDataTypes : int
	{
        SystemInfo = 1
       ,StatusInfo = 7
	}

    public ECBroadcast( ECUtils poECUtils )
    {
    	this.oECUtils = poECUtils;
    	this.strCurrECAddress  = "";
    	this.iCurrECPortNumber = 0;
    	this.iCurrStateCode    = 0;

		try
		{
	    	oECUtils.LogWrite( 0, "Creating BROADCAST object. " );

	     	// Every ECBroadcast shares this one Broadcast instance.
	     	cA = Broadcast.Instance;
    		AttachAllLocalIPAddresses( );
    	}
		catch (Exception ex)
		{
    		oECUtils.LogWrite( 0, "\r\nUnexpected SMCBroadcast server exception: " + ex.Message );
   		}
    }

	// server detach and free memory
	public void Detach()
	{
  		oECUtils.LogWrite(0,"\r\n\r\n Exiting.  clientDetachBroadcast( ) .......");

		for(int j=0; j<this.ClientIDs.Count; j++)
		{
     		cA.ClearBroadcastList( (int)this.ClientIDs[j] );
	  		cA.clientDetachBroadcast( (int)this.ClientIDs[j] );
		}

		// The half-second pause gives the detach calls time to settle before the caller goes on.
		Thread.Sleep(500);
	}

	// clear the broadcast lists of all attached clients
	public void ClearList()
	{
  		oECUtils.LogWrite(0,"\r\n\r\n Clearing broadcst list.  ClearBroadcastList( ) .......");

		for(int j=0; j<this.ClientIDs.Count; j++)
		{
     		cA.ClearBroadcastList( (int)this.ClientIDs[j] );
		}

		Thread.Sleep(500);
	}

	public void AttachAllLocalIPAddresses( )
	{
		try
		{
			System.UInt32 iStatus = 0;
			string  strIPList;

			oECUtils.GetLocalIPAddresses( out  strIPList );
			string[] pstrStringsSplit = strIPList.Split( new Char [] {','} );


	        oECUtils.LogWrite( 0, "\n Number of local IP addresses found: " + (pstrStringsSplit.Length).ToString( ) + "\n" );

			foreach (string strIP in pstrStringsSplit)
			{
				if ( false == lstLocalIPAddresses.Contains( strIP ) && 0 != strIP.CompareTo( "0.0.0.0" ) )
				{
					iStatus = cA.clientAttachBroadcast(  this.strBroadcastAddress,
                      						    strIP,
                      							this.iBroadcastPortNumber, ref this.piClientId );

					// An attach counts as failed if the status is non-zero or no id came back;
					// only successes are added to both lists.
					if ( UInt32.MinValue != iStatus || -1 == piClientId )
					{
			     		oECUtils.LogWrite(0, "\r\n cB.clientAttachBroadcast(" + strIP + ") FAILED.");
					}
					else
					{
						// Success
			     		oECUtils.LogWrite(0, "\r\n New Local IP address found: " + strIP + "\n");
						this.lstLocalIPAddresses.Add( strIP );
						this.ClientIDs.Add( this.piClientId );
					}
				}
			}

			// The reads below use the first attached id for a controller that the last search did
			// not list. With no attached client this indexing throws and the catch only logs it.
			this.piClientId = (int)this.ClientIDs[ 0 ];
    	}
		catch (Exception ex)
		{
    		oECUtils.LogWrite(0, "\r\nSMCBroadcast server Unexpected exception: " + ex.Message);
   		}
	}

	// Browse for SMC
	//
	// Input:
	// out int iServerCount      ... Number of SMC controllers founds
	// out string strServerList    ... Output in xml format
	// int iPollCnt              ...  # of times to send a proble request
	//
	// <EMD_BROADCAST>
	// <Device ... />  - a controller xml enty
	// <Device ... />  - a controller xml enty
	//
	// Return Value ... 0 is there were not issues, otherwise errors otherwise
	//
	public UInt32 SearchSMCs( out int iServerCount, out string strServerList, int iPollCnt )
	{
		strServerList   = "";
		iServerCount = 0;
		UInt32 iStatus = 0;
		// Attaches any local interface that has appeared since construction before polling.
		AttachAllLocalIPAddresses( );

	    // Polls every attached client iPollCnt times, one second apart, so a search takes about
	    // iPollCnt seconds; the default of 6 takes about 6.
	    for(int i=0; i<iPollCnt; i++)
	    {
			// Each client lists the controllers that have answered it, so every round joins the
			// lists of all clients. A controller listed by several clients counts once, under the
			// first client that lists it; the reads below go through that client.
			Hashtable oServerClientIDs = new Hashtable( );
			strServerList = "";
	 		for(int j=0; j<this.ClientIDs.Count; j++)
			{

             	if ( -1 != (int)this.ClientIDs[j] )
				{
					int    iClientCount = 0;
					string strClientList = "";
				    iStatus = cA.getServerList( (int)this.ClientIDs[j], ref iClientCount, ref strClientList );
					if ( iClientCount > 0 )
					{
						XmlDocument oClientList = new XmlDocument( );
						oClientList.LoadXml( strClientList );
						foreach ( XmlElement oDevice in oClientList.GetElementsByTagName( "Device" ) )
						{
							string strName = oDevice.GetAttribute( "name" );
							if ( !oServerClientIDs.Contains( strName ) )
							{
								oServerClientIDs[ strName ] = this.ClientIDs[j];
								strServerList += oDevice.OuterXml;
							}
						}
					}
					iServerCount = oServerClientIDs.Count;
					cA.DbgWrite(0, "Server count: " + iServerCount.ToString( "0 " ) );
				}
			}
			this.ServerClientIDs = oServerClientIDs;

		    Thread.Sleep(1000);
		}
		strServerList = "<EMD_BROADCAST>" + strServerList + "</EMD_BROADCAST>";

  		oECUtils.LogWrite(0,	" - Poll found " + iServerCount.ToString() + " target(s)");

		if ( 0 == iServerCount )  // If SMC not found return 1
		{
 			return 1;
		}
		else
		{
			return iStatus;
		}
	}

	// The client that listed the controller in the last search, else piClientId, the first
	// attached client.
	private int ClientIdOf( string strECName )
	{
		return ServerClientIDs.Contains( strECName ) ? (int)ServerClientIDs[ strECName ] : piClientId;
	}

	// Query SMC Server System Info
	//
	// Input:
	// string strECName      ... EC ECName
	// out string strSysInfo ... Output status in xml format
	public UInt32 ReadSysInfo ( string strECName , out string strSysInfo )
	{
		UInt32 iSts = 0;
		strSysInfo = "";
		// The state code is set to 0x80 before the request and replaced only when the read
		// succeeds.
		this.iCurrStateCode     = 0x80;
		iSts = 1;

	    //  Read System Information data
		//      - Doesn't require use of EC ID on client connection
        int iDataType = (int)ECBroadcast.BroadcastDataTypes.SystemInfo;
		iSts = cA.getBroadcastData( ClientIdOf( strECName ), strECName, iDataType,
                                ref strSysInfo );

	    if ( UInt32.MinValue == iSts )
	    {
	   		oECUtils.LogWrite(0, "\r\n SUCCESS cA.getBroadcastData('" + strECName + "', 0x" + iDataType.ToString("x8") + ")\r\n");
			oECUtils.LogWrite(3, strSysInfo);
			oECUtils.ReadFromXML( strSysInfo, 0, "AVer",              null, out strCurrServerVer );
			oECUtils.ReadFromXML( strSysInfo, 0, "FPGAFirmVer",       null, out strCurrFpgaVer );
			oECUtils.ReadFromXML( strSysInfo, 0, "ObjExtVer",         null, out strCurrObjExtVer );

			oECUtils.ReadFromXML( strSysInfo, 0, "IP",                null, out strCurrECAddress );
			oECUtils.ReadFromXML( strSysInfo, 0, "NetMask",           null, out strCurrNetMask );
			oECUtils.ReadFromXML( strSysInfo, 0, "MSN",               null, out strCurrMSN );

			string strTemp = "";
			oECUtils.ReadFromXML( strSysInfo, 0, "Port",              null, out strTemp );
			// Port, StateCode and FreePermStorage must be integer text; Convert.ToInt32 throws
			// otherwise and the exception reaches the caller.
			iCurrECPortNumber = Convert.ToInt32( strTemp );

			oECUtils.ReadFromXML( strSysInfo, 0, "StateCode",         null, out strTemp );
			iCurrStateCode = Convert.ToInt32( strTemp );

			oECUtils.ReadFromXML( strSysInfo, 0, "FreePermStorage",   null, out strTemp );
			iCurrFreePermStorage = Convert.ToInt32( strTemp );
	    }
	    else
	    {
			cA.DbgWrite(0, ".ret=" + iSts.ToString("X"));
	    }

	    return iSts;
	}

	// Query SMC Server State
	//
	// Input:
	// out string strStatInfo ... Output status in xml format
	public UInt32 ReadStatInfo ( string strECName, out string strStatInfo )
	{
		strStatInfo = "";

	    //  Read Status Information data
        int iDataType = (int)BroadcastDataTypes.StatusInfo;

		UInt32 iSts = cA.getBroadcastData(  ClientIdOf( strECName ), strECName, iDataType,
                                    ref strStatInfo );

	    if ( UInt32.MinValue == iSts )
	    {
	   		oECUtils.LogWrite(0, "\r\n SUCCESS cA.getBroadcastData('" + strECName + "', " + iDataType.ToString("x8") + ")\r\n");
	   		oECUtils.LogWrite(3, strStatInfo );
	    }
	    else
	    {
			cA.DbgWrite(0, ".ret=" + iSts.ToString("X"));
	    }

	    return iSts;
	}

	public void ClearBroadcastList()
	{
        cA.ClearBroadcastList( this.piClientId );
    }

	// Return error code description string
	public string GetErrorCodeDescription( UInt32 iCode )
	{
		return cA.GetErrorCodeDescription( iCode );
    }

	// Return job status description string
	public string GetJobStatusDescription( UInt32 iCode )
	{
		return cA.GetJobStatusDescription( iCode );
    }

	public string GetJobStatusDescription( string strCode )
	{
		// An empty reply is reported as no reply from the server instead of being parsed.
		if ( 0 == strCode.Length )
		{
			return "\nERROR: SMC Server did not reply to request.";
		}

		try
		{
			// Text that is not an unsigned integer, such as "-1" or "abc", throws here and comes
			// back as an error string.
			uint iCode = System.Convert.ToUInt32( strCode );
			return cA.GetJobStatusDescription( iCode );
		}
		catch ( Exception ex )
		{
			return "\nERROR: SMC invalid Server response. exception: " + ex.Message;
		}
	}

	public void DbgWrite( int iLevel, string str )
	{
		cA.DbgWrite( iLevel, str );
	}

	public void DbgEnable( bool flag, int iLevel )
	{
		cA.DbgEnable(flag, iLevel);
	}
}
