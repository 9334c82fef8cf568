/*
 * Builds VR tool objects by enum key. The constructor scans this assembly for classes tagged with
 * ToolType and resolves each one's SettingsAttribute settings type from the Zenject container. It
 * caches the prefab from those settings per enum value. Create instantiates the cached prefab
 * through a fresh sub-container. A tool whose settings are unbound is logged and skipped, so
 * Create later logs an error and returns null for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zenject;
using UnityEngine;
public class VRToolFactory : IFactory<eVRTool, GameObject>
{
	DiContainer container;
	Dictionary<eVRTool, Type> typeMap;
	Dictionary<eVRTool, GameObject> objectMap;

    public VRToolFactory(DiContainer container)
    {
        this.container = container;

		typeMap = new Dictionary<eVRTool, Type>();
		objectMap = new Dictionary<eVRTool, GameObject>();

        Type[] tools = Assembly.GetExecutingAssembly().GetTypes().Where(t => Attribute.IsDefined(t, typeof(ToolType))).ToArray();

        foreach (var tool in tools)
        {
            eVRTool type = (Attribute.GetCustomAttribute(tool, typeof(ToolType)) as ToolType).type;
            // If two classes share one enum value, the later one scanned overwrites the earlier
            // mapping.
            typeMap[type] = tool;
            Type settingsType = (Attribute.GetCustomAttribute(tool, typeof(SettingsAttribute)) as SettingsAttribute).settingsType;
            IToolSettings settings = container.TryResolve(settingsType) as IToolSettings;

            if (settings == null)
            {
                Debug.LogError(string.Format("[ERROR] Tool settings not bound for {0}", tool));
                continue;
            }

            objectMap[type] = settings.GetPrefab();
        }
    }

    public GameObject Create(eVRTool type)
    {
        // Each call gets its own child container, so the new prefab's injections resolve in a
        // separate scope.
        var newContainer = container.CreateSubContainer();
        if (!objectMap.ContainsKey(type))
        {
            Debug.LogError(string.Format("[ERROR] Object not set for {0}", type));
            return null;
        }
        return newContainer.InstantiatePrefab(objectMap[type]);
    }
}
