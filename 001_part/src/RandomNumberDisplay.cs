/*
 * Shows random grids of characters by swapping, every changeInterval seconds, to a random entry
 * from a pool built once in Start. Update only picks from the pool, so numGenerated must be at
 * least 1.
 */
using System.Text;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(TextMeshProUGUI))]
public class RandomNumberDisplay : MonoBehaviour {

    public int width;
    public int rows;
    public char[] characters;

    public int numGenerated;
    public float changeInterval;

    string[] generated;

    TextMeshProUGUI text;
    float lastChange;

    private void Start() {
        text = GetComponent<TextMeshProUGUI>();
        generated = new string[numGenerated];
        for (int i = 0; i < numGenerated; i++) {
            generated[i] = Generate();
        }
    }

    void Update () {
        // lastChange starts at 0, so the first swap happens once the game time exceeds
        // changeInterval.
        if(Time.time - lastChange > changeInterval) {
            // The integer upper bound is exclusive, and the same entry can be picked twice in a
            // row.
            int i = Random.Range(0, numGenerated);
            text.text = generated[i];
            lastChange = Time.time;
        }
	}

    /// <summary>
    /// Builds rows lines of width characters, each ending in a newline; width 3 and rows 2 give 8
    /// characters.
    /// </summary>
    string Generate() {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < rows; i++) {
            for (int j = 0; j < width; j++) {
                sb.Append(characters[Random.Range(0, characters.Length)]);
            }
            sb.Append('\n');
        }

        return sb.ToString();
    }

}
