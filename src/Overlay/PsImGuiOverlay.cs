/*
 * Drives the overlay's ImGui drawing. InitializeOverlay builds the main menu bar and fourteen
 * keyed windows, and PsImGui draws them each frame. Drawing happens only while a session id exists
 * and the injected cursor is visible. Within a frame, the menu bar is shown first, then the
 * reset-layout button is checked, then the keyed windows, the open battle visualizers and the
 * state detail windows are drawn. ResetToDefaultLayout splits the main dock space and places ten
 * of the windows into it, sharing the windows and the document node through static fields.
 */
using DearImGuiInjection;
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using PrincessStudio.Utility;
using PrincessStudioDefinition.Controllers;
using PrincessStudioDefinition.Models.Overlay;
using PrincessStudioDefinition.Models.Overlay.Enum;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;


namespace PrincessStudio.Overlay
{
    public class PsImGuiOverlay
    {
        public static void PsImGui()
        {
            // With no session id nothing is drawn, not even the menu bar.
            if (ApiController.Session.SessionId == null)
            {
                return;
            }

            if (DearImGuiInjection.DearImGuiInjection.IsCursorVisible)
            {
                m_menuBar?.Show();

                var mainDockSpace = DockSpace.GetMainDockSpace();

                // If InitializeOverlay has not run, the menu bar is null and the frame ends here
                // without drawing any windows.
                if (m_menuBar == null) return;
                // Buttons are keyed by (Kind, Key); state is the pressed state. It is cleared
                // before the reset, keeping effect, so the layout resets once per click.
                if (m_menuBar.buttons[(Kind: BuffParamKind.Label, Key: "ResetLayout")].state)
                {
                    // Reset layout button action is done, let's unset the button state and display the default layout
                    m_menuBar.buttons[(Kind: BuffParamKind.Label, Key: "ResetLayout")] = (m_menuBar.buttons[(Kind: BuffParamKind.Label, Key: "ResetLayout")].effect, false, false, null, null);
                    ResetToDefaultLayout(mainDockSpace);
                }

                // Zero window padding applies only to the keyed windows and the battle
                // visualizers; it is popped before the state detail windows are drawn.
                ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new System.Numerics.Vector2(0, 0));
                foreach (KeyValuePair<PsImGuiWindows, Window> windowPair in m_windows)
                {
                    windowPair.Value.Show();
                }

                foreach (KeyValuePair<BattleVisualizer, bool> windowPair in m_battleVisualizers)
                {
                    // A visualizer whose flag is false is removed instead of drawn, so setting the
                    // flag to false closes it.
                    if (windowPair.Value)
                    {
                        windowPair.Key.Show();
                    }
                    else
                    {
                        m_battleVisualizers.Remove(windowPair.Key);
                    }
                }
                ImGui.PopStyleVar();

                if (m_stateDetails == null) return;
                foreach (KeyValuePair<StateDetails, bool> windowPair in m_stateDetails)
                {
                    if (windowPair.Value)
                    {
                        windowPair.Key.Show();
                    }
                    else
                    {
                        m_stateDetails.Remove(windowPair.Key);
                    }
                }
                // The background image loader is called at the end of each drawn frame, and is
                // skipped when m_stateDetails is null.
                BackgroundLoader.LoadBackgroundImage();
            }
        }

