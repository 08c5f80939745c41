/*
 * Holds a component and version, serialized as XML attributes.
 */
namespace Alrinor.Scanning.P20
{

	public class Item
	{

		[System.Xml.Serialization.XmlAttribute()]
		public Component Component;

		[System.Xml.Serialization.XmlAttribute()]
		public string Version;
	}

}
