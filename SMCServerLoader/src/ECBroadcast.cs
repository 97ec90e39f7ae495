/*
 * Finds controllers on the network through the shared Broadcast instance and reads their system
 * and status data. Construction attaches one broadcast client for each local IP address.
 * SearchSMCs attaches any new addresses, then polls every client's server list once a second,
 * merges the results by device name, and records which client reached each controller. ReadSysInfo
 * and ReadStatInfo fetch data through that client, or through the first attached client for an
 * unlisted name; ReadSysInfo also parses its reply into the public Curr fields. ClientIDs,
 * lstLocalIPAddresses, piClientId and ServerClientIDs are the state these calls share.
 */
using System;
using System.Collections;
using LorneLor.ECUtilsMain;
using LorneLor.BroadcastMain;
using System.Threading;
using System.Xml;


public class ECBroadcast
{
    /// <summary>
    /// Codes passed as the data-type argument of getBroadcastData: SystemInfo by ReadSysInfo,
    /// StatusInfo by ReadStatInfo.
    /// </summary>
    public enum BroadcastDataTypes
    {
        SystemInfo = 1,
        StatusInfo = 7
    }


    ECUtils oECUtils;
    /// <summary>
    /// Receives the id from each attach call and is then reset to the first attached id; -1 means
    /// no client was attached.
    /// </summary>
    int piClientId = -1;
    /// <summary>
    /// Ids of successful attaches, in attach order, at the same positions as lstLocalIPAddresses;
    /// they are stored boxed, so each read casts back with (int).
    /// </summary>
    private ArrayList ClientIDs = new ArrayList();
    /// <summary>
    /// The client id that reached each controller of the last search, by controller name.
    /// </summary>
    private Hashtable ServerClientIDs = new Hashtable();

    Broadcast cA;

    /// <summary>
    /// Addresses that already have a client, so repeated attach calls skip them; entries are only
    /// ever added.
    /// </summary>
    private ArrayList lstLocalIPAddresses = new ArrayList();
    /// <summary>
    /// Multicast group and port passed to every attach call.
    /// </summary>
    private string strBroadcastAddress = "224.168.100.2";
    private int iBroadcastPortNumber = 11000;

    /// <summary>
    /// Set only by a successful ReadSysInfo, so after a failed read they keep the previous
    /// controller's values; iCurrStateCode is the exception, reset to 0x80 at the start of every
    /// read.
    /// </summary>
    public string strCurrServerVer;
    public string strCurrFpgaVer;
    public string strCurrObjExtVer;
    public string strCurrECAddress;
    public string strCurrNetMask;
    public string strCurrMSN;
    public int iCurrECPortNumber;
    public int iCurrStateCode;
    public int iCurrFreePermStorage;



    /// <summary>
    /// Any failure here is only logged, so the object is still built, possibly with no clients
    /// attached.
    /// </summary>
    public ECBroadcast(ECUtils poECUtils)
    {
        //Initialization
        oECUtils = poECUtils;
        strCurrECAddress = "";
        iCurrECPortNumber = 0;
        iCurrStateCode = 0;

        try
        {
            // Create Broadcast object => call SMCBroadcast set client info
            oECUtils.LogWrite(0, "Creating BROADCAST object. ");
            cA = Broadcast.Instance;

            //Attach all local IP addresses as client.
            AttachAllLocalIPAddresses();
        }
        catch (Exception e)
        {
            oECUtils.LogWrite(0, "\r\nUnexpected SMCBroadcast server exception: " + e.Message);
        }

    }
    /// <summary>
    /// Clears, then detaches, every attached client, and waits half a second before returning.
    /// </summary>
    public void Detach( )
    {
        oECUtils.LogWrite(0, "\r\n\r\n Exiting.  clientDetachBroadcast( ) .......");
        for (int i = 0; i < ClientIDs.Count; i++)
        {
            cA.ClearBroadcastList((int)ClientIDs[i]);
            cA.clientDetachBroadcast((int)ClientIDs[i]);
        }
        Thread.Sleep(500);
    }
    /// <summary>
    /// Clears each client's broadcast list but keeps the clients attached, so searches can
    /// continue.
    /// </summary>
    public void ClearList()
    {
        oECUtils.LogWrite(0, "\r\n\r\n Clearing broadcst list.  ClearBroadcastList( ) .......");
        for (int i = 0; i < ClientIDs.Count; i++)
        {
            cA.ClearBroadcastList((int)ClientIDs[i]);
        }
        Thread.Sleep(500);
    }

