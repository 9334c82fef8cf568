// The generated action-set class for the "/actions/default" set of the action manifest (the sibling of
// SteamVR_Actions.cs, which creates it with Create<...>("/actions/default") and hands out GetCopy<...>()).
namespace Valve.VR
{
    /// <summary>
    /// The default action set. Each property returns the matching SteamVR_Actions getter, so it gives
    /// a copy of the stored action and needs SteamVR_Actions.PreInitialize to have run.
    /// </summary>
    public class SteamVR_Input_ActionSet_default : Valve.VR.SteamVR_ActionSet
    {
        public virtual SteamVR_Action_Boolean InteractUI
        {
            get
            {
                return SteamVR_Actions.default_InteractUI;
            }
        }

        public virtual SteamVR_Action_Boolean Teleport
        {
            get
            {
                return SteamVR_Actions.default_Teleport;
            }
        }

        public virtual SteamVR_Action_Vector2 SmoothMove
        {
            get
            {
                return SteamVR_Actions.default_SmoothMove;
            }
        }

        public virtual SteamVR_Action_Boolean GrabPinch
        {
            get
            {
                return SteamVR_Actions.default_GrabPinch;
            }
        }

        public virtual SteamVR_Action_Boolean GrabGrip
        {
            get
            {
                return SteamVR_Actions.default_GrabGrip;
            }
        }

        public virtual SteamVR_Action_Boolean Menu
        {
            get
            {
                return SteamVR_Actions.default_Menu;
            }
        }

        public virtual SteamVR_Action_Pose Pose
        {
            get
            {
                return SteamVR_Actions.default_Pose;
            }
        }

        public virtual SteamVR_Action_Skeleton SkeletonLeftHand
        {
            get
            {
                return SteamVR_Actions.default_SkeletonLeftHand;
            }
        }

        public virtual SteamVR_Action_Skeleton SkeletonRightHand
        {
            get
            {
                return SteamVR_Actions.default_SkeletonRightHand;
            }
        }

        public virtual SteamVR_Action_Single Squeeze
        {
            get
            {
                return SteamVR_Actions.default_Squeeze;
            }
        }

        public virtual SteamVR_Action_Boolean HeadsetOnHead
        {
            get
            {
                return SteamVR_Actions.default_HeadsetOnHead;
            }
        }

        public virtual SteamVR_Action_Boolean WorldGrab
        {
            get
            {
                return SteamVR_Actions.default_WorldGrab;
            }
        }

        public virtual SteamVR_Action_Vector2 ScrollUI
        {
            get
            {
                return SteamVR_Actions.default_ScrollUI;
            }
        }

        // The one output action of the set.
        public virtual SteamVR_Action_Vibration Haptic
        {
            get
            {
                return SteamVR_Actions.default_Haptic;
            }
        }
    }
}
