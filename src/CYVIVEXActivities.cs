/*
 * Scans the executing assembly by reflection for types that implement IUBIKActivity or
 * IUBIKNestableActivity, or an interface derived from either, and returns them ordered by simple
 * name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using CYVIVEX.Interface.Module.OPCUA.Helpers;
using CYVIVEX.WorkflowBase;

namespace CYVIVEX.Interface.Module.OPCUA
{
    public static class CYVIVEXActivities
    {
        /// <summary>
        /// Returns a list of all activity types that implement IUBIKActivity
        /// </summary>
        public static List<Type> ActivityList()
        {
            var activities = new List<Type>();

            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                // This also matches interfaces and abstract classes that extend these interfaces,
                // but not the two interfaces themselves.
                if (type.GetInterfaces().Any(x => typeof(IUBIKActivity).IsAssignableFrom(x) || typeof(IUBIKNestableActivity).IsAssignableFrom(x)))
                    activities.Add(type);
            }
            // Ordering uses the culture-sensitive name comparison, not the namespace.
            activities.Sort((t1, t2) => t1.Name.CompareTo(t2.Name));
            return activities;
        }

    }
}
