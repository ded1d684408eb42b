using System;
using BepInEx.Configuration;

namespace BasicModPack;

/// <summary>One action of the panel.</summary>
public class Feature
{
    public string Name;
    public string Description;
    public ConfigEntry<bool> Enabled;   // present when the item keeps doing something while switched on
    public Func<string> Run;            // the action itself; absent for a switch
    public ConfigEntry<string> Value;   // optional number typed before applying
    public string RowLabel;             // caption of a row of options when the action comes in several versions
    /// <summary>
    /// Each pair holds an option's label and its action, which returns the text to show, as Run
    /// does.
    /// </summary>
    public System.Collections.Generic.KeyValuePair<string, Func<string>>[] Row;

    /// <summary>Items without a switch, which only act when applied.</summary>
    public bool OneTime => Enabled == null;
}
