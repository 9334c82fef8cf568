/*
 * Registers this object with the injected CullingManager on Start, and frees its slot on destroy
 * using an index the manager updates after swap-back removals.
 */
using UnityEngine;
using Zenject;

public class CullingRequester : MonoBehaviour {
    private CullingManager manager;

    [Inject]
    public void Inject(CullingManager manager) {
        this.manager = manager;
    }

    int ourIndex = -1;

    public void Start() {
        ourIndex = manager.AddRequester(this);
    }

    public void ChangeIndex(int newIndex) {
        ourIndex = newIndex;
    }

    public void OnDestroy() {
        if (ourIndex > -1) {
            manager.RemoveTransform(ourIndex);
        }
    }
}