        private static void ResetToDefaultLayout(DockSpace mainDockSpace)
        {
            // StartLayout and EndLayout bracket every split and docking step. The window lookups
            // here throw KeyNotFoundException for any key InitializeOverlay did not add.
            mainDockSpace.StartLayout();

            // Split the main dock space to give the panels their own node
            (DockSpace splitSpaceUp, DockSpace splitSpaceRight) = mainDockSpace.SplitNode(ImGuiDir.Up, 0.65f);
            // All eight side panels are docked into the second node of the first split. The
            // character editor, battle result, server settings and debug panel windows are not
            // placed by the reset.
            splitSpaceRight.DockWindow(m_windows[PsImGuiWindows.PartyBuffStatusPanel]);
            splitSpaceRight.DockWindow(m_windows[PsImGuiWindows.EnemyBuffStatusPanel]);
            splitSpaceRight.DockWindow(m_windows[PsImGuiWindows.PartyDebuffStatusPanel]);
            splitSpaceRight.DockWindow(m_windows[PsImGuiWindows.EnemyDebuffStatusPanel]);
            splitSpaceRight.DockWindow(m_windows[PsImGuiWindows.PartyAttackPatternPanel]);
            splitSpaceRight.DockWindow(m_windows[PsImGuiWindows.EnemyAttackPatternPanel]);
            splitSpaceRight.DockWindow(m_windows[PsImGuiWindows.AutoUBCLI]);
            splitSpaceRight.DockWindow(m_windows[PsImGuiWindows.Output]);

            // Split the remaining dock space between the document view and the auto UB panel
            (DockSpace splitdocSpaceUp, DockSpace splitdocSpaceDown) = splitSpaceUp.SplitNode(ImGuiDir.Left, 0.75f);
            // The document node is kept in a static field, and the loop after EndLayout docks
            // every already open battle visualizer into it next to the main one.
            document_split = splitdocSpaceUp;
            splitdocSpaceUp.DockWindow(m_windows[PsImGuiWindows.BattleVisualizer]);
            splitdocSpaceDown.DockWindow(m_windows[PsImGuiWindows.AutoUBGUI]);

            mainDockSpace.EndLayout();

            // Add battle visualizer windows that were already open before layout was reset.
            foreach (KeyValuePair<BattleVisualizer, bool> windowPair in m_battleVisualizers)
            {
                document_split.DockWindow(windowPair.Key);
            }

            // Layout is set and finished, now we can resize windows to fit to dock dimensions
            foreach (KeyValuePair<PsImGuiWindows, Window> windowPair in m_windows)
            {
                // Resizing has no effect if made immediatly after docking, that's why we update the size on the next frame
                windowPair.Value.ResetToDefaultLayout();
            }
        }

        /// <summary>
        /// This must run once before PsImGui; a second call throws, because Dictionary.Add rejects
        /// keys that are already present.
        /// </summary>
        public static void InitializeOverlay()
        {
            m_menuBar = new MainMenuBar();

            m_windows.Add(PsImGuiWindows.BattleVisualizer, new BattleVisualizer(PsImGuiWindows.BattleVisualizer));
            m_windows.Add(PsImGuiWindows.AutoUBCLI, new AutoUB_CLI(PsImGuiWindows.AutoUBCLI));
            m_windows.Add(PsImGuiWindows.AutoUBGUI, new AutoUB_GUI(PsImGuiWindows.AutoUBGUI));
            m_windows.Add(PsImGuiWindows.PartyBuffStatusPanel, new BattleStatusWindow(PsImGuiWindows.PartyBuffStatusPanel));
            m_windows.Add(PsImGuiWindows.EnemyBuffStatusPanel, new BattleStatusWindow(PsImGuiWindows.EnemyBuffStatusPanel));
            m_windows.Add(PsImGuiWindows.PartyDebuffStatusPanel, new BattleStatusWindow(PsImGuiWindows.PartyDebuffStatusPanel));
            m_windows.Add(PsImGuiWindows.EnemyDebuffStatusPanel, new BattleStatusWindow(PsImGuiWindows.EnemyDebuffStatusPanel));
            m_windows.Add(PsImGuiWindows.PartyAttackPatternPanel, new BattleStatusWindow(PsImGuiWindows.PartyAttackPatternPanel));
            m_windows.Add(PsImGuiWindows.EnemyAttackPatternPanel, new BattleStatusWindow(PsImGuiWindows.EnemyAttackPatternPanel));
            m_windows.Add(PsImGuiWindows.Output, new Output(PsImGuiWindows.Output));
            m_windows.Add(PsImGuiWindows.EditCharacter, new CharaEditor($"{PsImGuiWindows.EditCharacter}"));
            m_windows.Add(PsImGuiWindows.BattleResult, new BattleResult($"{PsImGuiWindows.BattleResult}"));
            m_windows.Add(PsImGuiWindows.ServerSettings, new ServerSettings($"{PsImGuiWindows.ServerSettings}"));
            m_windows.Add(PsImGuiWindows.DebugPanel, new StatusBar($"{PsImGuiWindows.DebugPanel}"));

            ActionParameterSerializer.Utils.path = Path.Combine(DearImGuiInjection.DearImGuiInjection.AssetsFolderPath, "locale", "string.json");
        }

        /// <summary>
        /// These are shared with ResetToDefaultLayout and other overlay code as internal statics.
        /// The bool in the two open-window maps is the keep-open flag that PsImGui checks.
        /// </summary>
        internal static MainMenuBar m_menuBar = null;
        internal static Dictionary<PsImGuiWindows, Window> m_windows = new Dictionary<PsImGuiWindows, Window>();
        internal static Dictionary<StateDetails, bool> m_stateDetails = new Dictionary<StateDetails, bool>();
        internal static Dictionary<BattleVisualizer, bool> m_battleVisualizers = new Dictionary<BattleVisualizer, bool>();
        internal static DockSpace document_split = null;
    }
}
