/*
 * Holds one feature entry: name, description, optional on/off setting, an action returning a
 * message, an optional string setting and a labelled row of named actions.
 */
using System;
using BepInEx.Configuration;

namespace BasicModPack
{
    // One entry in the feature list. A feature without an Enabled entry is a one-time action.
    public class Feature
    {
        public string Name;
        public string Description;
        public ConfigEntry<bool> Enabled;
        public Func<string> Run;
        public ConfigEntry<string> Value;
        public string RowLabel;
        public System.Collections.Generic.KeyValuePair<string, Func<string>>[] Row;

        public bool OneTime { get { return Enabled == null; } }
    }
}
