/*
 * Shows a smoothed frame time and frame rate as individual digits, each written to its own text
 * element. The values are stored scaled by ten, so they carry one implied decimal place. Digit
 * strings 0 to 9 are built once and reused, so per-frame updates do not format new strings.
 */
using TMPro;
using UnityEngine;

public class FPSDisplay : MonoBehaviour
{
    float deltaTime = 0.0f;
    public TextMeshProUGUI[] ms;
    public TextMeshProUGUI[] fps;
    string[] cachedStrings;

    void Start()
    {
        cachedStrings = new string[10];
        for(int i = 0; i < cachedStrings.Length; i++)
        {
            cachedStrings[i] = i.ToString();
        }
    }

    void Update()
    {
        // Exponential moving average with weight 0.1, so a single slow frame moves the shown value
        // only a little.
        deltaTime += (Time.deltaTime - deltaTime) * 0.1f;

        // Tenths of a millisecond, e.g. 0.0167 s becomes 167 and shows digits 1, 6, 7.
        int ims = (int)(deltaTime * 10000);
        // Ten times the frame rate, e.g. 0.0167 s gives 598.8, shown as 5, 9, 8 in the first three
        // elements.
        float ifps = 10.0f / deltaTime;

        ms[0].text = IntAt(ims, 0);
        // Leading zeros are blanked, and digits past the fourth are dropped, so each array needs
        // at least four elements.
        ms[1].text = ims >= 10 ? IntAt(ims, 1) : "";
        ms[2].text = ims >= 100 ? IntAt(ims, 2) : "";
        ms[3].text = ims >= 1000 ? IntAt(ims, 3) : "";

        fps[0].text = FloatAt(ifps, 0);
        fps[1].text = ifps >= 10 ? FloatAt(ifps, 1) : "";
        fps[2].text = ifps >= 100 ? FloatAt(ifps, 2) : "";
        fps[3].text = ifps >= 1000 ? FloatAt(ifps, 3) : "";
    }

    string IntAt(int value, int index)
    {
        int divisor = 1;
        for (int i = 0; i < index; i++)
        {
            divisor *= 10;
        }
        // Picks the digit at the given decimal place, e.g. value 167 and index 1: 167 / 10 % 10 =
        // 6.
        return cachedStrings[value / divisor % 10];
    }

    string FloatAt(float value, int index)
    {
        int divisor = 1;
        for (int i = 0; i < index; i++)
        {
            divisor *= 10;
        }
        return cachedStrings[(int)(value / divisor) % 10];
    }
}
