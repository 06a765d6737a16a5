/*
 * Builds, by reflection, a sorted list of a type's public properties that carry
 * ConfigurableProperty, each paired with its attribute; the object constructor simply uses its
 * argument's runtime type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RG.BioAcceso {
    public class ConfigurablePropertiesCollection : List<ConfigurablePropertyInfo> {
        public ConfigurablePropertiesCollection(Type t) {
            // Loop through each element in this object and see which ones
            // are configurable properties
            foreach (PropertyInfo p in t.GetProperties()) {
                // Passing true also picks up the attribute from inherited declarations; a property
                // without it yields an empty array and is skipped.
                object[] a = p.GetCustomAttributes(typeof(ConfigurableProperty), true);
                if(a != null && a.Length > 0) {
                    this.Add(new ConfigurablePropertyInfo(p, a[0] as ConfigurableProperty));
                }
            }

            // The order comes from the default comparer of ConfigurablePropertyInfo, not from the
            // order reflection returned.
            Sort();
        }

        public ConfigurablePropertiesCollection(object o) : this(o.GetType()) {
        }
    }
}
