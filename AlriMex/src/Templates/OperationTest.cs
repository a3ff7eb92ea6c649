/*
 * Holds one operation test case as a reason plus input and output parameter lists. XmlSerializer
 * sees each list as an array property that copies the list out on write and refills it on read.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace AlriMex.Templates
{
    public class OperationTest
    {
        public OperationTest()
        {
            // The lists must exist before deserialisation, because the array setters clear them
            // rather than replace them.
            Inputs = new List<OperationTestInputParameter>();
            Outputs = new List<OperationTestOutputParameter>();
        }

        [XmlAttribute("reason")]
        public string Reason { get; set; }
        [XmlArray(ElementName = "inputs")]
        [XmlArrayItem(ElementName = "parameter", Type = typeof(OperationTestInputParameter))]
        public OperationTestInputParameter[] InputsForXml
        {
            get => Inputs.ToArray();
            set
            {
                // Setting replaces the list's contents in place; a null array leaves the list
                // empty.
                Inputs.Clear();
                if (value != null)
                    foreach (var item in value)
                        Inputs.Add(item);
            }
        }

        /// <summary>
        /// Ignored so the list is written only once, through its array property.
        /// </summary>
        [XmlIgnore]
        public IList<OperationTestInputParameter> Inputs { get; set; }
        [XmlArray(ElementName = "outputs")]
        [XmlArrayItem(ElementName = "output", Type = typeof(OperationTestOutputParameter))]
        public OperationTestOutputParameter[] OutputsForXml
        {
            get => Outputs.ToArray();
            set
            {
                Outputs.Clear();
                if (value != null)
                    foreach (var item in value)
                        Outputs.Add(item);
            }
        }

        [XmlIgnore]
        public IList<OperationTestOutputParameter> Outputs { get; set; }
    }
}
