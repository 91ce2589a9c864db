/*
 * Pairs a display label with a value and a selected flag, and turns a string array into a list of
 * such pairs.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelvoLix
{
    public class LabelBool
    {
        private bool _selected;
        private string _label = string.Empty;
        private string _theValue = string.Empty;

        /// <summary>
        /// Leaves the label and value as empty strings and the flag false.
        /// </summary>
        public LabelBool()
        {
        }

        /// <summary>
        /// The label doubles as the value.
        /// </summary>
        public LabelBool(string Label)
        {
            _label = Label;
            _theValue = Label;
            _selected = false;
        }

        public LabelBool(string Label, string TheValue)
        {
            _label = Label;
            _theValue = TheValue;
            _selected = false;
        }

        public string Label
        {
            get { return _label; }
            set { _label = value; }
        }

        public string Value
        {
            get { return _theValue; }
            set { _theValue = value; }
        }

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; }
        }

        /// <summary>
        /// Each string becomes an unselected item whose label and value are both that string, in
        /// array order. A null array throws ArgumentNullException from Select.
        /// </summary>
        public static List<LabelBool> getLabelBoolList(string[] Labeles)
        {
            return Labeles.Select(Label => new LabelBool(Label)).ToList();
        }
    }
}
