/*
 * Holds a label and operation pair whose list text is the label, with value equality in which all
 * empty labels match and a null operation equals an empty one.
 */
namespace AlriMex.UI;

#region Using Directives

using System;

#endregion

public sealed class SDListItem
{
  #region Constructors & Cleanup

  /// <summary>
  /// Leaves both properties null, since they have no setters.
  /// </summary>
  public SDListItem() { }

  public SDListItem(string label, string operation)
  {
    Label = label;
    Operation = operation;
  }

  #endregion

  #region Public Data

  public string Label { get; }
  public string Operation { get; }

  #endregion

  public override string ToString() => Label;
  // Equal items hash alike: every empty label one value, a null operation as an empty one.
  public override int GetHashCode() => string.IsNullOrEmpty(Label) ? 0 : Label.GetHashCode() + (Operation ?? "").GetHashCode();

  public override bool Equals(object obj)
  {
    if (obj is not SDListItem) return false;

    var otherListItem = (SDListItem)obj;

    // An empty label matches any other empty label, whatever the operations are.
    if (string.IsNullOrEmpty(Label))
      return string.IsNullOrEmpty(otherListItem.Label);

    if (!string.Equals(Label, otherListItem.Label)) return false;

    if (string.IsNullOrEmpty(Operation))
      return string.IsNullOrEmpty(otherListItem.Operation);

    return string.Equals(Operation, otherListItem.Operation);
  }
}
