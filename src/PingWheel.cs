/*
 * Keeps the game's ping wheel targets current while the wheel is open and tells whether the cursor
 * is on screen only because a wheel is held. Every game member is found by name through
 * reflection, once: ResolveCursor for the cursor check and ResolveMenu, on the first refresh, for
 * the wheel. Opened, Update and Closing share _openMenu: Opened stores the menu, Update refreshes
 * it at most every RefreshInterval while head aim is on, and Closing refreshes it one last time
 * before clearing it. Any failure while reading the game's objects turns that feature off for the
 * session and leaves the game's own behaviour in place.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VoidCrewVRUIFix
{
    // The pings wheel reads where you are looking: this keeps the ping targets up to date from
    // the camera while the wheel is open, in the same way the game raycasts them once when the
    // wheel opens.
    internal static class PingWheel
    {
        /// <summary>
        /// Seconds between refreshes while the wheel is open, so at most about ten reflective
        /// rescans a second.
        /// </summary>
        private const float RefreshInterval = 0.1f;

        /// <summary>
        /// Resolved once by ResolveCursor; a null _wheelAbility after resolution means the cursor
        /// check is off and CursorOnlyForWheel always returns false.
        /// </summary>
        private static bool _cursorResolved;
        private static PropertyInfo _inputService;
        private static PropertyInfo _cursorControl;
        private static FieldInfo _cursorSources;
        private static Type _wheelAbility;

        /// <summary>
        /// Resolved once by ResolveMenu; _menuBroken, set by a missing member or any exception in
        /// Refresh, stops every later refresh.
        /// </summary>
        private static bool _menuResolved;
        private static bool _menuBroken;
        private static FieldInfo _pings;
        private static PropertyInfo _asset;
        private static FieldInfo _targets;
        private static FieldInfo _pingDefs;
        private static FieldInfo _radialMenu;
        private static FieldInfo _manipulators;
        private static FieldInfo _selectedIndex;
        private static MethodInfo _setActive;
        private static MethodInfo _highlight;
        private static FieldInfo _enabled;
        private static MethodInfo _getTarget;
        private static Type _targetInfo;
        private static FieldInfo _infoItem;
        private static FieldInfo _infoPosition;
        private static FieldInfo _infoIndex;
        private static PropertyInfo _container;
        private static MethodInfo _findIndexOf;

        /// <summary>
        /// Reused argument arrays for the reflective calls, so a refresh allocates no new arrays
        /// per ping.
        /// </summary>
        private static readonly object[] TargetArguments = new object[1];
        private static readonly object[] OneArgument = new object[1];

        /// <summary>
        /// The open wheel, or null; Update does nothing while this is null.
        /// </summary>
        private static UnityEngine.Object _openMenu;
        private static float _nextRefresh;
        private static int _refreshes;

        // True while every open cursor source is a WheelAbility.
        public static bool CursorOnlyForWheel()
        {
            // Any null along the chain, or an empty source set, gives false, so the cursor then
            // counts as shown by a menu.
            if (!ResolveCursor()) return false;
            try
            {
                object service = _inputService.GetValue(null, null);
                object control =
                    service == null ? null : _cursorControl.GetValue(service, null);
                IDictionary sources =
                    control == null ? null : _cursorSources.GetValue(control) as IDictionary;
                if (sources == null || sources.Count == 0) return false;
                foreach (object key in sources.Keys)
                {
                    // A single key of another type, e.g. a wheel held while a menu is open, makes
                    // the whole answer false.
                    if (key == null || !_wheelAbility.IsInstanceOfType(key)) return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // _cursorResolved stays true, so ResolveCursor returns false from now on and this
                // check never runs again.
                _wheelAbility = null; // stop retrying a broken internals layout
                Log.Failure("Checking whether a wheel or a menu shows the cursor (wheels now count "
                    + "as menus)", e);
                return false;
            }
        }

        public static string Describe()
        {
            // The cursor failure is shown first, then the ping wheel failure, then the working
            // state with the refresh count.
            return _cursorResolved && _wheelAbility == null
                ? "the game's wheels count as menus (wheel internals not found)"
                : _menuBroken
                    ? "wheels keep head aim; ping targets are worked out when the wheel opens "
                        + "(ping wheel internals not found)"
                    : "wheels keep head aim; ping wheel targets follow where you look"
                        + (_openMenu != null ? " (open now)" : "")
                        + ", refreshed " + _refreshes + " time(s) this session";
        }

        // Called once the wheel is open.
        public static void Opened(UnityEngine.Object menu)
        {
            _openMenu = menu;
            // The first refresh waits one interval after opening, since the game has just raycast
            // the targets itself.
            _nextRefresh = Time.unscaledTime + RefreshInterval;
        }

        // Called while the wheel is still open, before its targets are read.
        public static void Closing(UnityEngine.Object menu)
        {
            // Refresh from wherever the look now is, so the picked target follows the look at
            // closing rather than at opening.
            if (HeadAim.Aiming) Refresh(menu);
            // Cleared after the last refresh, so Update does not refresh a wheel that is closing.
            _openMenu = null;
        }

        public static void Update()
        {
            if (_openMenu == null) return;
            // Refreshes pause while head aim is off, but the schedule is not moved on, so the next
            // refresh comes as soon as aim resumes.
            if (Time.unscaledTime < _nextRefresh || !HeadAim.Aiming) return;
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            Refresh(_openMenu);
        }

        public static void Stop()
        {
            _openMenu = null;
        }

        private static void Refresh(UnityEngine.Object menu)
        {
            // ResolveMenu resolves against the first menu's type only; its answer is cached for
            // every later menu.
            if (menu == null || _menuBroken || !ResolveMenu(menu.GetType())) return;
            try
            {
                Array pings = _pings.GetValue(menu) as Array;
                IDictionary targets = _targets.GetValue(menu) as IDictionary;
                IList defs = _pingDefs.GetValue(menu) as IList;
                object radial = _radialMenu.GetValue(menu);
                IList manips = radial == null ? null : _manipulators.GetValue(radial) as IList;
                // Any of the four collections missing skips this refresh without counting it or
                // marking the wheel broken.
                if (pings == null || targets == null || defs == null || manips == null) return;

                // The int cast holds because ResolveMenu refuses a selectedIndex field that is not
                // an int.
                int selected = (int)_selectedIndex.GetValue(radial);
                foreach (object pingRef in pings)
                {
                    if (pingRef == null) continue;
                    object asset = _asset.GetValue(pingRef, null); // PingDefinitionRef.Asset
                    if (asset == null) continue;
                    // GetTarget's argument is read back after the call as the target's position,
                    // so it is reset to Vector3.zero before each call.
                    object[] args = TargetArguments;
                    args[0] = Vector3.zero;
                    object found = _getTarget.Invoke(asset, args); // PingDefinition.GetTarget
                    // The Unity != treats a destroyed object as null, so a target that no longer
                    // exists counts as none.
                    bool has = found is UnityEngine.Object o && o != null;
                    if (has)
                    {
                        // An existing entry is updated in place; a new one is made only for a
                        // definition seen for the first time, and gets its index from the
                        // container.
                        object info = targets.Contains(asset) ? targets[asset] : null;
                        if (info == null)
                        {
                            info = Activator.CreateInstance(_targetInfo);
                            OneArgument[0] = asset;
                            _infoIndex.SetValue(info,
                                _findIndexOf.Invoke(_container.GetValue(null, null), OneArgument));
                        }

                        _infoItem.SetValue(info, found);
                        _infoPosition.SetValue(info, args[0]);
                        targets[asset] = info;
                    }
                    else
                    {
                        // With no target the entry stays in the dictionary with a null value
                        // rather than being removed.
                        targets[asset] = null;
                    }

                    // The game's definition list orders the manipulators, so a definition not in
                    // it, or past the end of the list, changes no option.
                    int index = defs.IndexOf(asset); // the manipulators are indexed by definition
                    object mani = index >= 0 && index < manips.Count ? manips[index] : null;
                    // Only an option whose enabled state differs from whether a target exists is
                    // touched, so a refresh that finds nothing new makes no calls here.
                    if (mani != null && (bool)_enabled.GetValue(mani) != has)
                    {
                        OneArgument[0] = has; // RadialOptionManipulator.SetActive
                        _setActive.Invoke(mani, OneArgument);
                        // For example, with the selection on index 2, an option at index 2 that
                        // gains a target gets SetActive(true) and Highlight(true); one at index 3
                        // gets Highlight(false).
                        OneArgument[0] = index == selected; // and Highlight for the one selected
                        _highlight.Invoke(mani, OneArgument);
                    }
                }

                // Counted only after every ping was processed, for Describe.
                _refreshes++;
            }
            catch (Exception e)
            {
                // From here on the targets stay as the game worked them out when the wheel opened.
                _menuBroken = true;
                Log.Failure("Updating the ping wheel's targets from where you look (they are "
                    + "worked out when the wheel opens from now on)", e);
            }
        }

        private static bool ResolveCursor()
        {
            // Runs once; later calls only report whether that first resolution, or a later
            // failure, left _wheelAbility set.
            if (_cursorResolved) return _wheelAbility != null;
            _cursorResolved = true;
            Type service = AccessTools.TypeByName("CG.Input.InputService");
            Type control = AccessTools.TypeByName("CG.Input.CursorVisibilityControl");
            _inputService = service != null ? AccessTools.Property(service, "Instance") : null;
            _cursorControl = service != null
                ? AccessTools.Property(service, "CursorVisibilityControl") : null;
            _cursorSources = control != null ? AccessTools.Field(control, "s_showSources") : null;
            _wheelAbility = AccessTools.TypeByName("Gameplay.WheelAbility");
            // One missing member disables the whole check, so a partial layout is never used.
            if (_inputService == null || _cursorControl == null || _cursorSources == null
                || _wheelAbility == null)
            {
                _wheelAbility = null;
                Log.Warn("The game's cursor sources were not found (the game may have been updated); "
                    + "holding a wheel (pings, emotes) pauses head aim like a menu.");
                return false;
            }

            return true;
        }

        private static bool ResolveMenu(Type menuType)
        {
            // The first call decides for the session: later calls return the cached answer
            // whatever type they are given.
            if (_menuResolved) return !_menuBroken;
            _menuResolved = true;
            var missing = new System.Collections.Generic.List<string>();
            try
            {
                _pings =
                    Need(AccessTools.Field(menuType, "Pings"), "PingMenu.Pings", missing);
                // The reference type is taken from the element type of the Pings array, so it is
                // found without naming it.
                Type refType = _pings != null && _pings.FieldType.IsArray
                    ? _pings.FieldType.GetElementType() : null;
                _asset = Need(refType != null ? AccessTools.Property(refType, "Asset") : null,
                    "PingDefinitionRef.Asset", missing);
                _targets =
                    Need(AccessTools.Field(menuType, "targets"), "PingMenu.targets", missing);
                _pingDefs =
                    Need(AccessTools.Field(menuType, "pingDefs"), "PingMenu.pingDefs", missing);
                _radialMenu =
                    Need(AccessTools.Field(menuType, "radialMenu"), "PingMenu.radialMenu", missing);
                Type radialType = _radialMenu != null ? _radialMenu.FieldType : null;
                _manipulators = Need(radialType != null
                    ? AccessTools.Field(radialType, "manipulators") : null,
                    "RadialSelectionMenuVE.manipulators", missing);
                _selectedIndex = Need(radialType != null
                    ? AccessTools.Field(radialType, "selectedIndex") : null,
                    "RadialSelectionMenuVE.selectedIndex", missing);
                // The manipulator type is the list's first generic argument and the target info
                // type is the dictionary's second one, its value type.
                Type maniType = _manipulators != null && _manipulators.FieldType.IsGenericType
                    ? _manipulators.FieldType.GetGenericArguments()[0] : null;
                _setActive = Need(maniType != null
                    ? AccessTools.Method(maniType, "SetActive", new[] { typeof(bool) }) : null,
                    "RadialOptionManipulator.SetActive", missing);
                _highlight = Need(maniType != null
                    ? AccessTools.Method(maniType, "Highlight", new[] { typeof(bool) }) : null,
                    "RadialOptionManipulator.Highlight", missing);
                _enabled = Need(maniType != null ? AccessTools.Field(maniType, "Enabled") : null,
                    "RadialOptionManipulator.Enabled", missing);
                Type defType = AccessTools.TypeByName("UI.Ping.PingDefinition");
                _getTarget = Need(defType != null ? AccessTools.Method(defType, "GetTarget") : null,
                    "PingDefinition.GetTarget", missing);
                _targetInfo = _targets != null && _targets.FieldType.IsGenericType
                    ? _targets.FieldType.GetGenericArguments()[1] : null;
                if (_targetInfo == null) missing.Add("PingComponent.PingTargetInfo");
                _infoItem = Need(_targetInfo != null ? AccessTools.Field(_targetInfo, "Item") : null,
                    "PingTargetInfo.Item", missing);
                _infoPosition =
                    Need(_targetInfo != null ? AccessTools.Field(_targetInfo, "Position") : null,
                        "PingTargetInfo.Position", missing);
                _infoIndex = Need(
                    _targetInfo != null ? AccessTools.Field(_targetInfo, "PingDefinitionIndex") : null,
                    "PingTargetInfo.PingDefinitionIndex", missing);
                Type containerType = AccessTools.TypeByName("ResourceAssets.PingDefinitionContainer");
                _container = Need(containerType != null
                    ? AccessTools.Property(containerType, "Instance") : null,
                    "PingDefinitionContainer.Instance", missing);
                _findIndexOf = Need(
                    containerType != null && defType != null
                    ? AccessTools.Method(containerType, "FindIndexOf", new[] { defType }) : null,
                    "PingDefinitionContainer.FindIndexOf", missing);
                // These type checks keep the casts and the Vector3 write in Refresh from failing
                // at each call.
                if (_selectedIndex != null && _selectedIndex.FieldType != typeof(int))
                    missing.Add("RadialSelectionMenuVE.selectedIndex (not an int)");
                if (_enabled != null && _enabled.FieldType != typeof(bool))
                    missing.Add("RadialOptionManipulator.Enabled (not a bool)");
                if (_infoIndex != null && _infoIndex.FieldType != typeof(int))
                    missing.Add("PingTargetInfo.PingDefinitionIndex (not an int)");
                if (_infoPosition != null && _infoPosition.FieldType != typeof(Vector3))
                    missing.Add("PingTargetInfo.Position (not a Vector3)");
            }
            catch (Exception e)
            {
                // An exception partway through is listed with the missing members, so the wheel is
                // still marked broken below.
                missing.Add(e.GetType().Name + ": " + e.Message);
            }

            // All missing names go into one warning, logged only once because resolution runs
            // once.
            if (missing.Count > 0)
            {
                _menuBroken = true;
                Log.Warn("The ping wheel's targets are worked out when it opens, as in the game: its "
                    + string.Join(", ", missing.ToArray()) + " was not found (the game may have "
                    + "been updated).");
            }

            return !_menuBroken;
        }

        /// <summary>
        /// Records the name when the member is null and returns the member unchanged, so each
        /// lookup stays a single expression.
        /// </summary>
        private static T Need<T>(T member, string name,
            System.Collections.Generic.List<string> missing) where T : System.Reflection.MemberInfo
        {
            if (member == null) missing.Add(name);
            return member;
        }
    }
}
