/*
 * Adds a second perk page to one upgrade-console terminal and makes purchases on that page follow
 * the unstable flow. When the filesystem initializes, the postfix checks the config flag and the
 * terminal. It then clones the first loaded stable perk page, tags the clone with
 * AbyssPerkPageMarker and places it on the desktop as a document file. Later, the purchase patch
 * looks for that marker and swaps the page type only for the length of PurchaseSelected. The clone
 * therefore shows stable content while paying like the unstable page.
 */
using HarmonyLib;
using MelvoTec;
using UnityEngine;

namespace MelvoTec.Patches
{
    public static class AbyssPerkPagePatch
    {
        /// <summary>
        /// Read once when the type's static fields initialize, so later changes to the config entry
        /// are not picked up by this field.
        /// </summary>
        static bool enabled = NefariousPlugin.AbyssPerkPage.Value;

        [HarmonyPatch(typeof(OS_Filesystem), "Initialize")]
        private static class AbyssInitPatch
        {
            /// <summary>
            /// Harmony fills __instance with the filesystem and o with the Initialize argument of
            /// the same name, and runs this after Initialize has finished.
            /// </summary>
            private static void Postfix(OS_Filesystem __instance, OS_Manager o)
            {
                Debug.Log("[MelvoTec] [AbyssPerkPage] Initialize postfix starting...");

                if (!enabled)
                {
                    Debug.Log("[MelvoTec] [AbyssPerkPage] Config option disabled, leaving...");
                    return;
                }
                Debug.Log("[MelvoTec] [AbyssPerkPage] Config option enabled, continuing.");

                Debug.Log($"[MelvoTec] [AbyssPerkPage] Filesystem: {__instance}");
                Debug.Log($"[MelvoTec] [AbyssPerkPage] Desktop: {__instance.desktop}");
                Debug.Log($"[MelvoTec] [AbyssPerkPage] Manager: {o}");
                Debug.Log($"[MelvoTec] [AbyssPerkPage] World Interface: {o.worldInterface}");

                // Enforce that we're in the Prop_Upgrade...
                if (o.worldInterface.gameObject.transform.parent.gameObject.name != "Prop_UpgradeConsole_ScreenAndDisk Variant")
                {
                    Debug.Log("[MelvoTec] [AbyssPerkPage] Not the right terminal, leaving...");
                    return;
                }

                // If a desktop file already has this name, nothing is added, so repeat runs do not
                // create duplicate icons.
                foreach (OS_Filesystem.FileInfo file in __instance.desktop.subFiles)
                {
                    if (file.name == "Perks & Upgrades")
                    {
                        Debug.Log("[MelvoTec] [AbyssPerkPage] Perk Page exists, leaving...");
                        return;
                    }
                }

                App_PerkPage sourcePerkPage = null;

                // FindObjectsOfTypeAll also returns inactive objects and loaded prefabs, not just
                // scene objects; the first one reporting the stable type becomes the template.
                foreach (var appPerk in Resources.FindObjectsOfTypeAll<App_PerkPage>())
                {
                    Debug.Log($"[MelvoTec] [AbyssPerkPage] {appPerk.name} : {appPerk.perkPageType}");
                    if (appPerk.perkPageType == App_PerkPage.PerkPageType.stable)
                    {
                        sourcePerkPage = appPerk;
                        break;
                    }
                }

                if (sourcePerkPage == null)
                {
                    Debug.LogWarning("[AbyssPerkPage] Unstable page prefab not found!");
                    return;
                }

                // Spawn deactivated clone
                GameObject abyssPageObj = UnityEngine.Object.Instantiate(sourcePerkPage.gameObject);
                // The name only tells the clone apart from the template; the marker added next is
                // what the purchase patch actually checks.
                abyssPageObj.name = "AbyssPerkPage";
                App_PerkPage abyssPage = abyssPageObj.GetComponent<App_PerkPage>();

                // Add marker
                abyssPageObj.AddComponent<AbyssPerkPageMarker>();

                // Configure it to always behave like the stable one
                abyssPage.perkPageType = App_PerkPage.PerkPageType.stable;

                // Create the desktop icon
                OS_Filesystem.FileInfo abyssFile = new OS_Filesystem.FileInfo
                {
                    name = "Perks & Upgrades",
                    type = OS_Filesystem.FileInfo.fileType.document,
                    useCustomFiletype = true,
                    position = new Vector2(-150f, -200f),
                    windowAsset = abyssPageObj.GetComponent<OS_Window>(),
                    data = ""
                };

                // The icon sprites are copied from the filesystem's document entry so the file
                // looks like a normal document, while windowAsset above ties opening the file to
                // the cloned page's OS_Window.
                var docIcon = __instance.GetIcon("document");
                abyssFile.icon = docIcon.icon;
                abyssFile.openIcon = docIcon.openIcon;

                // Add to disk
                __instance.CreateFile(abyssFile, __instance.desktop);

                Debug.Log("[MelvoTec] [AbyssPerkPage] Finished");
            }
        }

        // Set correct page for payment
        [HarmonyPatch(typeof(App_PerkPage), "PurchaseSelected")]
        public static class AbyssPerkPurchasePatch
        {
            [HarmonyPrefix]
            static void Prefix(App_PerkPage __instance, out App_PerkPage.PerkPageType __state)
            {
                // Harmony passes this out value to the postfix's __state, so the original page
                // type survives the call.
                __state = __instance.perkPageType;

                // Pages without the marker keep their own type and go through PurchaseSelected
                // unchanged.
                if (__instance.GetComponent<AbyssPerkPageMarker>() != null)
                {
                    Debug.Log("[MelvoTec] [AbyssPerkPage] Switching to unstable purchase sequence.");
                    __instance.perkPageType = App_PerkPage.PerkPageType.unstable;
                }
            }

            static void Postfix(App_PerkPage __instance, App_PerkPage.PerkPageType __state)
            {
                if (__instance.GetComponent<AbyssPerkPageMarker>() != null)
                {
                    // Puts the saved type back, so outside purchase calls the marked page reads as
                    // stable again.
                    __instance.perkPageType = __state;
                }
            }
        }
    }
    /// <summary>
    /// Empty component used only as a tag: its presence on a page's GameObject is what the purchase
    /// patch tests.
    /// </summary>
    public class AbyssPerkPageMarker : MonoBehaviour { }
}
