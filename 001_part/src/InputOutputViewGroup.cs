/*
 * Shows animated marker objects at the input and output points of an item's prefab, attached to a
 * given parent object. Initialize fills a pool of markers of three kinds (input, output, both)
 * through AddInputOutput. Each kind keeps its GameObjects, FollowObject components, base local
 * positions and normals in parallel lists. SetGhostInputsOutputs turns on one marker for each
 * InputOutputCollider in the prefab and records where it sits. It also asks WorldController for a
 * destruction notice on the requesting object, and ObjectDestroyed then hides every marker. Each
 * frame Tick moves every active marker back and forth along its normal and spins it about that
 * normal.
 */
using UnityEngine;
using Zenject;
using System.Collections.Generic;

/// <summary>
/// Is registered with WorldController as an IDestructionRequester so that ObjectDestroyed runs when
/// the watched object goes away.
/// </summary>
public class InputOutputViewGroup : IInitializable, IDestructionRequester, ITickable
{

    [System.Serializable]
    public class Settings
    {
        public int initialArrows;

        /// <summary>
        /// Largest distance a marker moves along its normal; Tick swings inputs and outputs between
        /// 0 and this value.
        /// </summary>
        public float inputOutputMag;
        /// <summary>
        /// Cycles per second of the swing, since Tick feeds Time.time * freq * 2π into a cosine.
        /// </summary>
        public float inputOutputFreq;

        public GameObject inputPrefab;
        public GameObject outputPrefab;
        public GameObject inputOutputPrefab;
    }

    /// <summary>
    /// Zenject placeholder factory; instances it creates get Setup injected before use.
    /// </summary>
    public class Factory : PlaceholderFactory<InputOutputViewGroup>
    {

    }

    private Settings settings;
    private WorldController controller;

    [Inject]
    public void Setup(Settings settings, WorldController controller)
    {
        this.settings = settings;
        this.controller = controller;
    }

    /// <summary>
    /// For each kind, index i of the positions, GameObjects, FollowObjects and normals lists
    /// describes the same marker. AddInputOutput appends to all twelve lists together, so all of
    /// them have the same Count.
    /// </summary>
    public List<Vector3> inputPositions = new List<Vector3>();
    public List<GameObject> inputs = new List<GameObject>();
    List<FollowObject> inputFollows = new List<FollowObject>();
    List<Vector3> inputNormals = new List<Vector3>();

    public List<Vector3> outputPositions = new List<Vector3>();
    public List<GameObject> outputs = new List<GameObject>();
    List<FollowObject> outputFollows = new List<FollowObject>();
    List<Vector3> outputNormals = new List<Vector3>();

    public List<Vector3> inputOutputPositions = new List<Vector3>();
    public List<GameObject> inputOutputs = new List<GameObject>();
    List<FollowObject> inputOutputFollows = new List<FollowObject>();
    List<Vector3> inputOutputNormals = new List<Vector3>();



    /// <summary>
    /// Created on the first AddInputOutput call; every marker is parented under it.
    /// </summary>
    public GameObject ghostParent;


    public void Initialize()
    {

        Debug.Log("Initializng InputOutputViewGroup");

        // Each call adds one marker of each kind, so the pool holds initialArrows of each; a part
        // with more points of one kind than this grows the pool in SetGhostInputsOutputs.
        for (int i = 0; i < settings.initialArrows; i++)
        {
            AddInputOutput(settings.inputPrefab, settings.outputPrefab, settings.inputOutputPrefab);
        }
    }


    /// <summary>
    /// objectID of the viewer whose markers are shown, or 0 when no notice is registered. A repeat
    /// request with the same id returns early in SetGhostInputsOutputs, so markers are placed once
    /// per object.
    /// </summary>
    ulong prevRequest = 0;

    /// <summary>
    /// Hides the markers but passes false, so UnrequestDestructionNotice is not called and
    /// prevRequest keeps its id.
    /// </summary>
    public void ObjectDestroyed(ulong worldObject)
    {
        Clear(false);
    }

    /// <summary>
    /// Hides every marker. When clearRequest is true and an id is registered, it withdraws the
    /// notice and resets prevRequest to 0. One loop indexes all three kinds by inputs.Count, which
    /// relies on the lists being the same length.
    /// </summary>
    public void Clear(bool clearRequest = true)
    {
        if (inputs == null)
        {
            return;
        }
        if (clearRequest && prevRequest != 0)
        {
            this.controller.UnrequestDestructionNotice(this, prevRequest);
            prevRequest = 0;
        }
        for (int i = 0; i < inputs.Count; i++)
        {
            inputs[i].SetActive(false);
            outputs[i].SetActive(false);
            inputOutputs[i].SetActive(false);
        }
    }

