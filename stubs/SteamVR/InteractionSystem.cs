// Stand-in for SteamVR's Interaction System (Valve.VR.InteractionSystem): Hand, Interactable,
// InteractableHoverEvents, LinearMapping, LinearDrive, GrabTypes and ControllerButtonHints. A Hand keeps what it hovers and holds, reads its
// grab buttons from the SteamVR actions, and sends the Interaction System's messages (OnHandHoverBegin,
// HandHoverUpdate, OnHandHoverEnd, OnAttachedToHand, HandAttachedUpdate, OnDetachedFromHand) as Unity's
// SendMessage does. There is no tracking or physics: hovering is what the start sets.
//
// Driving API: hand.transform is the controller pose (it stays where it is put); set
// `hand.hoveringInteractable = someInteractable` (or call HoverLock) to point the hand at an object; press
// the grab buttons through the actions (see SteamVR.cs), e.g.
// SteamVR_Input.GetAction<SteamVR_Action_Boolean>("GrabGrip").Press(hand.handType).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valve.VR.InteractionSystem
{
    public enum GrabTypes { None, Trigger, Pinch, Grip, Scripted }

    public class Hand : MonoBehaviour
    {
        [Flags]
        public enum AttachmentFlags
        {
            SnapOnAttach = 1 << 0,        // move the object onto the hand
            DetachOthers = 1 << 1,        // drop what this hand holds first
            DetachFromOtherHand = 1 << 2, // take it from a hand that holds it
            ParentToHand = 1 << 3,        // parent the object to the hand
        }

        public const AttachmentFlags defaultAttachmentFlags = AttachmentFlags.ParentToHand | AttachmentFlags.DetachOthers | AttachmentFlags.DetachFromOtherHand | AttachmentFlags.SnapOnAttach;

        public SteamVR_Input_Sources handType;

        // The actions a hand reads; empty ones are filled from the default action set on Awake.
        public SteamVR_Action_Boolean grabPinchAction;
        public SteamVR_Action_Boolean grabGripAction;
        public SteamVR_Action_Boolean uiInteractAction;
        public SteamVR_Action_Vibration hapticAction;

        struct Attached
        {
            public GameObject attachedObject;
            public Interactable interactable;
            public GrabTypes grabbedWithType;
            public AttachmentFlags attachmentFlags;
            public Transform originalParent;
        }

        readonly List<Attached> attachedObjects = new List<Attached>();
        Interactable _hoveringInteractable;

        public bool hoverLocked { get; private set; }

        /// <summary>What the hand points at. Changing it sends OnHandHoverEnd to the old object and
        /// OnHandHoverBegin to the new one.</summary>
        public Interactable hoveringInteractable
        {
            get => _hoveringInteractable;
            set
            {
                if (ReferenceEquals(_hoveringInteractable, value)) return;
                var old = _hoveringInteractable;
                _hoveringInteractable = value;
                if (old != null) old.SendMessage("OnHandHoverEnd", this, SendMessageOptions.DontRequireReceiver);
                if (value != null) value.SendMessage("OnHandHoverBegin", this, SendMessageOptions.DontRequireReceiver);
            }
        }

        /// <summary>The object held last, or null.</summary>
        public GameObject currentAttachedObject
        {
            get
            {
                attachedObjects.RemoveAll(a => a.attachedObject == null);
                return attachedObjects.Count > 0 ? attachedObjects[attachedObjects.Count - 1].attachedObject : null;
            }
        }

        protected virtual void Awake()
        {
            if (grabPinchAction == null) grabPinchAction = SteamVR_Input.GetAction<SteamVR_Action_Boolean>("GrabPinch");
            if (grabGripAction == null) grabGripAction = SteamVR_Input.GetAction<SteamVR_Action_Boolean>("GrabGrip");
            if (uiInteractAction == null) uiInteractAction = SteamVR_Input.GetAction<SteamVR_Action_Boolean>("InteractUI");
            if (hapticAction == null) hapticAction = SteamVR_Input.GetAction<SteamVR_Action_Vibration>("Haptic");
        }

        protected virtual void Update()
        {
            var held = currentAttachedObject;
            if (held != null) held.SendMessage("HandAttachedUpdate", this, SendMessageOptions.DontRequireReceiver);
            if (_hoveringInteractable != null) _hoveringInteractable.SendMessage("HandHoverUpdate", this, SendMessageOptions.DontRequireReceiver);
            else if (!ReferenceEquals(_hoveringInteractable, null)) { _hoveringInteractable = null; hoverLocked = false; } // destroyed
        }

        public void HoverLock(Interactable interactable)
        {
            hoverLocked = true;
            hoveringInteractable = interactable;
        }

        public void HoverUnlock(Interactable interactable)
        {
            if (hoveringInteractable == interactable) hoverLocked = false;
        }

        /// <summary>The grab whose button went down this frame (pinch before grip), or None.</summary>
        public GrabTypes GetGrabStarting(GrabTypes explicitType = GrabTypes.None)
        {
            if ((explicitType == GrabTypes.None || explicitType == GrabTypes.Pinch) && grabPinchAction != null && grabPinchAction.GetStateDown(handType)) return GrabTypes.Pinch;
            if ((explicitType == GrabTypes.None || explicitType == GrabTypes.Grip) && grabGripAction != null && grabGripAction.GetStateDown(handType)) return GrabTypes.Grip;
            return GrabTypes.None;
        }

        public bool IsGrabbingWithType(GrabTypes type)
        {
            switch (type)
            {
                case GrabTypes.Pinch: return grabPinchAction != null && grabPinchAction.GetState(handType);
                case GrabTypes.Grip: return grabGripAction != null && grabGripAction.GetState(handType);
                default: return false;
            }
        }

        /// <summary>True while the button that grabbed <paramref name="attachedObject"/> is no longer held.</summary>
        public bool IsGrabEnding(GameObject attachedObject)
        {
            foreach (var a in attachedObjects)
                if (a.attachedObject == attachedObject) return !IsGrabbingWithType(a.grabbedWithType);
            return false;
        }

        public void AttachObject(GameObject objectToAttach, GrabTypes grabbedWithType, AttachmentFlags flags = defaultAttachmentFlags, Transform attachmentOffset = null)
        {
            if (flags == 0) flags = defaultAttachmentFlags;
            DetachObject(objectToAttach, true);
            var interactable = objectToAttach.GetComponent<Interactable>();
            if ((flags & AttachmentFlags.DetachFromOtherHand) != 0 && interactable != null && interactable.attachedToHand != null && interactable.attachedToHand != this)
                interactable.attachedToHand.DetachObject(objectToAttach, true);
            if ((flags & AttachmentFlags.DetachOthers) != 0)
                foreach (var a in attachedObjects.ToArray()) DetachObject(a.attachedObject, true);

            attachedObjects.Add(new Attached
            {
                attachedObject = objectToAttach,
                interactable = interactable,
                grabbedWithType = grabbedWithType,
                attachmentFlags = flags,
                originalParent = objectToAttach.transform.parent,
            });
            if ((flags & AttachmentFlags.ParentToHand) != 0) objectToAttach.transform.SetParent(transform, true);
            if ((flags & AttachmentFlags.SnapOnAttach) != 0)
            {
                Transform obj = objectToAttach.transform;
                if (attachmentOffset == null) { obj.rotation = transform.rotation; obj.position = transform.position; }
                else
                {
                    // The offset transform (a point on the object) is brought onto the hand.
                    obj.rotation = transform.rotation * Quaternion.Inverse(Quaternion.Inverse(obj.rotation) * attachmentOffset.rotation);
                    obj.position += transform.position - attachmentOffset.position;
                }
            }
            if (interactable != null) interactable.attachedToHand = this;
            objectToAttach.SendMessage("OnAttachedToHand", this, SendMessageOptions.DontRequireReceiver);
        }

        public void DetachObject(GameObject objectToDetach, bool restoreOriginalParent = true)
        {
            int i = attachedObjects.FindIndex(a => a.attachedObject == objectToDetach);
            if (i < 0) return;
            var a = attachedObjects[i];
            attachedObjects.RemoveAt(i);
            if (objectToDetach == null) return;
            if ((a.attachmentFlags & AttachmentFlags.ParentToHand) != 0)
                objectToDetach.transform.SetParent(restoreOriginalParent ? a.originalParent : null, true);
            if (a.interactable != null && a.interactable.attachedToHand == this) a.interactable.attachedToHand = null;
            objectToDetach.SendMessage("OnDetachedFromHand", this, SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>A haptic pulse of the given length in microseconds, through hapticAction.</summary>
        public void TriggerHapticPulse(ushort microSecondsDuration)
        {
            float seconds = microSecondsDuration / 1000000f;
            if (hapticAction != null && seconds > 0) hapticAction.Execute(0, seconds, 1f / seconds, 1, handType);
        }
    }

    /// <summary>Marks an object a Hand can hover and hold.</summary>
    public class Interactable : MonoBehaviour
    {
        /// <summary>The hand holding this object, or null.</summary>
        public Hand attachedToHand { get; internal set; }
    }

    /// <summary>A 0..1 value that a drive (a slider, a dial) writes and others read.</summary>
    public class LinearMapping : MonoBehaviour
    {
        public float value;
    }

    /// <summary>UnityEvents a scene wires to the Hand's messages for the object it sits on.</summary>
    public class InteractableHoverEvents : MonoBehaviour
    {
        public UnityEngine.Events.UnityEvent onHandHoverBegin = new UnityEngine.Events.UnityEvent(), onHandHoverEnd = new UnityEngine.Events.UnityEvent(),
            onAttachedToHand = new UnityEngine.Events.UnityEvent(), onDetachedFromHand = new UnityEngine.Events.UnityEvent();

        void OnHandHoverBegin() => onHandHoverBegin?.Invoke();
        void OnHandHoverEnd() => onHandHoverEnd?.Invoke();
        void OnAttachedToHand(Hand hand) => onAttachedToHand?.Invoke();
        void OnDetachedFromHand(Hand hand) => onDetachedFromHand?.Invoke();
    }

    /// <summary>A handle dragged between two points: a hand hovering it grabs it when a grab starts,
    /// and while held the linearMapping's value is where the hand lies between startPosition (0) and
    /// endPosition (1); the grab's end lets go.</summary>
    public class LinearDrive : MonoBehaviour
    {
        public Transform startPosition;
        public Transform endPosition;
        public LinearMapping linearMapping;

        void HandHoverUpdate(Hand hand)
        {
            GrabTypes grab = hand.GetGrabStarting();
            if (grab != GrabTypes.None) hand.AttachObject(gameObject, grab, Hand.AttachmentFlags.DetachOthers);
        }

        void HandAttachedUpdate(Hand hand)
        {
            if (startPosition != null && endPosition != null && linearMapping != null)
            {
                Vector3 dir = endPosition.position - startPosition.position;
                float len = dir.sqrMagnitude;
                if (len > 0) linearMapping.value = Mathf.Clamp01(Vector3.Dot(hand.transform.position - startPosition.position, dir) / len);
            }
            if (hand.IsGrabEnding(gameObject)) hand.DetachObject(gameObject);
        }
    }

    /// <summary>Text hints beside controller buttons. Nothing is drawn: the shown hints are kept.</summary>
    public class ControllerButtonHints : MonoBehaviour
    {
        static readonly Dictionary<Hand, Dictionary<string, string>> textHints = new Dictionary<Hand, Dictionary<string, string>>();

        public static void ShowTextHint(Hand hand, ISteamVR_Action_In action, string text, bool highlightButton = true)
        {
            if (hand == null || action == null) return;
            if (!textHints.TryGetValue(hand, out var hints)) textHints[hand] = hints = new Dictionary<string, string>();
            hints[action.fullPath] = text;
        }

        public static void HideAllTextHints(Hand hand)
        {
            if (hand is object) textHints.Remove(hand);
        }

        /// <summary>Button highlights are not kept, so there is nothing to hide.</summary>
        public static void HideAllButtonHints(Hand hand) { }
    }
}
