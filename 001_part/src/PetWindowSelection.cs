/*
 * Fills a UI panel for one pet: its sprite, name and theme color, the current count, and the next
 * unlock target with a fill bar for progress toward it. SetPet must be called before SetCount,
 * which otherwise logs an error and returns.
 */
using UnityEngine.UI;
using UnityEngine;
using TMPro;

public class PetWindowSelection : MonoBehaviour
{
    public Image petSprite;
    public TextMeshProUGUI petTitle;
    public TextMeshProUGUI targetCount;
    public TextMeshProUGUI currentCount;
    public RectTransform elevatorFiller;
    public Graphic fillerRenderer;
    public Image targetSprite;
    public TextMeshProUGUI targetTitle;
    public Graphic targetBackgroundRenderer;
    Item pet;

    public void SetPet(Item pet){
        petSprite.sprite = pet.uiTexture;
        petTitle.text = pet.displayName;
        fillerRenderer.color = pet.colorTheming;
        this.pet = pet;
    }

    public void SetCount(int current){
        if(pet == null){
            Debug.LogError("Count on PetWindowSelection set before pet has been set, not doing anything");
            return;
        }


        ProgressionPropertyParameters ppp = pet.GetPropertyParameters<ProgressionPropertyParameters>();
        int targetNum = 0;
        ResearchNode targetNode = null;
        // Picks the first entry in array order whose count exceeds current; with unlockNums 5, 20,
        // 50 and current 12 the target is 20 and the bar fills to 0.6.
        for(int i = 0; i < ppp.unlocks.Length; i++){
            if(ppp.unlockNums[i] > current){
                targetNum = ppp.unlockNums[i];
                targetNode = ppp.unlocks[i];
                break;
            }
        }

        currentCount.text = current.ToString("N0");
        // When no count exceeds current, the target widgets are hidden and the filler keeps its
        // last size.
        targetCount.gameObject.SetActive(targetNode != null);
        targetSprite.gameObject.SetActive(targetNode != null);
        targetTitle.gameObject.SetActive(targetNode != null);
        targetBackgroundRenderer.gameObject.SetActive(targetNode != null);

        if(targetNode != null){
            targetCount.text = targetNum.ToString("N0");
            //resize filler
            float perc = (float)current / (float)targetNum;
            // The anchors stretch the filler from the bottom to perc of the parent's height, and
            // zero offsets make it match the anchors exactly.
            elevatorFiller.anchorMax = new Vector2(1, perc);
            elevatorFiller.anchorMin = Vector2.zero;
            elevatorFiller.offsetMin = Vector2.zero;
            elevatorFiller.offsetMax = Vector2.zero;

            targetBackgroundRenderer.color = targetNode.colorTheming;
            targetSprite.sprite = targetNode.sprite;
            targetTitle.text = targetNode.localizedName;
        }
    }
}
