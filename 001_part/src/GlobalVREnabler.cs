/*
 * Turns on VR once per run when the command line has a "vrmode" argument followed by one
 * containing "vive". Static flags make only the first Start do the check, and a coroutine then
 * loads the OpenVR device. enabledButNotSetupYet stays true until that load has settled, and
 * enabled ends up matching whether XR actually came up.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using UnityEngine.XR;
using Valve.VR;

public class GlobalVREnabler : MonoBehaviour
{
    static bool setup = false;
    static bool _enabled = false;
    public static bool enabled
    {
        get
        {
            return _enabled;
        }
    }
    public static bool enabledButNotSetupYet { get; private set; } = false;

    public void Start()
    {
        if (!setup)
        {
            _enabled = false;
            string[] args = Environment.GetCommandLineArgs();

            for (int i = 0; i < args.Length; i++)
            {
                // The value must be the argument right after the one containing "vrmode"; the
                // bounds check keeps a trailing "vrmode" from reading past the end.
                if (args[i].Contains("vrmode") && i + 1 < args.Length && args[i + 1].Contains("vive"))
                {
                    _enabled = true;
                }
            }

            Debug.Log("VR enabled: " + _enabled.ToString());

            if (_enabled)
            {
                Debug.Log("Starting up VR...");
                enabledButNotSetupYet = true;
                StartCoroutine(LoadOpenVR());
            }
            setup = true;
        }
    }

    IEnumerator LoadOpenVR()
    {
        XRSettings.LoadDeviceByName("OpenVR");

        // Waits one frame, since Unity applies a requested XR device load on the next frame.
        yield return null;

        if (XRSettings.loadedDeviceName.Equals("OpenVR"))
        {
            XRSettings.enabled = true;
        }
        // SteamVR follows the XR state, so a failed load leaves both disabled.
        SteamVR.enabled = XRSettings.enabled;

        _enabled = XRSettings.enabled;
        enabledButNotSetupYet = false;
        if (!_enabled)
        {
            Debug.Log("OpenVR setup failed!");
        }
    }
}
