/*
 * Holds one character's D20Workspace and builder data, plus the list of open CharTrackerWindow
 * instances showing it. The parameterless constructor creates its own workspace for the D&D4E
 * system and opens its database. The other constructor takes an existing workspace and data along
 * with update and save callbacks. Creating or loading a character resets the workspace and then
 * refreshes every open window. Update calls from the ICharacterBuilderState interface are
 * forwarded to the stored update callback.
 */
namespace CharTracker
{
    using System;
    using System.Collections.Generic;
    using D20RulesEngine;
    using RulesEngineCommon;
    using AlviVik.XAMLUtilities;

    public class CharacterSheet : ICharacterBuilderState, IRulesEnginePropertyWrapper
    {
        #region CTORs

        public CharacterSheet()
        {
            m_windows = new List<CharTrackerWindow>();

            m_workspace = new D20Workspace(DD4E_SYSTEM);
            m_workspace.InitDatabase();

            // The new builder data is given this sheet as its owner through the BaseOwnedObject
            // cast.
            m_characterData = new CharacterBuilderData();
            ((BaseOwnedObject<ICharacterBuilderState>)m_characterData).Owner = this;
        }
        //CTOR MEANT SPECIFICALLY FOR INTEGRATION WITH CB
        public CharacterSheet(D20Workspace ws, CharacterBuilderData characterData, Action<bool, bool> update, Action save)
        {
            m_windows = new List<CharTrackerWindow>();

            m_workspace = ws;
            m_characterData = characterData;
            stored_update = update;
            stored_save = save;

            UpdateAllWindows();
        }
        #endregion

        #region Properties

        public int NumberOfWindows
        {
            get { return m_windows.Count; }
        }

        public D20Workspace Workspace
        {
            get { return m_workspace; }
        }

        public CharacterBuilderData CharacterData
        {
            get { return m_characterData; }
        }

        /// <summary>
        /// Returns the Name text when it is non-empty. Otherwise, on the first request, the sheet
        /// takes a number from a static counter shared by all sheets and keeps it. The first
        /// unnamed sheet shows "(unnamed character)" and the second shows "(unnamed character 2)".
        /// </summary>
        public string CharacterName
        {
            get
            {
                string name = m_workspace.GetTextString("Name");
                if (name != null && name != "")
                {
                    return name;
                }

                if (m_unnamedID == 0)
                {
                    m_unnamedID = m_nextUnnamedID++;
                }

                if (m_unnamedID == 1)
                {
                    return "(unnamed character)";
                }

                return "(unnamed character " + m_unnamedID + ")";
            }
        }

        public const string WindowTitleString = "D&D4E Character Viewer - {0}";

        #endregion

        #region Operations

        /// <summary>
        /// The workspace is reset and set to level 1 before the windows refresh.
        /// </summary>
        public void CreateBlankCharacter()
        {
            Workspace.Reset();
            Workspace.LevelUp(1);
            UpdateAllWindows();
        }

        // returns error message or empty string if no error
        public string LoadCharacter(string filename)
        {
            Workspace.Reset();
            // On failure, the workspace's error text is returned, or a fixed message if that text
            // is empty. The windows are not refreshed in that case.
            if (!Workspace.Load(filename))
            {
                string error = Workspace.Error();
                return error != "" ? error : "Error loading character file";
            }
            Workspace.Update();

            UpdateAllWindows();
            return string.Empty;
        }

        private void OpenWindow(LayoutStyle layout)
        {
            CharTrackerWindow w = new CharTrackerWindow(this);
            // The Closed handler is attached before Show so that the window leaves m_windows
            // whenever it closes.
            w.Closed += CharTrackerWindowClosed;
            w.Show();
            w.Activate();
            m_windows.Add(w);
        }

        public void OpenWindow() // default opens in portrait style
        {
            OpenWindow(LayoutStyle.Portrait);
        }

        private void CharTrackerWindowClosed(object sender, EventArgs e)
        {
            CharTrackerWindow w = sender as CharTrackerWindow;
            // Removes every occurrence of the window, not just the first.
            while (m_windows.Contains(w))
            {
                m_windows.Remove(w);
            }
        }

