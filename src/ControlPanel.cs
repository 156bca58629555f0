/*
 * Builds and drives a two-column settings window on top of the game. The left column has input
 * fields, toggles and buttons that write straight into GridState, ModConfig and the blueprint,
 * designer, hold and history helpers. The right column is an optional list of controls. Each
 * layout helper places its widget at a shared vertical cursor `y`, passed by ref, and then moves
 * it down, so the order of calls in BuildWindow is the order on screen. Edits travel one way
 * through onEndEdit and the setters. Refresh carries state back the other way, into every widget
 * that is not being typed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace SmartBuild
{
    // A panel with mouse buttons for everything. Built with Jotunn's GUIManager, the framework for
    // custom Valheim GUI described in the API: CreateWoodpanel and friends must run after
    // OnCustomGUIAvailable, and the panel must hang under GUIManager.CustomGUIFront.
    internal static class ControlPanel
    {
        /// <summary>
        /// Layout sizes in pixels. PanelWidth is both the width of the settings column and the x
        /// offset where the legend column begins. All offsets are measured from the window's
        /// top-left corner, so y values grow more negative going down.
        /// </summary>
        private const float PanelWidth = 460f;
        private const float LegendWidth = 460f;
        private const float LegendKeyWidth = 180f;
        private const float Pad = 16f;
        private const float RowHeight = 28f;
        private const float RowGap = 6f;
        private const float LabelWidth = 118f;
        private const float SmallButton = 28f;
        private const float FieldWidth = 64f;
        private const float ScreenMargin = 20f;

        /// <summary>
        /// Formatting and parsing both use the invariant culture, so "1.5" reads the same whatever
        /// the player's locale is.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Stays null until BuildWindow runs; Build and ApplyLayout use that null to tell whether
        /// the window exists.
        /// </summary>
        private static GameObject _window;
        private static RectTransform _windowRect;
        /// <summary>
        /// Parent of every legend text and divider, so switching this one object on or off shows or
        /// hides the whole second column.
        /// </summary>
        private static RectTransform _legendRoot;
        /// <summary>
        /// Negative y offsets, from the window top, where the settings column and the legend column
        /// end. ApplyLayout turns them into the window height.
        /// </summary>
        private static float _settingsBottom;
        private static float _legendBottom;

        /// <summary>
        /// Every input field gets registered here so Typing can ask whether any of them has
        /// keyboard focus. It is cleared at the start of BuildWindow.
        /// </summary>
        private static readonly List<InputField> _fields = new List<InputField>();
        private static readonly Color DividerColor = new Color(1f, 1f, 1f, 0.14f);

        private static InputField _sizeX, _sizeY, _sizeZ;
        private static InputField _gapX, _gapY, _gapZ;
        private static InputField _staggerX, _staggerY, _staggerZ, _staggerLayerZ, _staggerColumnY, _staggerRowY;
        private static InputField[] _columnTurnFields, _rowTurnFields, _layerTurnFields, _tiltFields;
        private static Toggle _terrainToggle, _hudToggle, _tiltModeToggle, _controlsToggle;
        private static Text _blueprintStatus, _cellCount, _holdLabel;

        /// <summary>
        /// The window counts as open only if it was built and is currently active. A window that
        /// failed to build or is hidden counts as closed.
        /// </summary>
        public static bool IsOpen => _window != null && _window.activeSelf;
        /// <summary>
        /// Scans all registered fields. One focused field is enough to report true, and null
        /// entries are skipped.
        /// </summary>
        public static bool Typing { get { foreach (var f in _fields) if (f != null && f.isFocused) return true; return false; } }

        // True while the panel is on screen AND the cursor is over it. Lets the mod tell a panel
        // click apart from a click that is meant for a piece in the world.
        public static bool CursorOverPanel()
        {
            // The null camera argument makes Unity treat the rect as screen-space overlay and
            // compare it directly against mouse pixel coordinates.
            return IsOpen && _windowRect != null
                && RectTransformUtility.RectangleContainsScreenPoint(_windowRect, Input.mousePosition, null);
        }

        /// <summary>
        /// Combines both checks, so a click or key press is claimed by the panel when the player is
        /// typing in a field or pointing at the window.
        /// </summary>
        public static bool CapturingInput => Typing || CursorOverPanel();

        // Builds the panel as soon as the framework is ready, whether that happens now or later.
        public static void Init()
        {
            // Build returns early once _window exists, so it does no harm if this event and Toggle
            // both trigger it.
            GUIManager.OnCustomGUIAvailable += Build;
        }

        public static void Toggle()
        {
            // Called first so a toggle before the GUI event still gets a window. If building
            // failed before the window was created, the early return below leaves the state
            // untouched.
            Build();
            if (_window == null) return;

            bool open = !_window.activeSelf;
            _window.SetActive(open);
            // The cursor is freed while the panel is open and handed back when it closes, so the
            // buttons stay clickable.
            GameApi.FreeMouse(open);
            // Fills every field from the current state right away, so nothing stale shows while
            // the window is still hidden.
            if (open) Refresh();
        }

        public static void Close()
        {
            // Does nothing when the panel is already hidden or was never built, so the cursor is
            // not reset by mistake.
            if (!IsOpen) return;
            _window.SetActive(false);
            GameApi.FreeMouse(false);
        }

        // Brings every field up to date with the shared state. Cheap enough to call every frame.
        public static void Refresh()
        {
            if (!IsOpen) return;
            // Errors are caught and logged under the key "panel-refresh", so a failure during a
            // per-frame update does not throw into the caller.
            try { RefreshLive(); }
            catch (Exception e) { Plugin.LogOnce("panel-refresh", "Updating the control panel failed: " + e); }
        }

        private static void RefreshLive()
        {
            // Width, height and depth are whole numbers and are shown without decimals. Note that
            // the Height field shows Layers and the Depth field shows Rows.
            SyncField(_sizeX, GridState.Cols.ToString(Invariant));
            SyncField(_sizeY, GridState.Layers.ToString(Invariant));
            SyncField(_sizeZ, GridState.Rows.ToString(Invariant));

            SyncField(_gapX, Format(GridState.GapX));
            SyncField(_gapY, Format(GridState.GapY));
            SyncField(_gapZ, Format(GridState.GapZ));

            SyncField(_staggerX, Format(GridState.StaggerX));
            SyncField(_staggerY, Format(GridState.StaggerY));
            SyncField(_staggerZ, Format(GridState.StaggerZ));
            SyncField(_staggerLayerZ, Format(GridState.StaggerLayerZ));
            SyncField(_staggerColumnY, Format(GridState.StaggerColumnY));
            SyncField(_staggerRowY, Format(GridState.StaggerRowY));

            // The column, row and layer turns and the tilt each fill a three-field row through
            // SyncTurn.
            SyncTurn(_columnTurnFields, GridState.ColumnTurn);
            SyncTurn(_rowTurnFields, GridState.RowTurn);
            SyncTurn(_layerTurnFields, GridState.LayerTurn);
            SyncTurn(_tiltFields, GridState.Tilt);

            // SetIsOnWithoutNotify moves the checkbox without firing onValueChanged. Otherwise the
            // listener would write the same value back into GridState or ModConfig on every
            // refresh.
            if (_terrainToggle != null) _terrainToggle.SetIsOnWithoutNotify(GridState.FollowTerrain);
            if (_tiltModeToggle != null) _tiltModeToggle.SetIsOnWithoutNotify(GridState.TiltMode);
            if (_hudToggle != null) _hudToggle.SetIsOnWithoutNotify(ModConfig.ShowHud.Value);
            if (_controlsToggle != null) _controlsToggle.SetIsOnWithoutNotify(ModConfig.PanelShowControls.Value);

            if (_blueprintStatus != null)
            {
                // With no selection, the text explains how to select, using the configured key
                // names. With a selection it shows the count, in the singular for exactly 1 and
                // the plural otherwise: Count 3 gives "3 pieces selected. …".
                _blueprintStatus.text = BlueprintSession.Count == 0
                    ? "Aim at built pieces and press " + GridPreview.KeyName(ModConfig.KeyBlueprintSelect.Value)
                        + " to select them ("
                        + GridPreview.KeyName(ModConfig.BigStepModifier.Value) + " + "
                        + GridPreview.KeyName(ModConfig.KeyBlueprintSelect.Value) + ": the whole group)."
                    : BlueprintSession.Count + (BlueprintSession.Count == 1
                        ? " piece selected. The gold one is the origin."
                        : " pieces selected. The gold one is the origin.");
            }
            // Grammar works the same way here: Cells 1 gives "1 piece", and 0 or 12 gives "0
            // pieces" or "12 pieces".
            if (_cellCount != null)
                _cellCount.text = GridState.Cells + (GridState.Cells == 1 ? " piece" : " pieces");
            // The Hold button's label doubles as a status readout: it reads "Release hold" while
            // GridHold is frozen.
            if (_holdLabel != null) _holdLabel.text = GridHold.Frozen ? "Release hold" : "Hold";
        }

        private static void SyncTurn(InputField[] fields, Vector3 turn)
        {
            // Needs at least three fields. The rows built by AddTurnRow and the tilt row both have
            // exactly three, in the order Yaw, Pitch, Roll.
            if (fields == null || fields.Length < 3) return;
            // Yaw is fed from turn.y, Pitch from turn.x and Roll from turn.z. This order must
            // match the field order in AddTurnRow and the tilt row.
            SyncField(fields[0], Format(turn.y));
            SyncField(fields[1], Format(turn.x));
            SyncField(fields[2], Format(turn.z));
        }

        private static void SyncField(InputField field, string value)
        {
            // A focused field is left alone so the player's half-typed text is not overwritten
            // every frame. Identical text is skipped to avoid needless redraws.
            if (field == null || field.isFocused || field.text == value) return;
            // Writes the text without raising the field's value-changed event.
            field.SetTextWithoutNotify(value);
        }

        private static string Format(float value)
        {
            // Shows at most three decimals and drops trailing zeros. For example, 2 gives "2", 0.5
            // gives "0.5" and 1.23456 gives "1.235".
            return value.ToString("0.###", Invariant);
        }

        private static bool TryParse(string text, out float value)
        {
            // Accepts a comma as the decimal mark, so "1,5" parses as 1.5. A thousands comma is
            // read the same way, so "1,000" becomes 1. If parsing fails, the setter is not called,
            // and the next Refresh puts the stored value back into the field.
            return float.TryParse(text.Replace(',', '.'), NumberStyles.Float, Invariant, out value);
        }

        // ----- Building the widgets -----

        private static void Build()
        {
            // Makes building one-shot: once the window exists, later calls from the GUI event or
            // from Toggle do nothing.
            if (_window != null) return;

            try { BuildWindow(); }
            catch (Exception e) { Plugin.Log.LogError("Could not build the SmartBuild panel: " + e); }
        }

        private static void BuildWindow()
        {
            // Starts a fresh focus list, so no field from an earlier build is left in it.
            _fields.Clear();

            var gui = GUIManager.Instance;
            Transform parent = GUIManager.CustomGUIFront.transform;

            // Anchored to the middle of the left screen edge. The 920 x 400 size is provisional;
            // ApplyLayout sets the real size after all content is placed.
            _window = gui.CreateWoodpanel(parent,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, 920f, 400f);
            _window.name = "SmartBuildPanel";
            _windowRect = (RectTransform)_window.transform;
            // The pivot sits on the left edge, at half height, so the window keeps a 20 px margin
            // from the screen edge and grows equally up and down when ApplyLayout resizes it.
            _windowRect.pivot = new Vector2(0f, 0.5f);
            _windowRect.anchoredPosition = new Vector2(ScreenMargin, 0f);
            // Starts hidden. Toggle shows it.
            _window.SetActive(false);

            // The layout cursor starts one padding below the top edge. Every Add* call below
            // places its widget at y and then lowers y.
            float y = -Pad;
            AddTitle(ref y, "SmartBuild");
            float top = y; // The legend column starts level with the settings, below the title.
            AddHeader(ref y, "Size (negative grows the other way, 1 = one piece)");
            _sizeX = AddSizeRow(ref y, "Width (X)", 0);
            _sizeY = AddSizeRow(ref y, "Height (Y)", 1);
            _sizeZ = AddSizeRow(ref y, "Depth (Z)", 2);

            AddHeader(ref y, "Gap (m)");
            var gap = AddAxisRow(ref y);
            _gapX = gap[0]; _gapY = gap[1]; _gapZ = gap[2];
            // Each of the three gap fields calls GridState.SetGap with its own axis index: 0, 1 or
            // 2.
            WireAxisFields(gap, GridState.SetGap);

            AddHeader(ref y, "Stagger (m, accumulates, per piece along ...)");
            // Each stagger row passes its own GridState stagger indices. The field it returns is
            // kept in the static that RefreshLive syncs from the matching GridState value, so an
            // index and its static have to be changed together.
            var rowStagger = AddStaggerRow(ref y, "Each row", "X", 0, "Up", 5);
            _staggerX = rowStagger.Item1; _staggerRowY = rowStagger.Item2;
            var columnStagger = AddStaggerRow(ref y, "Each column", "Up", 4, "Z", 2);
            _staggerColumnY = columnStagger.Item1; _staggerZ = columnStagger.Item2;
            var layerStagger = AddStaggerRow(ref y, "Each layer", "X", 1, "Z", 3);
            _staggerY = layerStagger.Item1; _staggerLayerZ = layerStagger.Item2;

            AddHeader(ref y, "Rotation (degrees added per piece)");
            // Each row returns its three fields, Yaw, Pitch, Roll, so SyncTurn can fill them from
            // the matching turn vector.
            _columnTurnFields = AddTurnRow(ref y, "Each column", GridAxis.Columns);
            _rowTurnFields = AddTurnRow(ref y, "Each row", GridAxis.Rows);
            _layerTurnFields = AddTurnRow(ref y, "Each layer", GridAxis.Layers);

            // The name width of 38 matches the turn rows, so the tilt fields line up under them.
            _tiltFields = AddNamedFieldsRow(ref y, "Whole grid (tilt)", 38f,
                ("Yaw", v => GridState.SetTilt(TurnAxis.Yaw, v)),
                ("Pitch", v => GridState.SetTilt(TurnAxis.Pitch, v)),
                ("Roll", v => GridState.SetTilt(TurnAxis.Roll, v)));

            _tiltModeToggle = AddToggle(ref y,
                "R tilts the whole grid (tap " + GridPreview.KeyName(ModConfig.GridModifier.Value) + ")",
                v => GridState.SetTiltMode(v));
            _terrainToggle = AddToggle(ref y, "Follow terrain (pieces rise and fall with the ground)",
                v => GridState.SetFollowTerrain(v));
            _hudToggle = AddToggle(ref y, "Show HUD (readout and controls legend)",
                v => ModConfig.ShowHud.Value = v);
            // Besides saving the setting, this resizes the window at once, so it widens or narrows
            // as the box is ticked.
            _controlsToggle = AddToggle(ref y, "Show the controls list in this panel",
                v => { ModConfig.PanelShowControls.Value = v; ApplyLayout(); });

            AddHeader(ref y, "Blueprint");
            // Starts empty and 40 px tall, so the two-line hint written by RefreshLive fits.
            _blueprintStatus = AddWrappedText(ref y, "", 40f);
            AddButtonRow(ref y,
                ("Save...", () => BlueprintSavePrompt.Show(Player.m_localPlayer)),
                ("Clear", () => { BlueprintSession.Clear(); BlueprintPlacer.Disarm(); }));
            AddButtonRow(ref y,
                ("Designer box (" + GridPreview.KeyName(ModConfig.KeyDesigner.Value) + ")",
                    () => DesignerSession.OnKey(Player.m_localPlayer)),
                ("Turn box off", () => DesignerSession.TurnOff(Player.m_localPlayer)));

            // Empty until RefreshLive writes the piece count into it.
            _cellCount = AddPlainText(ref y, "");

            AddButtonRow(ref y, ("Reset", () => GridState.Reset()),
                ("Hold", () => GridHold.Toggle(Player.m_localPlayer)),
                ("Undo last", () => PlacementHistory.Undo(Player.m_localPlayer)),
                ("Close", Close));
            // Must run right after the buttons are built, while the label still reads "Hold". Once
            // GridHold is frozen, the label changes to "Release hold" and this search would no
            // longer find it.
            _holdLabel = FindButtonLabel(_window, "Hold");

            AddHeader(ref y, "Nudge (holds the grid)");
            AddButtonRow(ref y,
                ("Left", () => NudgeClick(-1, 0, 0)),
                ("Forward", () => NudgeClick(0, 1, 0)),
                ("Back", () => NudgeClick(0, -1, 0)),
                ("Right", () => NudgeClick(1, 0, 0)));
            AddButtonRow(ref y,
                ("Up", () => NudgeClick(0, 0, 1)),
                ("Down", () => NudgeClick(0, 0, -1)));
            // The step sizes and key name are read once, at build time, to write this line.
            AddNote(ref y, "Relative to the camera. "
                + ModConfig.NudgeStep.Value.ToString("0.##", Invariant) + " m per click, "
                + GridPreview.KeyName(ModConfig.BigStepModifier.Value) + ": "
                + ModConfig.NudgeBigStep.Value.ToString("0.##", Invariant) + " m");

            // Second column: the controls legend, shown or hidden from here.
            var legendGo = new GameObject("SmartBuildControls", typeof(RectTransform));
            // Passing false keeps the local layout values, so the offsets set below are relative
            // to the window.
            legendGo.transform.SetParent(_window.transform, false);
            _legendRoot = (RectTransform)legendGo.transform;
            // A zero-size rect pinned to the window's top-left corner. Legend children measure
            // left and top from that same corner, just as the settings widgets do.
            _legendRoot.anchorMin = _legendRoot.anchorMax = _legendRoot.pivot = new Vector2(0f, 1f);
            _legendRoot.anchoredPosition = Vector2.zero;
            _legendRoot.sizeDelta = Vector2.zero;

            // Records where the settings column ends before the legend is built, because
            // BuildLegendColumn does not move y.
            _settingsBottom = y;
            _legendBottom = BuildLegendColumn(top);
            ApplyLayout();
        }

        // Turns the second column on or off and gives the window the height its content needs.
        private static void ApplyLayout()
        {
            if (_window == null || _legendRoot == null) return;
            bool two = ModConfig.PanelShowControls.Value;
            _legendRoot.gameObject.SetActive(two);

            // Takes the lower of the two column ends, since y is negative, and adds a 10 px
            // margin. For example, with the settings ending at -700 and the legend at -650, both
            // columns shown gives -710 and a height of 710.
            float bottom = (two ? Mathf.Min(_settingsBottom, _legendBottom) : _settingsBottom) - 10f;
            // 920 px wide with the legend, 460 px without it.
            _windowRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, two ? PanelWidth + LegendWidth : PanelWidth);
            _windowRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, -bottom);
        }

        private static float BuildLegendColumn(float top)
        {
            // The legend's left edge sits at x = 460, so it begins where the settings column ends.
            float left = PanelWidth;
            // 460 - 16 = 444 px of usable width for the legend column.
            float width = LegendWidth - Pad;
            // Starts 6 px below the first settings header's slot, so the "Controls" title lines up
            // with the first row of settings.
            float cy = top - 6f;

            AddColumnText("Controls", left, cy, width, GUIManager.Instance.AveriaSerifBold, 16,
                GUIManager.Instance.ValheimOrange);
            cy -= 24f;
            var arrows = AddColumnText("Arrows:  <color=#F24040>red = X (width)</color>   "
                + "<color=#59E659>green = Y (height)</color>   <color=#598CFF>blue = Z (depth)</color>",
                left, cy, width, GUIManager.Instance.AveriaSerifBold, 13, Color.white);
            // Rich text is switched on so the color tags draw the three axis names in red, green
            // and blue instead of printing as text.
            arrows.supportRichText = true;
            cy -= Height(arrows) + 6f;
            AddDivider(left, cy, width);
            cy -= 5f;

            // Each line takes the height its own text needs, so long entries wrap without being cut off.
            string[] lines = GridPreview.LegendLines();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Four spaces separate the key part of an entry, on the left, from its
                // description, on the right. Only the first such run counts.
                int split = line.IndexOf("    ", StringComparison.Ordinal);
                float lineHeight;
                // The first line is a heading printed in bold. Any line without the separator is
                // printed full width.
                if (i == 0 || split < 0)
                {
                    lineHeight = Height(AddColumnText(line.Trim(), left, cy, width,
                        i == 0 ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif, 13, Color.white));
                }
                else
                {
                    // 444 - 180 - 8 = 256 px for the description. The key text sits right of it,
                    // starting at 460 + 256 + 8 = 724.
                    float textWidth = width - LegendKeyWidth - 8f;
                    // The description is the text after the separator, trimmed and with its first
                    // letter made upper case. It goes in the left part of the column, and the key
                    // goes on the right.
                    var text = AddColumnText(Capitalize(line.Substring(split).Trim()), left, cy, textWidth,
                        GUIManager.Instance.AveriaSerif, 13, Color.white);
                    // Where the key and the description wrap to different numbers of lines, the
                    // taller one sets the row height, so the next row cannot overlap either of
                    // them.
                    lineHeight = Mathf.Max(
                        Height(AddColumnText(line.Substring(0, split).Trim(), left + textWidth + 8f, cy, LegendKeyWidth,
                            GUIManager.Instance.AveriaSerifBold, 13, Color.white)),
                        Height(text));
                }
                // 3 px below the text, then a divider, then 4 more px. The last entry gets no
                // divider, so the column ends on text.
                cy -= lineHeight + 3f;
                if (i < lines.Length - 1) AddDivider(left, cy, width);
                cy -= 4f;
            }

            // The returned cursor is the legend column's bottom, as used by ApplyLayout.
            return cy;
        }

        private static void AddDivider(float left, float top, float width)
        {
            // A 1 px strip placed under _legendRoot, so it hides together with the legend.
            var go = new GameObject("SmartBuildDivider", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_legendRoot, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(left, top);
            rect.sizeDelta = new Vector2(width, 1f);
            var image = go.GetComponent<Image>();
            image.color = DividerColor;
            // Turning off raycasts keeps the divider from catching mouse clicks.
            image.raycastTarget = false;
        }

        private static Text AddColumnText(string text, float left, float top, float width,
            Font font, int fontSize, Color color)
        {
            // Created under _legendRoot and anchored top-left, so left and top are offsets from
            // the window's top-left corner.
            var go = GUIManager.Instance.CreateText(text, _legendRoot, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, font, fontSize, color, true, Color.black, width, fontSize + 6f, false);
            var label = go.GetComponent<Text>();
            label.alignment = TextAnchor.UpperLeft;
            // Wraps instead of running off the right edge of the panel.
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow lets wrapped text draw past the rect instead of being cut off.
            label.verticalOverflow = VerticalWrapMode.Overflow;
            var rect = (RectTransform)go.transform;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(left, top);
            // Measured only after wrapping is switched on, so preferredHeight counts every wrapped
            // line. The rect then gets that full height.
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Height(label));
            return label;
        }

        // Room that text occupies once it has been wrapped.
        private static float Height(Text t)
        {
            // Gives a floor of fontSize + 4. For 13 pt text, that means at least 17 px even for
            // empty text, and more when the text wraps.
            return Mathf.Max(t.fontSize + 4f, t.preferredHeight);
        }

        private static string Capitalize(string text)
        {
            // Null and empty strings come back unchanged. Otherwise only the first character is
            // upper-cased; for example, "rotate grid" becomes "Rotate grid".
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static void NudgeClick(int right, int forward, int up)
        {
            Player player = Player.m_localPlayer;
            // Clicks before a local player exists are ignored.
            if (player == null) return;
            // The modifier key is checked at the moment of the click, so holding it turns that one
            // click into a big step.
            float step = Keys.Held(ModConfig.BigStepModifier.Value)
                ? ModConfig.NudgeBigStep.Value : ModConfig.NudgeStep.Value;
            GridHold.Nudge(player, right, forward, up, step);
        }

        // ----- Widgets -----

        private static void AddTitle(ref float y, string text)
        {
            // Centered across the panel, with its middle 14 px below the cursor. The cursor then
            // moves 36 px.
            var go = GUIManager.Instance.CreateText(text, _window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelWidth / 2f, y - 14f),
                GUIManager.Instance.AveriaSerifBold, 20, Color.white, true, Color.black, PanelWidth - Pad * 2f, 28f, false);
            go.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            y -= 36f;
        }

        private static void AddHeader(ref float y, string text)
        {
            // Adds 6 px of space above the header, then 24 px for the 22 px line, so each header
            // takes 30 px.
            y -= 6f;
            var go = GUIManager.Instance.CreateText(text, _window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelWidth / 2f, y - 11f),
                GUIManager.Instance.AveriaSerifBold, 16, GUIManager.Instance.ValheimOrange,
                true, Color.black, PanelWidth - Pad * 2f, 22f, false);
            go.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
            y -= 24f;
        }

        private static void AddNote(ref float y, string text)
        {
            // Drawn at 75% opacity, without an outline, so it reads as a footnote. It takes 22 px.
            var go = GUIManager.Instance.CreateText(text, _window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelWidth / 2f, y - 9f),
                GUIManager.Instance.AveriaSerif, 12, new Color(1f, 1f, 1f, 0.75f),
                false, Color.black, PanelWidth - Pad * 2f, 20f, false);
            go.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
            y -= 22f;
        }

        private static Text AddPlainText(ref float y, string text, int fontSize = 15, bool bold = false)
        {
            // Centers a text of the given size on its line: for 15 pt, the center is 14.25 px
            // below y, and the cursor then moves 23 px.
            var go = GUIManager.Instance.CreateText(text, _window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelWidth / 2f, y - (fontSize * 0.75f) - 3f),
                bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
                fontSize, Color.white, true, Color.black, PanelWidth - Pad * 2f, fontSize + 6f, false);
            var label = go.GetComponent<Text>();
            label.alignment = TextAnchor.MiddleLeft;
            // Horizontal overflow keeps long text on one line instead of wrapping.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            y -= fontSize + 8f;
            return label;
        }

        // A label that is allowed to wrap onto more than one line.
        private static Text AddWrappedText(ref float y, string text, float height)
        {
            // The caller chooses the height, and the cursor moves by that height plus 6 px.
            var go = GUIManager.Instance.CreateText(text, _window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(PanelWidth / 2f, y - (height / 2f)),
                GUIManager.Instance.AveriaSerif, 14, Color.white, true, Color.black,
                PanelWidth - Pad * 2f, height, false);
            var label = go.GetComponent<Text>();
            label.alignment = TextAnchor.UpperLeft;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            y -= height + 6f;
            return label;
        }

        // [-]  <field>  [+]
        private static InputField AddSizeRow(ref float y, string label, int axis)
        {
            // Row widgets share one vertical center, half a row below the cursor.
            float centerY = y - RowHeight / 2f;
            AddCenteredText(label, Pad, centerY, LabelWidth, RowHeight, TextAnchor.MiddleLeft);

            // Controls begin right of the 118 px label column: 16 + 118 + 6 = 140.
            float x = Pad + LabelWidth + 6f;
            // Only the chosen axis changes. For example, axis 1 gives AdjustSize(0, -1, 0) for "-"
            // and AdjustSize(0, 1, 0) for "+".
            AddButton("-", x, centerY, SmallButton, SmallButton, () => GridState.AdjustSize(
                axis == 0 ? -1 : 0, axis == 1 ? -1 : 0, axis == 2 ? -1 : 0));
            x += SmallButton + 6f;
            var field = AddInputField(x, centerY, FieldWidth, SmallButton);
            _fields.Add(field);
            field.onEndEdit.AddListener(text =>
            {
                // Whole numbers only: "3" is accepted, while "2.5" or an empty field leaves the
                // size unchanged, and the next Refresh shows the stored value again.
                if (int.TryParse(text, NumberStyles.Integer, Invariant, out int value))
                    GridState.SetSize(axis, value);
            });
            x += FieldWidth + 6f;
            AddButton("+", x, centerY, SmallButton, SmallButton, () => GridState.AdjustSize(
                axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0));

            y -= RowHeight + RowGap;
            return field;
        }

        /// <summary>
        /// Takes an axis index and a parsed value, so one setter can serve a whole X/Y/Z row.
        /// </summary>
        private delegate void AxisSetter(int axis, float value);

        // X / Y / Z fields on one row.
        private static InputField[] AddAxisRow(ref float y)
        {
            float centerY = y - RowHeight / 2f;

            string[] names = { "X", "Y", "Z" };
            var fields = new InputField[3];
            float x = Pad;
            // The 428 px inner width is split into three slots of about 142.7 px. Each slot holds
            // an 18 px letter, a 2 px gap and a field 26 px narrower than the slot, leaving 6 px
            // before the next slot.
            float slot = (PanelWidth - Pad * 2f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                AddCenteredText(names[i], x, centerY, 18f, RowHeight, TextAnchor.MiddleLeft);
                var field = AddInputField(x + 18f + 2f, centerY, slot - 26f, RowHeight);
                _fields.Add(field);
                fields[i] = field;
                x += slot;
            }

            y -= RowHeight + RowGap;
            return fields;
        }

        private static void WireAxisFields(InputField[] fields, AxisSetter set)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                // Copies the loop index. A C# for loop shares one variable across all passes, so
                // without this copy all three listeners would see 3.
                int captured = i;
                fields[i].onEndEdit.AddListener(text =>
                {
                    if (TryParse(text, out float value)) set(captured, value);
                });
            }
        }

        // Two stagger fields, each naming the direction it pushes along.
        private static (InputField, InputField) AddStaggerRow(ref float y, string label,
            string nameA, int indexA, string nameB, int indexB)
        {
            // Uses narrow 26 px name labels, since the names here are short, such as "X", "Up" or
            // "Z".
            var fields = AddNamedFieldsRow(ref y, label, 26f,
                (nameA, v => GridState.SetStagger(indexA, v)),
                (nameB, v => GridState.SetStagger(indexB, v)));
            return (fields[0], fields[1]);
        }

        private static InputField[] AddTurnRow(ref float y, string label, GridAxis axis)
        {
            // The GridAxis passed in is captured, so each of the three fields changes one turn
            // component of one grid direction.
            return AddNamedFieldsRow(ref y, label, 38f,
                ("Yaw", v => GridState.SetTurn(axis, TurnAxis.Yaw, v)),
                ("Pitch", v => GridState.SetTurn(axis, TurnAxis.Pitch, v)),
                ("Roll", v => GridState.SetTurn(axis, TurnAxis.Roll, v)));
        }

        // A row label plus one labelled input field per (name, setter) pair.
        private static InputField[] AddNamedFieldsRow(ref float y, string label, float nameWidth,
            params (string name, Action<float> set)[] fields)
        {
            float centerY = y - RowHeight / 2f;
            AddCenteredText(label, Pad, centerY, LabelWidth, RowHeight, TextAnchor.MiddleLeft);

            float x = Pad + LabelWidth + 6f;
            // Shares the space from x = 140 to the right padding equally among the fields: 304 / 3
            // ≈ 101.3 px each for three fields, or 152 px for two.
            float slot = (PanelWidth - Pad - x) / fields.Length;
            var result = new InputField[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                var (name, set) = fields[i];
                float sx = x + slot * i;
                AddCenteredText(name, sx, centerY, nameWidth, RowHeight, TextAnchor.MiddleLeft);
                // The field fills its slot after the name and a 2 px gap, leaving 10 px before the
                // next slot. For a turn row that is about 101.3 - 38 - 10 ≈ 53.3 px.
                var field = AddInputField(sx + nameWidth + 2f, centerY, slot - nameWidth - 10f, RowHeight);
                _fields.Add(field);
                field.onEndEdit.AddListener(text =>
                {
                    // Text that does not parse is dropped, and the setter keeps its last value.
                    if (TryParse(text, out float value)) set(value);
                });
                result[i] = field;
            }

            y -= RowHeight + RowGap;
            return result;
        }

        private static InputField AddLabeledPlusMinusRow(ref float y, string label,
            Action onMinus, Action onPlus, Action<string> onCommit)
        {
            float centerY = y - RowHeight / 2f;
            AddCenteredText(label, Pad, centerY, LabelWidth, RowHeight, TextAnchor.MiddleLeft);

            float x = Pad + LabelWidth + 6f;
            AddButton("-", x, centerY, SmallButton, SmallButton, onMinus);
            x += SmallButton + 6f;
            var field = AddInputField(x, centerY, FieldWidth, SmallButton);
            _fields.Add(field);
            field.onEndEdit.AddListener(text => onCommit(text));
            x += FieldWidth + 6f;
            AddButton("+", x, centerY, SmallButton, SmallButton, onPlus);

            y -= RowHeight + RowGap;
            return field;
        }

        private static InputField AddPlusMinusRow(ref float y, string minus, string plus,
            Action onMinus, Action onPlus, Action<string> onCommit)
        {
            float centerY = y - RowHeight / 2f;

            float x = Pad;
            AddButton(minus, x, centerY, SmallButton, SmallButton, onMinus);
            x += SmallButton + 6f;
            var field = AddInputField(x, centerY, FieldWidth, SmallButton);
            _fields.Add(field);
            field.onEndEdit.AddListener(text => onCommit(text));
            x += FieldWidth + 6f;
            AddButton(plus, x, centerY, SmallButton, SmallButton, onPlus);

            y -= RowHeight + RowGap;
            return field;
        }

        // A true/false switch with its label beside it.
        private static Toggle AddToggle(ref float y, string label, Action<bool> onChanged)
        {
            float centerY = y - RowHeight / 2f;

            // The 22 px box is centered 11 px right of the padding, so its left edge lines up with
            // the other rows.
            var go = GUIManager.Instance.CreateToggle(_window.transform, 22f, 22f);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(Pad + 11f, centerY);

            // The label is looked up by the child name "Label" in the created toggle. If no such
            // child exists, the box is shown without text.
            var labelText = go.transform.Find("Label")?.GetComponent<Text>();
            if (labelText != null)
            {
                labelText.text = label;
                GUIManager.Instance.ApplyTextStyle(labelText, GUIManager.Instance.AveriaSerif, Color.white, 14, true);
                var lrect = (RectTransform)labelText.transform;
                lrect.anchorMin = new Vector2(0f, 0.5f);
                lrect.anchorMax = new Vector2(0f, 0.5f);
                lrect.pivot = new Vector2(0f, 0.5f);
                // The label is anchored to the box's middle-left point and shifted 20 px right, so
                // it sits beside the box. Its 398 px width fills the rest of the row.
                lrect.anchoredPosition = new Vector2(ScreenMargin, 0f);
                lrect.sizeDelta = new Vector2(PanelWidth - Pad * 2f - 30f, RowHeight);
            }

            var toggle = go.GetComponent<Toggle>();
            // The listener runs on player clicks. RefreshLive updates this toggle without
            // notifying, so its syncing never reaches this listener.
            toggle.onValueChanged.AddListener(v => onChanged(v));

            y -= RowHeight + RowGap;
            return toggle;
        }

        // Several buttons in a row, shared equally across the panel.
        private static void AddButtonRow(ref float y, params (string label, Action onClick)[] buttons)
        {
            float centerY = y - RowHeight / 2f;
            float gap = 6f;
            // The 428 px inner width is shared after 6 px gaps. For example, four buttons are (428
            // - 18) / 4 = 102.5 px each, and two are 211 px.
            float width = (PanelWidth - Pad * 2f - gap * (buttons.Length - 1)) / buttons.Length;
            float x = Pad;
            foreach (var (label, onClick) in buttons)
            {
                AddButton(label, x, centerY, width, RowHeight, onClick);
                x += width + gap;
            }
            y -= RowHeight + RowGap;
        }

        private static void AddButton(string text, float x, float centerY, float width, float height, Action onClick)
        {
            var go = GUIManager.Instance.CreateButton(text, _window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + width / 2f, centerY), width, height);
            // The click is wrapped in a lambda so any Action, including a method group like Close,
            // can be hooked up.
            go.GetComponent<Button>().onClick.AddListener(() => onClick());
        }

        private static InputField AddInputField(float x, float centerY, float width, float height)
        {
            // A standard single-line field with 14 pt text. The setters parse what is typed, so
            // any characters can be entered.
            var go = GUIManager.Instance.CreateInputField(_window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + width / 2f, centerY),
                InputField.ContentType.Standard, null, 14, width, height);
            return go.GetComponent<InputField>();
        }

        private static void AddCenteredText(string text, float x, float centerY, float width, float height, TextAnchor anchor)
        {
            var go = GUIManager.Instance.CreateText(text, _window.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x + width / 2f, centerY),
                GUIManager.Instance.AveriaSerif, 14, Color.white, true, Color.black, width, height, false);
            go.GetComponent<Text>().alignment = anchor;
        }

        private static Text FindButtonLabel(GameObject window, string initialText)
        {
            // Inactive children are included because the window is still hidden at build time. The
            // first Text whose content matches exactly is returned, or null if there is none.
            foreach (var text in window.GetComponentsInChildren<Text>(true))
                if (text.text == initialText) return text;
            return null;
        }
    }
}
