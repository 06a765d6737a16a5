/*
 * Marks a property as editable in a settings screen and records how to present and restrict it: a
 * label and an index, plus either a read-only flag, a list of allowed values with optional labels,
 * or an integer range. Each constructor fills one of these combinations, and any field a
 * constructor does not set keeps its default, so a caller may rely on only the fields that the
 * chosen constructor fills.
 */
using System;

namespace RG.BioAcceso {
    [AttributeUsageAttribute(AttributeTargets.Property)]
    public class ConfigurableProperty : Attribute {
        private string gui_text;
        public string GuiText { get { return gui_text; } }

        private int property_index;
        public int PropertyIndex { get { return property_index; } }

        private bool read_only;
        public bool ReadOnly { get { return read_only; } }

        private Object[] allowed_values;
        public Object[] AllowedValues { get { return allowed_values; } }

        private string[] allowed_values_labels;
        public string[] AllowedValuesLabels { get { return allowed_values_labels; } }
    
        /// <summary>
        /// Unless the range constructor is used, the limits span the whole int range, so every int
        /// value lies between MinValue and MaxValue.
        /// </summary>
        private int min_value = Int32.MinValue;
        private int max_value = Int32.MaxValue;
        public int MinValue { get { return min_value; } }
        public int MaxValue { get { return max_value; } }


        public ConfigurableProperty(string gui_text, int property_index) {
            this.gui_text = gui_text;
            this.property_index = property_index;
            this.read_only = false;
        }

        public ConfigurableProperty(string gui_text, int property_index, bool read_only) {
            this.gui_text = gui_text;
            this.property_index = property_index;
            this.read_only = read_only;
        }

        /// <summary>
        /// This constructor and the ones after it leave read_only false; AllowedValues and
        /// AllowedValuesLabels stay null whenever a constructor does not take them.
        /// </summary>
        public ConfigurableProperty(string gui_text, int property_index, Object[] allowed_values) {
            this.gui_text = gui_text;
            this.property_index = property_index;
            this.allowed_values = allowed_values;
        }

        public ConfigurableProperty(string gui_text, int property_index, Object[] allowed_values, string[] allowed_values_labels) {
            this.gui_text = gui_text;
            this.property_index = property_index;
            this.allowed_values = allowed_values;
            this.allowed_values_labels = allowed_values_labels;
        }

        public ConfigurableProperty(string gui_text, int property_index, int min_value, int max_value) {
            this.gui_text = gui_text;
            this.property_index = property_index;
            this.min_value = min_value;
            this.max_value = max_value;
        }
    }
}
