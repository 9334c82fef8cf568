/*
 * Describes a composite item as a graph of item nodes, each with a position, a rotation and links
 * to other nodes, plus a 33x16 colour grid used for its icon. Derived values such as the build
 * item lists, size, raw material costs, inventory entry and purr sound are computed on first read
 * and cached in non-serialized fields until SetDirty clears them. For saving, OnBeforeSerialize
 * flattens the object graph into SerializableNode records that point at each other by list index,
 * and OnAfterDeserialize rebuilds the node objects in two passes. The same pair of methods runs
 * for Unity serialization and for serializers that honour the System.Runtime.Serialization
 * callback attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class CustomItem : ISerializationCallbackReceiver, IEquatable<CustomItem>
{
    /// <summary>
    /// One placed item in the graph: its pose, a slot array of linked nodes where null marks an
    /// empty slot, a parent reference, and a list of extra links.
    /// </summary>
    public class ItemGraphNode
    {
        public Quaternion rotation = Quaternion.identity;
        public Vector3 position = Vector3.zero;
        public ItemGraphNode[] connected;
        public ItemGraphNode parent;
        public Item item;
        public List<ItemGraphNode> freeConnected;
        public ItemGraphNode(Item item)
        {
            this.item = item;
            connected = new ItemGraphNode[0];
            freeConnected = new List<ItemGraphNode>();
            for (int a = 0; a < connected.Length; ++a)
            {
                connected[a] = null;
            }
        }

        /// <summary>
        /// Copies the item, the pose and the connected slots, but the slots still point at the
        /// original's neighbour nodes; parent and freeConnected are not copied.
        /// </summary>
        public ItemGraphNode(ItemGraphNode copy)
        {
            item = copy.item;
            position = copy.position;
            rotation = copy.rotation;
            connected = new ItemGraphNode[copy.connected.Length];
            copy.connected.CopyTo(connected, 0);
        }
    }

    /// <summary>
    /// Flat save form of ItemGraphNode: item holds the item's type number, the pose is split into
    /// floats, and links are stored as indices into the graph list, with -1 for an empty connected
    /// slot.
    /// </summary>
    [Serializable]
    public class SerializableNode
    {
        public int item;
        public float rotX, rotY, rotZ, rotW;
        public float posX, posY, posZ;

        public int[] connectedIndices;
        public int[] freeConnectedIndices;
    }

    public List<SerializableNode> serializedNodes;

    public const int manualStackSize = 50;

    /// <summary>
    /// Live node graph, rebuilt from serializedNodes after loading; it is null when the loaded data
    /// had no nodes.
    /// </summary>
    [NonSerialized] public List<ItemGraphNode> graph = new List<ItemGraphNode>();
    public string name = "New Pet";
    /// <summary>
    /// Icon colours flattened as r,g,b,a floats, four per pixel, written only while saving a
    /// non-empty graph.
    /// </summary>
    [SerializeField] private float[] rawColors;
    [NonSerialized] public Color[] textureColors;
    [NonSerialized] private Texture2D texture;
    [NonSerialized] private Sprite _sprite;
    /// <summary>
    /// The caches below are filled lazily by the matching properties; -1 and the bool flags mark a
    /// value that has not been computed yet.
    /// </summary>
    [NonSerialized] private int _ticks = -1;
    [NonSerialized] private bool ticksSet;
    [NonSerialized] private float _size = -1;
    [NonSerialized] private AudioGroup chosenPurrGroup;
    [NonSerialized] private InventoryItem _invItem;
    [NonSerialized] private Item[] _buildItems;
    [NonSerialized] private int[] _buildRequirements;
    [NonSerialized] private int _calculatedCoinValue = -1;
    [NonSerialized] private bool coinCalculated;
    [NonSerialized] private Item[] _rawItemCosts;
    [NonSerialized] private int[] _rawItemCounts;

    public CustomItem()
    {
        SetRandomTexture();
    }

    /// <summary>
    /// The new list holds the same node objects, so an edit to a node shows up in both items, and
    /// textureColors refers to the same array. The random texture made by this() is replaced by the
    /// copy's colours.
    /// </summary>
    public CustomItem(CustomItem copy) : this()
    {
        if (copy != null)
        {
            if (copy.graph != null)
            {
                graph = new List<ItemGraphNode>(copy.graph);
            }

            name = copy.name;
            textureColors = copy.textureColors;
        }
    }

    /// <summary>
    /// Items match when their names are equal and both graphs are null, or both hold the same
    /// number of nodes with the same item and position at each index; rotations, links and colours
    /// are not compared.
    /// </summary>
    public bool Equals(CustomItem other)
    {
        if (other == null)
        {
            return false;
        }

        if (!other.name.Equals(name))
        {
            return false;
        }

        // True when exactly one of the two graphs is null.
        if (other.graph == null ^ graph == null)
        {
            return false;
        }

        if (graph != null && other.graph != null)
        {
            if (graph.Count != other.graph.Count)
            {
                return false;
            }

            for (int a = 0; a < graph.Count; ++a)
            {
                if (graph[a].item != other.graph[a].item)
                {
                    return false;
                }

                if (graph[a].position != other.graph[a].position)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// One hue is shared by all 528 pixels, while saturation (random*0.8+0.2) and value
    /// (random*0.5+0.3) vary per pixel; for random values in 0..1 they land in 0.2–1.0 and 0.3–0.8.
    /// Dropping the sprite makes uiTexture rebuild it.
    /// </summary>
    public void SetRandomTexture()
    {
        textureColors = new Color[33 * 16];

        var h = ThreadSafeRandom.value;
        for (int a = 0; a < 33 * 16; ++a)
        {
            var s = ThreadSafeRandom.value * 0.8f + 0.2f;
            var v = ThreadSafeRandom.value * 0.5f + 0.3f;
            textureColors[a] = Color.HSVToRGB(h, s, v);
        }

        _sprite = null;
        texture = null;
    }

    /// <summary>
    /// Clears the cached build, cost, coin, size and inventory values so the next read recomputes
    /// them from the graph; the sprite and the chosen purr group are kept.
    /// </summary>
    public void SetDirty()
    {
        ticksSet = false;
        _buildItems = null;
        _buildRequirements = null;
        coinCalculated = false;
        _rawItemCosts = null;
        _rawItemCounts = null;
        _invItem = null;
        _size = -1;
    }

    /// <summary>
    /// Builds the icon once from textureColors as a 33x16 point-filtered texture, and the sprite
    /// shows the 32x16 area starting at x = 1, which leaves out the first column. SetPixels needs
    /// textureColors to hold 528 colours.
    /// </summary>
    public Sprite uiTexture
    {
        get
        {
            if (_sprite == null)
            {
                texture = new Texture2D(33, 16, TextureFormat.ARGB32, false, true);
                texture.SetPixels(textureColors);
                texture.wrapMode = TextureWrapMode.Repeat;
                texture.filterMode = FilterMode.Point;
                texture.Apply();
                _sprite = Sprite.Create(texture, new Rect(1, 0, 32, 16), new Vector2(16, 8));
                _sprite.name = name + "Sprite";
            }

            return _sprite;
        }

        set { }
    }

    /// <summary>
    /// Always reports 1; the flag only records that the value has been filled in.
    /// </summary>
    public int buildTicks
    {
        get
        {
            if (!ticksSet)
            {
                ticksSet = true;
                _ticks = 1;
            }

            return _ticks;
        }

        set { }
    }

    /// <summary>
    /// Picks a sound group by taking the hash modulo the group count. The hash can be negative
    /// after integer wraparound, and C# % keeps the sign, so a negative index is shifted up: a hash
    /// of -7 with 4 groups gives -3, then 1. The choice is cached, and SetDirty does not reset it.
    /// </summary>
    public AudioGroup purrGroup
    {
        get
        {
            if (chosenPurrGroup == null)
            {
                var purrGroups = ItemDatabase.singleton.petPurrGroups;
                var index = CalculateHash() % purrGroups.Length;
                if (index < 0)
                {
                    index += purrGroups.Length;
                }

                chosenPurrGroup = purrGroups[index];
            }

            return chosenPurrGroup;
        }
    }

    public InventoryItem inventoryItem
    {
        get
        {
            if (_invItem == null)
            {
                _invItem = new InventoryItem(this);
            }

            return _invItem;
        }
    }

    /// <summary>
    /// Distance from the origin to the farthest node position. Nodes at (3,4,0) and (1,0,0) have
    /// squared lengths 25 and 1, so size is 5; an empty or null graph gives 0.
    /// </summary>
    public float size
    {
        get
        {
            if (_size == -1)
            {
                if (graph != null)
                {
                    float sqrDist = 0;
                    for (var index = 0; index < graph.Count; index++)
                    {
                        var node = graph[index];
                        if (node.position.sqrMagnitude > sqrDist)
                        {
                            sqrDist = node.position.sqrMagnitude;
                        }
                    }

                    _size = Mathf.Sqrt(sqrDist);
                }
                else
                {
                    _size = 0;
                }
            }

            return _size;
        }
    }

    /// <summary>
    /// One entry per non-null node, in graph order, so an item used three times appears three
    /// times.
    /// </summary>
    public Item[] buildItems
    {
        get
        {
            if (_buildItems == null)
            {
                if (graph != null)
                {
                    List<Item> builds = new List<Item>();
                    for (int a = 0; a < graph.Count; ++a)
                    {
                        if (graph[a] != null)
                        {
                            builds.Add(graph[a].item);
                        }
                    }

                    _buildItems = builds.ToArray();
                }
                else
                {
                    _buildItems = new Item[0];
                }
            }

            return _buildItems;
        }

        set { }
    }

    /// <summary>
    /// The counts come from Dictionary.Values, so their order is not tied to buildItems. buildItems
    /// also lists duplicates, one entry per node, while this has one entry per distinct item.
    /// </summary>
    public int[] buildRequirements
    {
        get
        {
            if (_buildRequirements == null)
            {
                if (graph != null)
                {
                    Dictionary<Item, int> counts = new Dictionary<Item, int>();
                    for (int a = 0; a < graph.Count; ++a)
                    {
                        if (graph[a] != null && graph[a].item != null)
                        {
                            if (counts.ContainsKey(graph[a].item))
                            {
                                counts[graph[a].item] += 1;
                            }
                            else
                            {
                                counts[graph[a].item] = 1;
                            }
                        }
                    }

                    _buildRequirements = new int[counts.Values.Count];
                    counts.Values.CopyTo(_buildRequirements, 0);
                }
                else
                {
                    _buildRequirements = new int[0];
                }
            }

            return _buildRequirements;
        }

        set { }
    }

    /// <summary>
    /// Adds item type × a large constant × node index for each node, with a different constant for
    /// nodes lacking an item. Index 0 adds nothing, so the first node never affects the hash.
    /// Overflow wraps, which makes the result order-dependent and possibly negative.
    /// </summary>
    public int CalculateHash()
    {
        int hash = 0;
        if (graph == null)
        {
            return 0;
        }

        for (int a = 0; a < graph.Count; ++a)
        {
            hash += graph[a] != null && graph[a].item != null ? graph[a].item.type * 322972327 * a : 832913239 * a;
        }

        return hash;
    }

    /// <summary>
    /// Counts how many nodes use the given item, comparing the entries of buildItems with ==.
    /// </summary>
    public int GetItemCount(Item item)
    {
        int count = 0;
        for (int a = 0; a < buildItems.Length; ++a)
        {
            if (buildItems[a] == item)
            {
                count++;
            }
        }

        return count;
    }

    public int coinValue
    {
        get
        {
            if (!coinCalculated)
            {
                int nodeCount = 0;
                int baseCost = 0;
                if (graph != null)
                {
                    Dictionary<Item, int> counts = new Dictionary<Item, int>();
                    for (int a = 0; a < graph.Count; ++a)
                    {
                        var node = graph[a];
                        if (node != null)
                        {
                            nodeCount++;
                            if (counts.ContainsKey(node.item))
                            {
                                counts[node.item] = counts[node.item] + 1;
                            }
                            else
                            {
                                counts[node.item] = 1;
                            }
                        }
                    }
                }

                _calculatedCoinValue = (int) Mathf.Ceil(baseCost * 2.5f);
                coinCalculated = true;
            }

            return _calculatedCoinValue;
        }

        set { }
    }

    /// <summary>
    /// rawItemCosts and rawItemCounts are filled together by CalculateRawCosts and share an index:
    /// rawItemCounts[i] is the amount of rawItemCosts[i].
    /// </summary>
    public Item[] rawItemCosts
    {
        get
        {
            if (_rawItemCosts == null)
            {
                CalculateRawCosts();
            }

            return _rawItemCosts;
        }
        set
        {
        }
    }

    public int[] rawItemCounts
    {
        get
        {
            if (_rawItemCounts == null)
            {
                CalculateRawCosts();
            }

            return _rawItemCounts;
        }
        set
        {
        }
    }

    /// <summary>
    /// For each node's item, asks the database for the raw cost breakdown of one unit and adds each
    /// part's count, truncated to int, into a per-item total. Keys and Values of one Dictionary
    /// enumerate in matching order, which keeps the two output arrays aligned.
    /// </summary>
    private void CalculateRawCosts()
    {
        Dictionary<Item, int> counts = new Dictionary<Item, int>();

        for (var index = 0; index < buildItems.Length; index++)
        {
            var builds = buildItems[index];
            var calc = ItemDatabase.singleton.RawItemCostCalc(builds, 1, null);
            for (int a = 0; a < calc.Count; ++a)
            {
                if (counts.ContainsKey(calc[a].item))
                {
                    counts[calc[a].item] += (int) calc[a].count;
                }
                else
                {
                    counts[calc[a].item] = (int) calc[a].count;
                }
            }
        }

        _rawItemCosts = new Item[counts.Count];
        _rawItemCounts = new int[counts.Count];

        counts.Keys.CopyTo(_rawItemCosts, 0);
        counts.Values.CopyTo(_rawItemCounts, 0);
    }

    [System.Runtime.Serialization.OnSerializing]
    public void OnBeforeSerialize(System.Runtime.Serialization.StreamingContext context)
    {
        OnBeforeSerialize();
    }

    /// <summary>
    /// Rebuilds serializedNodes from scratch on every save, reusing the list if one exists. Links
    /// become indices through graph.IndexOf, so a node's place in graph is its identity in the
    /// saved form. Colours are packed only when at least one node was written; otherwise the
    /// previous rawColors stays as it is.
    /// </summary>
    public void OnBeforeSerialize()
    {
        if (serializedNodes == null)
        {
            serializedNodes = new List<SerializableNode>();
        }
        else
        {
            serializedNodes.Clear();
        }

        if (graph != null)
        {
            for (int a = 0; a < graph.Count; ++a)
            {
                AddNodeToSerializedNodes(graph[a]);
            }
        }

        if (serializedNodes.Count > 0 && textureColors != null)
        {
            rawColors = new float[textureColors.Length * 4];

            for (int a = 0; a < textureColors.Length; ++a)
            {
                rawColors[a * 4 + 0] = textureColors[a].r;
                rawColors[a * 4 + 1] = textureColors[a].g;
                rawColors[a * 4 + 2] = textureColors[a].b;
                rawColors[a * 4 + 3] = textureColors[a].a;
            }
        }
    }

    /// <summary>
    /// node.item must be set, because its type number is what gets saved; an empty connected slot
    /// is written as -1 so it loads back as null.
    /// </summary>
    private void AddNodeToSerializedNodes(ItemGraphNode node)
    {
        if (node == null)
        {
            return;
        }

        var serializable = new SerializableNode();
        serializable.posX = node.position.x;
        serializable.posY = node.position.y;
        serializable.posZ = node.position.z;
        serializable.rotX = node.rotation.x;
        serializable.rotY = node.rotation.y;
        serializable.rotZ = node.rotation.z;
        serializable.rotW = node.rotation.w;
        serializable.item = node.item.type;

        var holder = node;

        serializable.connectedIndices = new int[node.connected.Length];
        for (var index = 0; index < holder.connected.Length; index++)
        {
            if (holder.connected[index] == null)
            {
                serializable.connectedIndices[index] = -1;
            }
            else
            {
                serializable.connectedIndices[index] = graph.IndexOf(holder.connected[index]);
            }
        }

        serializable.freeConnectedIndices = new int[node.freeConnected.Count];
        for (var index = 0; index < holder.freeConnected.Count; index++)
        {
            if (holder.freeConnected[index] != null)
            {
                serializable.freeConnectedIndices[index] = graph.IndexOf(holder.freeConnected[index]);
            }
        }

        serializedNodes.Add(serializable);
    }

    [System.Runtime.Serialization.OnDeserialized]
    public void OnAfterDeserialize(System.Runtime.Serialization.StreamingContext context)
    {
        OnAfterDeserialize();
    }

    /// <summary>
    /// Two passes are needed: every node is created first, so the second pass can turn any saved
    /// index, including one pointing further down the list, into a node reference. With no saved
    /// nodes, graph is left null rather than empty.
    /// </summary>
    public void OnAfterDeserialize()
    {
        if (serializedNodes.Count > 0)
        {
            graph = new List<ItemGraphNode>(serializedNodes.Count);
            for (int a = 0; a < serializedNodes.Count; ++a)
            {
                ItemDatabase.singleton.ItemSearch(serializedNodes[a].item, out var itemIndex, out var item);
                var newNode = new ItemGraphNode(item)
                {
                    position = new Vector3(serializedNodes[a].posX, serializedNodes[a].posY, serializedNodes[a].posZ),
                    rotation = new Quaternion(serializedNodes[a].rotX, serializedNodes[a].rotY, serializedNodes[a].rotZ,
                        serializedNodes[a].rotW)
                };
                graph.Add(newNode);
            }

            for (int a = 0; a < serializedNodes.Count; ++a)
            {
                var newNode = graph[a];
                var serialized = serializedNodes[a];

                newNode.connected = new ItemGraphNode[serialized.connectedIndices.Length];
                for (int c = 0; c < serialized.connectedIndices.Length; ++c)
                {
                    if (serialized.connectedIndices[c] == -1)
                    {
                        newNode.connected[c] = null;
                    }
                    else
                    {
                        newNode.connected[c] = graph[serialized.connectedIndices[c]];
                    }
                }

                for (int c = 0; c < serialized.freeConnectedIndices.Length; ++c)
                {
                    newNode.freeConnected.Add(graph[serialized.freeConnectedIndices[c]]);
                }
            }
        }
        else
        {
            graph = null;
        }

        // Unpacks four floats per colour, so 2112 floats give back the 528 colours the icon
        // expects.
        if (rawColors != null)
        {
            textureColors = new Color[rawColors.Length / 4];
            for (int a = 0; a < rawColors.Length; a += 4)
            {
                textureColors[a / 4] = new Color(rawColors[a + 0], rawColors[a + 1], rawColors[a + 2], rawColors[a + 3]);
            }
        }
    }
}
