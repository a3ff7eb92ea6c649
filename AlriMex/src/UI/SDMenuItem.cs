/*
 * Describes one menu entry for XML serialization, with the root element named menu. Label,
 * operation, command and tooltip are attributes, optional help is an element, and child entries
 * nest in a sub-items array, so a whole menu tree reads as one document.
 */
namespace AlriMex.UI;

#region Using Directives

using System;
using System.Xml.Serialization;

#endregion

[Serializable]
[XmlRoot("menu", Namespace = "http://www.alrimex.com/schemas/Menu.xsd")]
[XmlType("menu-item", Namespace = "http://www.alrimex.com/schemas/Menu.xsd")]
public class SDMenuItem
{
  private SDMenuItem[] subItems;
  private string label;
  private string operation;
  private string tooltip;

  /// <summary>
  /// Each array element is itself an SDMenuItem, so the tree can nest to any depth.
  /// </summary>
  [XmlArray("sub-items")]
  public SDMenuItem[] SubItems
  {
    get => subItems;
    set => subItems = value;
  }

  [XmlAttribute("label")]
  public string Label
  {
    get => label;
    set => label = value;
  }

  [XmlAttribute("operation")]
  public string Operation
  {
    get => operation;
    set => operation = value;
  }

  [XmlAttribute("command")]
  public string Command { get; set; }

  [XmlAttribute("tooltip")]
  public string Tooltip
  {
    get => tooltip;
    set => tooltip = value;
  }

  [XmlElement("help")]
  public SDMenuItemHelp Help { get; set; }
}
