// The loader's part: BepInEx adds the plug-in's class to a GameObject, and Unity runs its Awake.
using UnityEngine;

new GameObject("ZenmeTia").AddComponent<ZenmeTia.ZenmeTia>();