        public void ActivateWindow()
        {
            // if there is at least one open window, activate it
            if (m_windows.Count > 0)
            {
                // Brings the first window forward and restores its PreviousWindowState, for
                // example un-minimizing it.
                m_windows[0].Activate();
                m_windows[0].WindowState = m_windows[0].PreviousWindowState;
                return;
            }

            // otherwise, open a new window
            OpenWindow();
        }

        public void UpdateAllWindows(bool isNewChar)
        {
            foreach (CharTrackerWindow w in m_windows)
            {
                w.UpdateCharSheet(isNewChar);
            }
        }

        public void UpdateAllWindows()
        {
            UpdateAllWindows(false);
        }

        public void CloseAllWindows()
        {
            // Iterates over a copy because each Close raises Closed, which removes the window from
            // m_windows while the loop is running.
            foreach (CharTrackerWindow w in m_windows.ToArray())
            {
                w.Close();
            }
        }

        public void MakeDirty()
        {
        }

        #endregion

        #region Static Helpers

        /// <summary>
        /// Replaces each tab with four spaces outside &lt;table&gt;…&lt;/table&gt; sections and
        /// leaves tabs inside them unchanged, recursing on the text after each closing tag.
        /// Example: "a\t&lt;table&gt;\t&lt;/table&gt;\tb" becomes "a
        /// &lt;table&gt;\t&lt;/table&gt;    b". Tabs after an unclosed &lt;table&gt; are kept.
        /// </summary>
        public static string TabReplace(string text)
        {
            if (text == null)
            {
                return null;
            }

            // search for <table> to the ending </table>, and leave the tabs alone there
            int startIndex = text.IndexOf("<table>");
            if (startIndex == -1)
            {
                // no table element
                return text.Replace("\t", "    ");
            }

            int endIndex = text.IndexOf("</table>", startIndex);
            if (endIndex == -1)
            {
                // no close table element
                return text.Substring(0, startIndex).Replace("\t", "    ") + text.Substring(startIndex);
            }

            // 8 is the length of "</table>", so endIndex now points just past the closing tag.
            endIndex += 8; // add length of table close element
            return text.Substring(0, startIndex).Replace("\t", "    ") + text.Substring(startIndex, endIndex - startIndex) + TabReplace(text.Substring(endIndex));
        }
        #endregion

        #region Member Variables

        public enum LayoutStyle
        {
            Custom,
            Portrait,
            Landscape,
            MaxLayoutStyles
        };

        public enum OrientationStyle
        {
            Horizontal,
            Vertical,
            HorizontalWrap,
            MaxOrientationStyles
        };

        public enum PageStyle
        {
            Unset,
            PortraitPage1,
            PortraitPage2,
            CustomPortrait,
            LandscapePage1,
            LandscapePage2,
            CustomLandscape,
            PowerCards,
            Journals,
            Notes,
            MaxPageStyles
        }

        private const string DD4E_SYSTEM = "D&D4E";

        public System.Action<bool, bool> stored_update;
        public System.Action stored_save;
        CharacterBuilderData m_characterData;
        D20Workspace m_workspace;
        List<CharTrackerWindow> m_windows;

        int m_unnamedID;
        /// <summary>
        /// Shared across all sheets, so unnamed numbers keep growing for the life of the process.
        /// </summary>
        static int m_nextUnnamedID = 1;

        #endregion

        #region implementing ICharacterBuilderState to decouple charTracker assembly from CharacterBuilder assembly
        public void Update()
        {
            Update(false, false);
        }

        public void Update(bool quickUpdate, bool isNewChar)
        {
            // Calls the callback supplied to the integration constructor.
            stored_update(quickUpdate, isNewChar);
        }

        public ICharacterBuilderState Builder
        {
            get { return this; }

        }
        public bool SuspendDirty
        {
            get;
            set;
        }

        unsafe void ICharacterBuilderState.InfoViewer(RulesElement* elem)
        {
            
        }
        unsafe void ICharacterBuilderState.ConcatViewer(RulesElement* elem)
        { 
        }
        #endregion
    }
}
