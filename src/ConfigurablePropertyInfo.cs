/*
 * Pairs a reflected property with its ConfigurableProperty attribute and compares pairs only by
 * PropertyIndex, ascending, so entries with equal indexes compare as 0 and a sort leaves their
 * relative order unspecified.
 */
using System;
using System.Reflection;

namespace RG.BioAcceso {
    /// <summary>
    /// A property paired with its ConfigurableProperty attribute; ordered by PropertyIndex.
    /// </summary>
    public class ConfigurablePropertyInfo : IComparable<ConfigurablePropertyInfo> {
        public readonly PropertyInfo Property;
        public readonly ConfigurableProperty Attribute;

        public ConfigurablePropertyInfo(PropertyInfo property, ConfigurableProperty attribute) {
            this.Property = property;
            this.Attribute = attribute;
        }

        /// <summary>
        /// A null other throws NullReferenceException here.
        /// </summary>
        public int CompareTo(ConfigurablePropertyInfo other) {
            return this.Attribute.PropertyIndex.CompareTo(other.Attribute.PropertyIndex);
        }
    }
}
