/*
 * Carries the help-topic identifier of a menu entry, read from the chm-id attribute of its help
 * element.
 */
namespace AlriMex.UI;

#region Using Directives

using System;
using System.Xml.Serialization;

#endregion

[Serializable]
[XmlRoot("help", Namespace = "http://www.alrimex.com/schemas/Menu.xsd")]
[XmlType("menu-item-help", Namespace = "http://www.alrimex.com/schemas/Menu.xsd")]
public class SDMenuItemHelp
{
  [XmlAttribute("chm-id")]
  public string ChmId { get; set; }
}
