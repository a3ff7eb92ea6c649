/*
 * Builds a modal dialog from an operation's parameters and reads the answers back out. Each
 * parameter gets a control chosen by its kind, placed beside a prompt label in a two-column table
 * and paired with its parameter in a list. Fill walks that list in the same order and reads each
 * control by its type. OK runs Fill with validation and closes the dialog only when every choice
 * box has a selection. Confidence levels are shown as percentages and divided by 100 on the way
 * out.
 */
namespace AlriMex.UI;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlriMex.Templates;

/// <summary>One plain dialog for an operation's questions, each with its prompt and default.</summary>
internal sealed class frmParameters : Form, IFillParameterBag
{
    /// <summary>
    /// Keeps the dialog's order; Fill works out how to read each answer from the control's type
    /// alone.
    /// </summary>
    private readonly List<(Parameter Parameter, Control Input)> inputs = [];

    internal frmParameters(Operation operation, IEnumerable<Parameter> parameters, ITemplateProcessor processor, ParameterBag context, SDPreferences preferences)
    {
        Text = operation.Title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
        foreach (var parameter in parameters)
        {
            var prompt = parameter.Prompt(processor, context, parameter.Name);
            // A parameter of any other kind gets only a label, which Fill skips, so it adds no
            // answer to the bag.
            Control input = parameter switch
            {
                ConfidenceIntervalParameter level => new NumericUpDown
                {
                    Minimum = 50, Maximum = 99.9m, DecimalPlaces = 1, Increment = 1,
                    Value = (decimal)(100 * (level.CanDefault && preferences.CanDefaultConfidenceInterval ? preferences.DefaultConfidenceInterval : level.DefaultValue(processor, context) ?? .95)),
                },
                BooleanParameter check => new CheckBox { Text = prompt, AutoSize = true, Checked = check.DefaultValue(processor, context) == true },
                OptionParameter choice => Choices(choice, processor, context),
                OptionsParameter options => Switches(options),
                _ => new Label { Text = prompt, AutoSize = true },
            };
            input.Name = parameter.Name;
            // Each parameter fills one row: the label goes on the left, and a check box shows its
            // own prompt, so its label is left empty.
            layout.Controls.Add(new Label { Text = input is CheckBox ? "" : prompt + (parameter is ConfidenceIntervalParameter ? " (%)" : ""), AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(input);
            inputs.Add((parameter, input));
        }
        var ok = new Button { Text = "OK" };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            // The bag is discarded here; only the control Fill returns matters, and focusing it
            // leaves the dialog open.
            if (Fill(new ParameterBag(), true) is { } wrong) wrong.Focus();
            else DialogResult = DialogResult.OK;
        };
        layout.Controls.Add(ok);
        layout.Controls.Add(cancel);
        Controls.Add(layout);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private static ComboBox Choices(OptionParameter choice, ITemplateProcessor processor, ParameterBag context)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        box.Items.AddRange(choice.Choices.Select(c => (object)c.Label).ToArray());
        // FindIndex gives -1 when the default matches no choice value, so the box starts with
        // nothing selected and OK refuses until the user picks one.
        var initial = choice.Choices.ToList().FindIndex(c => c.Value == choice.DefaultValue(processor, context));
        box.SelectedIndex = initial < 0 ? -1 : initial;
        return box;
    }

    private static FlowLayoutPanel Switches(OptionsParameter options)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        // Each check box is named after its option, because Fill uses that name as the answer's
        // key.
        foreach (var option in options.Options) panel.Controls.Add(new CheckBox { Name = option.Name, Text = option.Label, Checked = option.Selected, AutoSize = true });
        return panel;
    }

    /// <summary>Adds each answer to the bag; the first control whose answer is missing, when validating.</summary>
    public Control? Fill(ParameterBag outputParameters, bool doValidation)
    {
        foreach (var (parameter, input) in inputs)
            switch (input)
            {
                case NumericUpDown level:
                    // For example, 95.0 in the box is stored as 0.95.
                    outputParameters.AddInput(parameter.Name, (double)level.Value / 100);
                    break;
                case CheckBox check:
                    outputParameters.AddInput(parameter.Name, check.Checked);
                    break;
                // This guarded case has to come before the plain ComboBox case; without validation
                // an unselected box adds nothing.
                case ComboBox box when box.SelectedIndex < 0:
                    if (doValidation) return box;
                    break;
                case ComboBox box:
                    outputParameters.AddInput(parameter.Name, ((OptionParameter)parameter).Choices[box.SelectedIndex].Value);
                    break;
                case FlowLayoutPanel panel:
                    foreach (CheckBox option in panel.Controls) outputParameters.AddInput(option.Name, option.Checked);
                    break;
            }
        // Null means no choice was left unanswered.
        return null;
    }
}