    /// <summary>
    /// Handles three cases: a new id clears the markers and registers a notice; a null request
    /// clears with no registration; the same id as before returns and leaves the markers as they
    /// are. Example: colliders Input, Output, Stack and Both, with the hiding index on the Output
    /// one, activate inputs[0], outputs[0] (for the Stack) and inputOutputs[0].
    /// </summary>
    public void SetGhostInputsOutputs(Item item, GameObject parent, WorldObjectViewer request, int hidingInputOutputIndex)
    {
        if (request != null && request.objectID != prevRequest)
        {
            Clear();
            prevRequest = request.objectID;
            this.controller.RequestDestructionNotice(this, request.objectID);
        }
        else if (request == null)
        {
            Clear();
        }
        else
        {
            return;
        }

        int inputCount = 0;
        int outputCount = 0;
        int inputOutputCount = 0;

        // Each kind has its own counter. When a counter reaches its pool size, AddInputOutput
        // grows all three kinds by one. With initialArrows 2 and three Input colliders, the third
        // input makes every list 3 long.
        InputOutputCollider[] ios = item.prefab.GetComponentsInChildren<InputOutputCollider>();
        for (int i = 0; i < ios.Length; i++)
        {
            if (ios[i].index == hidingInputOutputIndex)
            {
                continue;
            }
            FollowObject followObject = null;
            GameObject io = null;
            switch (ios[i].type)
            {
                case InputOutputCollider.InputOutput.Input:
                    if (inputCount >= inputs.Count) AddInputOutput(settings.inputPrefab, settings.outputPrefab, settings.inputOutputPrefab);
                    io = inputs[inputCount];
                    followObject = inputFollows[inputCount];
                    break;
                case InputOutputCollider.InputOutput.Output:
                // Stack points use the output marker pool and the output animation.
                case InputOutputCollider.InputOutput.Stack:
                    if (outputCount >= outputs.Count) AddInputOutput(settings.inputPrefab, settings.outputPrefab, settings.inputOutputPrefab);
                    io = outputs[outputCount];
                    followObject = outputFollows[outputCount];
                    break;
                case InputOutputCollider.InputOutput.Both:
                    if (inputOutputCount >= inputOutputs.Count) AddInputOutput(settings.inputPrefab, settings.outputPrefab, settings.inputOutputPrefab);
                    io = inputOutputs[inputOutputCount];
                    followObject = inputOutputFollows[inputOutputCount];
                    break;
                default:
                    break;
            }

            io.SetActive(true);


            // Initial placement only; Tick overwrites offset and rotation every frame while the
            // marker is active.
            followObject.offsetLocal = ios[i].transform.localPosition;
            followObject.rotationLocal = Quaternion.FromToRotation(Vector3.up, ios[i].normal);
            followObject.target = parent.transform;
            // Stores the base position and normal at the same counter used above before
            // incrementing it, so Tick can offset from them.
            switch (ios[i].type)
            {
                case InputOutputCollider.InputOutput.Input:
                    inputPositions[inputCount] = ios[i].transform.localPosition;
                    inputNormals[inputCount] = ios[i].normal;
                    inputCount++;
                    break;
                case InputOutputCollider.InputOutput.Output:
                case InputOutputCollider.InputOutput.Stack:
                    outputPositions[outputCount] = ios[i].transform.localPosition;
                    outputNormals[outputCount] = ios[i].normal;
                    outputCount++;
                    break;
                case InputOutputCollider.InputOutput.Both:
                    inputOutputPositions[inputOutputCount] = ios[i].transform.localPosition;
                    inputOutputNormals[inputOutputCount] = ios[i].normal;
                    inputOutputCount++;
                    break;
                default:
                    break;
            }
        }


    }

