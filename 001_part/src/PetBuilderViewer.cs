/*
 * Drives the visuals of a factory-style node from its view subscription: an animator flag and a
 * row of spinning centrifuge models, one per input of the current smelt recipe. UpdateView reads
 * the start-time and recipe keys, plays a sound and rebuilds the centrifuges when the recipe id
 * changes. Update then eases each centrifuge's spin toward its target speed, or toward zero when
 * the factory is idle. ResetView destroys everything built so far; the three instantiated lists
 * are filled and cleared together and must stay index-aligned.
 */
using System.Collections.Generic;
using UnityEngine;

public class PetBuilderViewer : FreeMovementNodeViewer
{
    public Animator animator;
    public string PlayingKey;

    public AudioGroup recipeChangedFX;

    [Header("Centrifuges")]
    public CentrifugeItemPair[] pairs;
    public Transform startingTransform;
    public Vector3 localAxis;
    public float spinUpSpeed;

    [System.Serializable]
    public class CentrifugeItemPair
    {
        public List<Item> items;
        public GameObject prefab;
        public float width;
        public float targetRotationSpeed;
    }

    /// <summary>
    /// Entry i of these three lists describes the same centrifuge: its config, its spawned object
    /// and its current spin speed.
    /// </summary>
    private readonly List<CentrifugeItemPair> instantiatedPairs = new List<CentrifugeItemPair>();
    private readonly List<GameObject> instantiatedCentrifuges = new List<GameObject>();
    private readonly List<float> instantiatedSpeeds = new List<float>();
    private bool firstUpdate = true;
    private bool working = false;
    private int smeltPair = 0;

    public override void ResetView()
    {
        base.ResetView();

        for (int i = 0; i < instantiatedCentrifuges.Count; i++)
        {
            Destroy(instantiatedCentrifuges[i]);
        }

        instantiatedPairs.Clear();
        instantiatedCentrifuges.Clear();
        instantiatedSpeeds.Clear();

        // Setting an id no recipe uses means that after an outside ResetView, the next UpdateView
        // sees a changed recipe and rebuilds the centrifuges.
        smeltPair = -1;
    }

    public override void UpdateView()
    {
        base.UpdateView();

        float showcaseReload = 0;
        subscription.TryGetStructKey("Factory_StartTime", out showcaseReload);


        // A start time of float.MaxValue means the factory is idle; any other value counts as
        // running.
        working = !(showcaseReload == float.MaxValue);

        if (animator != null)
        {
            animator.SetBool(PlayingKey, working);
        }

        int newSmeltPair;
        subscription.TryGetStructKey("Factory_SmeltPair", out newSmeltPair);
        if (newSmeltPair != smeltPair)
        {
            // No sound on the first update, so the initial build is silent and only later recipe
            // changes are heard.
            if (!firstUpdate)
                AudioGroupSystem.fxSystem.PlayFXGroup(recipeChangedFX, transform.position);

            ResetView();
            smeltPair = newSmeltPair;
            SmeltPair pair = ItemDatabase.singleton.SmeltPairSearch(smeltPair);
            if (pair != null)
            {
                Vector3 position = Vector3.zero;
                for (int i = 0; i < pair.inputs.Length; i++)
                {
                    CentrifugeItemPair cim = null;

                    // Uses the first config whose item list contains the input; if none match,
                    // pairs[0] is used, so pairs must not be empty.
                    for (int j = 0; j < pairs.Length; j++)
                    {
                        if (pairs[j].items.Contains(pair.inputs[i]))
                        {
                            cim = pairs[j];
                            break;
                        }
                    }

                    if (cim == null)
                    {
                        cim = pairs[0];
                    }

                    GameObject go = Instantiate(cim.prefab, startingTransform);
                    go.transform.localPosition = position;
                    // Each centrifuge is offset by the previous one's width, e.g. widths 0.5 then
                    // 0.8 place three models at 0, 0.5 and 1.3 along localAxis.
                    position += localAxis * cim.width;

                    instantiatedPairs.Add(cim);
                    instantiatedCentrifuges.Add(go);
                    instantiatedSpeeds.Add(0);
                }
            }
        }

        firstUpdate = false;
    }

    public void Update()
    {
        for (int i = 0; i < instantiatedSpeeds.Count; i++)
        {
            // Speed changes by at most spinUpSpeed per second, so spin-up and spin-down are
            // gradual; the target is zero while not working.
            instantiatedSpeeds[i] = Mathf.MoveTowards(instantiatedSpeeds[i], instantiatedPairs[i].targetRotationSpeed * (working ? 1 : 0), spinUpSpeed * Time.deltaTime);
            // Even-indexed centrifuges turn one way and odd-indexed ones the other.
            float rot = instantiatedSpeeds[i] * Time.deltaTime * (i % 2 == 0 ? 1 : -1);
            instantiatedCentrifuges[i].transform.rotation *= Quaternion.AngleAxis(rot, localAxis);
        }
    }
}
