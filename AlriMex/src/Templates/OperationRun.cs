#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.Data;
using AlriMex.Templates;

namespace AlriMex.Templates
{
    public sealed class OperationRun
    {
        public Operation Operation { get; }
        public string RootOperation { get; }
        public DateTime Started { get; } = DateTime.Now;
        public IList<RunInput> Inputs { get; } = new List<RunInput>();
        internal IDictionary<string, RunRecord.InputSnapshot> InheritedInputs { get; } = new Dictionary<string, RunRecord.InputSnapshot>();
        public string Record { get; set; }

        public OperationRun(Operation operation, ParameterBag startingParameters = null)
        {
            Operation = operation;
            RootOperation = operation?.Name ?? "";
            // Only a step with prerequisites takes the root carried in by its caller. A non-empty
            // string replaces the step's own name; anything else leaves the name in place.
            if (operation?.HasPrerequisites == true && startingParameters?.TryGetValue("alrimex-root-operation", out var carriedRoot) == true && carriedRoot?.AsObject is string carriedRootName && !string.IsNullOrEmpty(carriedRootName))
                RootOperation = carriedRootName;

            // An input inherited by a chain step was already captured (in full) when the
            // parent run recorded it, so reuse that snapshot instead of serialising the value
            // again when this step records - that is what made the record swell mid-chain.
            IDictionary<string, RunRecord.InputSnapshot> earlier = null;
            if (startingParameters?.TryGetValue("alrimex-acquisition-snapshots", out var carried) == true)
                earlier = carried?.AsObject as IDictionary<string, RunRecord.InputSnapshot>;
            // Keys starting with "alrimex" are the run's own carriers, not user data. Only
            // non-output values that hold a frame or a 2D frame are inherited.
            if (startingParameters != null)
                foreach (var pair in startingParameters.Pairs)
                    if (!pair.Key.StartsWith("alrimex", StringComparison.OrdinalIgnoreCase) && pair.Value?.HasData == true && pair.Value.Direction != FilledParameterDirection.Output && (pair.Value.IsDataFrame || pair.Value.AsObject is DataFrame2D))
                        try
                        {
                            // A reused snapshot is added through Copy() because LimitHeldValues
                            // may reset Held on the earliest snapshots this run gathers. A value whose
                            // capture throws is left out.
                            InheritedInputs[pair.Key] = earlier != null && earlier.TryGetValue(pair.Key, out var previous) ? previous.Copy() : RunRecord.Capture(pair.Value, pair.Value.IsDataFrame ? "frame" : "frame2d");
                        }
                        catch (Exception)
                        {
                        }
            LimitHeldValues();
        }

        // Publish what this step already captured so the next step in a chain reuses it
        internal IDictionary<string, RunRecord.InputSnapshot> AcquisitionSnapshots()
        {
            // Inherited snapshots go in first, so an input noted in this step replaces one of the
            // same name. An input whose capture failed leaves the inherited snapshot in place.
            var all = new Dictionary<string, RunRecord.InputSnapshot>(InheritedInputs);
            foreach (var input in Inputs)
                if (input.Snapshot != null)
                    all[input.Name] = input.Snapshot;
            return all;
        }

        public void Note(Parameter parameter, string prompt, string pass = "", FilledParameter value = null, ParameterBag acquisitionParameters = null)
        {
            if (string.IsNullOrEmpty(parameter?.Name))
                return;
            // Walks backwards so RemoveAt does not skip entries. Noting the same name and pass
            // again replaces the earlier entry.
            for (var i = Inputs.Count - 1; i >= 0; i--)
                if (Inputs[i].Name == parameter.Name && Inputs[i].Pass == pass)
                    Inputs.RemoveAt(i);
            var input = new RunInput(parameter.Name, prompt, RunRecord.KindOf(parameter)) { Pass = pass, Value = value, PreserveRowAlignment = parameter is FrameParameter frame && frame.PreserveRowAlignment };
            // Capture the actual value so the run carries the data, independent of the
            // fact-of-one count - which alone could not replay anything.
            try { input.Snapshot = RunRecord.Capture(value, input.Kind, input.PreserveRowAlignment, true); } catch (Exception) { }
            if (parameter is Double2By2Parameter table)
            {
                // Cells are in row-major order, matching the row and column label order below.
                input.Parts = new[] { table.TopLeftName, table.TopRightName, table.BottomLeftName, table.BottomRightName };
                input.RowLabels = new[] { table.TopRowPrompt ?? "", table.BottomRowPrompt ?? "" };
                input.ColumnLabels = new[] { table.LeftColumnPrompt ?? "", table.RightColumnPrompt ?? "" };
                input.RowsTitle = Title(table.RowsPrompt);
                input.ColumnsTitle = Title(table.ColumnsPrompt);
                input.TableCounts = RunRecord.CaptureTableCounts(input, acquisitionParameters);
            }
            Inputs.Add(input);
            LimitHeldValues();
        }

        private void LimitHeldValues()
        {
            // A chain can run on indefinitely and hold every input along the way; a record
            // past the store's request limit is refused outright and every later step ships
            // the ever-growing set afresh. Keep the values nearest the present and let the
            // earliest go (they degrade to input facts) once the bag gets large.
            var snapshots = new List<RunRecord.InputSnapshot>();
            foreach (var input in Inputs)
                if (input.Snapshot != null)
                    snapshots.Add(input.Snapshot);
            // An inherited snapshot counts only when no input of that name has been noted,
            // whatever its pass. Inherited ones come from earlier steps, so they go first.
            foreach (var pair in InheritedInputs)
                if (!Inputs.Any(input => input.Name == pair.Key) && pair.Value != null)
                    snapshots.Insert(0, pair.Value);
            // The limit is on total HeldCount. For example, 3000 then 2500 give 5500, so Held is
            // reset on the 3000 and the 2500 is kept; exactly 5000 keeps them all.
            var held = snapshots.Sum(snapshot => snapshot.HeldCount);
            foreach (var snapshot in snapshots)
            {
                if (held <= 5000)
                    return;
                held -= snapshot.HeldCount;
                snapshot.Held = default;
            }
        }

        /// <summary>
        /// "Exposure (yes/no):" becomes "Exposure". A bracket at the very start is not cut.
        /// </summary>
        private static string Title(string prompt)
        {
            var text = (prompt ?? "").Trim();
            var bracket = text.IndexOf('(');
            if (bracket > 0)
                text = text.Substring(0, bracket).Trim();
            return text.TrimEnd(':').Trim();
        }
    }
}