    /// <summary>
    /// Creates one marker of each kind, inactive, parented with worldPositionStays false and given
    /// a FollowObject. It adds zero placeholders so the lists stay index-aligned until
    /// SetGhostInputsOutputs fills them.
    /// </summary>
    public void AddInputOutput(GameObject inputPrefab, GameObject outputPrefab, GameObject inputOutputPrefab)
    {
        if (ghostParent == null)
        {
            ghostParent = new GameObject("InputOutputGhosts");
        }
        GameObject gi = GameObject.Instantiate(inputPrefab, Vector3.zero, Quaternion.identity);
        gi.transform.SetParent(ghostParent.transform, false);
        gi.SetActive(false);
        inputFollows.Add(gi.AddComponent<FollowObject>());
        inputNormals.Add(Vector3.zero);
        inputs.Add(gi);
        inputPositions.Add(Vector3.zero);

        GameObject go = GameObject.Instantiate(outputPrefab, Vector3.zero, Quaternion.identity);
        go.transform.SetParent(ghostParent.transform, false);
        go.SetActive(false);
        outputs.Add(go);
        outputNormals.Add(Vector3.zero);
        outputFollows.Add(go.AddComponent<FollowObject>());
        outputPositions.Add(Vector3.zero);

        GameObject gio = GameObject.Instantiate(inputOutputPrefab, Vector3.zero, Quaternion.identity);
        gio.transform.SetParent(ghostParent.transform, false);
        gio.SetActive(false);
        inputOutputs.Add(gio);
        inputOutputNormals.Add(Vector3.zero);
        inputOutputFollows.Add(gio.AddComponent<FollowObject>());
        inputOutputPositions.Add(Vector3.zero);
    }

    /// <summary>
    /// curDist = mag * (cos(2π·f·t) + 1) / 2, which ranges from 0 to mag. With mag 0.1 and f 1, t =
    /// 0 gives 0.1 and t = 0.5 gives 0.
    /// </summary>
    public void Tick()
    {
        float inputOutputMag = settings.inputOutputMag;
        float inputOutputFreq = settings.inputOutputFreq;
        float curDist = inputOutputMag * (Mathf.Cos(Time.time * inputOutputFreq * 2 * Mathf.PI) + 1) * 0.5f;

        // Inactive markers are skipped, so only those turned on by SetGhostInputsOutputs are
        // animated.
        for (int i = 0; i < inputs.Count; i++)
        {
            GameObject inputIO = inputs[i];
            if (!inputIO.activeInHierarchy)
            {
                continue;
            }
            // The displacement along the normal goes through the marker parent's
            // InverseTransformVector and is then added to the stored base local position.
            inputFollows[i].offsetLocal = inputPositions[i] + inputIO.transform.parent.InverseTransformVector(inputNormals[i] * curDist);

            // The rotation spins 40 degrees per second about local up and then aligns up with the
            // normal, so the marker turns around its normal.
            inputFollows[i].rotationLocal  = Quaternion.FromToRotation(Vector3.up, inputNormals[i]) * Quaternion.AngleAxis(Time.time * 40, Vector3.up);
        }
        // Adding π puts outputs in opposite phase: at t = 0 inputs sit at mag and outputs at 0.
        curDist = inputOutputMag * (Mathf.Cos(Time.time * inputOutputFreq * 2 * Mathf.PI + Mathf.PI) + 1) * 0.5f;

        for (int i = 0; i < outputs.Count; i++)
        {
            GameObject outputIO = outputs[i];
            if (!outputIO.activeInHierarchy)
            {
                continue;
            }
            outputFollows[i].offsetLocal = outputPositions[i] + outputIO.transform.parent.InverseTransformVector(outputNormals[i] * curDist);

            outputFollows[i].rotationLocal = Quaternion.FromToRotation(Vector3.up, outputNormals[i]) * Quaternion.AngleAxis(Time.time * 40, Vector3.up);
        }
        // Using +1.3 instead of +1 shifts the range for both-way markers to 0.15·mag through
        // 1.15·mag, so they never rest on the point itself.
        curDist = inputOutputMag * (Mathf.Cos(Time.time * inputOutputFreq * 2 * Mathf.PI + Mathf.PI) + 1.3f) * 0.5f;

        for (int i = 0; i < inputOutputs.Count; i++)
        {
            GameObject inputOutputIO = inputOutputs[i];
            if (!inputOutputIO.activeInHierarchy)
            {
                continue;
            }
            inputOutputFollows[i].offsetLocal = inputOutputPositions[i] + inputOutputIO.transform.parent.InverseTransformVector(inputOutputNormals[i] * curDist);

            inputOutputFollows[i].rotationLocal = Quaternion.FromToRotation(Vector3.up, inputOutputNormals[i]) * Quaternion.AngleAxis(Time.time * 40, Vector3.up);
        }
    }
}
