using System.Reflection;
using AlriMex.UI;

namespace AlriMex.Tests;

/// <summary>What a user does in the program's windows: fills and selects cells, answers dialogs, reads message boxes.</summary>
internal static class User
{
    /// <summary>A new worksheet window of the main window with the columns from A1, selected as far as the longest.</summary>
    internal static frmSpreadsheetGear Worksheet(frmMain main, object[][] columns)
    {
        var grid = new frmSpreadsheetGear(null);
        main.ShowDocument(grid);
        var sheet = grid.Workbook.Worksheets[0];
        for (var c = 0; c < columns.Length; c++)
            for (var r = 0; r < columns[c].Length; r++) sheet.Cells[r, c].Value = columns[c][r];
        var press = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
        for (var r = 1; r < columns.Max(c => c.Length); r++) press.Invoke(grid.View, [new KeyEventArgs(Keys.Shift | Keys.Down)]);
        for (var c = 1; c < columns.Length; c++) press.Invoke(grid.View, [new KeyEventArgs(Keys.Shift | Keys.Right)]);
        return grid;
    }

    /// <summary>
    /// Does <paramref name="action"/>, answering each parameter dialog with OK (after
    /// <paramref name="answer"/> changes it) and closing each message box; the messages told.
    /// </summary>
    internal static List<string> Answering(Action action, Action<Form>? answer = null)
    {
        var told = new List<string>();
        void Answer(object? sender, EventArgs e)
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                if (form is frmParameters dialog && dialog.Visible)
                {
                    answer?.Invoke(dialog);
                    ((Button)dialog.AcceptButton!).PerformClick();
                }
                else if (form.GetType().Name == "MessageBoxForm" && form.Visible)
                {
                    told.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!);
                    form.Close();
                }
        }
        Application.Idle += Answer;
        try
        {
            action();
        }
        finally
        {
            Application.Idle -= Answer;
        }
        return told;
    }

    /// <summary>True while Mono sends every key to a tool strip (its Application.KeyboardCapture), as it does while a drop-down is open.</summary>
    internal static bool KeysHeld => typeof(Application).GetProperty("KeyboardCapture", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null) != null;

    /// <summary>Waits for a task that continues on the window thread, pumping its messages.</summary>
    internal static T Wait<T>(Task<T> task, int seconds = 60)
    {
        Until(() => task.IsCompleted, seconds);
        return task.GetAwaiter().GetResult();
    }

    internal static void Until(Func<bool> done, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