    /// <summary>
    /// Attaches a client for each new, non-zero local address. A failed attach (non-zero return or
    /// id -1) is logged and left unrecorded, so the next call tries that address again.
    /// </summary>
    public void AttachAllLocalIPAddresses()
    {
        uint iRetVal = 0;
        string sIpAddrs = "";
        try
        {
            iRetVal = 0;
            oECUtils.GetLocalIPAddresses(out sIpAddrs);
            string[] astrLocalIPAddresses = sIpAddrs.Split(new[] { ',' });
            oECUtils.LogWrite(0, "\n Number of local IP addresses found: " + astrLocalIPAddresses.Length + "\n");

            foreach (string ipAddr in astrLocalIPAddresses)
            {
                if (!lstLocalIPAddresses.Contains(ipAddr) && (ipAddr.CompareTo("0.0.0.0") != 0))
                {
                    iRetVal = cA.clientAttachBroadcast(strBroadcastAddress, ipAddr, iBroadcastPortNumber, ref piClientId);
                    if ((iRetVal != 0) || (piClientId == -1))
                    {
                        oECUtils.LogWrite(0, "\r\n cB.clientAttachBroadcast(" + ipAddr + ") FAILED.");
                        continue;
                    }
                    else
                    {
                        oECUtils.LogWrite(0, "\r\n New Local IP address found: " + ipAddr + "\n");
                        lstLocalIPAddresses.Add(ipAddr);
                        ClientIDs.Add(piClientId);
                    }
                }
            }
            // piClientId is reset to the first attached client, which the reads use for a controller
            // that the last search did not list. If nothing was attached, the indexer throws and the
            // catch logs it.
            piClientId = (int)ClientIDs[0];
        }
        catch (Exception e)
        {
            oECUtils.LogWrite(0, "\r\nSMCBroadcast server Unexpected exception: " + e.Message);
        }
    }

    /// <summary>
    /// Returns 1 when no controller was found; otherwise it returns the code of the last
    /// getServerList call. With iPollCnt of zero or less no pass runs, so the count stays 0, the
    /// method returns 1, and the previous search's map is kept.
    /// </summary>
    public uint SearchSMCs(out int iServerCount, out string strServerList, int iPollCnt)
    {
        uint iRetVal = 0;

        strServerList = "";
        iServerCount = 0;

        // Re-attach all local IP addresses as client.
        AttachAllLocalIPAddresses();

        // Poll the network for query results continuously for iPolCnt no. of seconds
        for (var i = 0; i < iPollCnt; i++)
        {
            // Each client lists the controllers that have answered it, so every pass joins the
            // lists of all clients. A controller listed by several clients counts once, under the
            // first client that lists it; the reads below go through that client.
            Hashtable oServerClientIDs = new Hashtable();
            strServerList = "";
            for (int i2 = 0; i2 < ClientIDs.Count; i2++)
            {
                // Slots holding -1 are skipped.
                if (-1 != (int)ClientIDs[i2])
                {
                    int iClientCount = 0;
                    string strClientList = "";
                    iRetVal = cA.getServerList((int)ClientIDs[i2], ref iClientCount, ref strClientList);
                    // The reply is parsed only when it reports devices: an XML document whose
                    // Device elements carry a name attribute.
                    if (iClientCount > 0)
                    {
                        XmlDocument oClientList = new XmlDocument();
                        oClientList.LoadXml(strClientList);
                        foreach (XmlElement oDevice in oClientList.GetElementsByTagName("Device"))
                        {
                            string strName = oDevice.GetAttribute("name");
                            if (!oServerClientIDs.Contains(strName))
                            {
                                oServerClientIDs[strName] = ClientIDs[i2];
                                strServerList += oDevice.OuterXml;
                            }
                        }
                    }
                    // Updated after every client, so at the end of a pass it equals the number of
                    // distinct names. For example, if client A lists EC1 and client B lists EC1
                    // and EC2, the map is EC1→A, EC2→B and the count is 2.
                    iServerCount = oServerClientIDs.Count;
                    cA.DbgWrite(0, "Server count: " + iServerCount.ToString("0 "));
                }
            }
            // The map is replaced on every pass, so a controller that stops answering drops out
            // when the next pass runs.
            ServerClientIDs = oServerClientIDs;
            // One second per pass, so a search takes about iPollCnt seconds.
            System.Threading.Thread.Sleep(1000);
        }
        strServerList = "<EMD_BROADCAST>" + strServerList + "</EMD_BROADCAST>";
        oECUtils.LogWrite(0, " - Poll found " + iServerCount.ToString() + " target(s)");

        if (0 == iServerCount)
        {
            return 1;
        }
        return iRetVal;
    }

    /// <summary>
    /// The client that listed the controller in the last search, else the first attached client.
    /// </summary>
    private int ClientIdOf(string strECName)
    {
        return ServerClientIDs.Contains(strECName) ? (int)ServerClientIDs[strECName] : piClientId;
    }

