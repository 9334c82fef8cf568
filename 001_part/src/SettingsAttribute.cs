/*
 * Attribute that stores a settings Type for whatever it is applied to.
 */
using System;

public class SettingsAttribute : Attribute
{
    public Type settingsType;

    public SettingsAttribute(Type type)
    {
        settingsType = type;
    }
}
