/*
 * Serializable placement for a column relative to the current selection or to either end.
 */
using System;

namespace AlriMex.Templates;

[Serializable]
public enum RelativePosition {
  FirstColumn,
  BeforeSelection,
  ReplaceSelection,
  AfterSelection,
  LastColumn
  }
