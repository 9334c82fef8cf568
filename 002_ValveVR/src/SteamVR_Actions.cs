/*
 * Registers one action set and fourteen actions with SteamVR_Input and exposes each through a
 * static property. PreInitialize runs a fixed sequence: it creates and publishes the set, builds
 * the set dictionaries, creates every action from its path, fills SteamVR_Input's grouped arrays,
 * builds the action dictionaries, then finishes the sets. Each public property reads a private
 * static field through GetCopy. Those fields stay null until their create step has run, so the
 * properties are only meaningful after PreInitialize. All of this state is static and shared with
 * SteamVR_Input.
 */
namespace Valve.VR
{
    public class SteamVR_Actions
    {
        /// <summary>
        /// Backing field for the action set; it is null until StartPreInitActionSets assigns it.
        /// </summary>
        private static SteamVR_Input_ActionSet_default p__default;
        public static SteamVR_Input_ActionSet_default _default
        {
            get
            {
                return p__default.GetCopy<SteamVR_Input_ActionSet_default>();
            }
        }

        /// <summary>
        /// Creates the set at path "/actions/default" and publishes it as a one-element array.
        /// PreInitialize runs this before the set dictionaries are built.
        /// </summary>
        private static void StartPreInitActionSets()
        {
            p__default = SteamVR_ActionSet.Create<SteamVR_Input_ActionSet_default>("/actions/default");
            // The array is filled through the _default getter, so it depends on p__default having
            // been assigned on the line above.
            SteamVR_Input.actionSets = new SteamVR_ActionSet[] {
                _default
            };
        }

        /// <summary>
        /// Every action field below stays null until PreInitActions runs, and each getter calls
        /// GetCopy with the same type the field was created with.
        /// </summary>
        private static SteamVR_Action_Boolean p_default_InteractUI;
        public static SteamVR_Action_Boolean default_InteractUI
        {
            get
            {
                return p_default_InteractUI.GetCopy<SteamVR_Action_Boolean>();
            }
        }

        private static SteamVR_Action_Boolean p_default_Teleport;
        public static SteamVR_Action_Boolean default_Teleport
        {
            get
            {
                return p_default_Teleport.GetCopy<SteamVR_Action_Boolean>();
            }
        }

        /// <summary>
        /// SmoothMove and ScrollUI are the two Vector2 actions, and both are listed in
        /// actionsVector2.
        /// </summary>
        private static SteamVR_Action_Vector2 p_default_SmoothMove;
        public static SteamVR_Action_Vector2 default_SmoothMove
        {
            get
            {
                return p_default_SmoothMove.GetCopy<SteamVR_Action_Vector2>();
            }
        }

        private static SteamVR_Action_Boolean p_default_GrabPinch;
        public static SteamVR_Action_Boolean default_GrabPinch
        {
            get
            {
                return p_default_GrabPinch.GetCopy<SteamVR_Action_Boolean>();
            }
        }

        private static SteamVR_Action_Boolean p_default_GrabGrip;
        public static SteamVR_Action_Boolean default_GrabGrip
        {
            get
            {
                return p_default_GrabGrip.GetCopy<SteamVR_Action_Boolean>();
            }
        }

        private static SteamVR_Action_Boolean p_default_Menu;
        public static SteamVR_Action_Boolean default_Menu
        {
            get
            {
                return p_default_Menu.GetCopy<SteamVR_Action_Boolean>();
            }
        }

        /// <summary>
        /// Pose is kept out of actionsNonPoseNonSkeletonIn, as are the two skeleton actions below.
        /// </summary>
        private static SteamVR_Action_Pose p_default_Pose;
        public static SteamVR_Action_Pose default_Pose
        {
            get
            {
                return p_default_Pose.GetCopy<SteamVR_Action_Pose>();
            }
        }

        private static SteamVR_Action_Skeleton p_default_SkeletonLeftHand;
        public static SteamVR_Action_Skeleton default_SkeletonLeftHand
        {
            get
            {
                return p_default_SkeletonLeftHand.GetCopy<SteamVR_Action_Skeleton>();
            }
        }

        private static SteamVR_Action_Skeleton p_default_SkeletonRightHand;
        public static SteamVR_Action_Skeleton default_SkeletonRightHand
        {
            get
            {
                return p_default_SkeletonRightHand.GetCopy<SteamVR_Action_Skeleton>();
            }
        }

        /// <summary>
        /// Squeeze is the only single-value action and the sole entry in actionsSingle.
        /// </summary>
        private static SteamVR_Action_Single p_default_Squeeze;
        public static SteamVR_Action_Single default_Squeeze
        {
            get
            {
                return p_default_Squeeze.GetCopy<SteamVR_Action_Single>();
            }
        }

        private static SteamVR_Action_Boolean p_default_HeadsetOnHead;
        public static SteamVR_Action_Boolean default_HeadsetOnHead
        {
            get
            {
                return p_default_HeadsetOnHead.GetCopy<SteamVR_Action_Boolean>();
            }
        }

        private static SteamVR_Action_Boolean p_default_WorldGrab;
        public static SteamVR_Action_Boolean default_WorldGrab
        {
            get
            {
                return p_default_WorldGrab.GetCopy<SteamVR_Action_Boolean>();
            }
        }

        private static SteamVR_Action_Vector2 p_default_ScrollUI;
        public static SteamVR_Action_Vector2 default_ScrollUI
        {
            get
            {
                return p_default_ScrollUI.GetCopy<SteamVR_Action_Vector2>();
            }
        }

