/*
 * Stand-in for the two members of BepInEx's Harmony (HarmonyX) that Lib.Harmony lacks, handing
 * on to Lib.Harmony: PatchAll(Type) and UnpatchSelf().
 */
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Each method of the type is patched once per [HarmonyPatch(typeof(X), "Name")] it
        // carries, as the prefix, postfix or finalizer its attributes name.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var patch = new HarmonyMethod(method);
                foreach (var target in method.GetCustomAttributes<HarmonyPatch>().Where(a => a.info.declaringType != null))
                {
                    var original = AccessTools.DeclaredMethod(target.info.declaringType, target.info.methodName)
                        ?? throw new MissingMethodException(target.info.declaringType.FullName, target.info.methodName);
                    harmony.Patch(original,
                        method.IsDefined(typeof(HarmonyPrefix)) ? patch : null,
                        method.IsDefined(typeof(HarmonyPostfix)) ? patch : null,
                        null,
                        method.IsDefined(typeof(HarmonyFinalizer)) ? patch : null);
                }
            }
        }

        // Removes the patches made under this instance's id only.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
