/*
 * Stores every option as key/value pairs in parallel lists, one pair of lists per value type, so
 * JsonUtility can serialize it. Index i of a names list matches index i of its values list.
 * Getters return the stored value or append the default, so reading can grow the save. ManualLoad
 * rebuilds the object from a JSON file in the persistent data folder, and Save overwrites that
 * file with the whole object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[Serializable]
public class OptionsSave
{
    /// <summary>
    /// Each names list and its values list must stay the same length; every append below adds to
    /// both.
    /// </summary>
    public List<string> intStrings = new List<string>();
    public List<int> intValues = new List<int>();
    public List<string> floatStrings = new List<string>();
    public List<float> floatValues = new List<float>();
    public List<string> stringStrings = new List<string>();
    public List<string> stringValues = new List<string>();
    public List<string> boolStrings = new List<string>();
    public List<bool> boolValues = new List<bool>();

    public void SetInt(string map, int val)
    {
        // A null names list makes both lists be recreated, so their indexes stay aligned.
        if (intStrings == null)
        {
            intStrings = new List<string>();
            intValues = new List<int>();
        }
        // Linear scan where the first matching name wins; an existing entry is overwritten in
        // place, not duplicated.
        for (int i = 0; i < intStrings.Count; i++)
        {
            if (intStrings[i] == map)
            {
                intValues[i] = val;
                return;
            }
        }
        intStrings.Add(map);
        intValues.Add(val);
    }

    /// <summary>
    /// Reading a missing key inserts it with defaultVal, so that default is written to disk on the
    /// next Save.
    /// </summary>
    public int GetInt(string map, int defaultVal = 0)
    {
        if (intStrings == null)
        {
            intStrings = new List<string>();
            intValues = new List<int>();
        }
        for (int i = 0; i < intStrings.Count; i++)
        {
            if (intStrings[i] == map)
            {
                return intValues[i];
            }
        }
        intStrings.Add(map);
        intValues.Add(defaultVal);
        return defaultVal;
    }

    /// <summary>
    /// Same pattern as SetInt, on the float lists.
    /// </summary>
    public void SetFloat(string map, float val)
    {
        if (floatStrings == null)
        {
            floatStrings = new List<string>();
            floatValues = new List<float>();
        }
        for (int i = 0; i < floatStrings.Count; i++)
        {
            if (floatStrings[i] == map)
            {
                floatValues[i] = val;
                return;
            }
        }
        floatStrings.Add(map);
        floatValues.Add(val);
    }

    /// <summary>
    /// Same pattern as GetInt: a missing key is inserted with defaultVal.
    /// </summary>
    public float GetFloat(string map, float defaultVal = 0)
    {
        if (floatStrings == null)
        {
            floatStrings = new List<string>();
            floatValues = new List<float>();
        }
        for (int i = 0; i < floatStrings.Count; i++)
        {
            if (floatStrings[i] == map)
            {
                return floatValues[i];
            }
        }
        floatStrings.Add(map);
        floatValues.Add(defaultVal);
        return defaultVal;
    }

    public void SetString(string map, string val)
    {
        if (stringStrings == null)
        {
            stringStrings = new List<string>();
            stringValues = new List<string>();
        }
        for (int i = 0; i < stringStrings.Count; i++)
        {
            if (stringStrings[i] == map)
            {
                stringValues[i] = val;
                return;
            }
        }
        stringStrings.Add(map);
        stringValues.Add(val);
    }

    /// <summary>
    /// A caller may pass null as the default, and null is then stored as the value.
    /// </summary>
    public string GetString(string map, string defaultVal = "")
    {
        if (stringStrings == null)
        {
            stringStrings = new List<string>();
            stringValues = new List<string>();
        }
        for (int i = 0; i < stringStrings.Count; i++)
        {
            if (stringStrings[i] == map)
            {
                return stringValues[i];
            }
        }
        stringStrings.Add(map);
        stringValues.Add(defaultVal);
        return defaultVal;
    }

    /// <summary>
    /// Same pattern as SetInt, on the bool lists.
    /// </summary>
    public void SetBool(string map, bool val)
    {
        if (boolStrings == null)
        {
            boolStrings = new List<string>();
            boolValues = new List<bool>();
        }
        for (int i = 0; i < boolStrings.Count; i++)
        {
            if (boolStrings[i] == map)
            {
                boolValues[i] = val;
                return;
            }
        }
        boolStrings.Add(map);
        boolValues.Add(val);
    }

    /// <summary>
    /// Same pattern as GetInt: a missing key is inserted with defaultVal.
    /// </summary>
    public bool GetBool(string map, bool defaultVal = false)
    {
        if (boolStrings == null)
        {
            boolStrings = new List<string>();
            boolValues = new List<bool>();
        }
        for (int i = 0; i < boolStrings.Count; i++)
        {
            if (boolStrings[i] == map)
            {
                return boolValues[i];
            }
        }
        boolStrings.Add(map);
        boolValues.Add(defaultVal);
        return defaultVal;
    }

    /// <summary>
    /// Returns a fresh empty save when the file is missing, when JsonUtility throws an
    /// ArgumentException, or when parsing yields null. The ArgumentException case also deletes the
    /// file, so the next Save starts a new one. Exceptions from reading the file are not caught
    /// here.
    /// </summary>
    public static OptionsSave ManualLoad()
    {
        string json = null;

        string path = Path.Combine(Application.persistentDataPath, "options.optionssave");
        if (File.Exists(path))
        {
            json = File.ReadAllText(path);
        }

        OptionsSave myData = null;
        if (json != null)
        {
            try { myData = JsonUtility.FromJson<OptionsSave>(json); }
            catch (ArgumentException ae) { Debug.Log ("Part of the save structure got a type changed, deleting..." + ae.Message); File.Delete(path); }
        }

        if (myData == null)
        {
            myData = new OptionsSave();
        }

        return myData;
    }

    public void Save()
    {
        // Writes the whole object each time, replacing the file at the same path that ManualLoad
        // reads.
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "options.optionssave"), JsonUtility.ToJson(this));
    }
}