        /// <summary>
        /// Haptic is the only output action: it appears in actions, actionsOut and
        /// actionsVibration, but not in actionsIn.
        /// </summary>
        private static SteamVR_Action_Vibration p_default_Haptic;
        public static SteamVR_Action_Vibration default_Haptic
        {
            get
            {
                return p_default_Haptic.GetCopy<SteamVR_Action_Vibration>();
            }
        }

        /// <summary>
        /// Sorts the fourteen actions into SteamVR_Input's arrays by direction and value type.
        /// Every action goes into actions, and each also goes into exactly one of actionsIn or
        /// actionsOut and exactly one type array.
        /// </summary>
        private static void InitializeActionArrays()
        {
            SteamVR_Input.actions = new SteamVR_Action[] {
                default_InteractUI,default_Teleport,default_SmoothMove,default_GrabPinch,default_GrabGrip,default_Menu,default_Pose,default_SkeletonLeftHand,default_SkeletonRightHand,default_Squeeze,default_HeadsetOnHead,default_WorldGrab,default_ScrollUI,default_Haptic,
            };
            // Thirteen entries: every action except Haptic.
            SteamVR_Input.actionsIn = new ISteamVR_Action_In[] {
                default_InteractUI,default_Teleport,default_SmoothMove,default_GrabPinch,default_GrabGrip,default_Menu,default_Pose,default_SkeletonLeftHand,default_SkeletonRightHand,default_Squeeze,default_HeadsetOnHead,default_WorldGrab,default_ScrollUI,
            };
            SteamVR_Input.actionsOut = new ISteamVR_Action_Out[] {
                default_Haptic,
            };
            SteamVR_Input.actionsVibration = new SteamVR_Action_Vibration[] {
                default_Haptic,
            };
            SteamVR_Input.actionsPose = new SteamVR_Action_Pose[] {
                default_Pose,
            };
            SteamVR_Input.actionsBoolean = new SteamVR_Action_Boolean[] {
                default_InteractUI,default_Teleport,default_GrabPinch,default_GrabGrip,default_Menu,default_HeadsetOnHead,default_WorldGrab,
            };
            SteamVR_Input.actionsSingle = new SteamVR_Action_Single[] {
                default_Squeeze,
            };
            SteamVR_Input.actionsVector2 = new SteamVR_Action_Vector2[] {
                default_SmoothMove,default_ScrollUI,
            };
            // No action has a three-component value, so this is assigned an empty array rather
            // than left unset.
            SteamVR_Input.actionsVector3 = new SteamVR_Action_Vector3[] {
            };
            SteamVR_Input.actionsSkeleton = new SteamVR_Action_Skeleton[] {
                default_SkeletonLeftHand,default_SkeletonRightHand,
            };
            // These are the ten input actions left after removing Pose and both skeletons. A new
            // input action that is neither a pose nor a skeleton must be added here as well as to
            // actionsIn and its type array.
            SteamVR_Input.actionsNonPoseNonSkeletonIn = new ISteamVR_Action_In[] {
                default_InteractUI,default_Teleport,default_SmoothMove,default_GrabPinch,default_GrabGrip,default_Menu,default_Squeeze,default_HeadsetOnHead,default_WorldGrab,default_ScrollUI,
            };
        }

        /// <summary>
        /// PreInitActions must come before InitializeActionArrays, because the arrays are filled
        /// through the getters from fields it assigns. If the two were swapped, the arrays would be
        /// built from unassigned fields.
        /// </summary>
        public static void PreInitialize()
        {
            StartPreInitActionSets();
            SteamVR_Input.PreinitializeActionSetDictionaries();

            PreInitActions();

            InitializeActionArrays();
            SteamVR_Input.PreinitializeActionDictionaries();

            SteamVR_Input.PreinitializeFinishActionSets();
        }

        /// <summary>
        /// Creates each action from its path, where the segment after the set name is in or out.
        /// The type argument must match the field's type and the type array the action is later
        /// placed in. For example, "/actions/default/out/Haptic" is created as
        /// SteamVR_Action_Vibration and later listed in actionsOut and actionsVibration.
        /// </summary>
        private static void PreInitActions()
        {
            p_default_InteractUI = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/InteractUI");
            p_default_Teleport = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/Teleport");
            p_default_SmoothMove = SteamVR_Action.Create<SteamVR_Action_Vector2>("/actions/default/in/SmoothMove");
            p_default_GrabPinch = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/GrabPinch");
            p_default_GrabGrip = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/GrabGrip");
            p_default_Menu = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/Menu");
            p_default_Pose = SteamVR_Action.Create<SteamVR_Action_Pose>("/actions/default/in/Pose");
            p_default_SkeletonLeftHand = SteamVR_Action.Create<SteamVR_Action_Skeleton>("/actions/default/in/SkeletonLeftHand");
            p_default_SkeletonRightHand = SteamVR_Action.Create<SteamVR_Action_Skeleton>("/actions/default/in/SkeletonRightHand");
            p_default_Squeeze = SteamVR_Action.Create<SteamVR_Action_Single>("/actions/default/in/Squeeze");
            p_default_HeadsetOnHead = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/HeadsetOnHead");
            p_default_WorldGrab = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/WorldGrab");
            p_default_ScrollUI = SteamVR_Action.Create<SteamVR_Action_Vector2>("/actions/default/in/ScrollUI");
            p_default_Haptic = SteamVR_Action.Create<SteamVR_Action_Vibration>("/actions/default/out/Haptic");
        }
    }
}
