using System.Xml;
using LorneLor.ECUtilsMain;
using Xunit;

public class ECUtilsTests
{
	private readonly ECUtils oECUtils = new ECUtils( );

	[Fact]
	public void ReadFromXMLTakesTheIndexedElementsAttributeOrText( )
	{
		string strXml = "<EMD_BROADCAST><Device name=\"SMC-1\"/><Device name=\"SMC-2\">text</Device></EMD_BROADCAST>";
		string strValue;

		oECUtils.ReadFromXML( strXml, 1, "Device", "name", out strValue );
		Assert.Equal( "SMC-2", strValue );
		oECUtils.ReadFromXML( strXml, 1, "Device", null, out strValue );
		Assert.Equal( "text", strValue );
		oECUtils.ReadFromXML( strXml, 2, "Device", "name", out strValue );
		Assert.Equal( "", strValue );
		oECUtils.ReadFromXML( strXml, 0, "Device", "missing", out strValue );
		Assert.Equal( "", strValue );
		Assert.ThrowsAny<XmlException>( ( ) => oECUtils.ReadFromXML( "not xml", 0, "Device", null, out strValue ) );
	}

	[Fact]
	public void WriteToXMLCountsElementsUnderTheirParentAndKeepsTheRest( )
	{
		string strXml = "<?xml version=\"1.0\"?>\n<Data type=\"T\">\n  <A><V>1</V></A>\n  <B><V>2</V></B>\n  <A><V k=\"x\">3</V></A>\n</Data>";

		oECUtils.WriteToXML( ref strXml, 1, "A", "V", null, "9" );
		oECUtils.WriteToXML( ref strXml, 1, "A", "V", "k", "y" );
		oECUtils.WriteToXML( ref strXml, 0, "A", "V", "n", "new" );
		oECUtils.WriteToXML( ref strXml, 0, "", "Data", "type", "U" );
		Assert.Equal( "<?xml version=\"1.0\"?>\n<Data type=\"U\">\n  <A><V n=\"new\">1</V></A>\n  <B><V>2</V></B>\n  <A><V k=\"y\">9</V></A>\n</Data>", strXml );

		string strBefore = strXml;
		oECUtils.WriteToXML( ref strXml, 2, "A", "V", null, "0" );
		oECUtils.WriteToXML( ref strXml, 0, "C", "V", null, "0" );
		Assert.Equal( strBefore, strXml );
	}
}
