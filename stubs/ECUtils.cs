// Stand-in for the maker's LorneLor.ECUtilsMain.ECUtils library (not served by any registry):
// only the members the project calls, written from their callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;

namespace LorneLor.ECUtilsMain
{
	public class ECUtils
	{
		private static readonly object oLogLock = new object( );

		// Appends one line to Loader.log in the current folder.
		public void LogWrite( int iLevel, string str )
		{
			lock ( oLogLock )
			{
				File.AppendAllText( "Loader.log", str + Environment.NewLine );
			}
		}

		// The iIndex-th element named strElement in document order; its attribute, or its text
		// when strAttribute is null; "" when there is none. Text that is not XML throws.
		public void ReadFromXML( string strXml, int iIndex, string strElement, string strAttribute, out string strValue )
		{
			XmlDocument oDoc = new XmlDocument( );
			oDoc.LoadXml( strXml );
			XmlElement oElement = oDoc.GetElementsByTagName( strElement )[ iIndex ] as XmlElement;
			strValue = ( null == oElement ) ? "" :
				( null == strAttribute ) ? oElement.InnerText : oElement.GetAttribute( strAttribute );
		}

		// Sets the attribute (or the text when strAttribute is null) of the iIndex-th element named
		// strElement whose parent is named strParent ("" = the root element). No such element:
		// strXml stays as it was.
		public void WriteToXML( ref string strXml, int iIndex, string strParent, string strElement, string strAttribute, string strValue )
		{
			XmlDocument oDoc = new XmlDocument( );
			oDoc.PreserveWhitespace = true;
			oDoc.LoadXml( strXml );

			int iCount = 0;
			foreach ( XmlElement oElement in oDoc.GetElementsByTagName( strElement ) )
			{
				string strParentName = ( oElement.ParentNode is XmlElement ) ? oElement.ParentNode.Name : "";
				if ( strParentName != strParent || iCount++ != iIndex )
				{
					continue;
				}
				if ( null == strAttribute )
				{
					oElement.InnerText = strValue;
				}
				else
				{
					oElement.SetAttribute( strAttribute, strValue );
				}
				strXml = oDoc.OuterXml;
				return;
			}
		}

		// IPv4 addresses of the interfaces that are up, loopback included, joined by ','.
		public void GetLocalIPAddresses( out string strIPList )
		{
			List<string> lstIPs = new List<string>( );
			foreach ( NetworkInterface oInterface in NetworkInterface.GetAllNetworkInterfaces( ) )
			{
				bool bLoopback = NetworkInterfaceType.Loopback == oInterface.NetworkInterfaceType;
				if ( OperationalStatus.Up != oInterface.OperationalStatus && !bLoopback )
				{
					continue;
				}
				foreach ( UnicastIPAddressInformation oAddress in oInterface.GetIPProperties( ).UnicastAddresses )
				{
					if ( AddressFamily.InterNetwork == oAddress.Address.AddressFamily )
					{
						lstIPs.Add( oAddress.Address.ToString( ) );
					}
				}
			}
			strIPList = string.Join( ",", lstIPs );
		}
	}
}
