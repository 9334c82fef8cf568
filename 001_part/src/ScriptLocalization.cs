// The terms the game reads through I2 Localization's generated ScriptLocalization class: each returns the
// translation of its term "<Category>/<Term>" (I2 names a category "A/B" class A_B, as with "Reference/Tip/...").
namespace I2.Loc
{
    /// <summary>
    /// Every property asks LocalizationManager for its term again on each read and caches nothing,
    /// so text read after a language change comes back in the new language, while text a caller
    /// stored keeps the old one.
    /// </summary>
    public static class ScriptLocalization
    {
        /// <summary>
        /// A property is named after the last segment of its term, so Build reads Actions/Build;
        /// the key is a literal string, so renaming a property leaves the key alone, and a renamed
        /// term needs its string edited here.
        /// </summary>
        public static class Actions
        {
            public static string Build => LocalizationManager.GetTranslation("Actions/Build");
            public static string Cancel => LocalizationManager.GetTranslation("Actions/Cancel");
            public static string CloseMenu => LocalizationManager.GetTranslation("Actions/CloseMenu");
            public static string Connect => LocalizationManager.GetTranslation("Actions/Connect");
            public static string Continue => LocalizationManager.GetTranslation("Actions/Continue");
            public static string Drive => LocalizationManager.GetTranslation("Actions/Drive");
            public static string GrabWorld => LocalizationManager.GetTranslation("Actions/GrabWorld");
            public static string Move => LocalizationManager.GetTranslation("Actions/Move");
            public static string Place => LocalizationManager.GetTranslation("Actions/Place");
            public static string Press => LocalizationManager.GetTranslation("Actions/Press");
            public static string Rotate => LocalizationManager.GetTranslation("Actions/Rotate");
        }

        /// <summary>
        /// These two are separate terms and are read separately, one for inputs and one for
        /// outputs.
        /// </summary>
        public static class General
        {
            public static string CantConnectInputs => LocalizationManager.GetTranslation("General/CantConnectInputs");
            public static string CantConnectOutputs => LocalizationManager.GetTranslation("General/CantConnectOutputs");
        }

        public static class Reference_Tip
        {
            public static string PlacingMiner => LocalizationManager.GetTranslation("Reference/Tip/PlacingMiner");
        }

        /// <summary>
        /// Two-level categories follow the same naming, so TakeButton reads
        /// UI/Inventory/TakeButton.
        /// </summary>
        public static class UI_Inventory
        {
            public static string Add => LocalizationManager.GetTranslation("UI/Inventory/Add");
            public static string TakeButton => LocalizationManager.GetTranslation("UI/Inventory/TakeButton");
        }

        /// <summary>
        /// Each of the four category names is looked up on its own, so a list that shows all four
        /// makes four lookups.
        /// </summary>
        public static class UI_ItemCategory
        {
            public static string Buildings => LocalizationManager.GetTranslation("UI/ItemCategory/Buildings");
            public static string Parts => LocalizationManager.GetTranslation("UI/ItemCategory/Parts");
            public static string Pets => LocalizationManager.GetTranslation("UI/ItemCategory/Pets");
            public static string Resources => LocalizationManager.GetTranslation("UI/ItemCategory/Resources");
        }

        /// <summary>
        /// Each read of BuiltIn, ItemsAvailable or Recipe goes through LocalizationManager again.
        /// </summary>
        public static class UI_Library
        {
            public static string BuiltIn => LocalizationManager.GetTranslation("UI/Library/BuiltIn");
            public static string ItemsAvailable => LocalizationManager.GetTranslation("UI/Library/ItemsAvailable");
            public static string Recipe => LocalizationManager.GetTranslation("UI/Library/Recipe");
        }

        public static class UI_Notification
        {
            public static string CantBuild => LocalizationManager.GetTranslation("UI/Notification/CantBuild");
        }

        /// <summary>
        /// Only the VRTeleport term of the UI/Options category is read through this class.
        /// </summary>
        public static class UI_Options
        {
            public static string VRTeleport => LocalizationManager.GetTranslation("UI/Options/VRTeleport");
        }
    }
}