    /// <summary>
    /// Sets the state code to 0x80 before the read and leaves it there if the read fails. On
    /// success, each field is read from the reply XML; Port, StateCode and FreePermStorage go
    /// through Convert.ToInt32, which throws on non-numeric text, and that exception reaches the
    /// caller.
    /// </summary>
    public uint ReadSysInfo(string strECName, out string strSysInfo)
    {
        uint iRetVal = 0;

        strSysInfo = "";

        iCurrStateCode = 0x80;
        iRetVal = 1;
        int iBroadcastDataType = (int)BroadcastDataTypes.SystemInfo;
        iRetVal = cA.getBroadcastData(ClientIdOf(strECName), strECName, iBroadcastDataType, ref strSysInfo);

        if (iRetVal == 0)
        {
            // Formats with x8, so type 1 is logged as 0x00000001.
            oECUtils.LogWrite(0, "\r\n SUCCESS cA.getBroadcastData('" + strECName + "', 0x" + iBroadcastDataType.ToString("x8") + ")\r\n");
            oECUtils.LogWrite(3, strSysInfo);
            oECUtils.ReadFromXML(strSysInfo, 0, "AVer", null, out strCurrServerVer);
            oECUtils.ReadFromXML(strSysInfo, 0, "FPGAFirmVer", null, out strCurrFpgaVer);
            oECUtils.ReadFromXML(strSysInfo, 0, "ObjExtVer", null, out strCurrObjExtVer);
            oECUtils.ReadFromXML(strSysInfo, 0, "IP", null, out strCurrECAddress);
            oECUtils.ReadFromXML(strSysInfo, 0, "NetMask", null, out strCurrNetMask);
            oECUtils.ReadFromXML(strSysInfo, 0, "MSN", null, out strCurrMSN);
            string strTemp = "";
            oECUtils.ReadFromXML(strSysInfo, 0, "Port", null, out strTemp);
            iCurrECPortNumber = Convert.ToInt32(strTemp);
            oECUtils.ReadFromXML(strSysInfo, 0, "StateCode", null, out strTemp);
            iCurrStateCode = Convert.ToInt32(strTemp);
            oECUtils.ReadFromXML(strSysInfo, 0, "FreePermStorage", null, out strTemp);
            iCurrFreePermStorage = Convert.ToInt32(strTemp);
        }
        else
        {
            cA.DbgWrite(0, ".ret=" + iRetVal.ToString("X"));
        }
        return (iRetVal);
    }

    /// <summary>
    /// Returns the status XML as received, without parsing it into fields.
    /// </summary>
    public uint ReadStatInfo(string strECName, out string strStatInfo)
    {
        uint iRetVal = 0;

        strStatInfo = "";
        int iBroadcastDataType = (int)BroadcastDataTypes.StatusInfo;
        iRetVal = cA.getBroadcastData(ClientIdOf(strECName), strECName, iBroadcastDataType, ref strStatInfo);

        if (iRetVal == 0)
        {
            oECUtils.LogWrite(0, "\r\n SUCCESS cA.getBroadcastData('" + strECName + "', " + iBroadcastDataType.ToString("x8") + ")\r\n");
            oECUtils.LogWrite(3, strStatInfo);
        }
        else
        {
            cA.DbgWrite(0, ".ret=" + iRetVal.ToString("X"));
        }
        return (iRetVal);
    }

    //----------------------------------------------------
    // ClearBroadcastList
    //----------------------------------------------------
    public void ClearBroadcastList()
    {
        // Clears only piClientId, the first attached client, whereas ClearList clears every
        // client.
        cA.ClearBroadcastList(piClientId);
    }

    public string GetErrorCodeDescription(uint iCode)
    {
        return (cA.GetErrorCodeDescription(iCode));
    }

    public string GetJobStatusDescription(uint iCode)
    {
        return (cA.GetJobStatusDescription(iCode));
    }

    public string GetJobStatusDescription(string strCode)
    {
        // An empty code means no reply and gets a fixed message.
        if (strCode.Length == 0)
        {
            return "\nERROR: SMC Server did not reply to request.";
        }
        try
        {
            // Text that is not a number, or is outside the uint range, is caught and returned as
            // an error message. For example "12" is passed on as 12.
            uint iStatusCode = Convert.ToUInt32(strCode);
            return (cA.GetJobStatusDescription(iStatusCode));
        }
        catch (Exception e)
        {
            return ("\nERROR: SMC invalid Server response. exception: " + e.Message);
        }
    }

    //-----------------------------------------------------
    // DbgWrite
    //        Arguments:
    //              level <int>		: Debug level
    //              str <system.string> : string to print .
    //-----------------------------------------------------
    public void DbgWrite(int iLevel, string str)
    {
        cA.DbgWrite(iLevel, str);
    }

    //------------------------------------------------------
    // DbgEnable
    //        Arguments:
    //               flag <bool> : flag
    //               level <int> : debug level.
    //-------------------------------------------------------
    public void DbgEnable(bool flag, int iLevel)
    {
        cA.DbgEnable(flag, iLevel);
    }
}
