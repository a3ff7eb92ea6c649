/*
 * Wraps a core UI manager for a workbook set and registers this object as its shape callback, so
 * each control request for a shape goes to an overridable WPF factory method.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using SpreadsheetGear;
using SpreadsheetGear.Shapes;
 
namespace SpreadsheetGear.Windows.Controls
{
  public class UIManager : global::IShapeControlFactory
  {
    private global::UIManagerCore _uiManager;
    protected UIManager(IWorkbookSet workbookSet)
    {
      _uiManager = global::UIManagerCore.Create(workbookSet);
      _uiManager.SetShapeCallback(this);
    }
 
    object global::IShapeControlFactory.CreateControl(IShape shape)
    {
      return CreateCustomControl(shape);
    }
 
    /// <summary>
    /// Subclasses override this to supply an element for a shape; the base version returns null for
    /// every shape.
    /// </summary>
    virtual public FrameworkElement CreateCustomControl(IShape shape)
    {
      return null;
    }
  }
}
